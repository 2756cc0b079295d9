using System;
using System.Text;
using System.Net.Sockets;
using System.Threading;
using System.IO;

namespace talmeTor.Chameleon
{
    /// <summary>
    /// This class does the work of connecting.
    /// </summary>
    public class Connection : Transport, IDisposable
    {
        bool is_disposed = false;

        Socket m_ClientSocket = null;
        NetworkStream m_NetworkStream = null;
        StreamReader m_Reader = null;
        StreamWriter m_Writer = null;
        Wrapper m_Wrapper = null;
        Log m_Log = null;                         //logger object pointer. can be for client or server socket connect
        ServerSocketListener m_Listener = null;   //listener pointer. should be non-null on the server end (callback).
        Thread talkThread   = null;
       
        /// <summary>
        /// Leaves the socket, streams and wrapper null, and starts no read thread.
        /// </summary>
        public Connection()
        {
        }


        /// <summary>
        /// Builds the streams over an already connected socket and starts reading at once. Setup
        /// failures are logged through ErrorEvent, then passed to ChameleonException as text.
        /// </summary>
        public Connection(Socket clientSocket, Wrapper aWrapper, ServerSocketListener aListener, Log aLog)
        {
            m_ClientSocket = clientSocket;
            m_Wrapper = aWrapper;
            m_Listener = aListener;
            m_Log = aLog;
            try {
                m_NetworkStream = new NetworkStream(m_ClientSocket);
                // StreamReader and StreamWriter default to UTF-8 encoding over the network stream.
                m_Reader = new StreamReader(m_NetworkStream);
                m_Writer = new StreamWriter(m_NetworkStream);
                // Started last because Run uses m_Reader and m_Wrapper, which must already be set.
                StartReadThread();
            } catch(IOException e) {
                ErrorEvent(e, "Error while getting socket streams");
                ChameleonException.ThrowChameleonException(e.ToString());
            } catch(Exception e){
                ErrorEvent(e, "Generic Error.");
                ChameleonException.ThrowChameleonException(e.ToString());
            }
        }

        ~Connection()
        {
            // Finalizer calls Dispose(false)
            Dispose(false);
        }

        public void Dispose()
        {
            // Call Dispose with true.
            Dispose(true);
            // Take yourself off of the finalization queue
            // to prevent finalization code for this object
            // from executing a second time.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only the disposing path closes anything; the finalizer path just marks the object
        /// disposed. The read thread is aborted before the reader, writer, stream and socket it
        /// uses are closed.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if(!is_disposed)
            {
                if(disposing)
                {
                    try
                    {
                        StopReadThread();
                        if(null != m_Reader) m_Reader.Close();
                        if(null != m_Writer) m_Writer.Close();
                        if(null != m_NetworkStream) m_NetworkStream.Close();
                        if(null != m_ClientSocket) m_ClientSocket.Close();
                    }
                    catch (Exception e)
                    {
                        ErrorEvent(e, "Error closing socket");
                    }
                }

                is_disposed = true;
            }
        }

        private void StartReadThread()
        {
            talkThread = new Thread(new ThreadStart(Run));
            // A background thread does not keep the process running once the foreground threads
            // end.
            talkThread.IsBackground = true;
            talkThread.Start();
        }

        private void StopReadThread()
        {
            if (talkThread != null)
            {
                // Abort raises ThreadAbortException inside Run, whose handler logs it through
                // ErrorEvent.
                talkThread.Abort();
                talkThread = null;
            }
        }

        /// <summary>
        /// Read loop that runs on talkThread. Each read is appended to hl7, which keeps growing
        /// across reads. The whole accumulated buffer goes to the wrapper together with this
        /// connection.
        /// </summary>
        public void Run()
        {
            int hl7Length        = 0;
            int totalDataSize    = 0;
            // Counts characters, not bytes, since it sizes the StreamReader read.
            int readbuffer_size  = 1472;
            
            Char[] readbuffer    = new Char[readbuffer_size];
            StringBuilder hl7    = new StringBuilder();

            // Fired on the read thread, before the first read.
            ClientConnectEvent();
            
            try
            {
                //start reading
                while(true)
                {
                    hl7Length = m_Reader.Read(readbuffer, 0, readbuffer_size);

                    // A zero-length read means the remote side closed the stream. It raises the
                    // disconnect event and ends the loop.
                    if(0 != hl7Length)
                    {
                        // Must run before the string is built so null characters never reach hl7.
                        // For example, "A\0B" becomes "A B".
                        GetDataWithoutNullChars(readbuffer, hl7Length);
                        
                        // Only the hl7Length characters from this read are used; the rest of the
                        // buffer holds older data.
                        String hl7Portion = new String(readbuffer,0,hl7Length);
                        hl7.Append(hl7Portion);
                        totalDataSize += m_Wrapper.CheckForMessage(hl7, this);
                    }
                    else
                    {
                        ClientDisconnectEvent();
                        break;
                    }
                }
            }
            catch (IOException e)
            {
                SocketException socketException = e.InnerException as SocketException;

                // A connection reset is handled as the remote side closing, the same as a
                // zero-length read. Any other I/O failure is logged as an error, which ends this
                // thread.
                if(null != socketException && (int)SocketError.ConnectionReset == socketException.ErrorCode)
                {
                    ClientDisconnectEvent();
                    Println("Remote connection has closed.");
                }
                else
                {
                    ErrorEvent(e, "Error streaming data.");
                }
            }
            catch(ThreadAbortException e)
            {
                ErrorEvent(e, "Thread Abort operation.");
            }
            catch(Exception e)
            {
                ErrorEvent(e, "Generic Error.");
            }
        }

        /// Send a message down to the socket.  Assumes the messageData
        /// is a complete message.
        public void SendMessage(string messageData)
        {
            try {
                // AddWrapper adds the framing, and Flush pushes the buffered text onto the socket
                // at once. A write failure is logged, then thrown to the caller as a
                // ChameleonException.
                m_Writer.Write(m_Wrapper.AddWrapper(messageData));
                m_Writer.Flush();
                GC.KeepAlive(this);
            } catch(Exception e) {
                ErrorEvent(e,"Winsock write error");
                ChameleonException.ThrowChameleonException(e.ToString());
            }
        }

        /// <summary>
        /// if you provide a logger object, this writes the exception to it.
        /// if not, we pump it to the console so you can tell!
        /// </summary>
        protected void ErrorEvent(Exception ex, String description)
        {
            // Without a logger, the text goes to the console with no trailing newline.
            if(m_Log != null){
                m_Log.Println(ex.ToString() + " : " + description);
                GC.KeepAlive(this);
            }else {
                Console.Write(ex.ToString() + " : " + description);
                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// The Read method of the StreamReader class reads up to 1472
        /// characters into a character array.  If '\0' characters
        /// are passed into a System.String, they will cause the
        /// comparison of the string to the contents of a file to
        /// fail.  This method was written to prevent the '\0'
        /// characters from entering the stream.  Space characters
        /// are written in their place.
        /// </summary>
        /// <param name="buffer">The buffer filled by Run().</param>
        /// <param name="countOfCharacter">Amount of actual buffer with data.  This allows the method to step through the read part of the buffer setting the '\0' characters to ' ' characters.</param>
        private void GetDataWithoutNullChars(char[] buffer, int countOfCharacter)
        {
            // Only the part filled by the last read is scanned.
            for(int i = 0; i < countOfCharacter; i++)
            { 
                if ('\0' == buffer[i])
                {
                    buffer[i] = ' ';
                }
            }
        }


        /// <summary>
        /// utility method to pass out console println if we have input object.
        /// </summary>
        protected void Println(String description)
        {
            if(m_Log != null){
                m_Log.Println(description);
            }
            GC.KeepAlive(this);
        }

        /// <summary>
        /// stop the active socket
        /// </summary>
        protected void CloseSocket()
        {
            try {
                // The disconnect event fires before Close, so the listener still gets the open
                // socket. Only IOException is caught here.
                ClientDisconnectEvent();
                m_ClientSocket.Close();
            } catch(IOException e) {
                ErrorEvent(e,"Error closing socket");
            }
        }

        ///  if a listener exists, pass it down the stream using event method
        /// of passing the socket state.
        protected void ClientConnectEvent()
        {
            // Does nothing when no listener is set.
            if( null != m_Listener ){
                m_Listener.OnClientConnect(m_ClientSocket);
                GC.KeepAlive(this);
            }
        }

        /// if a listener exists, pass it down the stream using event method of passing
        /// the socket state.
        protected void ClientDisconnectEvent()
        {
            if( null != m_Listener){
                m_Listener.OnClientDisconnect(m_ClientSocket);
            }
        }

        public void AddServerSocketListener(ServerSocketListener aListener)
        {
            // The constructor has already started the read thread, so a listener added here may
            // miss the connect event.
            m_Listener = aListener;
            GC.KeepAlive(this);
        }
    }
}
