/*
 * Adds no behaviour of its own and serves as the base type of the FlashSnake client.
 */
using System.Windows.Forms;
using System.Net.Sockets;
using System.Net.NetworkInformation;

namespace Pixel.Server.Clients
{
    public class PixelServerXmlClient : PixelServerClient
    {
        public PixelServerXmlClient(PixelServer pixelServer, TcpClient tcpClient) : base(pixelServer, tcpClient)
        {
        }
    }
}
