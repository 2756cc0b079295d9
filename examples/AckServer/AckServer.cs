using System;

namespace talmeTor.Chameleon.Examples
{
	/// <summary>
	/// An HL7 acknowledging server: it loads a mapping, listens for LLP-framed messages, prints
	/// each one parsed into a table and answers it with an ACK.
	/// Usage: mono AckServer.exe MAPPING-FILE PORT
	/// </summary>
	public class AckServer : DynamicEngine
	{
		public override void ParseMessage(string flatwire, Transport aTransport)
		{
			try
			{
				Table table = new Table();
				ParseMessageDynamically(flatwire, table);
				Println("Received " + table.TableName());
				Println(table.ToString());
				aTransport.SendMessage(GenerateAckFromMessage(flatwire));
			}
			catch (ChameleonException e)
			{
				// The sender gets no answer for a message that can't be parsed.
				Println("Not acknowledged: " + e.Message);
			}
		}

		public static int Main(string[] args)
		{
			if (args.Length != 2)
			{
				Console.WriteLine("Usage: mono AckServer.exe MAPPING-FILE PORT");
				return 1;
			}

			AckServer engine = new AckServer();
			engine.AddLog(new ConsoleLog());
			engine.Load(args[0]);

			WrapperLlp wrapper = new WrapperLlp();
			wrapper.SetEngine(engine);
			TransportTcpIpServer server = new TransportTcpIpServer(int.Parse(args[1]), wrapper, null, engine.GetLog());
			Console.WriteLine("Listening on port {0}; press Enter to stop.", args[1]);
			Console.ReadLine();

			server.Dispose();
			engine.Dispose();
			return 0;
		}
	}

	public class ConsoleLog : Log
	{
		public void Println(string line)
		{
			Console.WriteLine(line);
		}
	}
}
