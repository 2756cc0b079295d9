/*
 * Wraps a native client from NETDLL2 that connects to a host and exchanges messages, and turns its
 * native callbacks into .NET events. Five static callbacks are registered with the native library
 * once, and the native side calls them with a listener id, which the static handler looks up in
 * EventTable to find the LlpClient whose event to raise. The default constructor creates the
 * client, registers the callbacks, takes the next id, enters itself in EventTable and adds that id
 * as a listener; CleanUp undoes the last steps in reverse. Every native call's status pointer goes
 * through CheckResult.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Runtime.InteropServices;
using talmeTor;
using talmeTor.Chameleon;

namespace talmeTor.Chameleon
{
	/// <summary>
	/// Client that connects to a host and sends and receives messages of the Llp types.
	/// </summary>
	public class LlpClient : System.ComponentModel.Component
	{
		/// <summary>
		/// Native client handle this wrapper holds one reference on; it is zero after CleanUp,
		/// which keeps CleanUp from releasing twice.
		/// </summary>
		private IntPtr ClientHandle;

		// CallBack event table, made with the class so that a client wrapped from a handle can
		// clean up before any other, and synchronized since a finalizer may remove from it while
		// another thread adds to it.
		private static Hashtable EventTable = Hashtable.Synchronized(new Hashtable());

		/// <summary>
		/// Ids start at 1, so zero, which is the default EventId of a wrapper built from a handle,
		/// never matches a registered client. Each default-constructed client takes the current
		/// value and increments it, so the first gets 1 and the second gets 2.
		/// </summary>
		private static int NextEventId = 1;
		/// <summary>
		/// Key into EventTable and the listener value passed to the native client; it is a counter
		/// cast to IntPtr, not a memory address.
		/// </summary>
		private IntPtr EventId;

		// Callbacks
		private delegate void ConnectedCallback( IntPtr EventId);
		/// <summary>
		/// Static fields keep each delegate reachable for as long as the native library may call
		/// it, because a delegate that existed only during the registration call could be collected
		/// while native code still holds its function pointer.
		/// </summary>
		private static ConnectedCallback ConnectedCallbackInstance = null;

		// Events
		public delegate void ConnectedEvent( object sender, EventArgs Args);
		/// <summary>
		/// Subscribers for Connected, added and removed through the event accessors and called by
		/// DoConnectedEvent.
		/// </summary>
		private ConnectedEvent onConnectedEvent = null;

		// Callbacks
		private delegate void ClosedCallback( IntPtr EventId);
		private static ClosedCallback ClosedCallbackInstance = null;

		// Events
		public delegate void ClosedEvent( object sender, EventArgs Args);
		private ClosedEvent onClosedEvent = null;

		// Callbacks
		private delegate void MessageReceivedCallback( IntPtr EventId, IntPtr Message);
		/// <summary>
		/// The native message callback receives the listener id and a native string pointer, which
		/// OnMessageReceived converts before the event is raised.
		/// </summary>
		private static MessageReceivedCallback MessageReceivedCallbackInstance = null;

		// Events
		public delegate void MessageReceivedEvent( object sender, EventArgs Args, string Message);
		private MessageReceivedEvent onMessageReceivedEvent = null;

		// Callbacks
		private delegate void DataIgnoredCallback( IntPtr EventId, IntPtr Data);
		private static DataIgnoredCallback DataIgnoredCallbackInstance = null;

		// Events
		public delegate void DataIgnoredEvent( object sender, EventArgs Args, string Data);
		private DataIgnoredEvent onDataIgnoredEvent = null;

		// Callbacks
		private delegate void ErrorReceivedCallback( IntPtr EventId, IntPtr Description, int Code);
		/// <summary>
		/// The error callback carries a native description pointer and an integer code, both passed
		/// on to ErrorReceived.
		/// </summary>
		private static ErrorReceivedCallback ErrorReceivedCallbackInstance = null;

		// Events
		public delegate void ErrorReceivedEvent( object sender, EventArgs Args, string Description, int Code);
		private ErrorReceivedEvent onErrorReceivedEvent = null;

		// Check to make sure we only set up the callbacks once.
		private static bool CallbacksSetup = false;

		[DllImport("NETDLL2", CallingConvention=CallingConvention.StdCall)]
		private static extern IntPtr CHMclientCreate( out IntPtr ReturnValue);
		[DllImport("NETDLL2", CallingConvention=CallingConvention.StdCall)]
		private static extern IntPtr CHMclientAddRef( IntPtr ClientHandle);
		[DllImport("NETDLL2", CallingConvention=CallingConvention.StdCall)]
		private static extern IntPtr CHMclientRelease( IntPtr ClientHandle);
		[DllImport("NETDLL2", CallingConvention=CallingConvention.StdCall)]
		private static extern IntPtr CHMclientAddListener( IntPtr ClientHandle, IntPtr pListener);
		[DllImport("NETDLL2", CallingConvention=CallingConvention.StdCall)]
		private static extern IntPtr CHMclientRemoveListener( IntPtr ClientHandle, IntPtr pListener);
		[DllImport("NETDLL2", CallingConvention=CallingConvention.StdCall)]
		private static extern IntPtr CHMclientGetHeaderBlock( IntPtr ClientHandle, out IntPtr ReturnValue);
		[DllImport("NETDLL2", CallingConvention=CallingConvention.StdCall)]
		private static extern IntPtr CHMclientSetHeaderBlock( IntPtr ClientHandle, IntPtr MbValue);
		[DllImport("NETDLL2", CallingConvention=CallingConvention.StdCall)]
		private static extern IntPtr CHMclientGetTrailerBlock( IntPtr ClientHandle, out IntPtr ReturnValue);
		[DllImport("NETDLL2", CallingConvention=CallingConvention.StdCall)]
		private static extern IntPtr CHMclientSetTrailerBlock( IntPtr ClientHandle, IntPtr MbValue);
		[DllImport("NETDLL2", CallingConvention=CallingConvention.StdCall)]
		private static extern IntPtr CHMclientGetIsConnected( IntPtr ClientHandle, [MarshalAs(UnmanagedType.I1)] out bool ReturnValue);
		[DllImport("NETDLL2", CallingConvention=CallingConvention.StdCall)]
		private static extern IntPtr CHMclientStopMessageLoop( IntPtr ClientHandle);
		/// <summary>
		/// This is the only import that takes no handle, which is why RunMessageLoop is static
		/// rather than tied to one client.
		/// </summary>
		[DllImport("NETDLL2", CallingConvention=CallingConvention.StdCall)]
		private static extern IntPtr CHMclientRunMessageLoop();
		/// <summary>
		/// MaximumLength is passed straight through as an int, and the native side decides how it
		/// applies.
		/// </summary>
		[DllImport("NETDLL2", CallingConvention=CallingConvention.StdCall)]
		private static extern IntPtr CHMclientMakePrintable( IntPtr ClientHandle, IntPtr MbInputString, IntPtr MbNewLine, int MaximumLength, out IntPtr ReturnValue);
		[DllImport("NETDLL2", CallingConvention=CallingConvention.StdCall)]
		private static extern IntPtr CHMclientConnect( IntPtr ClientHandle, IntPtr MbHost, int Port);
		[DllImport("NETDLL2", CallingConvention=CallingConvention.StdCall)]
		private static extern IntPtr CHMclientClose( IntPtr ClientHandle);
		[DllImport("NETDLL2", CallingConvention=CallingConvention.StdCall)]
		private static extern IntPtr CHMclientHardClose( IntPtr ClientHandle);
		[DllImport("NETDLL2", CallingConvention=CallingConvention.StdCall)]
		private static extern IntPtr CHMclientSendMessage( IntPtr ClientHandle, IntPtr MbMessage);

		/// <summary>
		/// Each setter hands the native library one delegate, marshalled as a stdcall function
		/// pointer, that serves all LlpClient instances, with the listener id as its first argument
		/// telling them apart.
		/// </summary>
		[DllImport("NETDLL2", CallingConvention=CallingConvention.StdCall)]
		private static extern IntPtr CHMclientSetConnectCallback(
			ConnectedCallback Callback
			);

		[DllImport("NETDLL2", CallingConvention=CallingConvention.StdCall)]
		private static extern IntPtr CHMclientSetClosedCallback(
			ClosedCallback Callback
			);

		[DllImport("NETDLL2", CallingConvention=CallingConvention.StdCall)]
		private static extern IntPtr CHMclientSetMessageCallback(
			MessageReceivedCallback Callback
			);

		[DllImport("NETDLL2", CallingConvention=CallingConvention.StdCall)]
		private static extern IntPtr CHMclientSetIgnoredDataCallback(
			DataIgnoredCallback Callback
			);

		[DllImport("NETDLL2", CallingConvention=CallingConvention.StdCall)]
		private static extern IntPtr CHMclientSetErrorCallback(
			ErrorReceivedCallback Callback
			);

		/// <summary> 
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;
		/// <summary>
		/// Constructor, creates a new native client and registers it for events.
		/// </summary>
		public LlpClient()
		{
			// Create returns the handle through an out parameter, and AddRef then takes the
			// reference that CleanUp releases once.
			IntPtr Temp;
			CheckResult(CHMclientCreate( out Temp ));
			ClientHandle = Temp;
			CheckResult(CHMclientAddRef( ClientHandle ));
			SetupCallbacks();
			EventId = (IntPtr)NextEventId++;
			// The table entry is added before AddListener, so a callback that arrives with this id
			// as soon as the listener exists already finds the client.
			EventTable.Add( EventId, this );
			CheckResult(CHMclientAddListener( ClientHandle, EventId));
		}
		/// <summary>
		/// Constructor, wraps an existing native client handle.
		/// </summary>
		public LlpClient( IntPtr Handle )
		{
			// A wrapper built from a handle only takes a reference: it gets no event id, is not
			// entered in EventTable and adds no listener, so native callbacks never raise its
			// events.
			ClientHandle = Handle;
			CheckResult(CHMclientAddRef( ClientHandle ));
		}

		/// <summary>
		/// Cleans up whatever what we've initialized so far.
		/// </summary>
		private void CleanUp()
		{
			// Make sure we don't look at an uninitialized handle
			if ( ClientHandle != IntPtr.Zero )
			{
				// The listener is removed before the table entry so that the native side stops
				// calling back with this id before its lookup is gone, and the release comes last
				// because RemoveListener needs a live handle.
				CheckResult(CHMclientRemoveListener( ClientHandle, EventId ));
				EventTable.Remove( EventId );
				CheckResult(CHMclientRelease( ClientHandle ));
				// A zero handle makes a later CleanUp, such as Dispose followed by the finalizer,
				// skip all of these steps.
				ClientHandle = IntPtr.Zero;
			}
		}
		/// <summary>
		/// Destructor
		/// </summary>
		~LlpClient()
		{
			CleanUp();
		}
		/// <summary>
		/// Returns the object's handle, usually used to pass this component
		/// to another using an IntPtr.
		/// </summary>
		public IntPtr handle()   
		{
			return ClientHandle;
		}
		/// <summary>
		/// Checks the pointer being passed up and throws an appropriate Exception if it's not zero.
		/// </summary>
		private static void CheckResult( IntPtr Result )
		{
			// Zero means success; any other status is handed to
			// ChameleonException.ThrowChameleonException.
			if ( Result != IntPtr.Zero ) 
			{
				ChameleonException.ThrowChameleonException( Result );
			}
		}

		/// <summary>
		/// Registers the static callbacks with the native library once.
		/// </summary>
		private void SetupCallbacks()
		{
			// CallbacksSetup is static, so only the first client constructed registers the five
			// callbacks; later clients reuse them because each static handler finds its target
			// through EventTable.
			if ( ! CallbacksSetup )
			{
				ConnectedCallbackInstance = new ConnectedCallback( OnConnected );
				CheckResult(CHMclientSetConnectCallback (ConnectedCallbackInstance));

				ClosedCallbackInstance = new ClosedCallback( OnClosed );
				CheckResult(CHMclientSetClosedCallback (ClosedCallbackInstance));

				MessageReceivedCallbackInstance = new MessageReceivedCallback( OnMessageReceived );
				CheckResult(CHMclientSetMessageCallback (MessageReceivedCallbackInstance));

				DataIgnoredCallbackInstance = new DataIgnoredCallback( OnDataIgnored );
				CheckResult(CHMclientSetIgnoredDataCallback (DataIgnoredCallbackInstance));

				ErrorReceivedCallbackInstance = new ErrorReceivedCallback( OnErrorReceived );
				CheckResult(CHMclientSetErrorCallback (ErrorReceivedCallbackInstance));

				// Set only after all five registrations succeed, so if CheckResult throws partway,
				// the next constructor attempts the whole set again.
				CallbacksSetup = true;
			}
			GC.KeepAlive(this);
		}
		public void StopMessageLoop()
		{
			// StopMessageLoop goes through this client's handle, while RunMessageLoop is static
			// and takes none.
			CheckResult(CHMclientStopMessageLoop ( ClientHandle) );
			GC.KeepAlive(this);
		}
		public static void RunMessageLoop()
		{
			CheckResult(CHMclientRunMessageLoop () );
		}
		public string MakeMessagePrintable( string InputString, string NewLine, int MaximumLength)
		{
			MultiByteString MbInputString = new MultiByteString(InputString);
			MultiByteString MbNewLine = new MultiByteString(NewLine);
			IntPtr Result;
			CheckResult(CHMclientMakePrintable ( ClientHandle, MbInputString.mbPtr(), MbNewLine.mbPtr(), MaximumLength, out Result));
			// mbPtr() yields a raw IntPtr that does not keep its MultiByteString reachable, so
			// these calls hold both strings until the native call has returned.
			GC.KeepAlive(MbInputString);
			GC.KeepAlive(MbNewLine);
			string ReturnValue = MultiByteString.getUniString(Result);
			// Keeps the wrapper reachable until the native call returns, so the finalizer cannot
			// release the handle while the call is still using it.
			GC.KeepAlive(this);
			return ReturnValue;
		}
		public void Connect( string Host, int Port)
		{
			MultiByteString MbHost = new MultiByteString(Host);
			// Host is passed as a MultiByteString pointer and Port as a plain int.
			CheckResult(CHMclientConnect ( ClientHandle, MbHost.mbPtr(), Port) );
			GC.KeepAlive(MbHost);
			GC.KeepAlive(this);
		}
		public void Disconnect()
		{
			CheckResult(CHMclientClose ( ClientHandle) );
			GC.KeepAlive(this);
		}
		public void HardDisconnect()
		{
			CheckResult(CHMclientHardClose ( ClientHandle) );
			GC.KeepAlive(this);
		}
		public void SendMessage( string Message)
		{
			MultiByteString MbMessage = new MultiByteString(Message);
			CheckResult(CHMclientSendMessage ( ClientHandle, MbMessage.mbPtr()) );
			GC.KeepAlive(MbMessage);
			GC.KeepAlive(this);
		}
		/// <summary>
		/// Header block text read from and written to the native client: the getter converts the
		/// native string pointer, and the setter passes a MultiByteString pointer kept alive until
		/// the call returns.
		/// </summary>
		public string HeaderBlock{
			get
			{
				IntPtr Result;
				CheckResult(CHMclientGetHeaderBlock ( ClientHandle, out Result));

				string ReturnValue = MultiByteString.getUniString(Result);
				GC.KeepAlive(this);
				return ReturnValue;
			}
			set
			{
				MultiByteString MbValue = new MultiByteString(value);
				CheckResult(CHMclientSetHeaderBlock ( ClientHandle, MbValue.mbPtr()) );
				GC.KeepAlive(MbValue);

				GC.KeepAlive(this);
			}
		}
		/// <summary>
		/// Same pattern as HeaderBlock, for the trailer block.
		/// </summary>
		public string TrailerBlock{
			get
			{
				IntPtr Result;
				CheckResult(CHMclientGetTrailerBlock ( ClientHandle, out Result));

				string ReturnValue = MultiByteString.getUniString(Result);
				GC.KeepAlive(this);
				return ReturnValue;
			}
			set
			{
				MultiByteString MbValue = new MultiByteString(value);
				CheckResult(CHMclientSetTrailerBlock ( ClientHandle, MbValue.mbPtr()) );
				GC.KeepAlive(MbValue);

				GC.KeepAlive(this);
			}
		}
		public bool IsConnected{
			get
			{
				bool ReturnValue;
				// The bool crosses as a single byte, matching the I1 marshalling on the import.
				CheckResult(CHMclientGetIsConnected ( ClientHandle, out ReturnValue) );
				GC.KeepAlive(this);
				return ReturnValue;
			}
		}

		public event ConnectedEvent Connected
		{
			add{ onConnectedEvent += value; }
			remove { onConnectedEvent -= value; }
		}
		private void DoConnectedEvent()
		{
			// Nothing is raised when no handler is subscribed, and the native callback still
			// returns normally.
			if ( onConnectedEvent != null )
			{
				onConnectedEvent( this, new EventArgs( ) );
			}
			GC.KeepAlive(this);
		}
		private static void OnConnected( IntPtr EventId ) 
		{
			// The id comes from the native side and was registered in the constructor; the cast
			// expects the entry to exist, which is why CleanUp removes the listener before the
			// table entry.
			LlpClient MyClient = (LlpClient) EventTable[ EventId ];
			MyClient.DoConnectedEvent();
		}
		public event ClosedEvent Closed
		{
			add{ onClosedEvent += value; }
			remove { onClosedEvent -= value; }
		}
		private void DoClosedEvent()
		{
			if ( onClosedEvent != null )
			{
				onClosedEvent( this, new EventArgs( ) );
			}
			GC.KeepAlive(this);
		}
		private static void OnClosed( IntPtr EventId ) 
		{
			LlpClient MyClient = (LlpClient) EventTable[ EventId ];
			MyClient.DoClosedEvent();
		}
		public event MessageReceivedEvent MessageReceived
		{
			add{ onMessageReceivedEvent += value; }
			remove { onMessageReceivedEvent -= value; }
		}
		private void DoMessageReceivedEvent(string Message)
		{
			if ( onMessageReceivedEvent != null )
			{
				onMessageReceivedEvent( this, new EventArgs( ), Message);
			}
			GC.KeepAlive(this);
		}
		private static void OnMessageReceived( IntPtr EventId, IntPtr Message ) 
		{
			LlpClient MyClient = (LlpClient) EventTable[ EventId ];
			// Only ChameleonException is caught, so a failing string conversion, or one thrown by
			// a MessageReceived handler, is reported through ErrorReceived with the exception's
			// message and code instead of escaping into the native caller.
			try
			{
				string MyMessage = MultiByteString.getUniString(Message);
				MyClient.DoMessageReceivedEvent(MyMessage);
			}
			catch ( ChameleonException MyException )
			{
				MyClient.DoErrorReceivedEvent( MyException.Message, MyException.Code() );
			}
		}
		public event DataIgnoredEvent DataIgnored
		{
			add{ onDataIgnoredEvent += value; }
			remove { onDataIgnoredEvent -= value; }
		}
		private void DoDataIgnoredEvent(string Data)
		{
			if ( onDataIgnoredEvent != null )
			{
				onDataIgnoredEvent( this, new EventArgs( ), Data);
			}
			GC.KeepAlive(this);
		}
		private static void OnDataIgnored( IntPtr EventId, IntPtr Data ) 
		{
			LlpClient MyClient = (LlpClient) EventTable[ EventId ];
			try
			{
				// Ignored data is converted like a message and raised through DataIgnored, with
				// the same routing of ChameleonException to ErrorReceived.
				string MyData = MultiByteString.getUniString(Data);
				MyClient.DoDataIgnoredEvent(MyData);
			}
			catch ( ChameleonException MyException )
			{
				MyClient.DoErrorReceivedEvent( MyException.Message, MyException.Code() );
			}
		}
		public event ErrorReceivedEvent ErrorReceived
		{
			add{ onErrorReceivedEvent += value; }
			remove { onErrorReceivedEvent -= value; }
		}
		private void DoErrorReceivedEvent(string Description, int Code)
		{
			if ( onErrorReceivedEvent != null )
			{
				onErrorReceivedEvent( this, new EventArgs( ), Description, Code);
			}
			GC.KeepAlive(this);
		}
		private static void OnErrorReceived( IntPtr EventId, IntPtr Description, int Code ) 
		{
			LlpClient MyClient = (LlpClient) EventTable[ EventId ];
			try
			{
				// If converting the native description fails, ErrorReceived is raised with the
				// exception's own message and code instead, so subscribers still hear of the
				// error.
				string MyDescription = MultiByteString.getUniString(Description);
				MyClient.DoErrorReceivedEvent(MyDescription, Code);
			}
			catch ( ChameleonException MyException )
			{
				MyClient.DoErrorReceivedEvent( MyException.Message, MyException.Code() );
			}
		}

		/// <summary>
		///  Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			// CleanUp runs on both paths because the native handle, the listener and the
			// EventTable entry are not released by the garbage collector; components are managed
			// and are only disposed when disposing is true.
			CleanUp();
			if( disposing )
			{
				if ( components != null ) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}
	}
}
