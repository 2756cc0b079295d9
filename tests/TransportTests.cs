/*
 * Tests the managed TCP transports, which frame messages through WrapperLlp and pass each one to
 * an engine's ParseMessage. AnsweringEngine queues every message it gets and, when Answer is set,
 * replies through the transport the message came in on. SocketEvents queues one string per
 * listener callback so tests can check their order. Ports come from FreePort or from a listener
 * bound to port 0.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace talmeTor.Chameleon.Tests
{
	/// <summary>An engine as a caller writes one: it records each message and may answer it.</summary>
	public class AnsweringEngine : Engine
	{
		public readonly BlockingCollection<string> Received = new BlockingCollection<string>();
		public bool Answer;

		public override void ParseMessage(string flatwire, Transport aTransport)
		{
			Received.Add(flatwire);
			// The "ACK:" prefix lets the test tell the reply from the request; the transport adds
			// the framing.
			if (Answer)
				aTransport.SendMessage("ACK:" + flatwire);
		}
	}

	public class SocketEvents : ServerSocketListener, ClientSocketListener
	{
		public readonly BlockingCollection<string> Events = new BlockingCollection<string>();

		public string Next()
		{
			return Wire.Take(Events);
		}

		public void OnAccept() { Events.Add("accept"); }
		public void OnListen(int portNumber) { Events.Add("listen:" + portNumber); }
		public void OnCloseServer(int portNumber) { Events.Add("close server"); }
		public void OnClientConnect(Socket clientSocket) { Events.Add("client connect"); }
		public void OnClientDisconnect(Socket clientSocket) { Events.Add("client disconnect"); }
		public void OnConnect(Socket clientSocket) { Events.Add("connect"); }
		public void OnCloseClient(Socket clientSocket) { Events.Add("close client"); }
	}

	public class TransportTests
	{
		static int FreePort()
		{
			// Binding to port 0 lets the system pick a free port, which is read and then released
			// for the server under test.
			TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			int port = ((IPEndPoint)probe.LocalEndpoint).Port;
			probe.Stop();
			return port;
		}

		/// <summary>
		/// True once connecting to the port throws SocketException.
		/// </summary>
		static bool Refused(int port)
		{
			try
			{
				new TcpClient("127.0.0.1", port).Close();
				return false;
			}
			catch (SocketException)
			{
				return true;
			}
		}

		[Fact]
		public void ManagedServerAnswersThroughTheEngine()
		{
			AnsweringEngine engine = new AnsweringEngine { Answer = true };
			WrapperLlp wrapper = new WrapperLlp();
			wrapper.SetEngine(engine);
			SocketEvents events = new SocketEvents();
			int port = FreePort();
			ListLog log = new ListLog();
			TransportTcpIpServer server = new TransportTcpIpServer(port, wrapper, events, log);
			// The constructor starts listening at once and reports it through OnListen.
			Assert.Equal("listen:" + port, events.Next());

			using (TcpClient raw = new TcpClient("127.0.0.1", port))
			{
				Assert.Equal("accept", events.Next());
				Assert.Equal("client connect", events.Next());
				// Two frames arrive in one write; the wrapper splits them, and the engine gets
				// each one in order.
				Wire.Write(raw.GetStream(), "\u000BMSH|1\u001C\r\u000BMSH|2\u001C\r");
				Assert.Equal("MSH|1", Wire.Take(engine.Received));
				Assert.Equal("MSH|2", Wire.Take(engine.Received));
				// Each framed reply is 1 + 9 + 2 = 12 bytes, so 24 bytes for both.
				Assert.Equal("\u000BACK:MSH|1\u001C\r\u000BACK:MSH|2\u001C\r", Wire.Read(raw.GetStream(), 24));
			}
			// Closing the client at the end of the using block is reported as a disconnect.
			Assert.Equal("client disconnect", events.Next());

			// Close, then Dispose, each with a client still connected.
			TcpClient second = new TcpClient("127.0.0.1", port);
			Assert.Equal("accept", events.Next());
			Assert.Equal("client connect", events.Next());
			// Close with a client still attached stops the listener and reports "close server".
			server.Close();
			Assert.Equal("close server", events.Next());
			// Run ends with "Winsock error." when Accept was waiting as the socket closed, or with
			// "Generic Error." when it called Accept afterwards; both lines name Run.
			Assert.True(SpinWait.SpinUntil(() => log.Has("TransportTcpIpServer.Run"), 5000));
			server.Dispose();
			second.Close();

			port = FreePort();
			server = new TransportTcpIpServer(port, wrapper, new SocketEvents(), log);
			using (TcpClient raw = new TcpClient("127.0.0.1", port))
			{
				// Dispose with a connection still open; within five seconds the port refuses
				// connections.
				server.Dispose();
				Assert.True(SpinWait.SpinUntil(() => Refused(port), 5000));
			}
		}

		[Fact]
		public void ManagedClientSendsAndReceives()
		{
			AnsweringEngine engine = new AnsweringEngine();
			WrapperLlp wrapper = new WrapperLlp();
			wrapper.SetEngine(engine);
			SocketEvents events = new SocketEvents();
			TcpListener peer = new TcpListener(IPAddress.Loopback, 0);
			peer.Start();
			int port = ((IPEndPoint)peer.LocalEndpoint).Port;

			TransportTcpIpClient client = new TransportTcpIpClient(port, "127.0.0.1", wrapper, events, new ListLog());
			// The client connects in its constructor, and the peer's backlog holds that connection
			// until AcceptTcpClient takes it.
			Assert.Equal("connect", events.Next());
			using (TcpClient accepted = peer.AcceptTcpClient())
			{
				client.SendMessage("MSH|3");
				// SendMessage frames the text: 1 + 5 + 2 = 8 bytes.
				Assert.Equal("\u000BMSH|3\u001C\r", Wire.Read(accepted.GetStream(), 8));
				Wire.Write(accepted.GetStream(), "\u000BMSA|AA\u001C\r");
				Assert.Equal("MSA|AA", Wire.Take(engine.Received));
			}
			// The peer closing its socket at the end of the using block is reported as "close
			// client".
			Assert.Equal("close client", events.Next());
			client.Dispose();
			peer.Stop();

			// With the peer stopped, the connect in the constructor fails as a ChameleonException.
			Assert.Throws<ChameleonException>(() => new TransportTcpIpClient(port, "127.0.0.1", wrapper, events, new ListLog()));
		}

		[Fact]
		public void ThreadProceduresLogTheirFailuresAndEnd()
		{
			// Each Run is a thread procedure: what fails in it is logged, and nothing is rethrown
			// on a thread where no caller could catch it.
			new Connection().Run();

			int port = FreePort();
			ListLog log = new ListLog();
			TransportTcpIpServer server = new TransportTcpIpServer(port, new WrapperLlp(), null, log);
			System.Exception thrown = null;
			// server.Run is called again on a second thread while the server's own thread runs;
			// Close must end it without anything escaping it.
			Thread second = new Thread(() => { try { server.Run(); } catch (System.Exception e) { thrown = e; } });
			second.Start();
			server.Close();
			Assert.True(second.Join(5000));
			Assert.Null(thrown);
			server.Dispose();

			TcpListener peer = new TcpListener(IPAddress.Loopback, 0);
			peer.Start();
			TransportTcpIpClient client = new TransportTcpIpClient(((IPEndPoint)peer.LocalEndpoint).Port, "127.0.0.1", new WrapperLlp(), null, log);
			client.Dispose();
			// Run after Dispose returns instead of throwing.
			client.Run();
			peer.Stop();
		}
	}
}
