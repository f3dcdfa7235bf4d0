/*
 * Runs a line-editing terminal session over the connection: it echoes keystrokes and moves the
 * remote cursor with escape sequences. While input is active, OnDataReceived edits pInputStr. The
 * ending byte stops input and calls OnInputComplete, which first raises InputComplete and then
 * steps through login, password and command states. Credentials are compared with the server's
 * HyperTermUser and HyperTermPassword, and after sign-in help, info and close are accepted. Each
 * handled line ends with StartInput, which clears the buffer and cursor for the next line.
 */
using System;
using System.Windows.Forms;
using System.Net.Sockets;
using System.Net.NetworkInformation;

namespace Pixel.Server.Clients
{
    public class PixelServerHypertermClient : PixelServerClient
    {
        static string NewLine;

        /// <summary>
        /// Three-byte cursor sequences sent to the terminal; incoming sequences are matched against
        /// them by their third byte only.
        /// </summary>
        static byte[] MoveLeft = new byte[] { 27, 91, 68 };
        static byte[] MoveRight = new byte[] { 27, 91, 67 };
        static byte[] MoveHome = new byte[] { 27, 91, 72 };
        static byte[] MoveEnd = new byte[] { 27, 91, 75};

        #region PixelServerHypertermClient InputComplete event

        string pCurrentText = "";
        /// <summary>
        /// Keystrokes are edited only while this is true. It goes false when a line is submitted
        /// and stays false until StartInput runs again.
        /// </summary>
        bool pInputActive = false;
        string pInputStr = "";
        /// <summary>
        /// Zero means no limit; the constructor sets 50.
        /// </summary>
        int pInputMaxLen = 0;
        int pInputLen = 0;
        /// <summary>
        /// Cursor index into pInputStr, kept between 0 and its length by the edit and arrow
        /// handling.
        /// </summary>
        int pInputPos = 0;

		event EventHandler InputCompleteEvent;

        /// <summary>
        /// InputComplete is raised before the built-in handling, through MainThreadParent.Invoke
        /// when that is set, so handlers run on that control's thread while this receive thread
        /// waits. Handlers can still read InputString because StartInput has not yet cleared it.
        /// </summary>
        protected virtual void OnInputComplete() 
        {
            if (InputCompleteEvent != null)
			{
                if (server.MainThreadParent == null)
                {
                    InputCompleteEvent(this, EventArgs.Empty);
                }

                else
                {
                    server.MainThreadParent.Invoke(InputCompleteEvent, new object[] { this, EventArgs.Empty });
                }
			}

            // Login step: an empty name repeats the prompt. Otherwise the name is kept and the
            // password prompt starts with masked echo.
            if (pUserInput)
            {
                pUserInput = false;
                if (pInputStr.Length > 0)
                {
                    cUser = pInputStr;
                    Send("Password: ");
                    pPassInput = true;
                    StartInput();
                }
                else
                {
                    Send("Login: ");
                    pUserInput = true;
                    StartInput();
                }
            }

            else if (pPassInput)
            {
                pPassInput = false;
                if (pInputStr.Length > 0)
                {
                    cPass = pInputStr;
                    // The return after sign-in is needed; without it the password line would fall
                    // through and be run as a command below.
                    if (cUser == server.HyperTermUser && cPass == server.HyperTermPassword)
                    {
                        pIsSigned = true;
                        Send("  Signed as: " + cUser + NewLine);
                        Send(">");
                        StartInput();
                        return;
                    }
                    Send("  Invalid credentials!");
                    Send(NewLine);
                    Send("Login: ");
                    pUserInput = true;
                    StartInput();
                }
                else
                {
                    Send("Password: ");
                    pPassInput = true;
                    StartInput();
                }
            }

            // Login and failed-password steps leave pIsSigned false, so those lines stop here and
            // never reach the command switch.
            if (!pIsSigned)
                return;

            // Commands are matched case-insensitively, and an empty line gets the unknown command
            // reply.
            switch (pInputStr.ToLower())
            {
                case "help":
                    Send("  Commands:" + NewLine);
                    Send("\thelp\tinfo\tclose" + NewLine);
                    break;

                // Returns early so that no command prompt follows the login prompt.
                case "close":
                    pIsSigned = false;
                    Send("Signed out...");
                    Send(NewLine);
                    Send("Login: ");
                    pUserInput = true;
                    StartInput();
                    return;

                case "info":
                    Send("  Server Info:" + NewLine);
                    Send("\tServer time:\t\t" + DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss") + NewLine);
                    Send("\tNumber of clients:\t" + server.clients.Count.ToString() + NewLine);
                    break;

                default:
                    Send("  Unknown command!" + NewLine);
                    break;
            }

            Send(">");
            StartInput();
        }

        public string InputString
        {
            get { return pInputStr; }
        }

        public event EventHandler InputComplete
        {
            add { InputCompleteEvent = (EventHandler)Delegate.Combine(InputCompleteEvent, value); }
            remove { InputCompleteEvent = (EventHandler)Delegate.Remove(InputCompleteEvent, value); }
		}

        /// <summary>
        /// The client thread passes each chunk as read from the socket, never empty, and each chunk
        /// is treated as one key. Only its first byte, or its whole three-byte sequence, decides
        /// the action.
        /// </summary>
        protected internal override void OnDataReceived(byte[] data)
        {
            if (pInputActive)
            {
                bool pass = true;
                // Byte 13 ends the line: a newline is echoed and the line is handed to
                // OnInputComplete.
                if (data[0] == 13)
                {
                    pInputActive = false;
                    pass = false;
                    Send(NewLine);
                    OnInputComplete();
                }

                else if (data[0] == 8)
                {
                    // Byte 8 deletes the char before the cursor. Example: with text abc and cursor
                    // 2, the cursor becomes 1 and the text ac. The terminal gets one left move,
                    // then 'c ' to redraw the tail and blank the old last cell, then two left
                    // moves back to position 1.
                    pass = false;
                    if (pInputPos > 0)
                    {
                        pInputPos--;
                        String tmpStr = pInputStr.Substring(pInputPos + 1);
                        pInputStr = pInputStr.Substring(0, pInputPos) + tmpStr;
                        tmpStr += " ";
                        Send(MoveLeft);
                        Send(tmpStr);
                        for (int i = 0; i < tmpStr.Length; i++)
                        {
                            Send(MoveLeft);
                        }
                    }
                }

                else if (data.Length == 3)
                {
                    if (data[0] == 27)
                    {
                        // Any three-byte chunk starting with 27 is consumed here, even an
                        // unrecognised one, so it is never inserted as text.
                        pass = false;
                        if (data[1] == 91)
                        {
                            if (data[2] == MoveLeft[2])
                            {
                                if (pInputPos > 0)
                                {
                                    Send(MoveLeft);
                                    pInputPos--;
                                }
                                
                            }

                            else if (data[2] == MoveRight[2])
                            {
                                if (pInputPos < (pInputStr.Length))
                                {
                                    Send(MoveRight);
                                    pInputPos++;
                                }
                            }

                            else if (data[2] == MoveHome[2])
                            {
                                // Home and End send one cursor move per char because the terminal
                                // cursor is moved relative to where it is.
                                for (int i = 0; i < pInputPos; i++)
                                {
                                    Send(MoveLeft);
                                }
                                pInputPos = 0;
                            }

                            else if (data[2] == MoveEnd[2])
                            {
                                for (int i = 0; i < (pInputStr.Length - pInputPos); i++)
                                {
                                    Send(MoveRight);
                                }
                                pInputPos = pInputStr.Length;
                            }
                        }
                    }
                }

                if (pass)
                {
                    // The length limit is checked once per chunk, and only letters, digits,
                    // punctuation and whitespace are inserted.
                    if (pInputMaxLen == 0 || pInputStr.Length < pInputMaxLen)
                    {
                        char[] charArr = Utils.Conv.ByteArrayToCharArray(data);
                        foreach (char c in charArr)
                        {
                            if (Char.IsLetterOrDigit(c) || Char.IsPunctuation(c) || Char.IsWhiteSpace(c))
                            {
                                // Inserts at the cursor and redraws the tail. Example: with text
                                // ac and cursor 1, typing b sends bc and then one left move,
                                // leaving abc with the cursor at 2.
                                string outStr = c + pInputStr.Substring(pInputPos);
                                pInputPos++;
                                if (pPassInput)
                                {
                                    // In password mode the same number of cells is drawn as
                                    // asterisks. outStr is then rebuilt from the real char so the
                                    // stored text is not the mask.
                                    outStr = '*' + new string('*', (pInputStr.Length - pInputPos + 1));
                                    Send(outStr);
                                    outStr = c + pInputStr.Substring(pInputPos - 1);
                                    if (outStr.Length > 1)
                                    {
                                        for (int i = 0; i < (outStr.Length - 1); i++)
                                            Send(MoveLeft);
                                    }
                                }
                                else
                                {
                                    Send(outStr);
                                    if (outStr.Length > 1)
                                    {
                                        for (int i = 0; i < (outStr.Length - 1); i++)
                                            Send(MoveLeft);
                                    }
                                }
                                pInputStr = pInputStr.Substring(0, pInputPos - 1) + outStr;
                            }
                        }
                    }
                }
            }

            // Raw bytes reach the DataReceived events whether or not input is active.
            base.OnDataReceived(data);
        }

        #endregion

        string cUser = "", cPass = "";

        bool pIsSigned = false;
        bool pPassInput = false, pUserInput = false;

        /// <summary>
        /// Sends the greeting and puts the session into the login step.
        /// </summary>
        public PixelServerHypertermClient(PixelServer pixelServer, TcpClient tcpClient) : base(pixelServer, tcpClient)
        {
            Send(NewLine);
            Send("Welcome to Pixel Server...");
            Send(NewLine);
            Send("Login: ");
            pInputMaxLen = 50;
            pUserInput = true;
            StartInput();
        }

        /// <summary>
        /// Clears the line and cursor and re-enables editing; every prompt in OnInputComplete is
        /// followed by a call to it.
        /// </summary>
        public void StartInput()
        {            
            pInputActive = true;
            pInputStr = "";
            pInputLen = 0;
            pInputPos = 0;
        }

        static PixelServerHypertermClient()
        {
            // CR then LF, the line ending sent for every new line.
            NewLine = new string('\r', 1) + new string('\n', 1);
        }
    }
}
