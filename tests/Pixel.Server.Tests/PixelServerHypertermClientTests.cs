/*
 * Tests the HyperTerm console the way a terminal uses it, sending one key per write. The test
 * walks through the prompts, a failed and a successful sign-in, the help, info and unknown
 * commands, line editing with cursor keys, and sign-out. It also records the InputString of every
 * InputComplete to check the lines the console collected.
 */
using System.Collections.Generic;
using Pixel.Server.Clients;
using Xunit;

namespace Pixel.Server.Tests
{
    public class PixelServerHypertermClientTests
    {
        /// <summary>
        /// These are ANSI escape sequences. Press sends each one whole, in a single write.
        /// </summary>
        private const string Left = "\x1b[D", Right = "\x1b[C", Home = "\x1b[H", End = "\x1b[K";

        [Fact]
        public void ConsoleSignsInEditsLinesAndRunsCommands()
        {
            PixelServer server = Peer.NewServer(PixelServer.PixelServerClientType.HyperTerm);
            server.HyperTermPassword = "secret";
            List<string> inputs = new List<string>();
            // The handler is attached on connect so that every line the connection completes is
            // recorded.
            server.ClientConnected += e => ((PixelServerHypertermClient)e.Client).InputComplete +=
                (sender, args) => inputs.Add(((PixelServerHypertermClient)sender).InputString);
            server.Start();
            try
            {
                using (Peer peer = new Peer(server.Port))
                {
                    peer.Expect("Welcome to Pixel Server...\r\nLogin: ");
                    // Waiting for ClientConnected before typing makes sure the InputComplete
                    // handler is attached before the first line is completed.
                    Peer.WaitFor(() => server.Clients.Count == 1, "ClientConnected");
                    peer.Type("\r");
                    peer.Expect("Login: ");
                    peer.Type("admin\r");
                    peer.Expect("Password: ");
                    peer.Type("pass\r");
                    // The password is echoed as one asterisk per character, so "pass" shows as
                    // "****".
                    Assert.Equal("****\r\n  Invalid credentials!\r\nLogin: ",
                        peer.Expect("Login: "));
                    peer.Type("admin\r");
                    peer.Type("secret\r");
                    peer.Expect("Signed as: admin\r\n>");

                    peer.Type("help\r");
                    peer.Expect("\thelp\tinfo\tclose\r\n>");
                    peer.Type("info\r");
                    peer.Expect("\tNumber of clients:\t1\r\n>");
                    peer.Type("hello\r");
                    peer.Expect("  Unknown command!\r\n>");

                    // Editing trace: "e", then Home and "h", gives "he". End and "p" give "hep".
                    // Left and "l" give "help" with the cursor before "p". Right moves past "p",
                    // and backspace plus "p" retypes it, so the line is "help".
                    peer.Type("e");
                    peer.Press(Home);
                    peer.Type("h");
                    peer.Press(End);
                    peer.Type("p");
                    peer.Press(Left);
                    peer.Type("l");
                    peer.Press(Right);
                    peer.Type("\bp\r");
                    peer.Expect("  Commands:");

                    peer.Type("close\r");
                    peer.Expect("Signed out...\r\nLogin: ");
                }
                // The empty login, both passwords and the edited line all appear as completed
                // inputs, in the order they were typed.
                Assert.Equal(new[] { "", "admin", "pass", "admin", "secret", "help", "info", "hello", "help", "close" }, inputs);
            }
            finally
            {
                server.Stop();
            }
        }
    }
}
