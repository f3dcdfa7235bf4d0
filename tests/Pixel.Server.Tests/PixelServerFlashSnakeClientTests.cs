using System;
using Xunit;

namespace Pixel.Server.Tests
{
    // The clients share one static data set: its tests stay in this class, which xunit runs one at a time.
    public class PixelServerFlashSnakeClientTests
    {
        private const string ClientsUpdated = "<command name=\"clients_updated\" param=\"\" />\0";

        private static string Command(string name, string param)
        {
            return "<?xml version=\"1.0\"?><command name=\"" + name + "\" param=\"" + param + "\" />\0";
        }

        private static int GetId(Peer peer)
        {
            peer.Send(Command("get", "id"));
            peer.Expect("<flash_id id=\"");
            return Convert.ToInt32(peer.Expect("\"").TrimEnd('"'));
        }

        [Fact]
        public void ProtocolAnswersPolicyIdClientsAndInfo()
        {
            PixelServer server = Peer.NewServer(PixelServer.PixelServerClientType.FlashSnake);
            server.Start();
            try
            {
                using (Peer first = new Peer(server.Port))
                {
                    first.Send("<policy-file-request/>\0");
                    first.Expect("<?xml version=\"1.0\"?><cross-domain-policy><allow-access-from domain=\"*\" to-ports=\"*\" /></cross-domain-policy>\0");
                    int firstId = GetId(first);
                    first.Send(Command("set_name", "Ann &amp; &lt;Bo&gt;"));
                    first.Send("<?xml version=\"1.0\"?><command name=\"get\" param=\0");
                    first.Send(Command("get", "clients"));
                    first.Expect("<client flash_id=\"" + firstId + "\" plname=\"Ann &amp; &lt;Bo&gt;\" />");
                    first.Send(Command("info", "server"));
                    first.Expect("<n_clients>1</n_clients></server_info>\0");

                    int secondId;
                    using (Peer second = new Peer(server.Port))
                    {
                        first.Expect(ClientsUpdated);
                        secondId = GetId(second);
                        first.Send(Command("get", "clients"));
                        first.Expect("<client flash_id=\"" + secondId + "\" plname=\"\" />");
                    }
                    first.Expect(ClientsUpdated);
                    first.Send(Command("get", "clients"));
                    Assert.DoesNotContain("flash_id=\"" + secondId + "\"", first.Expect("</clients>\0"));
                }
            }
            finally
            {
                server.Stop();
            }
        }
    }
}
