/*
 * Exercises whole-message operations on the sample ADT message and a small ORU^R01: generating an
 * ACK, translating to XML and back, transforming between the two loaded configs, making text
 * printable and switching the segment grammar check. Each test gets its own freshly loaded engine,
 * left at its default current config.
 */
using System.Text.RegularExpressions;
using Xunit;

namespace talmeTor.Chameleon.Tests
{
	public class EngineTranslationTests : System.IDisposable
	{
		readonly DynamicEngine engine = new DynamicEngine();

		public EngineTranslationTests()
		{
			engine.Load(EngineTests.MapFile);
		}

		public void Dispose()
		{
			engine.Dispose();
		}

		[Fact]
		public void AcknowledgesAMessage()
		{
			string ack = engine.GenerateAckFromMessage(EngineTests.Adt);
			// The ACK swaps the sending and receiving application and facility, stamps fourteen
			// digits of time and keeps the trigger of the original. It echoes control id MSG00001
			// both in MSH.10 and in MSA.
			Assert.Matches(new Regex(@"^MSH\|\^~\\&\|RecvApp\|RecvFac\|SendApp\|SendFac\|\d{14}\|\|ACK\^A01\|MSG00001\|P\|2\.4\rMSA\|AA\|MSG00001\r$"), ack);
			// Input with no MSH segment fails with 1003.
			Assert.Equal(1003, Assert.Throws<ChameleonException>(() => engine.GenerateAckFromMessage("PID|1\r")).Code());
		}

		[Fact]
		public void TranslatesToXmlAndBack()
		{
			string msg = "MSH|^~\\&|App||||||ORU^R01|7\rOBX|1||GLU^Glucose&mg||A B~C^D&E<F>\r";
			string xml = engine.TranslateMessageToXml(msg);
			// Elements are named segment.field, then .component and .subcomponent beneath. Each
			// repeat of OBX.5 gets its own element, the empty OBX.2 gets none, and the ampersand
			// and angle brackets become XML entities.
			Assert.StartsWith("<ORU_R01><MSH><MSH.1>|</MSH.1><MSH.2>^~\\&amp;</MSH.2><MSH.3>App</MSH.3>", xml);
			Assert.Contains("<MSH.9><MSH.9.1>ORU</MSH.9.1><MSH.9.2>R01</MSH.9.2></MSH.9>", xml);
			Assert.Contains("<OBX.3><OBX.3.1>GLU</OBX.3.1><OBX.3.2><OBX.3.2.1>Glucose</OBX.3.2.1><OBX.3.2.2>mg</OBX.3.2.2></OBX.3.2></OBX.3>", xml);
			Assert.Contains("<OBX.5>A B</OBX.5><OBX.5><OBX.5.1>C</OBX.5.1><OBX.5.2><OBX.5.2.1>D</OBX.5.2.1><OBX.5.2.2>E&lt;F&gt;</OBX.5.2.2></OBX.5.2></OBX.5>", xml);
			Assert.DoesNotContain("<OBX.2>", xml);
			Assert.Equal(msg, engine.TranslateXmlToMessage(xml));

			Assert.Equal(1003, Assert.Throws<ChameleonException>(() => engine.TranslateXmlToMessage("<ADT_A01><MSH></ADT_A01>")).Code());
		}

		[Fact]
		public void TransformsBetweenConfigs()
		{
			engine.CurrentConfigIndex = 0;
			// With config 0 current, GetConfig changes the component delimiter of the 2.3 side, so
			// the transformed text uses '$' for components.
			engine.GetConfig().SetDelimiterChar(2, '$');

			string v23 = engine.TransformMessage(EngineTests.Adt, 1, 0);
			Assert.Equal(
				"MSH|$~\\&|SendApp|SendFac|RecvApp|RecvFac|20261214083000||ADT$A01|MSG00001|P|2.4\r" +
				"EVN|A01|20261214083000\r" +
				"PID|1||12345$$$MRN||Doe$John||19800101|M\r" +
				"PV1|1|I|Ward$101$A\r", v23);
			// TransformMessage records its source and target configs in IncomingConfigIndex and
			// OutgoingConfigIndex.
			Assert.Equal(1, engine.IncomingConfigIndex);
			Assert.Equal(0, engine.OutgoingConfigIndex);

			// Back to 2.4: the fields that only 2.4 has stay empty.
			Assert.Equal(EngineTests.Adt.Replace("|M|Alias|W", "|M"), engine.TransformMessage(v23, 0, 1));
			// A target config index past the two loaded fails with 1009.
			Assert.Equal(1009, Assert.Throws<ChameleonException>(() => engine.TransformMessage(EngineTests.Adt, 1, 2)).Code());
		}

		[Fact]
		public void MakesAMessagePrintable()
		{
			// Each carriage return becomes CR LF.
			Assert.Equal("MSH|^~\\&|A\r\nPID|1\r\n", engine.MakeMessagePrintable("MSH|^~\\&|A\rPID|1\r"));
		}

		[Fact]
		public void GrammarFlagRejectsOrIgnoresUnlistedSegments()
		{
			string withObx = EngineTests.Adt + "OBX|1|NM|GLU||5.2\r";
			engine.RejectBadSegmentGrammar = true;
			// With the check on, OBX, which the ADT^A01 grammar in this map does not list, fails
			// with 1001, and the exception names the segment.
			ChameleonException e = Assert.Throws<ChameleonException>(() => engine.ParseMessageDynamically(withObx, new Table()));
			Assert.Equal(1001, e.Code());
			Assert.Equal("OBX", e.ChameleonExceptionParameter("Segment"));

			engine.RejectBadSegmentGrammar = false;
			ListLog log = new ListLog();
			engine.AddLog(log);
			Table table = new Table();
			engine.ParseMessageDynamically(withObx, table);
			// With the check off, the segment is dropped and a log line names it, leaving the four
			// listed subtables.
			Assert.Equal(4, table.CountOfSubTable());
			Assert.Contains(log.Lines, l => l.Contains("OBX"));
		}
	}
}
