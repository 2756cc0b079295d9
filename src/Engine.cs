using System;
using System.Collections;
using System.Runtime.InteropServices;

namespace talmeTor.Chameleon
{
	/// <summary>
	/// This is an object that does the work of: (1) Load the engine (2) Parse Message (3) Get the Parsed Data.
	/// This object is goign to use the CHM library
	/// </summary>

	public class Engine : IDisposable
	{
		// logging
		public Log m_Log;

		/// <summary>
		/// Set only after the native handle has been released successfully.
		/// </summary>
		bool               is_disposed = false;
		/// <summary>
		/// Zero means no native engine is held, either not yet created or already released.
		/// </summary>
		private      IntPtr m_EngineHandle = System.IntPtr.Zero;

		//static storage for the Callback Table, so it all works on a per-instance basis
		static Hashtable EngineInstanceTable;
		//unique incremental number for each instance
		static int NextEngineInstanceId = 1;
		//the unique Id, IntPtr as necessary for callbacks to the unmanaged dll with the .Net Framework this is a 32 or 64 bit number
		IntPtr EngineInstanceId;

		//I have to keep an intern for the callback
		static LogProcedureCallback LogProcedureInstance;

		/// <summary>
		/// Must match the native log callback: first the engine id registered in SetUpCallbacks,
		/// then a pointer to the multibyte message text.
		/// </summary>
		private delegate void LogProcedureCallback(IntPtr EngineInstanceId, IntPtr LogMessage);

		static bool EngineTableSetup = false;

		/// <summary>
		/// Plain string parameters use the default ANSI marshalling, while most other entry points
		/// take MultiByteString pointers instead.
		/// </summary>
		[DllImport("CHM_LIB3", EntryPoint = "CHMengineLoadFromMemory", CallingConvention = CallingConvention.StdCall)]
		static extern IntPtr CHMengineLoadFromMemoryP(IntPtr handle,
										string Data);

		// really should be uint
		[DllImport("CHM_LIB3", EntryPoint = "CHMengineGetIncomingConfigIndex", CallingConvention = CallingConvention.StdCall)]
		static extern IntPtr CHMengineGetIncomingConfigIndexP(IntPtr handle,
												  out int index);

		// really should be uint
		[DllImport("CHM_LIB3", EntryPoint = "CHMengineGetOutgoingConfigIndex", CallingConvention = CallingConvention.StdCall)]
		static extern IntPtr CHMengineGetOutgoingConfigIndexP(IntPtr handle,
												  out int index);

		// should really be uint
		[DllImport("CHM_LIB3", EntryPoint = "CHMengineSetCurrentConfig", CallingConvention = CallingConvention.StdCall)]
		static extern IntPtr CHMengineSetCurrentConfigP(IntPtr handle,
										int index);

		// really should be uint
		[DllImport("CHM_LIB3", EntryPoint = "CHMengineGetCurrentConfig", CallingConvention = CallingConvention.StdCall)]
		static extern IntPtr CHMengineGetCurrentConfigP(IntPtr handle,
										out int index);

		[DllImport("CHM_LIB3", EntryPoint = "CHMengineMakePrintable", CallingConvention = CallingConvention.StdCall)]
		static extern IntPtr CHMengineMakePrintableP(IntPtr handle,
										IntPtr input,
								string pReplacement,
														out IntPtr flat_wire);


		/// <summary>
		/// The mapping engine constructor: It creates the Mapping Engine Handle. This is
		///		the handle to the Mapping Engine.
		/// </summary>
		public Engine()
		{
			// the Microsoft CLR "should" be backwards compatible. We are also therefore going to try to
			// make this backwards compatible but I can't be sure what will happen.

			int major = System.Environment.Version.Major;
			int minor = System.Environment.Version.Minor;

			// Environment.Version reports 4.0 on every .NET Framework 4.x runtime, so those pass.
			// A runtime reporting 4.1 or 5.0 is rejected.
			if (major > 4 || (major == 4 && minor > 0))
			{
				// This throws before any native handle is created, so nothing has to be released.
				ChameleonException.ThrowChameleonException("The .NET runtime version " + System.Environment.Version.ToString() + " is not supported. Please contact talmeTor for an updated version."); 
			}

			// The native handle must exist before the callback can be registered against it.
			// CHMengineAddRef takes one reference, which Dispose gives back through
			// CHMengineRelease.
			m_EngineHandle = EngineBridge.CHMengineCreate();
			EngineBridge.CHMengineAddRef(m_EngineHandle);
			// Must run before the table is used on the next two lines, because the first engine
			// creates the table here.
			SetUpEngineTable();
			// The id is a counter cast to IntPtr, not an address. The native side stores it and
			// hands it back to OnLog, which uses it as the table key. The first engine gets 1, the
			// second 2, and so on.
			EngineInstanceId = (System.IntPtr)(NextEngineInstanceId++);
			// The engine must be in the table before SetUpCallbacks registers it. Otherwise a log
			// message raised during or right after registration would find no entry. Hashtable.Add
			// throws on a duplicate key, which the incrementing counter avoids.
			EngineInstanceTable.Add(EngineInstanceId, this);
			SetUpCallbacks();
		}

		public void Dispose()
		{
			Dispose(true);
			// Dispose(true) has already released the native handle, so the finalizer is not
			// needed.
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool disposing)
		{
			// Makes repeated Dispose calls a no-op.
			if (!is_disposed)
			{
				// Managed fields are touched only on the Dispose path. The finalizer passes false
				// because other managed objects may already have been finalized.
				if (disposing)
				{
					// dispose managed resources
					m_Log = null;
				}

				// dispose unmanaged resources
				if (m_EngineHandle != System.IntPtr.Zero)
				{
					// Release runs before the handle is cleared. If it throws, the handle, the
					// table entry and is_disposed all stay as they were, so a later Dispose tries
					// again.
					EngineBridge.CHMengineRelease(m_EngineHandle);
					m_EngineHandle = System.IntPtr.Zero;
					// After this, OnLog no longer finds this engine for its id.
					EngineInstanceTable.Remove(EngineInstanceId);
				}

				is_disposed = true;
			}
		}

		~Engine()
		{
			// Passing false keeps the finalizer away from m_Log.
			Dispose(false);
		}

		/// <summary>
		/// Make the callback table
		///	We are going to have to store this per instance and then based upon callbacks with Instance IDs determine where we are going to.
		/// </summary>
		void SetUpEngineTable()
		{
			// Only the first engine creates the table and the delegate. Later engines reuse both,
			// so every engine's log callback reaches the same OnLog.
			if (!EngineTableSetup)
			{
				EngineInstanceTable = new Hashtable();
				// The delegate is kept in a static field so the garbage collector cannot reclaim
				// it while the native library still holds the function pointer made from it. One
				// delegate serves every engine because OnLog is static and routes each call by
				// instance id.
				LogProcedureInstance = new LogProcedureCallback(OnLog);
			}

			EngineTableSetup = true;

			GC.KeepAlive(this);
		}

		/// <summary>
		/// tell the mapping engine we are here, and with what callbacks
		/// </summary>
		void SetUpCallbacks()
		{
			// The native side passes EngineInstanceId back as the first callback argument, which
			// is how OnLog finds this engine.
			EngineBridge.CHMengineSetLogCallbackPerEngine(
					m_EngineHandle,
					EngineInstanceId,
					LogProcedureInstance);

			GC.KeepAlive(this);
		}

		void DoLogEvent(string LogMessage)
		{
			// With no log attached, engine log messages are dropped.
			if (m_Log != null)
			{
				m_Log.Println(LogMessage);
			}

			GC.KeepAlive(this);
		}

		static void OnLog(IntPtr EngineInstanceId, IntPtr LogMessage)
		{
			// The key is the id registered in SetUpCallbacks. Once Dispose removes the entry, this
			// lookup returns null.
			Engine engine = (Engine) EngineInstanceTable[EngineInstanceId];
			// The native text arrives as a multibyte pointer and is converted to a managed string
			// before the log sees it.
			string txt = MultiByteString.getUniString(LogMessage); 
			engine.DoLogEvent(txt);
		}

		/// <summary>
		/// **
		/// Load a mapping (.map) file, and everything it references
		/// directly.
		/// **
		/// <para></para>
		/// Here are the error cases
		/// <p>0 : fail_nomem Insufficient memory</p> 
		/// <p>8002 : fail_code_badarg Unexpected null handle</p> 
		/// <p>b04d : map_read_parse_fail Failed grammar parse when reading mapping file</p> 
		/// <p>b056 : map_file_cant_open Can't open mapping file</p> 
		/// <p>b057 : map_file_io Error reading mapping file</p> 
		/// <p>b04e : map_cant_open Can't open file for mapping</p> 
		/// </summary>
		/// <param name="mappingFile"></param>
		public void Load(string mappingFile)
		{
			EngineBridge.CHMengineLoad(m_EngineHandle, mappingFile);
			// KeepAlive keeps this engine reachable until the native call returns. Without it, the
			// finalizer could release m_EngineHandle while the native code is still using it.
			// Every method that passes the handle ends the same way.
			GC.KeepAlive(this);
		}

		/// <param name="flatwire"></param>
		/// <param name="aTransport"></param>
		public virtual void ParseMessage(string flatwire, Transport aTransport)
		{ }

		public string TranslateMessageToXml(string flatwire)
		{
			string s;
			s = EngineBridge.CHMengineTranslateMessageToXml(m_EngineHandle, flatwire);
			GC.KeepAlive(this);
			return s;
		}

		public string TranslateXmlToMessage(string xml)
		{
			string s;
			s = EngineBridge.CHMengineTranslateXmlToMessage(m_EngineHandle, xml);
			GC.KeepAlive(this);
			return s;
		}

		/// <summary>
		/// Parse a message into an anonymous {Message} table. 
		/// 
		/// Parameters:
		/// * flatwire - null terminated ASCII message to be parsed. 
		/// * msg_idx - returns the index of the parsed message 
		/// * table_handle - the null terminated ASCII message will be placed in this empty table 
		/// 
		/// Returns:
		/// fe_gram_result_bad - for an invalid message 
		/// fe_incomplete_data - for an incomplete message
		/// fe_envelope_result_bad - envelope level error 
		/// fe_missing_msg_type - msh.9 is missing or invalid 
		/// fe_unknown_msg_type - or msh.9 doesn't correspond to the name of an available message 
		/// </summary>
		/// <param name="flatwire"></param>
		/// <param name="resultTable"></param>
		/// <returns></returns>
		protected int Parse(string flatwire, Table resultTable)
		{
			int i;
			// The native parse fills the caller's table through its Handle64 and returns the index
			// of the parsed message.
			i = EngineBridge.CHMengineParseMessage(m_EngineHandle, flatwire, resultTable.Handle64);
			GC.KeepAlive(this);
			return i;
		}

		public bool RejectBadSegmentGrammar
		{
			set
			{
				// This property is write-only.
				EngineBridge.CHMengineSetRejectBadSegmentGrammarFlag(m_EngineHandle, value);
				GC.KeepAlive(this);
			}
		}

		/// <summary>
		/// *
		/// The replacement string is a null terminated character string used to
		/// replace any non-printable delimiters (repeat , segment and message) in
		/// the input. If the replacement string is empty (e.g. "") then ? is used
		/// as the default replacement. If the replacement string is null (NULL) then
		/// the delimiters are unchanged and the input string is just copied. This
		/// allows the input delimiters to be inspected.
		///
		/// *
		/// - Will accept a null terminated character string that contaims unprintable delimiters
		/// - will return a null terminated string of a message with visible delimiters replaced by
		/// "?", defaut only, can be configred in AE see? CHLlmakeprintablesetaux() for detail
		/// - If replacement is NULL, delimiters remain unchanged allows delimitersto be inspected
		/// </summary>
		/// <param name="message"></param>
		/// <returns></returns>
		public string MakeMessagePrintable(string message)
		{
			IntPtr out_message;

			// The message is converted to a multibyte buffer because the native call takes a
			// pointer, not a string.
			MultiByteString _msg = new MultiByteString(message);
			IntPtr result = CHMengineMakePrintableP(
							m_EngineHandle,
							_msg.mbPtr(), "\r\n", out out_message);
			GC.KeepAlive(_msg);
			// A non-zero result is a native error code and becomes a ChameleonException. Zero
			// means success and out_message can be read.
			if (result != IntPtr.Zero) ChameleonException.ThrowChameleonException(result);

			string outMessage = MultiByteString.getUniString(out_message);

			GC.KeepAlive(this);

			return outMessage;
		}

		/// <summary>
		/// Generate an Acknowledgement message from a flat-wire HL7 message
		/// </summary>
		/// <param name="Message"></param>
		/// <returns></returns>
		public string GenerateAckFromMessage(string Message)
		{
			string response;
			response = EngineBridge.CHMengineGenerateAckFromMessage(m_EngineHandle, Message);
			GC.KeepAlive(this);
			return response;
		}

		public int MessageIndex(string MessageName)
		{
			int msg_idx;
			msg_idx = EngineBridge.CHMengineMessageIndex(m_EngineHandle, MessageName);
			GC.KeepAlive(this);
			return msg_idx;

		}

		public int CountOfMessage()
		{
			int count;
			count = EngineBridge.CHMengineCountOfMessage(m_EngineHandle);
			GC.KeepAlive(this);
			return count;
		}

		public string MessageName(int messageIndex)
		{
			string name;
			name = EngineBridge.CHMengineMessageName(m_EngineHandle, messageIndex);
			GC.KeepAlive(this);
			return name;
		}

		/// <summary>
		/// Get the fully-connected Chamelon Config object
		/// </summary>
		/// <returns></returns>
		public Config GetConfig()
		{
			// Config wraps the engine's config handle.
			Config config = new Config(EngineBridge.CHMengineConfigHandle(m_EngineHandle));
			GC.KeepAlive(this);
			return config;
		}

		/// <summary>
		/// Generate a flat-wire HL7 message from an anonymous {Message} table.
		/// </summary>
		/// <param name="aTable"></param>
		/// <param name="messageIndex"></param>
		/// <returns></returns>
		public string Generate(Table aTable, int messageIndex)
		{
			string fw;
			fw = EngineBridge.CHMengineGenerateMessage(m_EngineHandle, messageIndex, aTable.Handle64);
			GC.KeepAlive(this);
			return fw;
		}

		/// <summary>
		/// Create an empty anonymous table for a particular {Message}.
		/// Throws an
		/// Exception if unable to allocate the memory, or if the table is not a
		/// message table.
		/// </summary>
		/// <param name="aTable"></param>
		/// <param name="messageIndex"></param>
		public void CreateEmptyMessageTable(Table aTable, int messageIndex)
		{
			EngineBridge.CHMengineCreateEmptyMessageTable(m_EngineHandle, messageIndex, aTable.Handle64);
			GC.KeepAlive(this);
		}

		/// <summary>
		/// *
		/// get the engine's current log file
		/// *
		/// </summary>
		public Log GetLog()
		{
			return m_Log;
		}

		/// <summary>
		/// set the log file that engine logging events will be redirecte to
		/// </summary>
		/// <param name="aLog"></param>
		public void AddLog(Log aLog)
		{
			m_Log = aLog;
		}

		public void Println(string line)
		{
			if (m_Log != null)
			{
				// Same rule as engine log events: nothing is written when no log is attached.
				m_Log.Println(line);
			}
			GC.KeepAlive(this);
		}

		/// <summary>
		/// *
		/// *
		/// Convert a message from one HL7_VERSION to another.
		/// It can also be used to generate an ACK of the message or match it to ANY other message.
		/// You need two (preloaded) configs with a conversion path, and the name of the messages (optional) in each of them.
		/// * 
		/// Where Any and both messages are specified, the conversion proceeds by: 
		/// * 
		/// - Find the message called msg_in in the incoming configuration and parse SFW into an anonymous table.
		/// - Find the message called msg_out in the outgoing configuration and generate FW from the table.
		/// 
		/// </summary>
		/// <param name="inMessage">The HL7 v2 message that is to be converted. This should be null-terminated ASCII</param>
		/// <param name="inConfigIndex">index of the incoming HL7 version</param>
		/// <param name="outConfigIndex">index of the HL7 version you are converting to</param>
		/// <returns></returns>
		public string TransformMessage(string inMessage, int inConfigIndex, int outConfigIndex)
		{
			string answer;
			answer = EngineBridge.CHMengineTransformMessage(m_EngineHandle, inMessage, inConfigIndex, outConfigIndex);
			GC.KeepAlive(this);
			return answer;
		}

		/// <summary>
		/// Get the count of configs in this mapping engine
		/// </summary>
		public int CountOfConfig()
		{
			int count;
			count = EngineBridge.CHMengineGetCountOfConfig(m_EngineHandle);
			GC.KeepAlive(this);
			return count;
		}

		/// <param name="configIndex"></param>
		public string ConfigName(int configIndex)
		{
			string name;
			name = EngineBridge.CHMengineGetConfigName(m_EngineHandle, configIndex);
			GC.KeepAlive(this);
			return name;
		}

		protected void ErrorEvent(Exception ex, string description)
		{
			if (m_Log != null)
			{
				m_Log.Println(ex.Message + " : " + description);
			}
			else
			{
				// Without a log, errors still reach the console.
				System.Console.WriteLine(ex.Message + " : " + description);
			}

			GC.KeepAlive(this);
		}

		/// <summary>
		/// *
		/// get and set the current defaults
		/// *
		/// * the major version number of the API
		/// </summary>
		public int MajorVersion
		{
			get
			{
				int value;
				value = EngineBridge.CHMengineGetMajorVersion(m_EngineHandle);
				GC.KeepAlive(this);
				return value;
			}
		}

		/// <summary>
		/// the minor version number of the API
		/// </summary>
		public int MinorVersion
		{
			get
			{
				int value;
				value = EngineBridge.CHMengineGetMinorVersion(m_EngineHandle);
				GC.KeepAlive(this);
				return value;
			}
		}

		/// <summary>
		/// the build number of the API
		/// </summary>
		public int BuildNumber
		{
			get
			{
				int value;
				value = EngineBridge.CHMengineBuildNumber(m_EngineHandle);
				GC.KeepAlive(this);
				return value;
			}
		}
		/// <summary>
		/// the default message index used to generate positive acknowledgements for good (unfiltered) messages
		/// </summary>
		public int AckMessageIndex
		{
			get
			{
				int value;
				value = EngineBridge.CHMengineAckMessageIndex(m_EngineHandle);
				GC.KeepAlive(this);
				return value;
			}
		}

		/// <summary>
		/// the default message index used to generate negative acknowledgements for rejected messages
		///  this is also used to represent a message that is filtered or bad, and hence to be ignored
		/// </summary>
		public int IgnoreMessageIndex
		{
			get
			{
				int value;
				value = EngineBridge.CHMengineIgnoreMessageIndex(m_EngineHandle);
				GC.KeepAlive(this);

				return value;
			}
		}

		/// <summary>
		/// The index of the incoming config (valid only in runtime context!!!)
		/// </summary>
		public int IncomingConfigIndex
		{
			get
			{
				int value;
				IntPtr result;
				result = CHMengineGetIncomingConfigIndexP(m_EngineHandle, out value);

				if (result != IntPtr.Zero) ChameleonException.ThrowChameleonException(result);
				GC.KeepAlive(this);

				return value;
			}
		}

		/// <summary>
		/// The index of the outgoing config valid only in runtime context!!!)
		/// </summary>
		public int OutgoingConfigIndex
		{
			get
			{
				int value;
				IntPtr result;
				result = CHMengineGetOutgoingConfigIndexP(m_EngineHandle, out value);

				if (result != IntPtr.Zero) ChameleonException.ThrowChameleonException(result);
				GC.KeepAlive(this);

				return value;
			}
		}
		/// <summary>
		/// *
		/// *
		/// Get/Set the current config. Used in mapping functions ( CHLmappingf...CHLmappingz )
		/// to pick a source environment. If one is not specified, the incoming config is used
		///
		/// Setting to an invalid index has no effect and will set the engine status to fe_access_denied (1009) which is “Operation not permitted”
		/// </summary>
		public int CurrentConfigIndex
		{
			get
			{
				int value;
				IntPtr result;

				result = CHMengineGetCurrentConfigP(m_EngineHandle, out value);
				if (result != IntPtr.Zero) ChameleonException.ThrowChameleonException(result);
				GC.KeepAlive(this);

				return value;
			}
			set
			{
				IntPtr result;
				// Per the summary, an invalid index leaves the current config unchanged. The
				// non-zero status it returns is thrown here.
				result = CHMengineSetCurrentConfigP(m_EngineHandle, value);
				if (result != IntPtr.Zero) ChameleonException.ThrowChameleonException(result);
				GC.KeepAlive(this);
			}
		}

		public void SetDefaultDatabase(string API, string DatabaseName, string UserName, string Password)
		{
			EngineBridge.CHMengineSetDefaultDatabase(m_EngineHandle, API, DatabaseName, UserName, Password);
			GC.KeepAlive(this);
		}

		/// <summary>
		/// Thin wrappers around the engine entry points of the CHM library;
		/// every non-zero result is turned into an exception
		/// </summary>
		private class EngineBridge
		{
			[DllImport("CHM_LIB3", EntryPoint = "CHMengineCreate", CallingConvention = CallingConvention.StdCall)]
			static extern IntPtr CHMengineCreateP(out IntPtr handle);

			[DllImport("CHM_LIB3", EntryPoint = "CHMengineAddRef", CallingConvention = CallingConvention.StdCall)]
			static extern IntPtr CHMengineAddRefP(IntPtr handle);

			[DllImport("CHM_LIB3", EntryPoint = "CHMengineRelease", CallingConvention = CallingConvention.StdCall)]
			static extern IntPtr CHMengineReleaseP(IntPtr handle);

			[DllImport("CHM_LIB3", EntryPoint = "CHMengineLoad", CallingConvention = CallingConvention.StdCall)]
			static extern IntPtr CHMengineLoadP(IntPtr handle, string file_name);

			[DllImport("CHM_LIB3", EntryPoint = "CHMengineParseMessage", CallingConvention = CallingConvention.StdCall)]
			static extern IntPtr CHMengineParseMessageP(IntPtr handle, IntPtr flat_wire, out int msg_idx, IntPtr tbl_handle);

			[DllImport("CHM_LIB3", EntryPoint = "CHMengineGenerateMessage", CallingConvention = CallingConvention.StdCall)]
			static extern IntPtr CHMengineGenerateMessageP(IntPtr handle, out IntPtr msg, int msg_idx, IntPtr tbl_handle);

			[DllImport("CHM_LIB3", EntryPoint = "CHMengineCreateEmptyMessageTable", CallingConvention = CallingConvention.StdCall)]
			static extern IntPtr CHMengineCreateEmptyMessageTableP(IntPtr handle, int msg_idx, IntPtr empty_tbl);

			[DllImport("CHM_LIB3", EntryPoint = "CHMengineGetMinorVersion", CallingConvention = CallingConvention.StdCall)]
			static extern IntPtr CHMengineGetMinorVersionP(IntPtr handle, out int version);

			[DllImport("CHM_LIB3", EntryPoint = "CHMengineGetMajorVersion", CallingConvention = CallingConvention.StdCall)]
			static extern IntPtr CHMengineGetMajorVersionP(IntPtr handle, out int version);

			[DllImport("CHM_LIB3", EntryPoint = "CHMengineGetBuildNumber", CallingConvention = CallingConvention.StdCall)]
			static extern IntPtr CHMengineBuildNumberP(IntPtr handle, out int build);

			[DllImport("CHM_LIB3", EntryPoint = "CHMengineSetRejectBadSegmentGrammarFlag", CallingConvention = CallingConvention.StdCall)]
			static extern IntPtr CHMengineSetRejectBadSegmentGrammarFlagP(IntPtr handle, bool flag);

			[DllImport("CHM_LIB3", EntryPoint = "CHMengineCountOfMessage", CallingConvention = CallingConvention.StdCall)]
			static extern IntPtr CHMengineCountOfMessageP(IntPtr handle, out int msg_cnt);

			[DllImport("CHM_LIB3", EntryPoint = "CHMengineMessageName", CallingConvention = CallingConvention.StdCall)]
			static extern IntPtr CHMengineMessageNameP(IntPtr EngineHandle, int MessageIndex, out IntPtr ppMessageName);

			[DllImport("CHM_LIB3", EntryPoint = "CHMengineGenerateAckFromMessage", CallingConvention = CallingConvention.StdCall)]
			static extern IntPtr CHMengineGenerateAckFromMessageP(IntPtr EngineHandle, IntPtr Message, out IntPtr ppAckMessage);

			/// <summary>
			/// The native export is CHMengineMessageByName. It returns the index for a message
			/// name.
			/// </summary>
			[DllImport("CHM_LIB3", EntryPoint = "CHMengineMessageByName", CallingConvention = CallingConvention.StdCall)]
			static extern IntPtr CHMengineMessageIndexP(IntPtr handle, IntPtr pMessageName, out int MessageIndex);

			[DllImport("CHM_LIB3", EntryPoint = "CHMengineTransformMessage", CallingConvention = CallingConvention.StdCall)]
			static extern IntPtr CHMengineTransformMessageP(IntPtr handle, IntPtr in_msg, int in_cfg_idx, int out_cfg_idx, out IntPtr out_msg, out int msg_idx, int prm);

			[DllImport("CHM_LIB3", EntryPoint = "CHMengineCountOfConfig", CallingConvention = CallingConvention.StdCall)]
			static extern IntPtr CHMengineCountOfConfigP(IntPtr handle, out int cfg_cnt);

			[DllImport("CHM_LIB3", EntryPoint = "CHMengineConfigName", CallingConvention = CallingConvention.StdCall)]
			static extern IntPtr CHMengineConfigNameP(IntPtr handle, int cfg_idx, out IntPtr cfg_name);

			[DllImport("CHM_LIB3", EntryPoint = "CHMengineTranslateMessageToHl7StandardXml", CallingConvention = CallingConvention.StdCall)]
			static extern IntPtr CHMengineTranslateMessageToHl7StandardXmlP(IntPtr handle, IntPtr xml, out IntPtr flat_wire);

			[DllImport("CHM_LIB3", EntryPoint = "CHMengineTranslateHl7StandardXmlToMessage", CallingConvention = CallingConvention.StdCall)]
			static extern IntPtr CHMengineTranslateHl7StandardXmlToMessageP(IntPtr handle, IntPtr xml, out IntPtr flat_wire);

			[DllImport("CHM_LIB3", EntryPoint = "CHMengineGetAckMessageIndex", CallingConvention = CallingConvention.StdCall)]
			static extern IntPtr CHMengineAckMessageIndexP(IntPtr handle, out int ack_msg);

			[DllImport("CHM_LIB3", EntryPoint = "CHMengineGetIgnoreMessageIndex", CallingConvention = CallingConvention.StdCall)]
			static extern IntPtr CHMengineGetIgnoreMessageIndexP(IntPtr handle, out int ignore_msg);

			[DllImport("CHM_LIB3", EntryPoint = "CHMengineConfig", CallingConvention = CallingConvention.StdCall)]
			static extern IntPtr CHMengineConfigHandleP(IntPtr handle, out IntPtr cfg);

			/// <summary>
			/// Export names are matched exactly, including the capital B in CallBack, which the
			/// managed wrapper name spells as Callback.
			/// </summary>
			[DllImport("CHM_LIB3", EntryPoint = "CHMengineSetLogCallBackPerEngine", CallingConvention = CallingConvention.StdCall)]
			static extern IntPtr CHMengineSetLogCallBackPerEngineP(IntPtr handle, IntPtr stubHandle, LogProcedureCallback logProc);

			[DllImport("CHM_LIB3", EntryPoint = "CHMengineSetDefaultDatabase", CallingConvention = CallingConvention.StdCall)]
			static extern IntPtr CHMengineSetDefaultDatabaseP(IntPtr handle, IntPtr API, IntPtr DatabaseName, IntPtr UserName, IntPtr Password);

			/// <summary>
			/// The native create returns a status, and the new handle comes back through the out
			/// parameter.
			/// </summary>
			public static IntPtr CHMengineCreate()
			{
				IntPtr engine;
				IntPtr result = CHMengineCreateP(out engine);
				if (result != IntPtr.Zero) ChameleonException.ThrowChameleonException(result);
				return engine;
			}

			public static void CHMengineAddRef(IntPtr handle)
			{
				IntPtr result = CHMengineAddRefP(handle);
				if (result != IntPtr.Zero) ChameleonException.ThrowChameleonException(result);
			}

			public static void CHMengineRelease(IntPtr handle)
			{
				IntPtr result = CHMengineReleaseP(handle);
				if (result != IntPtr.Zero) ChameleonException.ThrowChameleonException(result);
			}

			public static void CHMengineLoad(IntPtr handle, string file_name)
			{
				IntPtr result = CHMengineLoadP(handle, file_name);
				if (result != IntPtr.Zero) ChameleonException.ThrowChameleonException(result);
			}

			public static int CHMengineParseMessage(IntPtr handle, string flat_wire, IntPtr tbl_handle)
			{
				MultiByteString _flatWire = new MultiByteString(flat_wire);
				int msg_idx = 0;
				IntPtr result = CHMengineParseMessageP(handle, _flatWire.mbPtr(), out msg_idx, tbl_handle);
				GC.KeepAlive(_flatWire);
				if (result != IntPtr.Zero) ChameleonException.ThrowChameleonException(result);
				return msg_idx;
			}

			public static string CHMengineGenerateMessage(IntPtr handle, int msg_idx, IntPtr table_handle)
			{
				IntPtr msg;
				// The native signature takes the output pointer before the message index, the
				// reverse of this wrapper's parameter order.
				IntPtr result = CHMengineGenerateMessageP(handle, out msg, msg_idx, table_handle);
				if (result != IntPtr.Zero) ChameleonException.ThrowChameleonException(result);
				return MultiByteString.getUniString(msg);
			}

			public static void CHMengineCreateEmptyMessageTable(IntPtr handle, int msg_idx, IntPtr table_handle)
			{
				IntPtr result = CHMengineCreateEmptyMessageTableP(handle, msg_idx, table_handle);
				if (result != IntPtr.Zero) ChameleonException.ThrowChameleonException(result);
			}

			public static int CHMengineGetMinorVersion(IntPtr handle)
			{
				int version = 0;
				IntPtr result = CHMengineGetMinorVersionP(handle, out version);
				if (result != IntPtr.Zero) ChameleonException.ThrowChameleonException(result);
				return version;
			}

			public static int CHMengineGetMajorVersion(IntPtr handle)
			{
				int version = 0;
				IntPtr result = CHMengineGetMajorVersionP(handle, out version);
				if (result != IntPtr.Zero) ChameleonException.ThrowChameleonException(result);
				return version;
			}

			public static int CHMengineBuildNumber(IntPtr handle)
			{
				int build = 0;
				IntPtr result = CHMengineBuildNumberP(handle, out build);
				if (result != IntPtr.Zero) ChameleonException.ThrowChameleonException(result);
				return build;
			}

			public static void CHMengineSetRejectBadSegmentGrammarFlag(IntPtr handle, bool reject_bad_segment_grammar)
			{
				IntPtr result = CHMengineSetRejectBadSegmentGrammarFlagP(handle, reject_bad_segment_grammar);
				if (result != IntPtr.Zero) ChameleonException.ThrowChameleonException(result);
			}

			public static int CHMengineCountOfMessage(IntPtr handle)
			{
				int msg_cnt = 0;
				IntPtr result = CHMengineCountOfMessageP(handle, out msg_cnt);
				if (result != IntPtr.Zero) ChameleonException.ThrowChameleonException(result);
				return msg_cnt;
			}

			public static string CHMengineMessageName(IntPtr handle, int msg_idx)
			{
				IntPtr msg_name;
				IntPtr result = CHMengineMessageNameP(handle, msg_idx, out msg_name);
				if (result != IntPtr.Zero) ChameleonException.ThrowChameleonException(result);
				return MultiByteString.getUniString(msg_name);
			}

			public static string CHMengineTransformMessage(IntPtr handle, string in_msg, int in_cfg_idx, int out_cfg_idx)
			{
				MultiByteString _inMsg = new MultiByteString(in_msg);
				int msg_idx = 0;
				IntPtr out_msg;
				// The last argument is always 0 here. The message index the native side reports in
				// msg_idx is not returned to the caller.
				IntPtr result = CHMengineTransformMessageP(handle, _inMsg.mbPtr(), in_cfg_idx, out_cfg_idx, out out_msg, out msg_idx, 0);
				GC.KeepAlive(_inMsg);
				if (result != IntPtr.Zero) ChameleonException.ThrowChameleonException(result);
				return MultiByteString.getUniString(out_msg);
			}

			public static int CHMengineGetCountOfConfig(IntPtr handle)
			{
				int cfg_cnt = 0;
				IntPtr result = CHMengineCountOfConfigP(handle, out cfg_cnt);
				if (result != IntPtr.Zero) ChameleonException.ThrowChameleonException(result);
				return cfg_cnt;
			}

			/// <summary>
			/// This is the same check as the inline ones: zero is success, and anything else is
			/// thrown as a ChameleonException.
			/// </summary>
			public static void CHMcheckResult(IntPtr Result)
			{
				if (Result != IntPtr.Zero)
				{
					ChameleonException.ThrowChameleonException(Result);
				}
			}

			public static string CHMengineGenerateAckFromMessage(IntPtr EngineHandle, string Message)
			{
				MultiByteString _message = new MultiByteString(Message);
				IntPtr ack_message;
				CHMcheckResult(CHMengineGenerateAckFromMessageP(EngineHandle, _message.mbPtr(), out ack_message));
				GC.KeepAlive(_message);
				return MultiByteString.getUniString(ack_message);
			}

			public static int CHMengineMessageIndex(IntPtr EngineHandle, string MessageName)
			{
				MultiByteString _messageName = new MultiByteString(MessageName);
				int msg_idx;
				CHMcheckResult(CHMengineMessageIndexP(EngineHandle, _messageName.mbPtr(), out msg_idx));
				GC.KeepAlive(_messageName);
				return msg_idx;
			}

			public static string CHMengineGetConfigName(IntPtr handle, int cfg_idx)
			{
				IntPtr cfg_name;
				IntPtr result = CHMengineConfigNameP(handle, cfg_idx, out cfg_name);
				if (result != IntPtr.Zero) ChameleonException.ThrowChameleonException(result);
				return MultiByteString.getUniString(cfg_name);
			}

			public static string CHMengineTranslateMessageToXml(IntPtr handle, string flat_wire)
			{
				MultiByteString _flatWire = new MultiByteString(flat_wire);
				IntPtr xml;
				IntPtr result = CHMengineTranslateMessageToHl7StandardXmlP(handle, _flatWire.mbPtr(), out xml);
				GC.KeepAlive(_flatWire);
				if (result != IntPtr.Zero) ChameleonException.ThrowChameleonException(result);
				return MultiByteString.getUniString(xml);
			}

			public static string CHMengineTranslateXmlToMessage(IntPtr handle, string xml)
			{
				MultiByteString _xml = new MultiByteString(xml);
				IntPtr flat_wire;
				IntPtr result = CHMengineTranslateHl7StandardXmlToMessageP(handle, _xml.mbPtr(), out flat_wire);
				GC.KeepAlive(_xml);
				if (result != IntPtr.Zero) ChameleonException.ThrowChameleonException(result);
				return MultiByteString.getUniString(flat_wire);
			}

			public static int CHMengineAckMessageIndex(IntPtr handle)
			{
				int ack_msg = 0;
				IntPtr result = CHMengineAckMessageIndexP(handle, out ack_msg);
				if (result != IntPtr.Zero) ChameleonException.ThrowChameleonException(result);
				return ack_msg;
			}

			public static int CHMengineIgnoreMessageIndex(IntPtr handle)
			{
				int ignore_msg = 0;
				IntPtr result = CHMengineGetIgnoreMessageIndexP(handle, out ignore_msg);
				if (result != IntPtr.Zero) ChameleonException.ThrowChameleonException(result);
				return ignore_msg;
			}

			public static IntPtr CHMengineConfigHandle(IntPtr handle)
			{
				IntPtr cfg = IntPtr.Zero;
				IntPtr result = CHMengineConfigHandleP(handle, out cfg);
				if (result != IntPtr.Zero) ChameleonException.ThrowChameleonException(result);
				return cfg;
			}

			public static void CHMengineSetLogCallbackPerEngine(IntPtr handle, IntPtr stubHandle, LogProcedureCallback logProc)
			{
				CHMcheckResult(CHMengineSetLogCallBackPerEngineP(handle, stubHandle, logProc));
			}

			public static void CHMengineSetDefaultDatabase(IntPtr Handle, string API, string DatabaseName, string UserName, string Password)
			{
				MultiByteString _api = new MultiByteString(API);
				MultiByteString _databaseName = new MultiByteString(DatabaseName);
				MultiByteString _userName = new MultiByteString(UserName);
				MultiByteString _password = new MultiByteString(Password);
				// All four strings are converted before the single native call, and any non-zero
				// result throws.
				CHMcheckResult(CHMengineSetDefaultDatabaseP(Handle, _api.mbPtr(), _databaseName.mbPtr(), _userName.mbPtr(), _password.mbPtr()));
				GC.KeepAlive(_api);
				GC.KeepAlive(_databaseName);
				GC.KeepAlive(_userName);
				GC.KeepAlive(_password);
			}
		}
	}
}
