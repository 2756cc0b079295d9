/*
 * Opens a TCP client connection when constructed, wraps the socket in a network stream with a
 * reader and a writer, and starts a background thread that keeps reading text and passes it to the
 * wrapper to find Chameleon messages. Outgoing messages go through the wrapper and the same
 * stream. The listener and log are optional: the listener is told of connect and close, and errors
 * go to the log or, without one, to the console. Dispose stops the read thread before closing the
 * reader, writer, stream and socket.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace talmeTor.Chameleon
{

	public class TransportTcpIpClient : Transport, IDisposable
	{
		private int m_Port;
		private string m_Host;

		// default port
		private const int      DEFAULT_PORT = 8080;


		// disposability pattern
		private bool is_disposed = false;


		// delegate classes
		private Wrapper            m_Wrapper   = null;
		private Log                m_Log       = null;
		private ClientSocketListener    m_Listener  = null;

		private Socket             m_SocketConnect = null;
		private Thread             talkThread      = null;

		// stream read/write from SocketConnect
		private NetworkStream m_NetworkStream  = null;
		private StreamReader  m_StreamReader   = null;
		private StreamWriter  m_StreamWriter   = null;

		public TransportTcpIpClient(int port, string host, Wrapper aWrapper, ClientSocketListener aListener, Log aLog)
		{
			// A port of 0 selects DEFAULT_PORT, so 0 becomes 8080; any other value is used as
			// given.
			m_Port             = (port == 0) ? DEFAULT_PORT: port;
			m_Host             = host;
			m_Wrapper          = aWrapper;
			m_Listener         = aListener;
			m_Log              = aLog;

			try
			{
				// Only the first address returned by DNS is used, and the socket below is created
				// for IPv4.
				IPEndPoint host_endpoint = new IPEndPoint(Dns.Resolve(m_Host).AddressList[0], m_Port);
				m_SocketConnect      = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
				m_SocketConnect.Blocking = true;

				m_SocketConnect.Connect(host_endpoint);
				// The listener is told of the connection before the streams exist and before any
				// reading starts.
				ConnectEvent();

				m_NetworkStream    = new NetworkStream(m_SocketConnect);
				m_StreamReader     = new StreamReader(m_NetworkStream);
				m_StreamWriter     = new StreamWriter(m_NetworkStream);

				// The thread starts last because Run reads through m_StreamReader, which must
				// already be assigned.
				StartReadThread();
			}
			catch(SocketException x)
			{
				// Each failure is logged, the socket is closed if it was created, and the error is
				// rethrown as a ChameleonException, so the constructor never returns a half-built
				// client.
				ErrorEvent(x, "Error creating socket");
				if(m_SocketConnect != null) m_SocketConnect.Close();
				ChameleonException.ThrowChameleonException(x.ToString());
			}
			catch(Exception x)
			{
				ErrorEvent(x, "Generic Error");
				if(m_SocketConnect != null) m_SocketConnect.Close();
				ChameleonException.ThrowChameleonException(x.ToString());
			}
		}

		~TransportTcpIpClient()
		{
			Dispose(false);
		}

		/// <summary>
		/// IDisposable methods
		/// </summary>
		///
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// IDisposable implementation
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			// Check to see if Dispose has already been called.
			if(!this.is_disposed)
			{
				// If disposing equals true, dispose all managed
				// and unmanaged resources.
				if(disposing)
				{
					StopReadThread();
					if(m_StreamReader != null) m_StreamReader.Close();
					if(m_StreamWriter != null) m_StreamWriter.Close();
					if(m_NetworkStream != null) m_NetworkStream.Close();
					if(m_SocketConnect != null) m_SocketConnect.Close();
				}
			}
			// The finalizer path also lands here but releases nothing, because every close call
			// sits under the disposing branch.
			is_disposed = true;
		}

		private void StartReadThread()
		{
			talkThread = new Thread(new ThreadStart(this.Run));
			talkThread.IsBackground = true;
			talkThread.Start();
		}
		private void StopReadThread()
		{
			if(talkThread != null)
			{
				Println("Stop Reading from port" + m_Port);
				// Aborting raises ThreadAbortException inside Run, which is caught there and only
				// logged.
				talkThread.Abort();
				talkThread = null;
			}
		}

		/// <summary>
		/// Run() is the thread code that continuously reads from the socket
		/// to check for new Chameleon messages.
		/// </summary>
		/// 
		public void Run()
		{
			// Each read takes at most 1472 characters.
			char[] bufRead = new char[1472];
			// Text accumulates here across reads, and the whole buffer is handed to
			// CheckForMessage after every read.
			StringBuilder buffer = new StringBuilder();
			// count the messages that we discover in each read.
			int count = 0;

			try
			{
				while (true)
				{
					int bufSize = m_StreamReader.Read (bufRead, 0, bufRead.Length);
					string tempString;
					// A read of 0 characters means the peer closed the connection, so the listener
					// is told and the loop ends.
					if (0 != bufSize)
					{
						tempString = new string(bufRead, 0, bufSize);
						buffer.Append(tempString);
						count += m_Wrapper.CheckForMessage(buffer, this);
					}
					else
					{
						CloseClientEvent();
						break;
					}
				}
			}
			catch(System.Threading.ThreadAbortException)
			{
				Println("Thread Abort operation.");
			}
			catch(IOException)
			{
				// A read error is treated like a close, so the listener still receives
				// OnCloseClient.
				Println("Error reading data.");
				CloseClientEvent();
			}
			catch(Exception x)
			{
				ErrorEvent(x, "Generic Error.");
			}
		}

		/// <summary>
		/// sendMessage sending the message to the peer.
		/// </summary>
		/// <param name="messageData">the message string.</param>
		/// <remarks>sends a message, prepending the message with the wrapper</remarks>
		public void SendMessage(string messageData)
		{
			try
			{
				m_StreamWriter.Write( m_Wrapper.AddWrapper (messageData));
				// StreamWriter buffers its output, so Flush is needed to put the wrapped message
				// on the socket right away.
				m_StreamWriter.Flush();
			}
			catch(SocketException x)
			{
				ErrorEvent(x, "Winsock write error");
				ChameleonException.ThrowChameleonException(x.ToString());
			}
			catch(IOException x)
			{
				ErrorEvent(x, "Write Error.");
				ChameleonException.ThrowChameleonException(x.ToString());
			}
			catch(Exception x)
			{
				ErrorEvent(x, "Generic Exception.");
				ChameleonException.ThrowChameleonException(x.ToString());
			}
			GC.KeepAlive(this);
		}

		private void Println(string description)
		{
			if (m_Log != null)
			{
				m_Log.Println(description);
			}
			GC.KeepAlive(this);
		}

		private void ConnectEvent()
		{
			if (m_Listener != null)
			{
				m_Listener.OnConnect(m_SocketConnect);
			}
			GC.KeepAlive(this);

		}

		private void ErrorEvent(Exception ex, string description)
		{
			if ( m_Log != null)
			{
				m_Log.Println(ex.ToString() + " : " + description);
			}
			else 
			{
				Console.WriteLine(ex.ToString() + " : " + description);
			}
			GC.KeepAlive(this);
		}

		private void CloseClientEvent()
		{
			if (m_Listener != null)
			{
				m_Listener.OnCloseClient(m_SocketConnect);
			}
		}

		/// <summary>
		/// This replaces the current listener rather than adding one; only one listener is held at
		/// a time.
		/// </summary>
		public void AddClientSocketListener(ClientSocketListener aListener)
		{
			m_Listener = aListener;
			GC.KeepAlive(this);
		}
		public void AddLog(Log aLog)
		{
			m_Log = aLog;
			GC.KeepAlive(this);
		}
	}
}
