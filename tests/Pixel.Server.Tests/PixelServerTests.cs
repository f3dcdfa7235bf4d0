/*
 * Tests PixelServer with the Default client type. The first test checks that a failed Start leaves
 * the server stopped without an event, that raw bytes pass both ways, that server and client
 * events fire, and that Stop disconnects the remaining clients. The second test calls Stop on a
 * form's thread while a ClientConnected is still waiting to be raised there, and requires that
 * Stop returns.
 */
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Pixel.Server.Tests
{
    public class PixelServerTests
    {
        [Fact]
        public void DefaultClientPassesBytesAndRaisesEvents()
        {
            PixelServer server = Peer.NewServer(PixelServer.PixelServerClientType.Default);
            int stateChanges = 0;
            List<PixelServerClient> connected = new List<PixelServerClient>();
            List<PixelServerClient> disconnected = new List<PixelServerClient>();
            string serverData = "", clientData = "";
            server.ServerStateChanged += (sender, e) => stateChanges++;
            server.ClientConnected += e =>
            {
                // The client's DataReceived and the server's DataReceived both see the same bytes.
                e.Client.DataReceived += d => clientData += Utils.Conv.ByteArrayToString(d.Data);
                connected.Add(e.Client);
            };
            server.ClientDisconnected += e => disconnected.Add(e.Client);
            server.DataReceived += e => serverData += Utils.Conv.ByteArrayToString(e.Data);

            // Holding the port makes the server's bind fail with SocketException.
            TcpListener holder = new TcpListener(IPAddress.Any, server.Port);
            holder.Start();
            Assert.Throws<SocketException>(() => server.Start());
            Assert.Equal(PixelServer.PixelServerState.Stopped, server.State);
            // A failed Start raises no ServerStateChanged.
            Assert.Equal(0, stateChanges);
            holder.Stop();

            server.Start();
            Assert.Equal(PixelServer.PixelServerState.Listening, server.State);
            Assert.Equal(1, stateChanges);

            using (Peer peer = new Peer(server.Port))
            {
                Peer.WaitFor(() => connected.Count == 1, "ClientConnected");
                Assert.Equal(connected, server.Clients);
                peer.Send("ping");
                // Data is compared after appending, because TCP may deliver "ping" in more than
                // one piece.
                Peer.WaitFor(() => serverData == "ping" && clientData == "ping", "DataReceived");
                connected[0].Send("pong");
                peer.Expect("pong");
            }
            // Closing the peer must make the server raise ClientDisconnected and drop the client
            // from Clients.
            Peer.WaitFor(() => disconnected.Contains(connected[0]) && server.Clients.Count == 0, "ClientDisconnected");

            using (Peer peer = new Peer(server.Port))
            {
                Peer.WaitFor(() => connected.Count == 2, "a second ClientConnected");
                // The assertions right after this call show that Stop has already cleared Clients,
                // raised ClientDisconnected for the live client and counted a second state change
                // by the time it returns.
                server.Stop();
                Assert.Equal(PixelServer.PixelServerState.Stopped, server.State);
                Assert.Equal(2, stateChanges);
                Assert.Empty(server.Clients);
                Assert.Contains(connected[1], disconnected);
                // The peer sees the server's side of the connection closed.
                Peer.WaitFor(() => peer.Closed, "the server to close the connection");
            }
        }

        [Fact]
        public void StopOnTheFormThreadServesAConnectWaitingForIt()
        {
            PixelServer server = Peer.NewServer(PixelServer.PixelServerClientType.Default);
            bool connectedOnFormThread = false;
            Thread formThread = new Thread(() =>
            {
                Form form = new Form();
                server.MainThreadParent = form;
                // This records whether ClientConnected ran on the form's thread, as
                // MainThreadParent is meant to arrange.
                server.ClientConnected += e => connectedOnFormThread = !form.InvokeRequired;
                form.Shown += (sender, e) =>
                {
                    // Start runs in Shown, so the form's message loop is already running when the
                    // client connects.
                    server.Start();
                    using (TcpClient peer = new TcpClient())
                    {
                        peer.Connect(IPAddress.Loopback, server.Port);
                        // Once the listener lists it, it waits for this thread to raise ClientConnected.
                        for (int i = 0; i < 250 && server.Clients.Count == 0; i++)
                        {
                            Thread.Sleep(20);
                        }
                        // If Stop blocked on the pending ClientConnected, which needs this thread,
                        // the thread would never finish and the Join below would time out.
                        server.Stop();
                    }
                    form.Close();
                };
                Application.Run(form);
            });
            // The thread is a background thread, so if it hangs it does not keep the test process
            // alive.
            formThread.IsBackground = true;
            formThread.Start();
            Assert.True(formThread.Join(10000), "Stop on the form's thread did not return");
            Assert.True(connectedOnFormThread);
            // Stop also disconnects the client that connected during the wait.
            Assert.Empty(server.Clients);
        }
    }
}
