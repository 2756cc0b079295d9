/*
 * Wraps handles from the native CHM_LIB3 library in two disposable classes, ChameleonDateTime and
 * Config. Each public member passes the stored handle to a nested bridge class. The bridge's
 * static methods call the P/Invoke entry points, treat any non-zero returned pointer as an error
 * status for ChameleonException.ThrowChameleonException, and turn out parameters into return
 * values. ChameleonDateTime keeps its value on the native side as an OLE Automation date double
 * and converts to and from DateTime on every get and set. Members call GC.KeepAlive(this) after
 * native calls so the finalizer cannot release a handle while a call is still using it.
 */
using System;

namespace talmeTor.Chameleon
{
    public class ChameleonDateTime : IDisposable
    {
        /// <summary>
        /// Returns the raw native pointer; for a handle this object created, it reads IntPtr.Zero
        /// after Dispose.
        /// </summary>
        public IntPtr Handle { get { return m_DateTimeHandle; } }
        /// <summary>
        /// Dispose releases the handle only while this is false. Every constructor that creates
        /// its own handle sets it to false; one that wraps a handle leaves it true.
        /// </summary>
        bool is_disposed = true;
        /// <summary>
        /// Stays IntPtr.Zero until a constructor creates or receives a handle, and is reset to zero
        /// once Dispose releases it.
        /// </summary>
        IntPtr m_DateTimeHandle = IntPtr.Zero;
        /// <summary>
        /// One instance shared by every caller of Now(); each call overwrites its value, so
        /// references handed out earlier also show the newer time.
        /// </summary>
        static ChameleonDateTime m_NowDate = null;

        public ChameleonDateTime()
        {
            // Set before the native create so Dispose knows this object owns the handle; if the
            // create throws, the handle stays zero and Dispose skips the release.
            is_disposed = false;
            m_DateTimeHandle = DateTimeBridge.CHMdateTimeCreate();
            DateTimeBridge.CHMdateTimeAddRef(m_DateTimeHandle);
        }

        // constructor that would be used to wrap the instance created in the native side
        public ChameleonDateTime(IntPtr handle)
        {
            // The handle gets no AddRef and is_disposed stays true, so neither Dispose nor the
            // finalizer releases it; ownership stays with whoever supplied it.
            m_DateTimeHandle = handle;
        }

        /// <summary>
        /// dblValue is an OLE Automation date: whole days since 30 December 1899 plus a fraction
        /// for the time of day, so 1.5 becomes 31 December 1899 12:00. FromOADate throws
        /// ArgumentException outside its valid range, after the native handle has already been
        /// created.
        /// </summary>
        public ChameleonDateTime(double dblValue)
        {
            CreateRawChameleonDateTime();
            DateTime value = DateTime.FromOADate(dblValue);
            DateTimeValue = value;
        }

        public ChameleonDateTime(string dateString)
        {
            CreateRawChameleonDateTime();
            // Parsing follows the current culture and throws FormatException for unreadable text
            // or ArgumentNullException for null; the handle made on the previous line already
            // exists by then.
            DateTime value = DateTime.Parse(dateString);
            DateTimeValue = value;
        }

        public ChameleonDateTime(long longValue)
        {
            CreateRawChameleonDateTime();
            // The long is widened to double, so only whole days can be given: 2 becomes 1 January
            // 1900 at midnight.
            DateTime value = DateTime.FromOADate(longValue);
            DateTimeValue = value;
        }

        public static ChameleonDateTime Now()
        {
            // The shared instance is created lazily on the first call, and its handle is owned
            // like any instance built without arguments.
            if (m_NowDate == null)
            {
                m_NowDate = new ChameleonDateTime();
            }

            // DateTime.Now is local time; it is written into the native object on each call, not
            // only when the instance is created.
            m_NowDate.DateTimeValue = DateTime.Now;

            return m_NowDate;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The disposing branch is empty because the only resource is the native handle, which both
        /// Dispose and the finalizer release. The is_disposed guard makes repeated calls do
        /// nothing. If Release throws, the flag stays false and the handle is kept, so a later
        /// Dispose tries again.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!is_disposed)
            {
                if (disposing)
                {
                }

                if (IntPtr.Zero != m_DateTimeHandle)
                {
                    DateTimeBridge.CHMdateTimeRelease(m_DateTimeHandle);
                    m_DateTimeHandle = IntPtr.Zero;
                }

                is_disposed = true;
            }
        }

        /// <summary>
        /// Runs only when Dispose was never called, because Dispose calls GC.SuppressFinalize.
        /// </summary>
        ~ChameleonDateTime()
        {
            Dispose(false);
        }

        public DateTime DateTimeValue
        {
            get
            {
                // The native side stores a double, and the DateTime/OA-date conversions keep only
                // millisecond precision, so ticks below a millisecond that were set earlier do not
                // come back.
                DateTime dateValue = DateTime.FromOADate(DateTimeBridge.CHMdateTimeGetDate(m_DateTimeHandle));
                // Keeps this object reachable until the native call returns; otherwise the
                // finalizer could release the handle in the middle of the call.
                GC.KeepAlive(this);
                return dateValue;
            }

            set
            {
                DateTimeBridge.CHMdateTimeSetDate(m_DateTimeHandle, value.ToOADate());
                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// Passes the Int16 through unchanged in both directions; any meaning of the number belongs
        /// to the native library.
        /// </summary>
        public Int16 Zone
        {
            get
            {
                Int16 zoneValue = DateTimeBridge.CHMdateTimeGetZone(m_DateTimeHandle);
                GC.KeepAlive(this);
                return zoneValue;
            }

            set
            {
                DateTimeBridge.CHMdateTimeSetZone(m_DateTimeHandle, value);
                GC.KeepAlive(this);
            }
        }

        public bool IsNull()
        {
            // The bridge maps the native int flag to bool, so any non-zero flag counts as null.
            bool result = DateTimeBridge.CHMdateTimeIsNull(m_DateTimeHandle);
            GC.KeepAlive(this);
            return result;
        }

        public string Format(string formatString)
        {
            // The format string goes to the native side as a marshaled string, and the result is
            // copied from the returned pointer. Only a copy is made, so the native buffer is left
            // to the native side.
            string result = DateTimeBridge.CHMdateTimeFormat(m_DateTimeHandle, formatString);
            GC.KeepAlive(this);
            return result;
        }

        public override string ToString()
        {
            // Checking for null first means a null native date gives "<null>" and is never
            // converted; any other value uses DateTime.ToString with the current culture.
            if (IsNull())
            {
                GC.KeepAlive(this);
                return "<null>";
            }

            string stringValue = DateTimeValue.ToString();
            GC.KeepAlive(this);
            return stringValue;
        }

        /// <summary>
        /// As in the parameterless constructor, the new handle gets the AddRef that Dispose
        /// releases.
        /// </summary>
        void CreateRawChameleonDateTime()
        {
            // As in the parameterless constructor, the flag is cleared before the create so that a
            // successful create is released by Dispose.
            is_disposed = false;
            m_DateTimeHandle = DateTimeBridge.CHMdateTimeCreate();
            DateTimeBridge.CHMdateTimeAddRef(m_DateTimeHandle);
            GC.KeepAlive(this);
        }

        // We need to wrap all Chameleon calls with a class that uses
        // PInvoke to translate from .net to Chameleon. In addition
        // this class should translate Chameleon errors into Exceptions.
        class DateTimeBridge
        {
            /// <summary>
            /// Every entry point returns an IntPtr status where zero means success; results come
            /// back through out parameters. The managed names end in P, and EntryPoint maps each
            /// one to its native name.
            /// </summary>
            [System.Runtime.InteropServices.DllImport("CHM_LIB3", EntryPoint="CHMdateTimeCreate", CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
            static extern IntPtr CHMdateTimeCreateP(out IntPtr handle);
            [System.Runtime.InteropServices.DllImport("CHM_LIB3", EntryPoint="CHMdateTimeAddRef", CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
            static extern IntPtr CHMdateTimeAddRefP(IntPtr handle);
            [System.Runtime.InteropServices.DllImport("CHM_LIB3", EntryPoint="CHMdateTimeRelease", CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
            static extern IntPtr CHMdateTimeReleaseP(IntPtr handle);
            /// <summary>
            /// The native name uses the upper-case form CHMdateTimeGetDATE, and the date exchanged
            /// is an OLE Automation double.
            /// </summary>
            [System.Runtime.InteropServices.DllImport("CHM_LIB3", EntryPoint="CHMdateTimeGetDATE", CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
            static extern IntPtr CHMdateTimeGetDateP(IntPtr handle, out double date);
            [System.Runtime.InteropServices.DllImport("CHM_LIB3", EntryPoint="CHMdateTimeGetSecondFraction", CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
            static extern IntPtr CHMdateTimeGetSecondFractionP(IntPtr handle, out double secnd_frac);
            [System.Runtime.InteropServices.DllImport("CHM_LIB3", EntryPoint="CHMdateTimeGetZone", CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
            static extern IntPtr CHMdateTimeGetZoneP(IntPtr handle, out Int16 zone);
            [System.Runtime.InteropServices.DllImport("CHM_LIB3", EntryPoint="CHMdateTimeSetDATE", CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
            static extern IntPtr CHMdateTimeSetDateP(IntPtr handle, double date);
            [System.Runtime.InteropServices.DllImport("CHM_LIB3", EntryPoint="CHMdateTimeSetSecondFraction", CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
            static extern IntPtr CHMdateTimeSetSecondFractionP(IntPtr handle, double secnd_frac);
            [System.Runtime.InteropServices.DllImport("CHM_LIB3", EntryPoint="CHMdateTimeSetZone", CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
            static extern IntPtr CHMdateTimeSetZoneP(IntPtr handle, Int16 zone);
            /// <summary>
            /// Bound to the native CHMdateTimeGetIsNull; the flag arrives as an int.
            /// </summary>
            [System.Runtime.InteropServices.DllImport("CHM_LIB3", EntryPoint="CHMdateTimeGetIsNull", CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
            static extern IntPtr CHMdateTimeIsNullP(IntPtr handle, out int is_null);
            /// <summary>
            /// The formatted text comes back as a pointer to native memory rather than as a
            /// marshaled string.
            /// </summary>
            [System.Runtime.InteropServices.DllImport("CHM_LIB3", EntryPoint="CHMdateTimeFormat", CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
            static extern IntPtr CHMdateTimeFormatP(IntPtr handle, string format, out IntPtr date_ptr);

            /// <summary>
            /// The handle is returned only on success; a non-zero status throws before the return,
            /// so callers never receive a handle from a failed create.
            /// </summary>
            public static IntPtr CHMdateTimeCreate()
            {
                IntPtr handle = IntPtr.Zero;

                IntPtr ret = CHMdateTimeCreateP(out handle);

                if (ret != System.IntPtr.Zero)
                    ChameleonException.ThrowChameleonException(ret);

                return handle;
            }

            public static void CHMdateTimeAddRef(IntPtr handle)
            {
                IntPtr ret = CHMdateTimeAddRefP(handle);

                if (ret != System.IntPtr.Zero)
                    ChameleonException.ThrowChameleonException(ret);
            }

            public static void CHMdateTimeRelease(IntPtr handle)
            {
                IntPtr ret = CHMdateTimeReleaseP(handle);

                if (ret != System.IntPtr.Zero)
                    ChameleonException.ThrowChameleonException(ret);
            }

            public static double CHMdateTimeGetDate(IntPtr handle)
            {
                double date;
                IntPtr ret = CHMdateTimeGetDateP(handle, out date);

                if (ret != System.IntPtr.Zero)
                    ChameleonException.ThrowChameleonException(ret);

                return date;
            }

            public static Int16 CHMdateTimeGetZone(IntPtr handle)
            {
                Int16 zone;
                IntPtr ret = CHMdateTimeGetZoneP(handle, out zone);

                if (ret != System.IntPtr.Zero)
                    ChameleonException.ThrowChameleonException(ret);

                return zone;
            }

            /// <summary>
            /// Reads the second fraction through an out double, with the same status rule as the
            /// other getters.
            /// </summary>
            public static double CHMdateTimeGetSecondFraction(IntPtr handle)
            {
                double secnd_frac;
                IntPtr ret = CHMdateTimeGetSecondFractionP(handle, out secnd_frac);

                if (ret != System.IntPtr.Zero)
                    ChameleonException.ThrowChameleonException(ret);

                return secnd_frac;
            }

            public static void CHMdateTimeSetDate(IntPtr handle, double date)
            {
                IntPtr ret = CHMdateTimeSetDateP(handle, date);

                if (ret != System.IntPtr.Zero)
                    ChameleonException.ThrowChameleonException(ret);
            }

            public static void CHMdateTimeSetZone(IntPtr handle, Int16 zone)
            {
                IntPtr ret = CHMdateTimeSetZoneP(handle, zone);

                if (ret != System.IntPtr.Zero)
                    ChameleonException.ThrowChameleonException(ret);
            }

            public static void CHMdateTimeSetSecondFraction(IntPtr handle, double secnd_frac)
            {
                IntPtr ret = CHMdateTimeSetSecondFractionP(handle, secnd_frac);

                if (ret != System.IntPtr.Zero)
                    ChameleonException.ThrowChameleonException(ret);
            }

            public static bool CHMdateTimeIsNull(IntPtr handle)
            {
                int is_null;
                IntPtr ret = CHMdateTimeIsNullP(handle, out is_null);

                if (ret != System.IntPtr.Zero)
                    ChameleonException.ThrowChameleonException(ret);

                // Any non-zero flag gives true, for example 1 or -1; only 0 gives false.
                return !(0 == is_null);
            }

            public static string CHMdateTimeFormat(IntPtr handle, string format)
            {
                IntPtr dateFormattedPtr;
                IntPtr ret = CHMdateTimeFormatP(handle, format, out dateFormattedPtr);

                if (ret != System.IntPtr.Zero)
                    ChameleonException.ThrowChameleonException(ret);

                // Reads ANSI characters up to the first null terminator; a zero pointer yields
                // null rather than an empty string.
                return System.Runtime.InteropServices.Marshal.PtrToStringAnsi(dateFormattedPtr);
            }
        }
    }

    /// <summary>
    /// Wraps a handle created elsewhere. It never creates, AddRefs or releases the handle, so its
    /// lifetime stays with the supplier.
    /// </summary>
    public class Config : IDisposable
    {
        public IntPtr Handle { get { return m_ConfigHandle; } }

        bool is_disposed = false;
        IntPtr m_ConfigHandle;

        /// <summary>
        /// The handle is stored without validation; a bad handle shows up only when a native call
        /// returns an error status.
        /// </summary>
        public Config(IntPtr handle)
        {
            m_ConfigHandle = handle;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only sets the flag. No native release happens, and members still call the native side
        /// with the same handle after Dispose.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!is_disposed)
            {
                if (disposing)
                {
                }

                is_disposed = true;
            }
        }

        ~Config()
        {
            Dispose(false);
        }

        /// <summary>
        /// Goes through the native CHMconfigGetCountOfLevel, so the count comes from the library's
        /// level count.
        /// </summary>
        public int CountOfDelimiter()
        {
            int valueInt = ConfigBridge.CHMconfigCountOfDelimiter(m_ConfigHandle);
            GC.KeepAlive(this);
            return valueInt;
        }

        /// <summary>
        /// Bound to the native CHMconfigSetSepChar; both arguments pass through unchanged, and an
        /// index outside the native range comes back as an error status that is thrown as a
        /// ChameleonException.
        /// </summary>
        public void SetDelimiterChar(int charIndex, int newValue)
        {
            ConfigBridge.CHMconfigSetDelimiterChar(m_ConfigHandle, charIndex, newValue);
            GC.KeepAlive(this);
        }

        public int GetDelimiterChar(int charIndex)
        {
            int valueInt = ConfigBridge.CHMconfigGetDelimiterChar(m_ConfigHandle, charIndex);
            GC.KeepAlive(this);
            return valueInt;
        }

        /// <summary>
        /// The escape character is exchanged as an int code, not as a char.
        /// </summary>
        public int EscapeCharacter
        {
            get
            {
                int escapeChar = ConfigBridge.CHMconfigGetEscapeChar(m_ConfigHandle);

                GC.KeepAlive(this);

                return escapeChar;
            }

            set
            {
                ConfigBridge.CHMconfigSetEscapeChar(m_ConfigHandle, value);
                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// The bridge always passes slot index 1 to the native calls, so this property reads and
        /// writes only that slot.
        /// </summary>
        public int RepeatCharacter
        {
            get
            {
                int repeatChar = ConfigBridge.CHMconfigGetRepeatChar(m_ConfigHandle);

                GC.KeepAlive(this);

                return repeatChar;
            }

            set
            {
                ConfigBridge.CHMconfigSetRepeatChar(m_ConfigHandle, value);
                GC.KeepAlive(this);
            }
        }

        // We need to wrap all Chameleon calls with a class that uses
        // PInvoke to translate from .net to Chameleon. In addition
        // this class should translate Chameleon errors into Exceptions.
        class ConfigBridge
        {
            [System.Runtime.InteropServices.DllImport("CHM_LIB3", EntryPoint="CHMconfigGetCountOfLevel", CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
            static extern IntPtr CHMconfigGetCountOfLevelP(IntPtr handle, out int levl);
            [System.Runtime.InteropServices.DllImport("CHM_LIB3", EntryPoint="CHMconfigSetSepChar", CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
            static extern IntPtr CHMconfigSetSepCharP(IntPtr handle, int char_idx, int sep_char);
            [System.Runtime.InteropServices.DllImport("CHM_LIB3", EntryPoint="CHMconfigGetSepChar", CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
            static extern IntPtr CHMconfigGetSepCharP(IntPtr handle, int char_idx, out int sep_char);
            [System.Runtime.InteropServices.DllImport("CHM_LIB3", EntryPoint="CHMconfigSetRepeatChar", CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
            static extern IntPtr CHMconfigSetRepeatCharP(IntPtr handle, int char_idx, int repeat_char);
            [System.Runtime.InteropServices.DllImport("CHM_LIB3", EntryPoint="CHMconfigGetRepeatChar", CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
            static extern IntPtr CHMconfigGetRepeatCharP(IntPtr handle, int char_idx, out int repeat_char);
            [System.Runtime.InteropServices.DllImport("CHM_LIB3", EntryPoint="CHMconfigSetEscapeChar", CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
            static extern IntPtr CHMconfigSetEscapeCharP(IntPtr handle, int esc_char);
            [System.Runtime.InteropServices.DllImport("CHM_LIB3", EntryPoint="CHMconfigGetEscapeChar", CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
            static extern IntPtr CHMconfigGetEscapeCharP(IntPtr handle, out int esc_char);

            /// <summary>
            /// dvcount is an out argument, so its initial 0 is overwritten by the call.
            /// </summary>
            public static int CHMconfigCountOfDelimiter(IntPtr handle)
            {
                int dvcount = 0;

                IntPtr ret = CHMconfigGetCountOfLevelP(handle, out dvcount);

                if (ret != System.IntPtr.Zero)
                    ChameleonException.ThrowChameleonException(ret);

                return dvcount;
            }

            public static void CHMconfigSetDelimiterChar(IntPtr handle, int deli_idx, int deli_val)
            {
                IntPtr ret = CHMconfigSetSepCharP(handle, deli_idx, deli_val);

                if (ret != System.IntPtr.Zero)
                    ChameleonException.ThrowChameleonException(ret);
            }

            public static int CHMconfigGetDelimiterChar(IntPtr handle, int deli_idx)
            {
                int deli_val = 0;

                IntPtr ret = CHMconfigGetSepCharP(handle, deli_idx, out deli_val);

                if (ret != System.IntPtr.Zero)
                    ChameleonException.ThrowChameleonException(ret);

                return deli_val;
            }

            /// <summary>
            /// The fixed index 1 is the slot used by RepeatCharacter; the getter below uses the
            /// same index, so a value that is set reads back the same.
            /// </summary>
            public static void CHMconfigSetRepeatChar(IntPtr handle, int repeat_val)
            {
                IntPtr ret = CHMconfigSetRepeatCharP(handle, 1, repeat_val);

                if (ret != System.IntPtr.Zero)
                    ChameleonException.ThrowChameleonException(ret);
            }

            public static int CHMconfigGetRepeatChar(IntPtr handle)
            {
                int repeat_val = 0;

                IntPtr ret = CHMconfigGetRepeatCharP(handle, 1, out repeat_val);

                if (ret != System.IntPtr.Zero)
                    ChameleonException.ThrowChameleonException(ret);

                return repeat_val;
            }

            public static void CHMconfigSetEscapeChar(IntPtr handle, int esc_val)
            {
                IntPtr ret = CHMconfigSetEscapeCharP(handle, esc_val);

                if (ret != System.IntPtr.Zero)
                    ChameleonException.ThrowChameleonException(ret);
            }

            public static int CHMconfigGetEscapeChar(IntPtr handle)
            {
                int esc_val = 0;

                IntPtr ret = CHMconfigGetEscapeCharP(handle, out esc_val);

                if (ret != System.IntPtr.Zero)
                    ChameleonException.ThrowChameleonException(ret);

                return esc_val;
            }
        }
    }
}
