/*
 * Wraps native connection handles and native multibyte strings from two native libraries in
 * managed objects. LlpConnection holds a reference-counted connection handle and forwards each
 * operation to a native function. A non-zero return from any of those functions is turned into an
 * exception, and the finalizer releases the handle's reference. MultiByteString converts outgoing
 * UTF-16 strings into a native multibyte buffer that it owns and frees. Its static getUniString
 * turns native strings coming back into managed strings. Every call keeps the wrapper and any
 * string buffer reachable until the native call returns.
 */
namespace talmeTor.Chameleon
{
   using System;
   using System.Runtime.InteropServices;

   #region LlpConnection class
   public class LlpConnection
   {
      /// <summary>
      /// Native connection handle. It is zero once CleanUp has released it, which turns any later
      /// cleanup into a no-op.
      /// </summary>
      private IntPtr ConnectionHandle;

      public LlpConnection()
      {
         IntPtr TempReturn;
         // The handle is stored only after creation succeeds. The AddRef that follows is the
         // reference that CleanUp later releases.
         CheckResult(CHMconnectionCreate(out TempReturn));
         ConnectionHandle = TempReturn;
         CheckResult(CHMconnectionAddRef(ConnectionHandle));
      }

      public LlpConnection(System.IntPtr Handle)
      {
         // Wraps an existing handle, such as one handed to a listener callback, and takes its own
         // reference, so each wrapper releases its reference independently of the others.
         ConnectionHandle = Handle; 
         CheckResult(CHMconnectionAddRef(ConnectionHandle));
      }

      private void CleanUp()
      {
         // The zero check lets cleanup run more than once without releasing the same reference
         // twice.
         if (ConnectionHandle != System.IntPtr.Zero)
         {
            CheckResult(CHMconnectionRelease(ConnectionHandle));
            ConnectionHandle = System.IntPtr.Zero;
         };
      }

      /// <summary>
      /// The finalizer is the only caller of CleanUp in this class, so the native reference is
      /// released only when the garbage collector finalizes the wrapper.
      /// </summary>
      ~LlpConnection()
      {
         CleanUp();
      }

      public System.IntPtr handle()
      {
         return ConnectionHandle;
      }

      /// <summary>
      /// Native functions return zero on success. Any other value is passed, unchanged, to
      /// ChameleonException.ThrowChameleonException.
      /// </summary>
      static private void CheckResult(IntPtr Result)
      {
         if (Result != IntPtr.Zero)
            ChameleonException.ThrowChameleonException(Result);
      }

      #region Methods

      public void SendMessage(string Message)
      {
         MultiByteString pMessage = new MultiByteString(Message);
         CheckResult(CHMconnectionSendMessage(ConnectionHandle, pMessage.mbPtr()));
         // Keeps the converted buffer from being finalized and freed while the native send may
         // still read it. KeepAlive(this) likewise stops the finalizer from releasing the handle
         // mid-call.
         GC.KeepAlive(pMessage);
         GC.KeepAlive(this);
      }

      public void Disconnect()
      {
         CheckResult(CHMconnectionClose(ConnectionHandle));
         GC.KeepAlive(this);
      }

      public void HardDisconnect()
      {
         CheckResult(CHMconnectionHardClose(ConnectionHandle));
         GC.KeepAlive(this);
      }

      public string RemoteHostName
      {
         get
         {
            IntPtr ReturnValue;
            CheckResult(CHMconnectionGetRemoteHostName(ConnectionHandle, out ReturnValue));
           
            // getUniString gives null when the native call leaves a zero pointer. It frees only
            // its own wide-character copy, not ReturnValue.
            string bstring = MultiByteString.getUniString(ReturnValue);
            GC.KeepAlive(this);
            return bstring;
         }
      }

      public int Id
      {
         get
         {
            int ReturnValue;
            CheckResult(CHMconnectionGetId(ConnectionHandle, out ReturnValue));
            GC.KeepAlive(this);
            return ReturnValue;
         }
      }

      /// <summary>
      /// Returned as the raw int filled in by the native call. No byte-order conversion is done
      /// here.
      /// </summary>
      public int RemoteIpAddress
      {
         get
         {
            int ReturnValue;
            CheckResult(CHMconnectionGetRemoteIpAddress(ConnectionHandle, out ReturnValue));
            GC.KeepAlive(this);
            return ReturnValue;
         }
      }

      public string RemoteIpAddressAsString
      {
         get
         {
            IntPtr ReturnValue;
            CheckResult(CHMconnectionGetRemoteIpAddressAsString(ConnectionHandle, out ReturnValue));

            string bstring = MultiByteString.getUniString(ReturnValue);
            GC.KeepAlive(this);
            return bstring;
         }
      }
      #endregion

      #region DLL
      [DllImport("NETDLL2")]
      private static extern IntPtr CHMconnectionCreate(out IntPtr ReturnValue);

      [DllImport("NETDLL2")]
      private static extern IntPtr CHMconnectionAddRef(IntPtr ConnectionHandle);

      [DllImport("NETDLL2")]
      private static extern IntPtr CHMconnectionRelease(IntPtr ConnectionHandle);

      [DllImport("NETDLL2")]
      private static extern IntPtr CHMconnectionGetRemoteHostName(IntPtr ConnectionHandle, out IntPtr ReturnValue);

      [DllImport("NETDLL2")]
      private static extern IntPtr CHMconnectionGetId(IntPtr ConnectionHandle, out int ReturnValue);

      [DllImport("NETDLL2")]
      private static extern IntPtr CHMconnectionGetRemoteIpAddress(IntPtr ConnectionHandle, out int ReturnValue);

      [DllImport("NETDLL2")]
      private static extern IntPtr CHMconnectionGetRemoteIpAddressAsString(IntPtr ConnectionHandle, out IntPtr ReturnValue);

      [DllImport("NETDLL2")]
      private static extern IntPtr CHMconnectionSendMessage(IntPtr ConnectionHandle, IntPtr MbMessage);

      [DllImport("NETDLL2")]
      private static extern IntPtr CHMconnectionClose(IntPtr ConnectionHandle);

      [DllImport("NETDLL2")]
      private static extern IntPtr CHMconnectionHardClose(IntPtr ConnectionHandle);

      #endregion
   }
   #endregion

   public class MultiByteString
   {
      /// <summary>
      /// Native multibyte buffer owned by this object, or zero when none is held. It is filled by
      /// the native conversion and freed by cleanup.
      /// </summary>
      private IntPtr pMb;

      public MultiByteString()
      {
         pMb = IntPtr.Zero;
      }

      public MultiByteString(string Input)
      {
         pMb = IntPtr.Zero;
         setStringUni(Input);
      }

      ~MultiByteString()
      {
         cleanup();
      }


      
      /// <summary>
      /// Frees any earlier buffer first, so one object can be reused, and treats null as empty. The
      /// string is copied into unmanaged UTF-16 memory and converted natively, with its length
      /// given in UTF-16 code units ("abc" gives 3). That temporary copy is freed before the result
      /// is checked.
      /// </summary>
      public void setStringUni(string Input)
      {
         cleanup();
         IntPtr pUni;
         IntPtr Result;
         if (Input == null) Input = "";
         pUni = Marshal.StringToHGlobalUni(Input);
         Result = CHMwideCharToMultiByte(pUni, Input.Length, out pMb);
         Marshal.FreeHGlobal(pUni);

         // On failure pMb is cleared, so the finalizer never frees whatever the failed call left
         // in it.
         if (Result != IntPtr.Zero) 
         { 
            pMb = IntPtr.Zero;
            ChameleonException.ThrowChameleonException(Result);
         }
         GC.KeepAlive(this);
      }
      
      
      /// <summary>
      /// Converts a null-terminated native multibyte string into a managed string, and a zero
      /// pointer yields null. The wide buffer made by the native conversion is freed in finally,
      /// even if copying throws. A failed conversion goes to ThrowChameleonException instead.
      /// </summary>
      public static string getUniString(IntPtr pMb)
      {
         string result=null;
         if (pMb != IntPtr.Zero)
         {
            IntPtr pUni = IntPtr.Zero;
            IntPtr Result = CHMmultiByteToWideCharNullTerminated(pMb, out pUni);

            if (Result == IntPtr.Zero) 
            { 
               try
               {
                  result = Marshal.PtrToStringUni(pUni); 
               }
               finally
               {
                  CHMwideCharFree(pUni);
               }
            }
            else
            {
               ChameleonException.ThrowChameleonException(Result);
            }
         }

         return result; 
      }

      /// <summary>
      /// Returns the raw buffer. The caller must keep this object alive until the native code given
      /// the pointer is done with it, as the callers here do with GC.KeepAlive.
      /// </summary>
      public IntPtr mbPtr()
      {
         return pMb;
      }

      private void cleanup()
      {
         if (pMb != IntPtr.Zero)
         {
            CHMmultiByteFree(pMb);
            pMb = IntPtr.Zero;
         }
      }

      #region DLL
      [DllImport("CHM_LIB3")]
      private static extern IntPtr CHMwideCharToMultiByte(IntPtr pIn, int Size, out IntPtr pOut);

      [DllImport("CHM_LIB3")]
      private static extern IntPtr CHMmultiByteFree(IntPtr pIn);

      [DllImport("CHM_LIB3")]
      private static extern IntPtr CHMmultiByteToWideCharNullTerminated(IntPtr pIn, out IntPtr pOut);

      [DllImport("CHM_LIB3")]
      private static extern IntPtr CHMwideCharFree(IntPtr pIn);

      #endregion
      
    }  
}
