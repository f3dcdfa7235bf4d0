/*
 * Provides a TCP server component whose listener thread accepts connections and wraps each one in
 * the client type chosen by ClientType. Each client gets its own polling thread. The shared
 * clients list is locked for adds, removals and snapshots. A client removes itself when its socket
 * closes, and Stop disposes whatever clients are left. Received bytes flow from the client thread
 * through OnDataReceived, which subclasses override, to the client's and the server's DataReceived
 * events. When MainThreadParent is set, server events and state changes run through Control.Invoke
 * on that control's thread.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Windows.Forms;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Threading;

namespace Pixel.Server
{
    /// <summary>
    /// These handler types take the argument object alone, with no sender.
    /// </summary>
    public delegate void PixelServerDataEventHandler(PixelServerDataEventArgs e);
    public delegate void PixelServerClientEventHandler(PixelServerClientEventArgs e);

    /// <summary>
    /// Carries the client and the exact chunk read from its socket; the array is passed as it is.
    /// </summary>
    public class PixelServerDataEventArgs
    {
        private PixelServerClient pClient;
        private byte[] pData;

        public PixelServerDataEventArgs(PixelServerClient client, byte[] data)
        {
            pClient = client;
            pData = data;
        }

        public PixelServerClient Client
        {
            get { return pClient; }
        }

        public byte[] Data
        {
            get { return pData; }
        }
    }

    public class PixelServerClientEventArgs
    {
        private PixelServerClient pClient;

        public PixelServerClientEventArgs(PixelServerClient serverClient)
        {
            pClient = serverClient;
        }

        public PixelServerClient Client
        {
            get { return pClient; }
        }
    }

    /// <summary>
    /// Wraps one accepted connection. Construction only stores the objects, and Start must be
    /// called before anything is read.
    /// </summary>
    public class PixelServerClient : IDisposable
    {
        internal PixelServer server;
        internal TcpClient tcpCl;
        private Thread clientThread;

        public PixelServerClient(PixelServer pixelServer, TcpClient tcpClient) 
        {
            server = pixelServer;
            tcpCl = tcpClient;
        }

        /// <summary>
        /// Removal from the list decides whether this call does anything. Only the call that
        /// actually removes the client closes the socket and raises ClientDisconnected, so Dispose
        /// from both the client thread and Stop gives a single event.
        /// </summary>
        public virtual void Dispose()
        {
            lock (server.clients)
            {
                if (!server.clients.Remove(this))
                    return;
            }
            if (tcpCl != null)
            {
                tcpCl.Close();
            }

            server.RaiseClientDisconnected(this);
        }

        /// <summary>
        /// Polls every 50 ms and, when bytes are waiting, reads that many and hands them on, so a
        /// chunk may hold part of a message or several messages. Once the socket is found closed,
        /// the loop ends and the client disposes itself.
        /// </summary>
        private void ClientThreadProc()
        {
            NetworkStream networkStream = null;
            bool connected = IsTcpClientConnected(tcpCl);
            while (connected)
            {
                if (tcpCl.Available > 0)
                {
                    byte[] data = new byte[tcpCl.Available];
                    networkStream = tcpCl.GetStream();
                    networkStream.Read(data, 0, data.Length);
                    OnDataReceived(data);
                }

                Thread.Sleep(50);
                connected = IsTcpClientConnected(tcpCl);
            }

            Dispose();
        }

        /// <summary>
        /// Sends nothing when the connection check fails, so writes to a closed client are dropped.
        /// </summary>
        public void Send(byte[] data)
        {
            if (IsTcpClientConnected(tcpCl))
                tcpCl.Client.Send(data);
        }

        /// <summary>
        /// Only the low byte of the char is sent; for example, U+0141 goes out as 0x41.
        /// </summary>
        public void Send(char data)
        {
            byte[] buffer = new byte[1];
            buffer[0] = (byte)data;
            Send(buffer);
        }

        public void Send(byte data)
        {
            byte[] buffer = new byte[1];
            buffer[0] = data;
            Send(buffer);
        }

        /// <summary>
        /// Conv cuts each char to one byte, so chars above 255 lose their high bits.
        /// </summary>
        public void Send(string data)
        {
            Send(Utils.Conv.StringToByteArray(data));
        }

        /// <summary>
        /// Socket.Poll in read mode returns true when data is waiting or when the peer has closed
        /// or reset. A one-byte peek then tells these apart, with 0 bytes meaning an orderly close.
        /// A false poll counts as connected, and any exception, such as from a socket already
        /// closed, counts as disconnected.
        /// </summary>
        public static bool IsTcpClientConnected(TcpClient tcpClient)
        {
            bool connected = true;
            try
            {
                if (tcpClient.Client.Poll(0, SelectMode.SelectRead))
                {
                    if (!tcpClient.Connected)
                        connected = false;

                    else
                    {
                        byte[] chk = new byte[1];

                        try
                        {
                            if (tcpClient.Client.Receive(chk, SocketFlags.Peek) == 0)
                            {
                                // Connection closed normally
                                connected = false;
                            }
                        }
                        catch
                        {
                            connected = false;
                        }
                    }
                }
            }
            catch (Exception)
            {
                return false;
            }

            return connected;
        }

        /// <summary>
        /// A restart closes the socket so the old loop exits, waits up to 2000 ms for that thread,
        /// and then aborts it.
        /// </summary>
        public void Start()
        {
            if (clientThread != null)
            {                
                tcpCl.Close();
                if (!clientThread.Join(2000))
                {
                    clientThread.Abort();
                }
                clientThread = null;
            }

            clientThread = new Thread(new ThreadStart(ClientThreadProc));
            // Background, so an open connection does not keep the process alive.
            clientThread.IsBackground = true;
            clientThread.Start();
        }

        /// <summary>
        /// Closing the socket makes the client thread's next connection check fail, which ends its
        /// loop and runs Dispose on that thread.
        /// </summary>
        public void Close()
        {
            tcpCl.Close();
        }

        #region PixelServerClient DataReceived event

		event PixelServerDataEventHandler DataReceivedEvent;

        /// <summary>
        /// The client's own event is raised on the receiving thread without marshaling. The
        /// server's event goes through RaiseDataReceived, which may marshal.
        /// </summary>
        protected internal virtual void OnDataReceived(byte[] data) 
        {
            if (DataReceivedEvent != null)
			{
                DataReceivedEvent(new PixelServerDataEventArgs(this, data));
			}

            if (server != null)
            {
                server.RaiseDataReceived(this, data);
            }
        }

        public virtual event PixelServerDataEventHandler DataReceived
        {
            add { DataReceivedEvent = (PixelServerDataEventHandler)Delegate.Combine(DataReceivedEvent, value); }
            remove { DataReceivedEvent = (PixelServerDataEventHandler)Delegate.Remove(DataReceivedEvent, value); }
		}

        #endregion
    }

    /// <summary>
    /// Designer component: Start and Stop drive the listener thread, and the properties are read
    /// when clients are created or sign in.
    /// </summary>
    public class PixelServer : System.ComponentModel.Component, IDisposable
    {
        public enum PixelServerState
        {
            Stopped = 0,
            Listening
        }

        public enum PixelServerClientType
        {
            Default = 0,
            HyperTerm,
            Xml,
            FlashSnake
		}

        private delegate void PixelServerSetStateHandler(bool servActive, PixelServerState servState);

        /// <summary>
        /// Default listening port. It is read only when Start creates the listener, so a change
        /// takes effect on the next Start.
        /// </summary>
        private int pPort = 21478;
        private Thread serverThread = null;
        private bool serverActive = false;
        private bool serverThreadActive = false;
        private PixelServerState pState = PixelServerState.Stopped;
        private TcpListener tcpListener;
        private Control pMainThreadParent = null;
        /// <summary>
        /// Locked on itself by every add, removal and snapshot here; the FlashSnake client also
        /// locks it while broadcasting.
        /// </summary>
        internal List<PixelServerClient> clients = new List<PixelServerClient>();
        private PixelServerClientType pClientType = PixelServerClientType.Default;
        /// <summary>
        /// Default login for HyperTerm sessions, compared with what the user types in
        /// OnInputComplete.
        /// </summary>
        private string pHyperTermUser = "admin";
        private string pHyperTermPassword = "pass";

        public PixelServer()
        {
            // This call is required by the Windows.Forms Component Designer.
            InitializeComponent();
        }

        public PixelServer(System.ComponentModel.IContainer container)
        {
            ///
            /// Required for Windows.Forms Class Composition Designer support
            ///
            container.Add(this);

            // This call is required by the Windows.Forms Component Designer.
            InitializeComponent();
        }

        /// <summary>
        /// Because the class lists IDisposable again, IDisposable.Dispose maps here and only stops
        /// the server. A call through a Component reference runs Component.Dispose instead.
        /// </summary>
        public new void Dispose()
        {
            Stop();
        }

        [Category("Server")]        
        public PixelServerClientType ClientType
        {
            get
            {
                return pClientType;
            }

            set
            {
                pClientType = value;
            }
        }

        /// <summary>
        /// When set, events and state changes are sent to this control's thread with Invoke, which
        /// blocks the calling thread until the handler has run.
        /// </summary>
        [Browsable(false)]
        public Control MainThreadParent
        {
            get
            {
                return pMainThreadParent;
            }

            set
            {
                pMainThreadParent = value;
            }
        }

        [Category("Server")]
        public string HyperTermUser
        {
            get
            {
                return pHyperTermUser;
            }

            set
            {
                pHyperTermUser = value;
            }
        }

        [Category("Server")]
        public string HyperTermPassword
        {
            get
            {
                return pHyperTermPassword;
            }

            set
            {
                pHyperTermPassword = value;
            }
        }

        [Category("Server")]
        public int Port
        {
            get
            {
                return pPort;
            }

            set
            {
                pPort = value;
            }
        }

        /// <summary>
        /// Set to Listening by Start, and back to Stopped by Stop or when the listener loop exits.
        /// </summary>
        [Browsable(false)]
        public PixelServerState State
        {
            get
            {
                return pState;
            }
        }

        /// <summary>
        /// Returns the live list the server locks on, not a copy.
        /// </summary>
        [Browsable(false)]
        public List<PixelServerClient> Clients
        {
            get
            {
                return clients;
            }
        }

        #region Server thread proc

        /// <summary>
        /// Pending is checked first so AcceptTcpClient never blocks, and the loop sees serverActive
        /// go false within about 250 ms.
        /// </summary>
        private void ServerThreadProc()
        {
            serverThreadActive = true;

            while (serverActive)
            {
                if (tcpListener.Pending())
                {
                    TcpClient tcpClient = tcpListener.AcceptTcpClient();
                    PixelServerClient servClient;
                    
                    // ClientType is read per connection, so changing it while listening affects
                    // only later connections.
                    switch (pClientType)
					{
					    case PixelServerClientType.HyperTerm:
						    servClient = new Clients.PixelServerHypertermClient(this, tcpClient);
						    break;

						case PixelServerClientType.Xml:
							servClient = new Clients.PixelServerXmlClient(this, tcpClient);
							break;

						case PixelServerClientType.FlashSnake:
							servClient = new Clients.PixelServerFlashSnakeClient(this, tcpClient);
							break;

						default:
							servClient = new PixelServerClient(this, tcpClient);
							break;
					}
                    
                    // The client is listed before Start runs its thread. Otherwise a connection
                    // that closed at once could call Dispose before being listed, fail the
                    // removal, and then stay in the list.
                    lock (clients)
                    {
                        clients.Add(servClient);
                    }
                    RaiseClientConnected(servClient);
                    servClient.Start();
                }
                
                Thread.Sleep(250);
            }

            // Clearing serverThreadActive last releases the wait loop in Stop.
            serverActive = false;
            pState = PixelServerState.Stopped;
            serverThreadActive = false;
        }

        private void OnSetServerState(bool servActive, PixelServerState servState)
        {
            pState = servState;
            serverActive = servActive;
        }

        /// <summary>
        /// Routes the state change to MainThreadParent's thread when one is set, and sets it
        /// directly otherwise.
        /// </summary>
        private void SetServerState(bool servActive, PixelServerState servState)
        {
            if (pMainThreadParent == null)
            {
                OnSetServerState(servActive, servState);
            }

            else
            {
                PixelServerSetStateHandler handler = new PixelServerSetStateHandler(OnSetServerState);
                pMainThreadParent.Invoke(handler, new object[] { servActive, servState });
            }
        }

        #endregion

        public void Start()
        {
            // A running server is stopped first, so Start also restarts it with the current Port.
            if (pState != PixelServerState.Stopped)
                Stop();

            // The listener binds on all local addresses at pPort.
            tcpListener = new TcpListener(pPort);
            tcpListener.Start();
            serverActive = true;
            serverThread = new Thread(new ThreadStart(ServerThreadProc));
            serverThread.IsBackground = true;
            serverThread.Start();
            // State becomes Listening only after the thread is running.
            pState = PixelServerState.Listening;
            RaiseServerStateChanged();
        }

        /// <summary>
        /// Does nothing if the server is already stopped.
        /// </summary>
        public void Stop()
        {
            if (pState == PixelServerState.Stopped)
                return;

            // Clearing serverActive makes the listener loop exit on its next pass.
            SetServerState(false, PixelServerState.Stopped);

            if (serverThread != null)
            {
                // When Stop runs on the UI thread, DoEvents lets pending Invoke calls from the
                // listener thread run. Without it that thread, blocked in Invoke, could never
                // finish, and this loop would not end.
                while (serverThreadActive)
                {
                    if (pMainThreadParent != null && !pMainThreadParent.InvokeRequired)
                        Application.DoEvents();
                    Thread.Sleep(50);
                }

                // The thread has already left its loop by this point. The listener is stopped only
                // afterwards, so the loop never polls a stopped listener.
                serverThread.Abort();
                serverThread = null;
                tcpListener.Stop();
            }

            // The list is copied under the lock because each Dispose removes its client from the
            // live list, which would break a foreach over it.
            PixelServerClient[] listed;
            lock (clients)
            {
                listed = clients.ToArray();
            }
            foreach (PixelServerClient client in listed)
            {
                client.Dispose();
            }

            RaiseServerStateChanged();
        }

        #region PixelServer DataReceived event

		event PixelServerDataEventHandler DataReceivedEvent;

        /// <summary>
        /// With MainThreadParent set, the client's receive thread waits in Invoke until the
        /// handlers finish, so it reads no more bytes meanwhile.
        /// </summary>
        protected internal void RaiseDataReceived(PixelServerClient serverClient, byte[] data) 
        {
            if (DataReceivedEvent != null)
			{
                if (pMainThreadParent == null)
                {
                    DataReceivedEvent(new PixelServerDataEventArgs(serverClient, data));
                }

                else
                {
                    pMainThreadParent.Invoke(DataReceivedEvent, new object[] { new PixelServerDataEventArgs(serverClient, data) });
                }
			}
        }

        public event PixelServerDataEventHandler DataReceived
        {
            add { DataReceivedEvent = (PixelServerDataEventHandler)Delegate.Combine(DataReceivedEvent, value); }
            remove { DataReceivedEvent = (PixelServerDataEventHandler)Delegate.Remove(DataReceivedEvent, value); }
		}

        #endregion

        #region PixelServer ServerStateChanged event

		event EventHandler ServerStateChangedEvent;

        /// <summary>
        /// Called from Start and Stop on the caller's thread.
        /// </summary>
        private void RaiseServerStateChanged() 
        {
            if (ServerStateChangedEvent != null)
			{
                if (pMainThreadParent == null)
                {
                    ServerStateChangedEvent(this, EventArgs.Empty);
                }

                else
                {
                    pMainThreadParent.Invoke(ServerStateChangedEvent, new object[] { this, EventArgs.Empty });
                }
			}
        }

        public event EventHandler ServerStateChanged
        {
            add { ServerStateChangedEvent = (EventHandler)Delegate.Combine(ServerStateChangedEvent, value); }
            remove { ServerStateChangedEvent = (EventHandler)Delegate.Remove(ServerStateChangedEvent, value); }
		}
        #endregion

        #region PixelServer ClientConnected event

		event PixelServerClientEventHandler ClientConnectedEvent;

        /// <summary>
        /// Raised on the listener thread after the client is listed and before its thread starts,
        /// so handlers see the client before any of its data.
        /// </summary>
        private void RaiseClientConnected(PixelServerClient serverClient) 
        {
            if (ClientConnectedEvent != null)
			{
                if (pMainThreadParent == null)
                {
                    ClientConnectedEvent(new PixelServerClientEventArgs(serverClient));
                }

                else
                {
                    pMainThreadParent.Invoke(ClientConnectedEvent, new object[] { new PixelServerClientEventArgs(serverClient)});
                }
			}
        }

        public event PixelServerClientEventHandler ClientConnected
        {
            add { ClientConnectedEvent = (PixelServerClientEventHandler)Delegate.Combine(ClientConnectedEvent, value); }
            remove { ClientConnectedEvent = (PixelServerClientEventHandler)Delegate.Remove(ClientConnectedEvent, value); }
		}
        #endregion

        #region PixelServer ClientDisconnected event

		event PixelServerClientEventHandler ClientDisconnectedEvent;

        /// <summary>
        /// Called from PixelServerClient.Dispose, either on the client's own thread or on the
        /// thread that called Stop.
        /// </summary>
        internal void RaiseClientDisconnected(PixelServerClient serverClient) 
        {
            if (ClientDisconnectedEvent != null)
			{
                if (pMainThreadParent == null)
                {
                    ClientDisconnectedEvent(new PixelServerClientEventArgs(serverClient));
                }

                else
                {
                    pMainThreadParent.Invoke(ClientDisconnectedEvent, new object[] { new PixelServerClientEventArgs(serverClient)});
                }
			}
        }

        public event PixelServerClientEventHandler ClientDisconnected
        {
            add { ClientDisconnectedEvent = (PixelServerClientEventHandler)Delegate.Combine(ClientDisconnectedEvent, value); }
            remove { ClientDisconnectedEvent = (PixelServerClientEventHandler)Delegate.Remove(ClientDisconnectedEvent, value); }
		}
        #endregion

        #region Component Designer generated code
        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if(disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);           
        }

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
        }
        #endregion
    }
}
