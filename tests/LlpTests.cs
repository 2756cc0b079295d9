/*
 * Tests the native LLP server and client against raw TCP sockets and against each other, along
 * with printable text, the translation encoding and the licence object. Handlers registered by
 * Listening push one string per event into a BlockingCollection, and Next waits up to five seconds
 * for each one. The field last keeps the connection from the latest connect or message event so
 * tests can answer on it. All tests in the class share the MessageLoop fixture, which runs the
 * native loop on a background thread until the class is done.
 */
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace talmeTor.Chameleon.Tests
{
	/// <summary>Waits and raw socket reads and writes, shared by the network tests.</summary>
	public static class Wire
	{
		/// <summary>
		/// ISO-8859-1 maps each character up to U+00FF to one byte, so string lengths here equal
		/// byte counts on the wire.
		/// </summary>
		static readonly Encoding Bytes = Encoding.GetEncoding("ISO-8859-1");

		public static string Take(BlockingCollection<string> items)
		{
			string item;
			Assert.True(items.TryTake(out item, 5000), "nothing came");
			return item;
		}

		/// <summary>Reads count bytes, or fewer when the peer closes first.</summary>
		public static string Read(NetworkStream stream, int count)
		{
			byte[] buffer = new byte[count];
			// n starts at 1 only to enter the loop; a Read that returns 0 means the peer closed,
			// which ends the loop with fewer bytes.
			int done = 0, n = 1;
			stream.ReadTimeout = 5000;
			while (done < count && n > 0)
				done += n = stream.Read(buffer, done, count - done);
			return Bytes.GetString(buffer, 0, done);
		}

		public static void Write(NetworkStream stream, string text)
		{
			byte[] bytes = Bytes.GetBytes(text);
			stream.Write(bytes, 0, bytes.Length);
		}
	}

	/// <summary>Runs the one native message loop on a thread of its own for the tests below.</summary>
	public class MessageLoop : IDisposable
	{
		/// <summary>
		/// A separate server instance whose only use is to stop the loop that the thread runs
		/// through the static RunMessageLoop.
		/// </summary>
		readonly LlpServer stopper = new LlpServer();
		readonly Thread thread = new Thread(LlpServer.RunMessageLoop);

		public MessageLoop()
		{
			// A background thread does not keep the process alive if the loop never stops.
			thread.IsBackground = true;
			thread.Start();
		}

		public void Dispose()
		{
			stopper.StopMessageLoop();
			// The fixture fails if the loop has not ended within five seconds.
			Assert.True(thread.Join(5000));
			stopper.Dispose();
		}
	}

	public class LlpTests : IClassFixture<MessageLoop>
	{
		readonly BlockingCollection<string> events = new BlockingCollection<string>();
		LlpConnection last;

		string Next()
		{
			return Wire.Take(events);
		}

		LlpServer Listening()
		{
			LlpServer server = new LlpServer();
			server.ClientConnected += (s, a, c) => { last = c; events.Add("connected"); };
			server.ClientDisconnected += (s, a, c) => events.Add("disconnected");
			server.MessageReceived += (s, a, c, m) => { last = c; events.Add("message:" + m); };
			server.DataIgnored += (s, a, c, d) => events.Add("ignored:" + d);
			// Listens on port 0; server.Port then reports the port actually bound, and clients
			// connect to that.
			server.StartListen(0);
			return server;
		}

		[Fact]
		public void NativeServerServesARawClient()
		{
			LlpServer server = Listening();
			Assert.True(server.IsListening);

			using (TcpClient raw = new TcpClient("127.0.0.1", server.Port))
			{
				NetworkStream stream = raw.GetStream();
				Assert.Equal("connected", Next());
				Assert.Equal("127.0.0.1", last.RemoteIpAddressAsString);
				// RemoteIpAddress is the four address bytes read as an int in machine byte order,
				// as BitConverter reads them.
				Assert.Equal(BitConverter.ToInt32(IPAddress.Loopback.GetAddressBytes(), 0), last.RemoteIpAddress);
				Assert.False(string.IsNullOrEmpty(last.RemoteHostName));
				// The server's Client list holds the single open connection, with the same Id as
				// the one in the event.
				Assert.Equal(1, server.Client.Count);
				Assert.Equal(last.Id, server.Client[0].Id);

				Wire.Write(stream, "junk");
				// Bytes outside any frame come through DataIgnored, not as a message.
				Assert.Equal("ignored:junk", Next());
				Wire.Write(stream, "\u000BMSH|1\u001C\r");
				Assert.Equal("message:MSH|1", Next());
				last.SendMessage("MSA|AA");
				// The reply is framed with 0x0B before it and 0x1C plus CR after it: 1 + 6 + 2 = 9
				// bytes.
				Assert.Equal("\u000BMSA|AA\u001C\r", Wire.Read(stream, 9));

				// Changed block strings apply to the next data on a connection that is already
				// open.
				server.HeaderBlock = "<";
				server.TrailerBlock = ">";
				Wire.Write(stream, "<hi>");
				Assert.Equal("message:hi", Next());

				server.DisconnectAllClients();
				Assert.Equal("disconnected", Next());
				// DisconnectAllClients closes the socket from the server side, so a read returns
				// zero bytes.
				Assert.Equal("", Wire.Read(stream, 1));
				Assert.Equal(0, server.Client.Count);
			}

			using (LlpServer other = new LlpServer())
				Assert.Throws<ChameleonException>(() => other.StartListen(server.Port));
			server.StopListen();
			Assert.False(server.IsListening);
			server.Dispose();
		}

		[Fact]
		public void NativeClientTalksToTheServer()
		{
			LlpServer server = Listening();
			LlpClient client = new LlpClient();
			client.Connected += (s, a) => events.Add("client connected");
			client.Closed += (s, a) => events.Add("client closed");
			client.MessageReceived += (s, a, m) => events.Add("client message:" + m);
			client.ErrorReceived += (s, a, d, c) => events.Add("client error:" + c);

			client.Connect("127.0.0.1", server.Port);
			// Server and client both report the connection, in no fixed order, so two events are
			// taken and the client's is looked for among them.
			Assert.Contains("client connected", new[] { Next(), Next() });
			Assert.True(client.IsConnected);
			client.SendMessage("MSH|2");
			Assert.Equal("message:MSH|2", Next());
			last.SendMessage("MSA|AA|2");
			Assert.Equal("client message:MSA|AA|2", Next());

			client.Disconnect();
			Assert.Contains("client closed", new[] { Next(), Next() });
			Assert.False(client.IsConnected);

			client.Connect("127.0.0.1", server.Port);
			Assert.Contains("client connected", new[] { Next(), Next() });
			server.DisconnectAllClients();
			Assert.Contains("client closed", new[] { Next(), Next() });

			client.Connect("127.0.0.1", server.Port);
			Assert.Contains("client connected", new[] { Next(), Next() });
			client.HardDisconnect();
			Assert.Contains("client closed", new[] { Next(), Next() });

			// The port is saved before Dispose, so the client then connects to a port with no
			// listener. That failure arrives as an ErrorReceived event with code 111, not as a
			// throw.
			int port = server.Port;
			server.Dispose();
			client.Connect("127.0.0.1", port);
			Assert.Equal("client error:111", Next());
			client.Dispose();
		}

		static void DisposeWrappedHandles()
		{
			AppDomain domain = AppDomain.CurrentDomain;
			// Wraps handles made in the default domain, in a domain where neither class has made
			// an instance of its own yet.
			new LlpServer((IntPtr)domain.GetData("server")).Dispose();
			new LlpClient((IntPtr)domain.GetData("client")).Dispose();
		}

		[Fact]
		public void WrappedHandlesDisposeBeforeAnyInstanceOfTheirOwn()
		{
			// A new domain has statics of its own, so no server or client has been made in it.
			AppDomainSetup setup = new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory };
			AppDomain fresh = AppDomain.CreateDomain("fresh", null, setup);
			using (LlpServer server = new LlpServer())
			using (LlpClient client = new LlpClient())
			{
				fresh.SetData("server", server.handle());
				fresh.SetData("client", client.handle());
				// The callback runs in the fresh domain; the using blocks then dispose the
				// originals here, and the domain is unloaded last.
				fresh.DoCallBack(DisposeWrappedHandles);
			}
			AppDomain.Unload(fresh);
		}

		[Fact]
		public void MakesMessagesPrintable()
		{
			using (LlpServer server = new LlpServer())
			using (LlpClient client = new LlpClient())
			{
				// Each of \r, \n and \r\n becomes one separator, and the control character U+0001
				// becomes a question mark.
				Assert.Equal("A<br>B<br>C<br>D?E", server.MakeMessagePrintable("A\rB\nC\r\nD\u0001E", "<br>", 0));
				// With 3 as the last argument, the test expects the trailing CR to add no
				// separator.
				Assert.Equal("A|B", client.MakeMessagePrintable("A\r\nB\r", "|", 3));
			}
		}

		[Fact]
		public void EncodingDecidesTheBytesOnTheWire()
		{
			Assert.Equal(3, ChameleonEncoding.CountOfTranslationLocale());
			Assert.Equal("ISO-8859-1", ChameleonEncoding.TranslationLocale(1));
			// The translation locale is process-wide, which is why the test restores UTF-8 in
			// finally for the tests that run after it.
			Assert.Equal("UTF-8", ChameleonEncoding.GetCurrentTranslationLocale());
			Assert.Equal(1009, Assert.Throws<ChameleonException>(() => ChameleonEncoding.SetCurrentTranslationLocale("EBCDIC")).Code());

			LlpServer server = Listening();
			// The lower-case name is accepted and then reported as "ISO-8859-1".
			ChameleonEncoding.SetCurrentTranslationLocale("iso-8859-1");
			try
			{
				Assert.Equal("ISO-8859-1", ChameleonEncoding.GetCurrentTranslationLocale());
				using (TcpClient raw = new TcpClient("127.0.0.1", server.Port))
				{
					NetworkStream stream = raw.GetStream();
					Assert.Equal("connected", Next());
					last.SendMessage("é");
					// In ISO-8859-1, é is the single byte 0xE9, so the frame is four bytes; bytes
					// received are decoded the same way.
					Assert.Equal("\u000B\u00E9\u001C\r", Wire.Read(stream, 4));
					Wire.Write(stream, "\u000B\u00E9\u001C\r");
					Assert.Equal("message:é", Next());
				}
			}
			finally
			{
				ChameleonEncoding.SetCurrentTranslationLocale("UTF-8");
				server.Dispose();
			}
		}

		[Fact]
		public void NothingGrantsALicence()
		{
			using (License license = new License())
			{
				// Without registration nothing is licensed. Every fetch and register call below
				// throws, and IsLicensed is still false after them; Proxy starts empty and keeps
				// what is set.
				Assert.False(license.IsLicensed);
				Assert.False(string.IsNullOrEmpty(license.MachineId));
				Assert.Equal("", license.Proxy);
				license.Proxy = "proxy:3128";
				Assert.Equal("proxy:3128", license.Proxy);
				DateTime expiry;
				Assert.Throws<ChameleonException>(() => license.FetchRegistrationCode(license.MachineId, "a@b.c", "pw", "test"));
				Assert.Throws<ChameleonException>(() => license.FetchTrialRegistrationCode(out expiry, license.MachineId, "a@b.c", "pw", "test"));
				Assert.Throws<ChameleonException>(() => license.GetRegistrationCode(out expiry, "full", license.MachineId, "a@b.c", "pw", "test"));
				Assert.Throws<ChameleonException>(() => license.RegisterHost("CODE"));
				Assert.Throws<ChameleonException>(() => license.RegisterTrialHost("CODE", DateTime.Now.AddDays(30)));
				Assert.False(license.IsLicensed);
			}
		}
	}
}
