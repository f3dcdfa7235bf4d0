/*
 * Serves a Flash game client over an XML protocol in which each message ends with a NUL, and keeps
 * one row per connection in a dataset shared by every instance in the process. The constructor
 * adds this connection's Games row and notifies the clients already listed that the roster
 * changed. Dispose removes the row and sends the same notice. OnDataReceived buffers incoming text
 * and answers a Flash socket policy request directly; any other text is cut at each NUL and parsed
 * as one XML message. Messages can read server info, set the player name, read this connection's
 * ID or the roster, or replace the connection's level with a new grid of cells.
 */
using System;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Xml;

namespace Pixel.Server.Clients
{
    using Data;

    public class PixelServerFlashSnakeClient : PixelServerXmlClient
    {
        /// <summary>
        /// Static, so the Games, Levels and LevelData tables are shared by all FlashSnake
        /// connections, and GetClientsXml reports every row here.
        /// </summary>
        private static Data.FlashSnakeDataSet fsDataSet = new FlashSnakeDataSet();
        /// <summary>
        /// This connection's row: its FlashID is what GetIDXml reports and what a new level is
        /// keyed to.
        /// </summary>
        private FlashSnakeDataSet.GamesRow gRow;

        public PixelServerFlashSnakeClient(PixelServer pixelServer, TcpClient tcpClient)
            : base(pixelServer, tcpClient)
        {
            gRow = fsDataSet.Games.AddGamesRow("", "");

            // The server adds a client to its list only after construction, so this notice reaches
            // the clients already connected and not the new one.
            lock (pixelServer.clients)
            {
                foreach (PixelServerFlashSnakeClient cl in pixelServer.clients)
                {
                    cl.Send(GetCommandXml("clients_updated", ""));
                }
            }
        }

        public override void Dispose()
        {
            base.Dispose();

            // A second Dispose finds the row already detached and skips deletion. AcceptChanges
            // removes a row that Delete has only marked as deleted.
            if (gRow.RowState != DataRowState.Detached)
            {
                gRow.Delete();
                fsDataSet.Games.AcceptChanges();
            }

            lock (server.clients)
            {
                foreach (PixelServerFlashSnakeClient cl in server.clients)
                {
                    cl.Send(GetCommandXml("clients_updated", ""));
                }
            }
        }

        /// <summary>
        /// Holds text that has been received but not yet ended by a NUL, so a partial message waits
        /// here until a later chunk completes it.
        /// </summary>
        private string pCurStr = "";
        private string pName = "";

        private string GetCommandXml(string cmdName, string cmdParam)
        {
            string str = "<?xml version=\"1.0\" encoding=\"utf-8\" standalone=\"yes\"?>";

            // Every outgoing message is an XML declaration plus one element, ended by a NUL, the
            // same delimiter OnDataReceived splits incoming text on.
            str +=
                "<command name=\"" + cmdName + "\"" +
                " param=\"" + cmdParam + "\" />\0";

            return str;
        }

        private string GetClientsXml()
        {
            string str = "<?xml version=\"1.0\" encoding=\"utf-8\" standalone=\"yes\"?>";
            str += "<clients>";

            // Writes one client element per Games row, this connection included. Names pass
            // through SecurityElement.Escape so quotes and angle brackets stay valid inside the
            // attribute. With no rows the result is an empty clients element.
            foreach (FlashSnakeDataSet.GamesRow fr in fsDataSet.Games)
            {
                str +=
                    "<client flash_id=\"" + fr.FlashID.ToString() + "\"" +
                    " plname=\"" + System.Security.SecurityElement.Escape(fr.PlayerName) + "\" />";
            }
            str += "</clients>\0";

            return str;
        }


        private string GetServerInfoXml()
        {
            string str = "<?xml version=\"1.0\" encoding=\"utf-8\" standalone=\"yes\"?>";
            str += "<server_info>";
            // Gives local time in day.month.year order and the count of all connected clients of
            // any type.
            str +=
                "<time>" + DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss") + "</time>" +
                "<n_clients>" + server.clients.Count.ToString() + "</n_clients>";
            str += "</server_info>\0";

            return str;
        }

        private string GetIDXml()
        {
            string str = "<?xml version=\"1.0\" encoding=\"utf-8\" standalone=\"yes\"?>";
            str += "<flash_id id=\"" + gRow.FlashID.ToString() + "\" />\0";

            return str;
        }

        protected internal override void OnDataReceived(byte[] data)
        {
            // The base call raises the DataReceived events with the raw chunk before any parsing
            // here.
            base.OnDataReceived(data);

            // Each byte becomes one char, so multi-byte UTF-8 text arrives as separate chars.
            pCurStr += Utils.Conv.ByteArrayToString(data);
            // This matches only when the whole buffer is exactly the policy request. The reply
            // allows access from any domain to any port, and the buffer is then cleared.
            if (pCurStr == "<policy-file-request/>\0")
            {
                Send("<?xml version=\"1.0\"?><cross-domain-policy><allow-access-from domain=\"*\" to-ports=\"*\" /></cross-domain-policy>\0");
                pCurStr = "";
            }

            else
            {
                // Example: a buffer of A\0B\0C yields messages A and B, and C stays in pCurStr
                // until its NUL arrives.
                int pos = pCurStr.IndexOf('\0');
                do
                {
                    if (pos >= 0)
                    {
                        string xmlStr = pCurStr.Substring(0, pos);
                        pCurStr = pCurStr.Substring(pos + 1);

                        // Any failure in one message, such as bad XML, a missing attribute or a
                        // number that does not convert, ends that message silently, and the loop
                        // goes on to the next one.
                        try
                        {
                            XmlDocument doc = new XmlDocument();
                            // With no resolver, the parser does not fetch external DTDs or
                            // entities named in the message.
                            doc.XmlResolver = null;
                            doc.LoadXml(xmlStr);

                            // ChildNodes[0] is expected to be the XML declaration, so the root
                            // element sits at index 1. A message without a declaration has only
                            // one child and is ignored.
                            if (doc.ChildNodes.Count > 1)
                            {
                                string type = doc.ChildNodes[1].Name;

                                switch (type)
                                {
                                    case "command":
                                        // Both the name and param attributes are required; a
                                        // missing one throws and the message is dropped.
                                        string cmdName = doc.ChildNodes[1].Attributes["name"].Value;
                                        string cmdParam = doc.ChildNodes[1].Attributes["param"].Value;
                                        switch (cmdName)
                                        {
                                            case "info":
                                                if (cmdParam == "server")
                                                {
                                                    Send(GetServerInfoXml());
                                                }
                                                break;

                                            case "set_name":
                                                // The name is stored both locally and in the Games
                                                // row, where GetClientsXml reads it for every
                                                // client.
                                                pName = cmdParam;
                                                gRow.PlayerName = pName;
                                                break;

                                            case "get":
                                                switch (cmdParam)
                                                {
                                                    case "id":
                                                        Send(GetIDXml());
                                                        break;
                                                    case "clients":
                                                        Send(GetClientsXml());
                                                        break;
                                                }
                                                break;
                                        }
                                        break;
                                    // The flash_id, sw and sh attributes must parse as integers
                                    // and a data child element must exist, or the message is
                                    // dropped.
                                    case "new_level":
                                        XmlNode lvlNode = doc.ChildNodes[1];
                                        int lvl_flashID = Convert.ToInt32(lvlNode.Attributes["flash_id"].Value);
                                        int lvl_w = Convert.ToInt32(lvlNode.Attributes["sw"].Value);
                                        int lvl_h = Convert.ToInt32(lvlNode.Attributes["sh"].Value);
                                        XmlElement lvlData = lvlNode["data"];

                                        {
                                            // Old Levels rows for this game are removed first, so
                                            // the new level replaces the previous one instead of
                                            // adding to it.
                                            FlashSnakeDataSet.LevelsRow[] lrows = gRow.GetLevelsRows();

                                            foreach (FlashSnakeDataSet.LevelsRow lrow in lrows)
                                            {
                                                fsDataSet.Levels.RemoveLevelsRow(lrow);
                                            }
                                        }

                                        // The level is tied to this game's FlashID and starts with
                                        // status new. It is added before the cells so that its ID
                                        // can be copied into each LevelData row.
                                        FlashSnakeDataSet.LevelsRow levelsRow = fsDataSet.Levels.NewLevelsRow();
                                        levelsRow.FlashID = gRow.FlashID;
                                        levelsRow.Status = "new";
                                        fsDataSet.Levels.AddLevelsRow(levelsRow);

                                        // Each child of data is one cell with x, y and value v,
                                        // each converted to Int16, so values outside -32768..32767
                                        // throw. If a child fails, the message ends there and the
                                        // cells already added remain.
                                        foreach (XmlElement lNode in lvlData.ChildNodes)
                                        {
                                            FlashSnakeDataSet.LevelDataRow levelDataRow = fsDataSet.LevelData.NewLevelDataRow();
                                            levelDataRow.LevelID = levelsRow.ID;
                                            levelDataRow.X = Convert.ToInt16(lNode.Attributes["x"].Value);
                                            levelDataRow.Y = Convert.ToInt16(lNode.Attributes["y"].Value);
                                            levelDataRow.Data = Convert.ToInt16(lNode.Attributes["v"].Value);
                                            fsDataSet.LevelData.AddLevelDataRow(levelDataRow);
                                        }
                                        break;
                                }
                            }
                        }
                        catch (Exception) { }
                    }
                    // Searches the remaining text for the next NUL, so one chunk that holds
                    // several messages is handled in a single call.
                    pos = pCurStr.IndexOf('\0');
                }
                while (pos >= 0);
            }
        }
    }
}
