/*
 * Hosts a PixelServer inside a Windows Forms window and logs its events to a read-only text box.
 * The command-line arguments pick the client type and port before the server starts. The server
 * starts when the form loads and stops when it closes, and a port already in use only produces a
 * log line.
 */
using System;
using System.Net.Sockets;
using System.Windows.Forms;

namespace Pixel.Server.Example
{
    // Serves connections as the ClientType named by the first argument, on the port of the optional second.
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            Form form = new Form();
            form.Text = "Pixel Server Example";
            TextBox log = new TextBox();
            log.Multiline = true;
            log.ReadOnly = true;
            log.ScrollBars = ScrollBars.Vertical;
            log.Dock = DockStyle.Fill;
            form.Controls.Add(log);

            PixelServer server = new PixelServer();
            if (args.Length > 0)
                server.ClientType = (PixelServer.PixelServerClientType)Enum.Parse(typeof(PixelServer.PixelServerClientType), args[0], true);
            if (args.Length > 1)
                server.Port = Convert.ToInt32(args[1]);
            // With the form as MainThreadParent, PixelServerTests shows ClientConnected running on
            // the form's thread. That is the thread the text box below belongs to.
            server.MainThreadParent = form;

            Action<string> write = line => log.AppendText(line + Environment.NewLine);
            server.ServerStateChanged += (sender, e) => write("Server " + server.State + ": " + server.ClientType + " on port " + server.Port);
            server.ClientConnected += e => write("Client connected; clients: " + server.Clients.Count);
            server.ClientDisconnected += e => write("Client disconnected; clients: " + server.Clients.Count);
            // FlashSnake messages end in NUL, so NUL characters are shown as spaces to keep the
            // logged text readable.
            server.DataReceived += e => write("Received " + e.Data.Length + " bytes: " + Utils.Conv.ByteArrayToString(e.Data).Replace('\0', ' '));

            form.Load += (sender, e) =>
            {
                try
                {
                    // The tests show Start throwing SocketException when the port is taken. In
                    // that case the window stays open with the reason logged.
                    server.Start();
                }
                catch (SocketException ex)
                {
                    write("Server not started: " + ex.Message);
                }
            };
            form.FormClosing += (sender, e) => server.Stop();
            Application.Run(form);
        }
    }
}
