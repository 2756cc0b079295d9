/*
 * Turns a native error handle from CHM_LIB3 into a .NET exception that keeps the handle, so its
 * description, code and named parameters can be read later. ThrowChameleonException builds the
 * message from the native description, or uses a fixed text for the -1 handle, and always throws.
 * Zero and -1 are treated as handles with no native state: Code and ChameleonExceptionParameter
 * answer them locally, and the finalizer skips releasing them.
 */
namespace talmeTor.Chameleon
{
  using System;
  using System.Runtime.InteropServices;
  using System.Text;
    /** 
     * "handle" is NULL for failures like "out of memory".  "handle" is -1
     * (INVALID_HANDLE_VALUE) for exceptions thrown to us by the .NET runtime,
     * such as when trying to marshal a NULL COM pointer to an interface.
     */
    public class ChameleonException : System.ApplicationException
    {
      /// <summary>
      /// Every member that uses m_handle checks for this value, so -1 never reaches a native call
      /// through m_handle.
      /// </summary>
      static IntPtr InvalidHandle = new IntPtr(-1);
        ////////////////////////////////////////////////////////
        // import library function (dll)
        [DllImport("CHM_LIB3", EntryPoint="CHMerrorGetDescription",
                   CallingConvention=CallingConvention.StdCall)]
        extern static private string
        CHMchameleonExceptionGetDescription(IntPtr handle, /* inout/out */
                                                 out IntPtr error);
        [DllImport("CHM_LIB3", EntryPoint="CHMerrorGetCode",
                   CallingConvention=CallingConvention.StdCall)]
        extern static private string
        CHMchameleonExceptionGetCode(IntPtr handle, /* inout/out */
                                                 out int code);
        [DllImport("CHM_LIB3", EntryPoint="CHMerrorRelease",
                   CallingConvention=CallingConvention.StdCall)]
        extern static private void
        CHMchameleonExceptionRelease(IntPtr handle);

        [DllImport("CHM_LIB3", EntryPoint="CHMerrorGetParameter",
                   CallingConvention=CallingConvention.StdCall)]
        extern static private void
        CHMerrorGetParameter(IntPtr handle,
                          string key,
                          out IntPtr value);
        /// <summary>
        /// This exception owns the handle and its finalizer releases it, so the same handle must
        /// not be released elsewhere.
        /// </summary>
        private IntPtr m_handle;


        public ChameleonException(string msg, IntPtr handle):base(msg)
        {
            m_handle = handle;
        }

        /// <summary>
        /// Throws with a zero handle, so Code returns 0 and ChameleonExceptionParameter returns an
        /// empty string for this exception.
        /// </summary>
        public static void ThrowChameleonException(string msg) {
            throw new ChameleonException(
                msg, IntPtr.Zero);
        }
        public static void ThrowChameleonException(IntPtr handle) {
            StringBuilder msg;
            if (handle == ChameleonException.InvalidHandle) {
                msg = 
                  new StringBuilder("Unknown Exception!");
            } else {
                msg =
                    new StringBuilder(ChameleonExceptionDescription(handle));
            }
            // the first parameter should be handle, 
            // Why this was missed was a little strange.
            // It paralyzed all access to the extended error state of Chameleon.
            throw new ChameleonException(
                msg.ToString(), 
                handle);
        }
        /// <summary>
        /// Reads the description text through an out pointer and copies it as an ANSI string.
        /// </summary>
        static private string ChameleonExceptionDescription(IntPtr handle) {
            IntPtr exceptionInfo;
            CHMchameleonExceptionGetDescription(handle,
                                                out exceptionInfo);
            return Marshal.PtrToStringAnsi(exceptionInfo);
        }
        public string ChameleonExceptionParameter(string Key)
        {
          if(m_handle == IntPtr.Zero ||
                 m_handle == InvalidHandle) {
                // The KeepAlive calls stop this exception from being finalized, and its handle
                // released, before the method is done with m_handle.
                GC.KeepAlive(this);
                return "";
            }
            IntPtr tmpP;
            // Key is passed to the native lookup unchanged, and the returned pointer is copied
            // into a managed string before returning.
            CHMerrorGetParameter(m_handle,Key, out tmpP);
            string res =  Marshal.PtrToStringAnsi(tmpP);
            GC.KeepAlive(this);
            return res;
        }
        static private int
        ChameleonExceptionCode(IntPtr handle) {
            int code;
            CHMchameleonExceptionGetCode(handle,
                                                out code);
            return code;
        }
        public int Code()
        {
            if (m_handle == IntPtr.Zero) {
                GC.KeepAlive(this);
                // An exception made by ThrowChameleonException(string) has a zero handle and
                // reports code 0, the -1 handle reports -1, and any other handle is queried on the
                // native side.
                return 0; // Success!
            }
            if (m_handle == InvalidHandle) {
                GC.KeepAlive(this);
                return -1;
            }
            int rc = 0;
            CHMchameleonExceptionGetCode(m_handle,out rc);
            GC.KeepAlive(this);
            return rc;
        }
       ~ChameleonException() {
         // Zero and -1 carry no native error object, so only other handles are released.
         if (m_handle != IntPtr.Zero && m_handle != InvalidHandle)
             CHMchameleonExceptionRelease(m_handle);
       }
    }
}
