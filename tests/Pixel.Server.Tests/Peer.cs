/*
 * Gives tests a TCP client on the loopback port of a PixelServer, plus polling helpers with
 * five-second deadlines. NewServer picks a free port before the server binds it. The constructor
 * retries connecting until it succeeds or times out. Send, Press and Type write text as bytes, and
 * Expect buffers incoming text and consumes it match by match, so successive Expect calls read the
 * stream in order.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace Pixel.Server.Tests
{
    // A loopback connection to a test's PixelServer; what it receives is read as Latin-1 text.
    internal sealed class Peer : IDisposable
    {
        /// <summary>
        /// Code page 28591 maps each byte 0–255 to the character with the same code, so every byte
        /// survives the round trip as one character.
        /// </summary>
        private static readonly Encoding Latin1 = Encoding.GetEncoding(28591);
        private TcpClient pClient;
        private string pReceived = "";

        public Peer(int port)
        {
            WaitFor(() =>
            {
                try
                {
                    // Each attempt creates a new client, so every retry starts from an unconnected
                    // socket.
                    pClient = new TcpClient();
                    pClient.Connect(IPAddress.Loopback, port);
                    return true;
                }
                catch (SocketException)
                {
                    return false;
                }
            }, "a connection to port " + port);
        }

        public static PixelServer NewServer(PixelServer.PixelServerClientType clientType)
        {
            // Port 0 asks the OS for a free port. The probe stops before returning so that the
            // server can bind that port itself.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            PixelServer server = new PixelServer();
            server.Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            server.ClientType = clientType;
            probe.Stop();
            return server;
        }

        public static void WaitFor(Func<bool> condition, string what)
        {
            // The condition is checked before the deadline, so a condition that is already true
            // returns at once. A timeout fails the test through Assert.True with the given text.
            DateTime deadline = DateTime.Now.AddSeconds(5);
            while (!condition())
            {
                Assert.True(DateTime.Now < deadline, "Timed out waiting for " + what);
                Thread.Sleep(20);
            }
        }

        public bool Closed
        {
            // A socket that polls readable while no bytes are available has had its remote end
            // closed.
            get { return pClient.Client.Poll(0, SelectMode.SelectRead) && pClient.Available == 0; }
        }

        public void Send(string text)
        {
            byte[] data = Latin1.GetBytes(text);
            pClient.GetStream().Write(data, 0, data.Length);
        }

        // One write a key, as a terminal sends them.
        public void Press(string key)
        {
            Send(key);
            // The pause keeps the next key out of the same read on the server.
            Thread.Sleep(100);
        }

        public void Type(string keys)
        {
            foreach (char key in keys)
            {
                Press(key.ToString());
            }
        }

        // Reads until text arrives and returns all received up to its end; the rest is kept.
        public string Expect(string text)
        {
            DateTime deadline = DateTime.Now.AddSeconds(5);
            while (!pReceived.Contains(text))
            {
                Assert.True(DateTime.Now < deadline, "Timed out waiting for \"" + text + "\"; received \"" + pReceived + "\"");
                int available = pClient.Available;
                if (available > 0)
                {
                    byte[] data = new byte[available];
                    // Read may return fewer bytes than Available reported, so only the count
                    // actually read is decoded.
                    pReceived += Latin1.GetString(data, 0, pClient.GetStream().Read(data, 0, available));
                }
                else
                {
                    Thread.Sleep(20);
                }
            }
            // Example: with "ab>cd" buffered, Expect(">") returns "ab>" and keeps "cd" for the
            // next call.
            int end = pReceived.IndexOf(text) + text.Length;
            string received = pReceived.Substring(0, end);
            pReceived = pReceived.Substring(end);
            return received;
        }

        public void Dispose()
        {
            pClient.Close();
        }
    }
}
