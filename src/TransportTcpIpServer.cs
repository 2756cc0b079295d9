using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace talmeTor.Chameleon {

    /// <summary><para>
    /// TransportTcpIpServer is a TCP/IP transport service.
    ///
    /// Upon being asked to listen, a new thread is spawned to accept client connections until told to stop
    /// listening. Upon accepting a client connection, a Connection is created for the client connection.
    /// </para></summary>
    public class TransportTcpIpServer : IDisposable {
        private const char LINE_FEED = '\n';    // The character signalling the end of a line
        private const int DEFAULT_PORT = 8080;  // The default IP port

        private bool is_disposed;               // For Disposable interface - disposal flag
        private int m_Port;                     // The IP port for the server to listen on

        private Wrapper m_Wrapper = null;       // The wrapper for providing system calls e.g. for the command
        private Log m_Log = null;               // The logger - NOTE: Allows null implementation for logging
        private ServerSocketListener m_Listener = null; // Listener interface for IP events on the server socket
        private Socket m_SocketListen = null;   // The socket used to listen for incoming client requests on the server socket
        private Thread listenThread = null;     // The thread to service incoming client requests on the server socket

        //______________________________________________________________________
        /// <summary>Constructor.
        /// <para>
        /// Sets up the Socket for the server and listens if successful. An exception
        /// is thrown if the Socket could not be created with reason.
        /// </para></summary>
        /// <param name="port">The TCP/IP port on which to listen for client connections</param>
        public TransportTcpIpServer(int port, Wrapper aWrapper, ServerSocketListener aListener, Log aLog) {
            // Set the member variables so events can be properly written to the appropriate log
            m_Port = (port == 0 ? DEFAULT_PORT : port);
            m_Wrapper = aWrapper;
            m_Listener = aListener;
            m_Log = aLog;

            // Open the socket to listen for connections
            try {
                // This fires before Bind, so the listener is told about the port even when binding
                // then fails and construction throws.
                ListenEvent();

                // Setup the socket to listen for a connection request
                IPEndPoint localEndPoint = new IPEndPoint(IPAddress.Any, m_Port);

                m_SocketListen = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                m_SocketListen.Blocking = true;

                // If the port cannot be bound, the SocketException goes to the handler below and
                // the constructor throws, so no instance is returned.
                m_SocketListen.Bind(localEndPoint);
                m_SocketListen.Listen(0);

                // Start the listen thread to service connection requests
                StartListenThread();
            }
            catch (SocketException se) {
                System.Console.Write("Socket Error on port {0}: {1}", m_Port.ToString(), se.ToString());
                ErrorEvent(se, "Error creating socket on port " + m_Port.ToString());
                if(m_SocketListen != null) m_SocketListen.Close();
                ChameleonException.ThrowChameleonException(se.ToString());
            }
            catch (Exception e) {
                ErrorEvent(e, "Generic Error");
                if(m_SocketListen != null) m_SocketListen.Close();
                ChameleonException.ThrowChameleonException(e.ToString());
            }
        }

        //______________________________________________________________________
        /// <summary>Destructor.
        /// <para>
        /// This non-deterministic implementation handles the safety net IDisposable
        /// implementation.
        ///
        /// In cases where Dispose is not called, this is called by the garbage collector.
        /// Therefore, note that the garbage collector does not call Close, it should not
        /// be relied upon to close the attached Socket for example.
        /// </para></summary>
        ~TransportTcpIpServer() {
            // Passing false skips the thread and socket cleanup.
            Dispose(false);
        }


        /// <summary>IDisposable Interface Implementation.
        /// <para>
        /// This implementation allows instances of TransportTcpIpServer to be treated as an IDisposable object,
        /// and to be closed when no longer needed. Per the IDisposable interface specifications this method calls
        /// TransportTcpIpServer.Dispose(bool) with disposing==true to indicate deterministic execution - see
        /// TransportTcpIpServer.~TransportTcpIpServer() above for non-deterministic execution and
        /// TransportTcpIpServer.Dispose(bool) below for the essence of the IDisposable implementation.
        /// </para></summary>
        public void Dispose() {
            Dispose(true);
            // Dispose has already released everything, so the finalizer need not run.
            GC.SuppressFinalize(this);
        }


        /// <summary>Implementation of IDisposable interface containing deterministic and non-deterministic release
        /// of resources.
        /// <para>
        /// This implementation holds a bool is_disposed flag, meaning that in cases where Dispose is
        /// called that it will not cleanup an already released object. It allows for referencing
        /// the dispose call a couple different ways including via non-deterministic release of resources through
        /// the TransportTcpIpServer destructor - note that the Socket is only closed on deterministic release,
        /// so the destructor should not be relied upon to do so.
        /// </para></summary>
        /// <param name="disposing">Identifies deterministic (true) or non-deterministic (false) release of resources.</param>
        protected virtual void Dispose(bool disposing) {
            // A repeated Dispose call, or the finalizer after Dispose, does nothing.
            if(!is_disposed) {
                // Only deterministic disposal stops the thread and closes the socket; the
                // finalizer path only sets the flag.
                if(disposing) {
                    // Release managed resources Owned:
                    StopListenThread();

                    if(m_SocketListen != null) {
                        m_SocketListen.Close();
                    }
                }

                is_disposed = true;
            }
        }


        /// <summary>
        /// Start the process to listen for incoming client requests by spawning the server service thread.
        /// </summary>
        private void StartListenThread() {

            listenThread = new Thread(new ThreadStart(this.Run));
            // A background thread does not keep the process alive after the foreground threads
            // end.
            listenThread.IsBackground = true;
            listenThread.Start();
        }


        /// <summary>
        /// Stop the process to listen for incoming client requests by stopping the server service thread.
        ///
        /// <para>
        /// Note the thread is aborted as the socket may remain blocked depending
        /// on the state of the client(s) when the thread is ended.
        /// </para></summary>
        private void StopListenThread() {
            if(listenThread != null) {
                Println("Stop Listening on port" + m_Port);
                // The abort surfaces in Run as ThreadAbortException, which Run handles, and its
                // finally block closes the listening socket.
                listenThread.Abort();
                listenThread = null;
            }
        }

        /// <summary>
        /// The heart of the TransportTcpIpServer. This listens for connections at the specified port and
        /// then creates a Connection to handle a given client when one is accepted.
        /// </summary>
        public void Run() {
            Socket socketWorker = null;

            try {
                while(true) {
                    // The socket is blocking, so this waits until a client connects; the loop ends
                    // only through an exception.
                    socketWorker = m_SocketListen.Accept();

                    AcceptEvent(socketWorker);
                    // The Connection is not kept here, and the loop goes straight back to Accept
                    // for the next client.
                    Connection connection = new Connection(socketWorker, m_Wrapper, m_Listener, m_Log);
                }
            }
            catch(ThreadAbortException) {
                // The runtime re-raises ThreadAbortException when this catch ends, and the finally
                // block still runs.
                Println("Thread Abort operation.");  // Not really an error per se
            }
            catch(SocketException se) {
                ErrorEvent(se, "Winsock error.");

                // This code leaves the loop with socketWorker cleared, so the finally block
                // neither closes it nor raises the close event. The error is only logged: this is
                // the listen thread, where nothing could catch a rethrow.
                if(se.ErrorCode == (int)SocketError.Interrupted) {
                    socketWorker = null;
                    System.Console.Write("Socket closed by the client.");
                }
            }
            catch(Exception e) {
                ErrorEvent(e, "Generic Error.");
            }
            finally {
                // Runs on every exit from Run, including an abort from StopListenThread, so the
                // listening socket is closed even when Dispose or Close has already closed it.
                m_SocketListen.Close();

                // socketWorker holds only the most recently accepted client, so the close event
                // fires here only if at least one client was accepted and it was not cleared
                // above.
                if(socketWorker != null) {
                    socketWorker.Close();
                    CloseServerEvent();
                }
            }
        }

        /// <summary>
        /// Event notification for implementations headed by interface talmeTor.Chameleon.Log.
        /// </summary>
        /// <param name="description">The string to be printed to the logging interface</param>
        protected void Println(string description) {
            if(m_Log != null) {
                m_Log.Println(description);
            }
            // Keeps this instance reachable until the hook call has returned.
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Event notification for implementations headed by interface talmeTor.Chameleon.ServerSocketListener.
        /// </summary>
        /// <param name="clientSocket">The client Socket accepted - Use Socket.Accept when calling</param>
        protected void AcceptEvent(Socket clientSocket) {
            if(m_Listener != null) {
                m_Listener.OnAccept();
            }
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Event notification for implementations headed by interface talmeTor.Chameleon.ServerSocketListener.
        /// </summary>
        protected void ListenEvent() {
            if(m_Listener != null) {
                m_Listener.OnListen(m_Port);
            }
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Event notification of an error.
        /// </summary>
        /// <param name="ex">The .NET Exception received</param>
        protected void ErrorEvent(Exception ex, string description) {
            if(m_Log != null) {
                m_Log.Println(ex.ToString() + " : " + description);
            }
            else {
                System.Console.Write(ex.ToString() + " : " + description);
            }
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Event notification for implementations headed by interface talmeTor.Chameleon.ServerSocketListener.
        /// </summary>
        protected void CloseServerEvent() {
            if(m_Listener != null) {
                m_Listener.OnCloseServer(m_Port);
            }
        }

        //______________________________________________________________________

        /// <summary><para>
        /// Close the server socket and notify the listener.
        /// </para></summary>
        public void Close() {
            try {
                // This does not stop the listen thread; Run's blocking Accept fails once the
                // socket closes, and Run's handlers take over.
                m_SocketListen.Close();
            }
            catch(Exception e) {
                Println(e.StackTrace);
                ErrorEvent(e, "Error closing server socket");
            }
            finally {
                // The listener is told the server closed even if closing the socket threw.
                CloseServerEvent();
            }
        }


        //______________________________________________________________________
        /// <summary><para>
        /// AddServerSocketListener - populates the ServerSocketListener interface in this class
        /// </para></summary>
        public void AddServerSocketListener(ServerSocketListener aListener) {
            m_Listener = aListener;
            GC.KeepAlive(this);
        }


        /// <summary><para>
        /// AddLog - populates the Log interface in this class
        /// </para></summary>
        public void AddLog(Log aLog) {
            m_Log = aLog;
            GC.KeepAlive(this);
        }


        /// <summary>
        /// Setting this after construction does not rebind the socket; it only changes the port
        /// reported to the listener. Unlike the constructor, it stores 0 as given.
        /// </summary>
        public int Port {
            get { return m_Port; }
            set { m_Port = value; }
        }
    }
}
