/*
 * Wraps a native listener that accepts client connections and raises managed events for them. A
 * server constructed without a handle takes a small integer EventId, records itself in the shared
 * EventTable and registers that id with the native listener. The native side then calls one of six
 * static callbacks with the id. The callback finds the server in the table, converts any native
 * strings, wraps client handles in LlpConnection and raises the matching event. The callbacks are
 * installed once per process and held in static fields. CleanUp, run from Dispose or the
 * finalizer, unregisters the id and releases the handle.
 */
namespace talmeTor.Chameleon
{
   using System;
   using System.ComponentModel;
   using System.Runtime.InteropServices;

   public class LlpServer : System.ComponentModel.Component
   {
      /// <summary>
      /// Native listener handle. It is zero after CleanUp, which makes repeated cleanup a no-op.
      /// </summary>
      private IntPtr ListenerHandle;
      /// <summary>
      /// Maps each EventId passed to the native side back to its LlpServer. It is shared by all
      /// instances and made with the class, so a server wrapped from a handle can clean up before
      /// any other; it is synchronized, since a finalizer may remove from it while another thread
      /// adds to it.
      /// </summary>
      static private System.Collections.Hashtable EventTable =
         System.Collections.Hashtable.Synchronized(new System.Collections.Hashtable());
      /// <summary>
      /// Id under which the native listener reports events for this server. It stays zero for a
      /// server wrapped from a handle, because that constructor registers no id.
      /// </summary>
      private IntPtr EventId;
      /// <summary>
      /// Counter for EventIds. It starts at 1, so every assigned id differs from a wrapped server's
      /// zero: the first server constructed gets 1, the second gets 2.
      /// </summary>
      static private int NextEventId = 1;

      /// <summary>
      /// Indexed view of the listener's current connections. Each access reads through to the
      /// native side, and nothing is cached.
      /// </summary>
      public class ClientCollection
      {
         private readonly LlpServer Owner;
         internal ClientCollection(LlpServer iOwner)
         {
            Owner = iOwner;
         }

         public LlpConnection this[int index]
         {
            get
            {
               // Each access makes a new LlpConnection that takes its own native reference, so
               // reading the same index twice gives two separate wrappers. A non-zero native
               // result, for any cause, becomes an exception.
               IntPtr ReturnValue;
               LlpServer.CheckResult(LlpServer.CHMlistenerGetConnection(Owner.ListenerHandle, index, out ReturnValue));
               GC.KeepAlive(this);
               return new LlpConnection(ReturnValue);
            }
         }

         public int Count
         {
            get
            {
               int ReturnValue = 0;
               LlpServer.CheckResult(LlpServer.CHMlistenerCountOfConnection(Owner.ListenerHandle, out ReturnValue));
               GC.KeepAlive(this);
               return ReturnValue;
            }
         }
      }

      /// <summary>
      /// Created in both constructors and never replaced; it reads through this server's handle.
      /// </summary>
      public readonly ClientCollection Client;

      public LlpServer()
      {
         IntPtr TempReturn;
         // The handle is stored only after creation succeeds. The AddRef that follows is the
         // reference CleanUp releases.
         CheckResult(CHMlistenerCreate(out TempReturn));
         ListenerHandle = TempReturn;
         CheckResult(CHMlistenerAddRef(ListenerHandle));
         Client = new ClientCollection(this);

         // The table entry is added before the id is handed to the native listener, so a callback
         // carrying that id can already find this server.
         SetupCallbacks();
         EventId = new System.IntPtr(NextEventId++);
         EventTable.Add(EventId, this);
         CheckResult(CHMlistenerAddListener(ListenerHandle, EventId));
      }

      /// <summary>
      /// Takes its own reference on an existing handle but sets up no callbacks and no EventId.
      /// Because no table entry maps to this instance, it raises no events.
      /// </summary>
      public LlpServer(System.IntPtr Handle)
      {
         ListenerHandle = Handle; 
         CheckResult(CHMlistenerAddRef(ListenerHandle));
         Client = new ClientCollection(this);
      }

      /// <summary>
      /// The native listener is told to drop the id first, then the table entry is removed, and the
      /// handle is released last. Zeroing the handle lets both Dispose and the finalizer call this
      /// without releasing twice.
      /// </summary>
      private void CleanUp()
      {
         if (ListenerHandle != System.IntPtr.Zero)
         {
            CheckResult(CHMlistenerRemoveListener(ListenerHandle, EventId));
            EventTable.Remove(EventId);
            CheckResult(CHMlistenerRelease(ListenerHandle));
            ListenerHandle = System.IntPtr.Zero;
         };
      }

      ~LlpServer()
      {
         CleanUp();
      }

      public System.IntPtr handle()
      {
         return ListenerHandle;
      }

      /// <summary>
      /// Zero from a native call means success. Anything else goes to ThrowChameleonException.
      /// </summary>
      static private void CheckResult(IntPtr Result)
      {
         if (Result != IntPtr.Zero)
            ChameleonException.ThrowChameleonException(Result);
      }

      #region Callbacks
      /// <summary>
      /// Process-wide flag. The native setters take no listener handle, so the first server
      /// constructed installs the six callbacks once and every later server shares them.
      /// </summary>
      static private bool CallbacksSetup = false;
      /// <summary>
      /// Each delegate is stored in a static field before it is passed to native code. That
      /// reference stops the garbage collector from reclaiming the delegate while native code can
      /// still call it.
      /// </summary>
      private void SetupCallbacks()
      {
         if (!CallbacksSetup)
         {
            ErrorReceivedCallbackInstance = new ErrorReceivedCallback(OnErrorReceived);
            CheckResult(CHMlistenerSetListenerErrorCallback(ErrorReceivedCallbackInstance));

            ClientConnectedCallbackInstance = new ClientConnectedCallback(OnClientConnected);
            CheckResult(CHMlistenerSetConnectCallback(ClientConnectedCallbackInstance));

            ClientDisconnectedCallbackInstance = new ClientDisconnectedCallback(OnClientDisconnected);
            CheckResult(CHMlistenerSetDisconnectCallback(ClientDisconnectedCallbackInstance));

            ClientErrorReceivedCallbackInstance = new ClientErrorReceivedCallback(OnClientErrorReceived);
            CheckResult(CHMlistenerSetConnectionErrorCallback(ClientErrorReceivedCallbackInstance));

            MessageReceivedCallbackInstance = new MessageReceivedCallback(OnMessageReceived);
            CheckResult(CHMlistenerSetMessageCallback(MessageReceivedCallbackInstance));

            DataIgnoredCallbackInstance = new DataIgnoredCallback(OnDataIgnored);
            CheckResult(CHMlistenerSetIgnoredDataCallback(DataIgnoredCallbackInstance));

            // Set only after all six registrations succeed. If one of them throws, the next server
            // constructed attempts the whole set again.
            CallbacksSetup = true;
         };
         GC.KeepAlive(this);
      }
      #endregion


      #region Methods
      public void StopMessageLoop()
      {
         // Unlike RunMessageLoop, this call is tied to this server's handle.
         CheckResult(CHMlistenerStopMessageLoop(ListenerHandle));
         GC.KeepAlive(this);
      }

      /// <summary>
      /// Static because the native loop call takes no listener handle.
      /// </summary>
      static public void RunMessageLoop()
      {
         CheckResult(CHMlistenerRunMessageLoop());
      }

      public void StartListen(int Port)
      {
         // Port is passed to the native listener unchanged, with no range check here.
         CheckResult(CHMlistenerStartListen(ListenerHandle, Port));
         GC.KeepAlive(this);
      }

      public string MakeMessagePrintable(string InputString, string NewLine, int MaximumLength)
      {
         // A null input or newline becomes an empty native string, because MultiByteString treats
         // null as empty.
         MultiByteString pInputString = new MultiByteString(InputString);
         MultiByteString pNewLine = new MultiByteString(NewLine);

         IntPtr ReturnValue;

         CheckResult(CHMlistenerMakePrintable(ListenerHandle, pInputString.mbPtr(), pNewLine.mbPtr(), MaximumLength, out ReturnValue));
         // Both converted inputs are kept alive until the native call has returned.
         GC.KeepAlive(pInputString);
         GC.KeepAlive(pNewLine);

         // The native result is converted to a managed string but not freed here; a zero result
         // gives null.
         string Output = MultiByteString.getUniString(ReturnValue);

         GC.KeepAlive(this);
         return Output;
      }

      public void StopListen()
      {
         CheckResult(CHMlistenerStopListen(ListenerHandle));
         GC.KeepAlive(this);
      }

      public void DisconnectAllClients()
      {
         CheckResult(CHMlistenerCloseAll(ListenerHandle));
         GC.KeepAlive(this);
      }

      public int Port
      {
         get
         {
            int ReturnValue;
            CheckResult(CHMlistenerGetPort(ListenerHandle, out ReturnValue));
            GC.KeepAlive(this);
            return ReturnValue;
         }
      }

      public string Host
      {
         get
         {
            IntPtr ReturnValue;
            CheckResult(CHMlistenerGetHost(ListenerHandle, out ReturnValue));

            string bstring = MultiByteString.getUniString(ReturnValue);
            GC.KeepAlive(this);
            return bstring;
         }

         set
         {
            // A null value is sent as an empty string, because MultiByteString converts null to
            // empty.
            MultiByteString lValue = new MultiByteString(value);
            CheckResult(CHMlistenerSetHost(ListenerHandle, lValue.mbPtr()));
            GC.KeepAlive(lValue);
            GC.KeepAlive(this);
         }
      }

      public string HeaderBlock
      {
         get
         {
            IntPtr ReturnValue;
            CheckResult(CHMlistenerGetHeaderBlock(ListenerHandle, out ReturnValue));
            string bstring = MultiByteString.getUniString(ReturnValue);
            GC.KeepAlive(this);
            return bstring;
         }

         set
         {
            MultiByteString lValue = new MultiByteString(value);
            CheckResult(CHMlistenerSetHeaderBlock(ListenerHandle, lValue.mbPtr()));
            GC.KeepAlive(lValue);
            GC.KeepAlive(this);
         }
      }

      public string TrailerBlock
      {
         get
         {
            IntPtr ReturnValue;
            CheckResult(CHMlistenerGetTrailerBlock(ListenerHandle, out ReturnValue));
            string bstring = MultiByteString.getUniString(ReturnValue);
            GC.KeepAlive(this);
            return bstring;
         }

         set
         {
            MultiByteString lValue = new MultiByteString(value);
            CheckResult(CHMlistenerSetTrailerBlock(ListenerHandle, lValue.mbPtr()));
            GC.KeepAlive(lValue);
            GC.KeepAlive(this);
         }
      }

      public bool IsListening
      {
         get
         {
            bool ReturnValue;
            CheckResult(CHMlistenerGetIsListening(ListenerHandle, out ReturnValue));
            GC.KeepAlive(this);
            return ReturnValue;
         }
      }

      #endregion

      #region Events
      /// <summary>
      /// Native-facing signature. Every callback carries the EventId first, which is how the static
      /// handler finds its server.
      /// </summary>
      private delegate void ErrorReceivedCallback(IntPtr EventId, IntPtr ErrorMessage, int Code);
      static ErrorReceivedCallback ErrorReceivedCallbackInstance;
      public delegate void ErrorReceivedEvent(object sender, System.EventArgs Args, string ErrorMessage, int Code);
      private ErrorReceivedEvent onErrorReceivedEvent;
      /// <summary>
      /// Raises the event only when handlers are attached, passing a new EventArgs each time.
      /// </summary>
      private void DoErrorReceivedEvent(string ErrorMessage, int Code)
      {
         if(onErrorReceivedEvent != null) {
            onErrorReceivedEvent(this, new System.EventArgs(), ErrorMessage, Code);
         };
         GC.KeepAlive(this);
      }
      /// <summary>
      /// Looks up the server by the id the native side supplied. If converting the message throws
      /// ChameleonException, that exception's message and code are raised through this same event.
      /// Other exception types are not caught here.
      /// </summary>
      private static void OnErrorReceived(IntPtr EventId, IntPtr ErrorMessage, int Code)
      {
         LlpServer Owner = (LlpServer)(EventTable[EventId]);
         try
         {
            string MessageString = MultiByteString.getUniString(ErrorMessage);
            Owner.DoErrorReceivedEvent(MessageString, Code);
         }
         catch (ChameleonException E)
         {
            Owner.DoErrorReceivedEvent(E.Message, E.Code());
         };
      }
      /// <summary>
      /// Add and remove lock on the instance through MethodImplOptions.Synchronized, so concurrent
      /// subscriptions cannot lose each other's handlers. Each combine or remove builds a new
      /// delegate.
      /// </summary>
      public event ErrorReceivedEvent ErrorReceived
      {
         [System.Runtime.CompilerServices.MethodImpl(
            System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
         add
         {
            onErrorReceivedEvent = onErrorReceivedEvent+value;
         }

         [System.Runtime.CompilerServices.MethodImpl(
            System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
         remove
         {
            onErrorReceivedEvent = onErrorReceivedEvent-value;
         }
      }

      private delegate void ClientConnectedCallback(IntPtr EventId, IntPtr Client);
      static ClientConnectedCallback ClientConnectedCallbackInstance;
      public delegate void ClientConnectedEvent(object sender, System.EventArgs Args, LlpConnection Client);
      private ClientConnectedEvent onClientConnectedEvent;
      private void DoClientConnectedEvent(LlpConnection Client)
      {
         if(onClientConnectedEvent != null) {
            onClientConnectedEvent(this, new System.EventArgs(), Client);
         };
         GC.KeepAlive(this);
      }
      /// <summary>
      /// Each connect notification wraps the client handle in a new LlpConnection with its own
      /// reference. Handlers get a fresh wrapper every time, never one shared with
      /// ClientCollection.
      /// </summary>
      private static void OnClientConnected(IntPtr EventId, IntPtr Client)
      {
         LlpServer Owner = (LlpServer)(EventTable[EventId]);
         Owner.DoClientConnectedEvent(new LlpConnection(Client));
      }
      public event ClientConnectedEvent ClientConnected
      {
         [System.Runtime.CompilerServices.MethodImpl(
            System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
         add
         {
            onClientConnectedEvent = onClientConnectedEvent+value;
         }

         [System.Runtime.CompilerServices.MethodImpl(
            System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
         remove
         {
            onClientConnectedEvent = onClientConnectedEvent-value;
         }
      }

      private delegate void ClientDisconnectedCallback(IntPtr EventId, IntPtr Client);
      static ClientDisconnectedCallback ClientDisconnectedCallbackInstance;
      public delegate void ClientDisconnectedEvent(object sender, System.EventArgs Args, LlpConnection Client);
      private ClientDisconnectedEvent onClientDisconnectedEvent;
      private void DoClientDisconnectedEvent(LlpConnection Client)
      {
         if(onClientDisconnectedEvent != null) {
            onClientDisconnectedEvent(this, new System.EventArgs(), Client);
         };
         GC.KeepAlive(this);
      }
      /// <summary>
      /// Wraps the client the same way as on connect. No string conversion happens here, so there
      /// is no catch.
      /// </summary>
      private static void OnClientDisconnected(IntPtr EventId, IntPtr Client)
      {
         LlpServer Owner = (LlpServer)(EventTable[EventId]);
         Owner.DoClientDisconnectedEvent(new LlpConnection(Client));
      }
      public event ClientDisconnectedEvent ClientDisconnected
      {
         [System.Runtime.CompilerServices.MethodImpl(
            System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
         add
         {
            onClientDisconnectedEvent = onClientDisconnectedEvent+value;
         }

         [System.Runtime.CompilerServices.MethodImpl(
            System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
         remove
         {
            onClientDisconnectedEvent = onClientDisconnectedEvent-value;
         }
      }

      private delegate void ClientErrorReceivedCallback(IntPtr EventId, IntPtr Client, IntPtr ErrorMessage, int ErrorCode);
      static ClientErrorReceivedCallback ClientErrorReceivedCallbackInstance;
      public delegate void ClientErrorReceivedEvent(object sender, System.EventArgs Args, LlpConnection Client, string ErrorMessage, int ErrorCode);
      private ClientErrorReceivedEvent onClientErrorReceivedEvent;
      private void DoClientErrorReceivedEvent(LlpConnection Client, string ErrorMessage, int ErrorCode)
      {
         if(onClientErrorReceivedEvent != null) {
            onClientErrorReceivedEvent(this, new System.EventArgs(), Client, ErrorMessage, ErrorCode);
         };
         GC.KeepAlive(this);
      }
      /// <summary>
      /// If the client's error message fails to convert, the failure is reported through
      /// ErrorReceived, not ClientErrorReceived.
      /// </summary>
      private static void OnClientErrorReceived(IntPtr EventId, IntPtr Client, IntPtr ErrorMessage, int ErrorCode)
      {
         LlpServer Owner = (LlpServer)(EventTable[EventId]);
         try
         {
            string MessageString = MultiByteString.getUniString(ErrorMessage);
            Owner.DoClientErrorReceivedEvent(new LlpConnection(Client), MessageString, ErrorCode);
         }
         catch (ChameleonException E)
         {
            Owner.DoErrorReceivedEvent(E.Message, E.Code());
         };
      }
      public event ClientErrorReceivedEvent ClientErrorReceived
      {
         [System.Runtime.CompilerServices.MethodImpl(
            System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
         add
         {
            onClientErrorReceivedEvent = onClientErrorReceivedEvent+value;
         }

         [System.Runtime.CompilerServices.MethodImpl(
            System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
         remove
         {
            onClientErrorReceivedEvent = onClientErrorReceivedEvent-value;
         }
      }

      private delegate void MessageReceivedCallback(IntPtr EventId, IntPtr Client, IntPtr Message);
      static MessageReceivedCallback MessageReceivedCallbackInstance;
      public delegate void MessageReceivedEvent(object sender, System.EventArgs Args, LlpConnection Client, string Message);
      private MessageReceivedEvent onMessageReceivedEvent;
      private void DoMessageReceivedEvent(LlpConnection Client, string Message)
      {
         if(onMessageReceivedEvent != null) {
            onMessageReceivedEvent(this, new System.EventArgs(), Client, Message);
         };
         GC.KeepAlive(this);
      }
      /// <summary>
      /// A message that fails to convert is reported through ErrorReceived. MessageReceived
      /// handlers therefore only get the result of a successful conversion, which is null for a
      /// zero pointer.
      /// </summary>
      private static void OnMessageReceived(IntPtr EventId, IntPtr Client, IntPtr Message)
      {
         LlpServer Owner = (LlpServer)(EventTable[EventId]);
         try
         {
            string MessageString = MultiByteString.getUniString(Message);
            Owner.DoMessageReceivedEvent(new LlpConnection(Client), MessageString);
         }
         catch (ChameleonException E)
         {
            Owner.DoErrorReceivedEvent(E.Message, E.Code());
         };
      }
      public event MessageReceivedEvent MessageReceived
      {
         [System.Runtime.CompilerServices.MethodImpl(
            System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
         add
         {
            onMessageReceivedEvent = onMessageReceivedEvent+value;
         }

         [System.Runtime.CompilerServices.MethodImpl(
            System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
         remove
         {
            onMessageReceivedEvent = onMessageReceivedEvent-value;
         }
      }

      private delegate void DataIgnoredCallback(IntPtr EventId, IntPtr Client, IntPtr Data);
      static DataIgnoredCallback DataIgnoredCallbackInstance;
      public delegate void DataIgnoredEvent(object sender, System.EventArgs Args, LlpConnection Client, string Data);
      private DataIgnoredEvent onDataIgnoredEvent;
      private void DoDataIgnoredEvent(LlpConnection Client, string Data)
      {
         if(onDataIgnoredEvent != null) {
            onDataIgnoredEvent(this, new System.EventArgs(), Client, Data);
         };
         GC.KeepAlive(this);
      }
      /// <summary>
      /// Same pattern as OnMessageReceived, applied to data the native listener reports as ignored.
      /// </summary>
      private static void OnDataIgnored(IntPtr EventId, IntPtr Client, IntPtr Data)
      {
         LlpServer Owner = (LlpServer)(EventTable[EventId]);
         try
         {
            string DataString = MultiByteString.getUniString(Data);
            Owner.DoDataIgnoredEvent(new LlpConnection(Client), DataString);
         }
         catch (ChameleonException E)
         {
            Owner.DoErrorReceivedEvent(E.Message, E.Code());
         };
      }
      public event DataIgnoredEvent DataIgnored
      {
         [System.Runtime.CompilerServices.MethodImpl(
            System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
         add
         {
            onDataIgnoredEvent = onDataIgnoredEvent+value;
         }

         [System.Runtime.CompilerServices.MethodImpl(
            System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
         remove
         {
            onDataIgnoredEvent = onDataIgnoredEvent-value;
         }
      }
      #endregion

      #region DLL
      [DllImport("NETDLL2")]
      private static extern IntPtr CHMlistenerCreate(out IntPtr ReturnValue);

      [DllImport("NETDLL2")]
      private static extern IntPtr CHMlistenerAddRef(IntPtr ListenerHandle);

      [DllImport("NETDLL2")]
      private static extern IntPtr CHMlistenerRelease(IntPtr ListenerHandle);

      /// <summary>
      /// The pListener argument receives this server's EventId, not a pointer to a managed object.
      /// </summary>
      [DllImport("NETDLL2")]
      private static extern IntPtr CHMlistenerAddListener(IntPtr ListenerHandle, IntPtr pListener);

      [DllImport("NETDLL2")]
      private static extern IntPtr CHMlistenerRemoveListener(IntPtr ListenerHandle, IntPtr pListener);

      [DllImport("NETDLL2")]
      private static extern IntPtr CHMlistenerGetPort(IntPtr ListenerHandle, out int ReturnValue);

      [DllImport("NETDLL2")]
      private static extern IntPtr CHMlistenerGetHost(IntPtr ListenerHandle, out IntPtr ReturnValue);

      [DllImport("NETDLL2")]
      private static extern IntPtr CHMlistenerSetHost(IntPtr ListenerHandle, IntPtr MbValue);

      [DllImport("NETDLL2")]
      private static extern IntPtr CHMlistenerGetHeaderBlock(IntPtr ListenerHandle, out IntPtr ReturnValue);

      [DllImport("NETDLL2")]
      private static extern IntPtr CHMlistenerSetHeaderBlock(IntPtr ListenerHandle, IntPtr MbValue);

      [DllImport("NETDLL2")]
      private static extern IntPtr CHMlistenerGetTrailerBlock(IntPtr ListenerHandle, out IntPtr ReturnValue);

      [DllImport("NETDLL2")]
      private static extern IntPtr CHMlistenerSetTrailerBlock(IntPtr ListenerHandle, IntPtr MbValue);

      /// <summary>
      /// The native flag is one byte wide, so it is marshaled as I1 instead of the default
      /// four-byte BOOL.
      /// </summary>
      [DllImport("NETDLL2")]
      private static extern IntPtr CHMlistenerGetIsListening(IntPtr ListenerHandle, [MarshalAs(UnmanagedType.I1)] out bool ReturnValue);

      [DllImport("NETDLL2")]
      private static extern IntPtr CHMlistenerGetConnection(IntPtr ListenerHandle, int ClientIndex, out IntPtr ReturnValue);

      [DllImport("NETDLL2")]
      private static extern IntPtr CHMlistenerCountOfConnection(IntPtr ListenerHandle, out int ReturnValue);

      [DllImport("NETDLL2")]
      private static extern IntPtr CHMlistenerStopMessageLoop(IntPtr ListenerHandle);

      [DllImport("NETDLL2")]
      private static extern IntPtr CHMlistenerRunMessageLoop();

      [DllImport("NETDLL2")]
      private static extern IntPtr CHMlistenerStartListen(IntPtr ListenerHandle, int Port);

      [DllImport("NETDLL2")]
      private static extern IntPtr CHMlistenerMakePrintable(IntPtr ListenerHandle, IntPtr MbInputString, IntPtr MbNewLine, int MaximumLength, out IntPtr ReturnValue);

      [DllImport("NETDLL2")]
      private static extern IntPtr CHMlistenerStopListen(IntPtr ListenerHandle);

      [DllImport("NETDLL2")]
      private static extern IntPtr CHMlistenerCloseAll(IntPtr ListenerHandle);

      /// <summary>
      /// The callback setters are declared StdCall explicitly, while the other imports use the
      /// platform default calling convention.
      /// </summary>
      [DllImport("NETDLL2", CallingConvention=CallingConvention.StdCall)]
      private static extern IntPtr CHMlistenerSetListenerErrorCallback(ErrorReceivedCallback Callback);

      [DllImport("NETDLL2", CallingConvention=CallingConvention.StdCall)]
      private static extern IntPtr CHMlistenerSetConnectCallback(ClientConnectedCallback Callback);

      [DllImport("NETDLL2", CallingConvention=CallingConvention.StdCall)]
      private static extern IntPtr CHMlistenerSetDisconnectCallback(ClientDisconnectedCallback Callback);

      [DllImport("NETDLL2", CallingConvention=CallingConvention.StdCall)]
      private static extern IntPtr CHMlistenerSetConnectionErrorCallback(ClientErrorReceivedCallback Callback);

      [DllImport("NETDLL2", CallingConvention=CallingConvention.StdCall)]
      private static extern IntPtr CHMlistenerSetMessageCallback(MessageReceivedCallback Callback);

      [DllImport("NETDLL2", CallingConvention=CallingConvention.StdCall)]
      private static extern IntPtr CHMlistenerSetIgnoredDataCallback(DataIgnoredCallback Callback);
      #endregion

      #region .NET Generated Resource Management Code
      private System.ComponentModel.Container components = null;
      /// <summary>
      /// CleanUp runs whether disposing is true or false, because the listener handle and table
      /// entry are not managed objects; only the components container depends on disposing. A
      /// second call finds the handle zero and does nothing.
      /// </summary>
      protected override void Dispose( bool disposing )
      {
         CleanUp();

         if( disposing )
         {
            if(components != null)
            {
               components.Dispose();
            }
         }
         base.Dispose( disposing );
      }
      #endregion
                     
   }  
}
