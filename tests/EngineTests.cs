/*
 * Checks DynamicEngine against the hl7.map catalogue that sits beside the test binaries. It covers
 * loading, parsing the sample ADT message into nested tables, building messages from tables,
 * delimiter settings, logging, date values and error codes. xUnit makes a new EngineTests for each
 * test, so every test starts from an engine freshly loaded and set to config 1, and Dispose
 * releases it afterwards. Table cells are addressed as column, then row, and column c holds field
 * c+1 of its segment.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace talmeTor.Chameleon.Tests
{
	/// <summary>
	/// Collects logged lines in memory. Println and Has lock the list because transports may log
	/// from their own threads, and Has is true when any line contains the text as a substring.
	/// </summary>
	public class ListLog : Log
	{
		public readonly List<string> Lines = new List<string>();

		public void Println(string line)
		{
			lock (Lines) Lines.Add(line);
		}

		public bool Has(string text)
		{
			lock (Lines) return Lines.Exists(l => l.Contains(text));
		}
	}

	public class EngineTests : IDisposable
	{
		internal static readonly string MapFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "hl7.map");

		/// <summary>
		/// Sample ADT^A01 message for the 2.4 config, one segment per carriage return; its PID
		/// segment has ten fields, and the last two are dropped when transforming to config 0.
		/// </summary>
		internal const string Adt =
			"MSH|^~\\&|SendApp|SendFac|RecvApp|RecvFac|20261214083000||ADT^A01|MSG00001|P|2.4\r" +
			"EVN|A01|20261214083000\r" +
			"PID|1||12345^^^MRN||Doe^John||19800101|M|Alias|W\r" +
			"PV1|1|I|Ward^101^A\r";

		readonly DynamicEngine engine = new DynamicEngine();

		public EngineTests()
		{
			engine.Load(MapFile);
			// Index 1 is the "2.4" config, which matches the version field in the sample's MSH.
			engine.CurrentConfigIndex = 1;
		}

		public void Dispose()
		{
			engine.Dispose();
		}

		/// <summary>
		/// Assert.Throws matches the exact exception type before the numeric code is compared; the
		/// exception is returned so callers can check its parameters.
		/// </summary>
		static ChameleonException Fails(int code, Action action)
		{
			ChameleonException e = Assert.Throws<ChameleonException>(() => action());
			Assert.Equal(code, e.Code());
			return e;
		}

		[Fact]
		public void LoadsTheMappingCatalogue()
		{
			// Counts and indexes below are read with config 1 current.
			Assert.Equal(2, engine.CountOfConfig());
			Assert.Equal("2.3", engine.ConfigName(0));
			Assert.Equal("2.4", engine.ConfigName(1));
			Assert.Equal(1, engine.CurrentConfigIndex);
			Assert.Equal(3, engine.CountOfMessage());
			Assert.Equal("ORU^R01", engine.MessageName(1));
			Assert.Equal(1, engine.MessageIndex("ORU^R01"));
			Assert.Equal(2, engine.AckMessageIndex);
			Assert.Equal(-1, engine.IgnoreMessageIndex);
			Assert.True(engine.MajorVersion > 0 && engine.BuildNumber > 0);
			engine.SetDefaultDatabase("odbc", "hl7", "user", "secret");

			// An index out of range is refused and leaves the current config as it was.
			Fails(1009, () => engine.CurrentConfigIndex = 2);
			Assert.Equal(1, engine.CurrentConfigIndex);
		}

		[Fact]
		public void ParsesAMessageIntoATable()
		{
			Table table = new Table();
			// ParseMessageDynamically returns the index of the message type it matched and records
			// the config it used in IncomingConfigIndex.
			Assert.Equal(engine.MessageIndex("ADT^A01"), engine.ParseMessageDynamically(Adt, table));
			Assert.Equal(1, engine.IncomingConfigIndex);
			Assert.Equal("ADT^A01", table.TableName());
			Assert.Equal(1, table.CountOfRow());
			// The top table is named after the message type and has no columns of its own; its
			// four subtables are the MSH, EVN, PID and PV1 segments, each with one row.
			Assert.Equal(0, table.CountOfColumn());
			Assert.Equal(4, table.CountOfSubTable());

			Table pid = table.SubTable(0, table.SubTableIndex("PID"));
			Assert.Equal("PID", pid.TableName());
			Assert.Equal(1, pid.CountOfRow());
			// The sample PID line has ten fields, so ten columns; column 4 is PID.5 and column 6
			// is PID.7, which the map types as a date.
			Assert.Equal(10, pid.CountOfColumn());
			Assert.Equal("PatientName", pid.ColumnName(4));
			Assert.Equal(4, pid.ColumnIndex("PatientName"));
			Assert.Equal(DataType.IntegerType, pid.ColumnType(0));
			Assert.Equal(DataType.DateTimeType, pid.ColumnType(6));
			Assert.Equal("Doe^John", pid.GetString(4, 0));
			Assert.Equal(1, pid.GetInteger(0, 0));
			Assert.Equal(new DateTime(1980, 1, 1), pid.GetDate(6, 0).DateTimeValue);
			// PID.2 is empty between two bars, so it reads as null with State.Empty; a cell set to
			// a null date reads as State.PresentButNull instead.
			Assert.True(pid.IsNull(1, 0));
			Assert.Equal(State.Empty, pid.GetState(1, 0));

			Table msh = table.SubTable(0, table.SubTableIndex("MSH"));
			// MSH counts the field separator itself as its first field, so column 0 is the bar and
			// column 1 the encoding characters.
			Assert.Equal("|", msh.GetString(0, 0));
			Assert.Equal("^~\\&", msh.GetString(1, 0));
			Assert.Contains("PatientName=Doe^John", table.ToString());
			table.Dispose();
		}

		[Fact]
		public void BuildsAMessageFromATable()
		{
			// Builds under config 0, which OutgoingConfigIndex reports after generation.
			engine.CurrentConfigIndex = 0;
			Message msg = new Message(engine, engine.MessageIndex("ORU^R01"));
			Table msh = msg.SubTable(0, msg.SubTableIndex("MSH"));
			// A subtable starts with no rows, so AddRow must come before any Set on that row; the
			// two AddRow calls on OBX give rows 0 and 1, which become two OBX segments in row
			// order.
			msh.AddRow();
			msh.SetString(2, 0, "Lab");
			msh.SetString(8, 0, "ORU^R01");
			msh.SetString(9, 0, "42");
			Table obx = msg.SubTable(0, msg.SubTableIndex("OBX"));
			obx.AddRow();
			obx.AddRow();
			obx.SetInteger(0, 0, 1);
			obx.SetString(2, 0, "GLU^Glucose");
			obx.SetDouble(4, 0, 5.25);
			obx.SetInteger(0, 1, 2);
			obx.SetDouble(4, 1, 0.1);
			Table pid = msg.SubTable(0, msg.SubTableIndex("PID"));
			pid.AddRow();
			pid.SetDate(6, 0, new ChameleonDateTime(new DateTime(1980, 1, 2).ToOADate()));

			// Trailing empty fields are left out, but empty fields before a set one keep their
			// bars: MSH column 9 is MSH.10, and PID column 6 gets seven bars ahead of a
			// fourteen-digit date.
			Assert.Equal(
				"MSH|^~\\&|Lab||||||ORU^R01|42\r" +
				"PID|||||||19800102000000\r" +
				"OBX|1||GLU^Glucose||5.25\r" +
				"OBX|2||||0.1\r", msg.GenerateMessage());
			Assert.Equal(0, engine.OutgoingConfigIndex);
			// The test expects a second GenerateMessage on the same Message to throw.
			Assert.Throws<ChameleonException>(() => msg.GenerateMessage());
		}

		[Fact]
		public void GenerationUsesTheConfigDelimiters()
		{
			Config config = engine.GetConfig();
			// As the expected output shows, delimiter 0 ends segments, 1 separates fields, 2
			// separates components and 3 separates subcomponents.
			config.SetDelimiterChar(0, '\n');
			config.SetDelimiterChar(1, '#');
			config.SetDelimiterChar(2, '$');
			config.SetDelimiterChar(3, '%');
			config.RepeatCharacter = '*';
			config.EscapeCharacter = '!';

			Message msg = new Message(engine, engine.MessageIndex("ADT^A01"));
			Table msh = msg.SubTable(0, msg.SubTableIndex("MSH"));
			msh.AddRow();
			msh.SetString(8, 0, "ADT^A01");
			Table pid = msg.SubTable(0, msg.SubTableIndex("PID"));
			pid.AddRow();
			pid.SetString(2, 0, "1~2&3\\E\\");
			// MSH.2 is written as the component, repeat, escape and subcomponent characters, and
			// seven field separators then lead to MSH.9 (column 8). In the PID value, the tilde,
			// ampersand and backslashes come out as the configured repeat, subcomponent and escape
			// characters.
			Assert.Equal("MSH#$*!%#######ADT$A01\nPID###1*2%3!E!\n", msg.GenerateMessage());
		}

		[Fact]
		public void EngineLogReceivesLoadsAndPrintedLines()
		{
			ListLog log = new ListLog();
			engine.AddLog(log);
			engine.Load(MapFile);
			// Reloading with the log attached writes a line that names the file and its count of
			// configs; Println then appends exactly its text.
			Assert.Contains(log.Lines, l => l.Contains("hl7.map") && l.Contains("2 configs"));
			engine.Println("by hand");
			Assert.Equal("by hand", log.Lines[log.Lines.Count - 1]);
		}

		[Fact]
		public void DateTimeValues()
		{
			ChameleonDateTime none = new ChameleonDateTime();
			Assert.True(none.IsNull());
			Assert.Equal("<null>", none.ToString());
			// A null date formats to an empty string, whatever the pattern.
			Assert.Equal("", none.Format("%Y"));
			none.Dispose();

			ChameleonDateTime parsed = new ChameleonDateTime("2026-12-14 08:30:15");
			Assert.False(parsed.IsNull());
			Assert.Equal("2026-12-14 08:30:15 Mon", parsed.Format("%Y-%m-%d %H:%M:%S %a"));
			Assert.True(Math.Abs((ChameleonDateTime.Now().DateTimeValue - DateTime.Now).TotalSeconds) < 5);

			// Through a table cell and back, zone included.
			parsed.Zone = -500;
			// Parsing the sample gives a PID row to write the date into.
			Table table = new Table();
			engine.ParseMessageDynamically(Adt, table);
			Table pid = table.SubTable(0, table.SubTableIndex("PID"));
			pid.SetDate(6, 0, parsed);
			// A zone of -500 is written after the fourteen digits as -0500, and GetDate reads it
			// back into Zone.
			Assert.Equal("20261214083015-0500", pid.GetString(6, 0));
			ChameleonDateTime back = pid.GetDate(6, 0);
			Assert.Equal(parsed.DateTimeValue, back.DateTimeValue);
			Assert.Equal(-500, back.Zone);
			pid.SetDate(6, 0, new ChameleonDateTime());
			Assert.True(pid.GetDate(6, 0).IsNull());
			// Writing a null date leaves the cell present but null, unlike the empty field that
			// gave State.Empty.
			Assert.Equal(State.PresentButNull, pid.GetState(6, 0));

			// A date made from a value releases the handle it made.
			parsed.Dispose();
			Assert.Equal(IntPtr.Zero, parsed.Handle);
		}

		[Fact]
		public void FailuresThrowChameleonException()
		{
			ChameleonException e = Fails(0xb056, () => engine.Load("no-such.map"));
			Assert.Equal("no-such.map", e.ChameleonExceptionParameter("FileName"));
			Assert.Contains("no-such.map", e.Message);

			string bad = Path.GetTempFileName();
			File.WriteAllText(bad, "config 2.4\nsegment MSH A B\nmessage X MSH ZZZ\n");
			// The file's third line names segment ZZZ, which none of its segment lines declares,
			// so the exception's Line parameter is "3".
			Assert.Equal("3", Fails(0xb04d, () => engine.Load(bad)).ChameleonExceptionParameter("Line"));
			File.Delete(bad);
			// The failed load leaves the catalogue loaded earlier, with its two configs, in place.
			Assert.Equal(2, engine.CountOfConfig());

			e = Fails(1005, () => engine.ParseMessageDynamically(Adt.Replace("ADT^A01", "ADT^A99"), new Table()));
			Assert.Equal("ADT^A99", e.ChameleonExceptionParameter("MessageType"));
			// A parameter key that is not present gives null rather than an exception.
			Assert.Null(e.ChameleonExceptionParameter("NoSuchKey"));
			Fails(1009, () => engine.ConfigName(2));
		}
	}
}
