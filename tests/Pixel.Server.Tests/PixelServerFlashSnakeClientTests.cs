/*
 * Tests the FlashSnake protocol over loopback with NUL-terminated XML messages. The first test
 * covers the policy reply, id, name, client list and server info, and the list-changed broadcasts
 * when another peer joins and leaves. The second test uploads levels and then reads the server's
 * private static data set by reflection to check what was stored.
 */
using System;
using System.Data;
using System.Linq;
using System.Reflection;
using Pixel.Server.Clients;
using Pixel.Server.Data;
using Xunit;

namespace Pixel.Server.Tests
{
    // The clients share one static data set: its tests stay in this class, which xunit runs one at a time.
    public class PixelServerFlashSnakeClientTests
    {
        /// <summary>
        /// Every other connected peer receives this broadcast when a client joins or leaves.
        /// </summary>
        private const string ClientsUpdated = "<command name=\"clients_updated\" param=\"\" />\0";

        private static string Command(string name, string param)
        {
            return "<?xml version=\"1.0\"?><command name=\"" + name + "\" param=\"" + param + "\" />\0";
        }

        /// <summary>
        /// Reads past the opening of flash_id and then up to the closing quote. TrimEnd removes the
        /// quote, so "12\"" yields 12.
        /// </summary>
        private static int GetId(Peer peer)
        {
            peer.Send(Command("get", "id"));
            peer.Expect("<flash_id id=\"");
            return Convert.ToInt32(peer.Expect("\"").TrimEnd('"'));
        }

        private static void SendLevel(Peer peer, int flashId, string cells)
        {
            // Each c element is one cell, with x and y as its position and v as its value.
            peer.Send("<?xml version=\"1.0\"?><new_level flash_id=\"" + flashId + "\" sw=\"2\" sh=\"1\"><data>" + cells + "</data></new_level>\0");
            // The reply to this id request arrives only after the level message before it, so the
            // server has handled the level before the test goes on.
            GetId(peer);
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
                    // The name is sent with its XML entities, and the client list must echo it
                    // back escaped exactly as sent.
                    first.Send(Command("set_name", "Ann &amp; &lt;Bo&gt;"));
                    // This message ends at its NUL in the middle of an attribute. The client list
                    // that follows must still be answered.
                    first.Send("<?xml version=\"1.0\"?><command name=\"get\" param=\0");
                    first.Send(Command("get", "clients"));
                    first.Expect("<client flash_id=\"" + firstId + "\" plname=\"Ann &amp; &lt;Bo&gt;\" />");
                    first.Send(Command("info", "server"));
                    first.Expect("<n_clients>1</n_clients></server_info>\0");

                    int secondId;
                    using (Peer second = new Peer(server.Port))
                    {
                        // The first peer must hear the broadcast when the second connects.
                        first.Expect(ClientsUpdated);
                        secondId = GetId(second);
                        first.Send(Command("get", "clients"));
                        first.Expect("<client flash_id=\"" + secondId + "\" plname=\"\" />");
                    }
                    first.Expect(ClientsUpdated);
                    first.Send(Command("get", "clients"));
                    // Expect returns everything up to the end of the list, so the assertion checks
                    // the whole list.
                    Assert.DoesNotContain("flash_id=\"" + secondId + "\"", first.Expect("</clients>\0"));
                }
            }
            finally
            {
                server.Stop();
            }
        }

        [Fact]
        public void NewLevelReplacesTheLevelOfItsOwnGame()
        {
            PixelServer server = Peer.NewServer(PixelServer.PixelServerClientType.FlashSnake);
            server.Start();
            try
            {
                // There is no using block here because this peer is disposed partway through the
                // test.
                Peer first = new Peer(server.Port);
                using (Peer second = new Peer(server.Port))
                {
                    // Both clients must be registered before the ids are read.
                    Peer.WaitFor(() => server.Clients.Count == 2, "both connections");
                    int firstId = GetId(first);
                    int secondId = GetId(second);
                    SendLevel(first, firstId, "<c x=\"1\" y=\"0\" v=\"1\" />");
                    SendLevel(second, secondId, "<c x=\"0\" y=\"0\" v=\"2\" />");
                    // Closing the first peer must reach the second as a broadcast.
                    first.Dispose();
                    second.Expect(ClientsUpdated);
                    SendLevel(second, secondId, "<c x=\"0\" y=\"0\" v=\"3\" />");
                    // These two uploads by the same game must leave one level holding the last
                    // upload's cells, in the order they were sent.
                    SendLevel(second, secondId, "<c x=\"1\" y=\"0\" v=\"4\" /><c x=\"0\" y=\"0\" v=\"5\" />");

                    FlashSnakeDataSet dataSet = (FlashSnakeDataSet)typeof(PixelServerFlashSnakeClient)
                        .GetField("fsDataSet", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
                    // Deleted rows are skipped because reading FlashID or LevelID from a deleted
                    // row throws.
                    FlashSnakeDataSet.LevelsRow level = Assert.Single(dataSet.Levels,
                        row => row.RowState != DataRowState.Deleted && row.FlashID == secondId);
                    Assert.Equal("new", level.Status);
                    Assert.Equal(new[] { "1,0,4", "0,0,5" }, dataSet.LevelData
                        .Where(row => row.RowState != DataRowState.Deleted && row.LevelID == level.ID)
                        .Select(row => row.X + "," + row.Y + "," + row.Data));
                }
            }
            finally
            {
                server.Stop();
            }
        }
    }
}
