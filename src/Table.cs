using System;
using System.Runtime.InteropServices;

namespace talmeTor.Chameleon {
/// <summary>
/// Wraps one native table handle. Only an instance made by the parameterless constructor releases
/// its handle; one wrapped from an existing handle never does.
/// </summary>
public class Table : IDisposable
  {
    // -------------------- Constructors and Destructors --------------------
    ///<summary>
    ///Creates the Table
    ///</summary>
    public Table()
    {
      // The field starts out true, so clearing it here is what makes this instance call
      // CHMtableRelease on dispose.
      is_disposed = false;
      // A non-zero status from the native create becomes a ChameleonException before any handle is
      // stored.
      m_TableHandle = TableBridge.CHMtableCreate();
      // This AddRef is the reference that Dispose gives back through CHMtableRelease.
      TableBridge.CHMtableAddRef(m_TableHandle);
    }

    ///<summary>
    ///Construct a Table from a Handle (typically provided by
    ///an operating system/runtime call
    ///</summary>
    public Table(IntPtr handle)
    {
      // No AddRef is taken and is_disposed stays true, so this wrapper never releases the handle.
      // Its lifetime stays with whoever produced it.
      m_TableHandle = handle;
    }
    /// <summary>
    /// Constructor used when making a QueryTable
    /// from a Table, and need a C# query Table
    /// </summary>
    /// <param name="handle">32 bit handle</param>
    public Table(int handle)
    {
      //throw if this constructor is called from 64-bit
      if (IntPtr.Size != 4) {
        // An int cannot hold a 64-bit pointer, so this constructor refuses to run when IntPtr is 8
        // bytes.
        ChameleonException.ThrowChameleonException(
            "Legacy 32-bit only Table(int) constructor called from 64-bit executable.\n" +
            "This constructor does not support 64-bit execution.  The new Table(IntPtr)\n" +
            "constructor supports 32-bit and 64-bit execution, and should be used instead.\n" +
            "This situation can occur when legacy Chameleon stubcode is run in 64-bit mode.\n" +
            "To resolve, regenerate and recompile the stubcode library using a 64-bit\n" +
            "compatible version of Chameleon.");
      }
      // Reached only in a 32-bit process, where the int value is the full handle.
      m_TableHandle = new IntPtr(handle);
    }

    ///<summary>
    ///IDisposable Interface
    ///</summary>
    public void Dispose()
    {
      // Releases the handle now and stops the finalizer from running a second time.
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    ///<summary>
    ///IDisposable Implementation
    ///</summary>
    protected virtual void Dispose(bool disposing)
    {
      // Check to see if Dispose has already been called.
      if (!this.is_disposed) {
        // If disposing equals true, dispose all managed
        // and unmanaged resources.
        if (disposing) {
        }
        // Call the appropriate methods to clean up
        // unmanaged resources here.
        // If disposing is false,
        // only the following code is executed.
        if (m_TableHandle != IntPtr.Zero) {
          // Runs at most once per instance, and only for owning instances with a non-zero handle.
          TableBridge.CHMtableRelease(m_TableHandle);
        }
      }
      // Set even when nothing was released, so later calls and the finalizer do nothing.
      is_disposed = true;
    }
    ~Table()
    {
      // Finalizer path: the release runs on the finalizer thread if Dispose was never called.
      Dispose(false);
    }

    // -------------------- Property Methods  --------------------

    public int Handle
    {
      get
      {
        //throw if this code is called from 64-bit
        if (IntPtr.Size != 4) {
          ChameleonException.ThrowChameleonException("Legacy 32-bit only Handle property called from 64-bit executable.\n" +
            "This property does not support 64-bit execution.  The new Handle64 property\n" +
            "supports 32-bit and 64-bit execution, and should be used instead.\n" +
            "This situation can occur when legacy Chameleon stubcode is run in 64-bit mode.\n" +
            "To resolve, regenerate and recompile the stubcode library using a 64-bit\n" +
            "compatible version of Chameleon.");
        }

        // Safe only in a 32-bit process; the check above throws first on 64-bit.
        return m_TableHandle.ToInt32();
      }
    }

    /// <summary>
    /// Gets the Table 64-bit safe handle,
    /// to be used with CHMnet methods that accept a 64-bit handle.
    /// </summary>
    public IntPtr Handle64
    {
      get
      {
        return m_TableHandle;
      }
    }
    // -------------------- Instance Methods --------------------

    /// <summary>
    /// Returns the name of the first table in a CHMnetVBobject that represents the input
    /// CHMnetEngine message.
    /// </summary>
    /// <returns>The name of the table tag.</returns>
    /// 
    public string TableName()
    {
      string result;
      result = TableBridge.CHMtableName(m_TableHandle);
      // Keeps this object reachable until the native call returns. Without it, the finalizer could
      // release the handle while the call is still using it. Every native call below is followed
      // by the same call.
      GC.KeepAlive(this);
      return result;
    }

    /// <summary>
    /// Returns the number of columns in a table from a CHMnetVBobject that represents the input
    /// CHMnetEngine messages.
    /// </summary>
    /// 
    /// <returns>Number of columns in a table.</returns>
    public int CountOfColumn()
    {
      int result;
      result = TableBridge.CHMtableCountOfColumn(m_TableHandle);
      GC.KeepAlive(this);
      return result;
    }

    /// <summary>
    /// Returns the number of rows in a CHMnetVBobject that represents the input
    /// CHMnetEngine messages.
    /// </summary>
    /// 
    /// <returns>Number of rows in a table.</returns>
    public int CountOfRow()
    {
      int result;
      result = TableBridge.CHMtableCountOfRow(m_TableHandle);
      GC.KeepAlive(this);
      return result;
    }

    /// <summary>
    /// Returns the number of sub-tables in a CHMnetVBobject that represents the input
    /// CHMnetEngine message.
    /// </summary>
    /// 
    /// <returns>The number of sub-tables in a table.</returns>
    public int CountOfSubTable()
    {
      int result;
      result = TableBridge.CHMtableCountOfSubTable(m_TableHandle);
      GC.KeepAlive(this);
      return result;
    }

    /// <summary>
    /// Returns a sub-table from a CHMnetVBobject that represents the input
    /// CHMnetEngine messages.
    /// </summary>
    /// <param name="RowIndex">row number containing the table</param>
    /// <param name="TableIndex">index in the table row VB collection</param>

    public Table SubTable(int RowIndex, int TableIndex)
    {
      IntPtr tableTemp;
      tableTemp = TableBridge.CHMtableSubTable(m_TableHandle, RowIndex, TableIndex);
      // Wrapped through the IntPtr constructor, so disposing the returned table never releases the
      // sub-table handle.
      Table sub_table = new Table(tableTemp);
      GC.KeepAlive(this);
      return sub_table;
    }
    /// <summary>
    /// Given the name of a sub-table, searches the table for the index of that sub-table.
    /// </summary>
    /// <param name="SubTableName">A string containing the name of a sub-table.</param>
    /// <returns>The 1-indexed location in a table of a subtable.</returns>
    public int SubTableIndex(string SubTableName)
    {
      int result;
      result = TableBridge.CHMtableSubTableIndex(m_TableHandle, SubTableName);
      GC.KeepAlive(this);
      return result;
    }
    /// <summary>
    /// Returns the name of a selected column from a CHMnetVBobject that represents the input
    /// CHMnetEngine message.
    /// </summary>
    /// <param name="ColumnIndex">Integer of column number.</param>
    /// <returns>Name of the column.</returns>

    public string ColumnName(int ColumnIndex)
    {
      string result;
      result = TableBridge.CHMtableColumnName(m_TableHandle, ColumnIndex);
      GC.KeepAlive(this);
      return result;
    }
    /// <summary>
    /// Returns the index of a column given its name.
    /// </summary>
    /// <param name="ColumnName">Name of the column (a string).</param>
    /// <returns>Location of the column in a row.</returns>

    public int ColumnIndex(string ColumnName)
    {
      int result;
      result = TableBridge.CHMtableColumnIndex(m_TableHandle, ColumnName);
      GC.KeepAlive(this);
      return result;
    }
    /// <summary>
    /// Given the index of a column, returns its type.
    /// </summary>
    /// <param name="ColumnIndex">Integer of column number.</param>
    public DataType ColumnType(int ColumnIndex)
    {
      int Type;
      Type = TableBridge.CHMtableColumnType(m_TableHandle, ColumnIndex);
      GC.KeepAlive(this);
      // The native code 3 has no case, so it maps to UndefinedType like any other unknown code.
      switch (Type) {
        case 0:
          return DataType.StringType;
        case 1:
          return DataType.IntegerType;
        case 2:
          return DataType.DoubleType;
        case 4:
          return DataType.DateTimeType;
        default:
          return DataType.UndefinedType;
      }
    }
    /// <summary>
    /// Adds a row to a CHMTableSchema.
    /// </summary>
    public void AddRow()
    {
      TableBridge.CHMtableAddRow(m_TableHandle);
      GC.KeepAlive(this);
    }
    /// <summary>
    /// Puts a value from a string into a specific position in a CHMTableSchema.
    /// </summary>
    /// <param name="ColumnIndex">Integer of column number.</param>
    /// <param name="RowIndex">Integer of row number.</param>
    /// <param name="Value">String value.</param>
    public void SetString(int ColumnIndex, int RowIndex, string Value)
    {
      TableBridge.CHMtableSetString(m_TableHandle, ColumnIndex, RowIndex, Value);
      GC.KeepAlive(this);
    }
    /// <summary>
    /// Sets a double into a position in a table.
    /// </summary>
    /// <param name="ColumnIndex">Integer of column number.</param>
    /// <param name="RowIndex">Integer of row number.</param>
    /// <param name="Value">Double value.</param>
    public void SetDouble(int ColumnIndex, int RowIndex, double Value)
    {
      TableBridge.CHMtableSetDouble(m_TableHandle, ColumnIndex, RowIndex, Value);
      GC.KeepAlive(this);
    }
    /// <summary>
    /// Sets an integer into a table.
    /// </summary>
    /// <param name="ColumnIndex">Integer of column number.</param>
    /// <param name="RowIndex">Integer of row number.</param>
    /// <param name="Value">Integer value.</param>
    public void SetInteger(int ColumnIndex, int RowIndex, int Value)
    {
      TableBridge.CHMtableSetInteger(m_TableHandle, ColumnIndex, RowIndex, Value);
      GC.KeepAlive(this);
    }
    /// <summary>
    /// Sets a date/time into a position in the table.
    /// </summary>
    /// <param name="ColumnIndex">The column index.</param>
    /// <param name="RowIndex">The row index.</param>
    /// <param name="Date">The ChameleonDateTime.</param>
    public void SetDate(int ColumnIndex, int RowIndex, ChameleonDateTime Date)
    {
      // A null Date throws a NullReferenceException here, before the native table is touched.
      TableBridge.CHMtableSetDateTime(m_TableHandle, ColumnIndex, RowIndex, Date.Handle);
      GC.KeepAlive(this);
    }
    /// <summary>
    /// Gets a ChameleonDateTime from a Table.
    /// </summary>
    /// <param name="ColumnIndex">The column index.</param>
    /// <param name="RowIndex">The row index.</param>
    public ChameleonDateTime GetDate(int ColumnIndex, int RowIndex)
    {
      IntPtr date;
      ChameleonDateTime cdt;
      date = TableBridge.CHMtableGetDateTime(m_TableHandle, ColumnIndex, RowIndex);
      cdt = new ChameleonDateTime(date);
      GC.KeepAlive(this);
      return cdt;
    }
    /// <summary>
    /// Gets an integer from a particular position in a table.
    /// </summary>
    /// 
    /// <param name="columnIndex">index to a column number</param>
    /// <param name="rowIndex">index of a row number</param>
    /// <returns>Integer from a position in a table.</returns>

    public int GetInteger(int columnIndex, int rowIndex)
    {
      int result;
      result = TableBridge.CHMtableGetInteger(m_TableHandle, columnIndex, rowIndex);
      GC.KeepAlive(this);
      return result;
    }

    /// <summary>
    /// Gets a string value from a particular position in a table.
    /// </summary>
    /// 
    /// <param name="columnIndex">index to a column number</param>
    /// <param name="rowIndex">index of a row number</param>
    /// <returns>String from a position in a table.</returns>

    public string GetString(int columnIndex, int rowIndex)
    {
      string result;
      result = TableBridge.CHMtableGetString(m_TableHandle, columnIndex, rowIndex);
      GC.KeepAlive(this);
      return result;
    }

    /// <summary>
    /// Gets a double value from a particular position in a table
    /// </summary>
    /// 
    /// <param name="columnIndex">index of a column number</param>
    /// <param name="rowIndex">index of a row number</param>
    /// <returns>Double value from a position in a table.</returns>

    public double GetDouble(int columnIndex, int rowIndex)
    {
      double result;
      result = TableBridge.CHMtableGetDouble(m_TableHandle, columnIndex, rowIndex);
      GC.KeepAlive(this);
      return result;
    }

    public bool IsNull(int columnIndex, int rowIndex)
    {
      bool result;
      result = TableBridge.CHMtableIsNull(m_TableHandle, columnIndex, rowIndex);
      GC.KeepAlive(this);
      return result;
    }

    public State GetState(int columnIndex, int rowIndex)
    {
      State result;
      // The raw native code is cast without a check, so a value outside State passes through as an
      // unnamed enum value.
      result = (State)TableBridge.CHMtableState(m_TableHandle, columnIndex, rowIndex);
      GC.KeepAlive(this);
      return result;
    }

    public override string ToString()
    {
      string str;
      // The native dump buffer is converted and then freed inside CHMtableDump.
      str = TableBridge.CHMtableDump(m_TableHandle);
      GC.KeepAlive(this);
      return str;
    }
    /// <summary>
    /// The default is true so that only the parameterless constructor makes an instance own its
    /// handle.
    /// </summary>
    private bool is_disposed = true;
    ///<summary>
    ///The Chameleon handle, may be zero.
    ///</summary>
    protected IntPtr m_TableHandle = IntPtr.Zero;

    // -------------------- TableBridge Class --------------------

    private class TableBridge
    {

      // -------------------- P/Invoke Declarations --------------------

      [DllImport("CHM_LIB3", EntryPoint = "CHMtableCreate", CallingConvention = CallingConvention.StdCall)]
      private static extern IntPtr CHMtableCreateP(out IntPtr handle);

      /// <summary>
      /// Every entry point returns a status pointer, where zero means success. Any other value is
      /// handed to ChameleonException. Results come back only through out parameters.
      /// </summary>
      [DllImport("CHM_LIB3", EntryPoint = "CHMtableAddRef", CallingConvention = CallingConvention.StdCall)]
      private static extern IntPtr CHMtableAddRefP(IntPtr handle);

      [DllImport("CHM_LIB3", EntryPoint = "CHMtableRelease", CallingConvention = CallingConvention.StdCall)]
      private static extern IntPtr CHMtableReleaseP(IntPtr handle);

      [DllImport("CHM_LIB3", EntryPoint = "CHMtableName", CallingConvention = CallingConvention.StdCall)]
      private static extern IntPtr CHMtableNameP(IntPtr handle, out IntPtr tbl_name);

      /// <summary>
      /// The exported name has a Get prefix that the managed name lacks, and EntryPoint binds the
      /// two. The string must match the export even if the method is renamed.
      /// </summary>
      [DllImport("CHM_LIB3", EntryPoint = "CHMtableGetSubTableIndex", CallingConvention = CallingConvention.StdCall)]
      private static extern IntPtr CHMtableSubTableIndexP(IntPtr TableHandle, IntPtr TableName, out int SubTableIndex);

      [DllImport("CHM_LIB3", EntryPoint = "CHMtableSubTable", CallingConvention = CallingConvention.StdCall)]
      private static extern IntPtr CHMtableSubTableP(IntPtr handle, int row_idx, int tbl_idx, out IntPtr sub_tbl_handle);

      [DllImport("CHM_LIB3", EntryPoint = "CHMtableCountOfColumn", CallingConvention = CallingConvention.StdCall)]
      private static extern IntPtr CHMtableCountOfColumnP(IntPtr handle, out int column_cnt);

      [DllImport("CHM_LIB3", EntryPoint = "CHMtableCountOfRow", CallingConvention = CallingConvention.StdCall)]
      private static extern IntPtr CHMtableCountOfRowP(IntPtr handle, out int row_cnt);

      [DllImport("CHM_LIB3", EntryPoint = "CHMtableCountOfSubTable", CallingConvention = CallingConvention.StdCall)]
      private static extern IntPtr CHMtableCountOfSubTableP(IntPtr handle, out int sub_tbl_cnt);

      [DllImport("CHM_LIB3", EntryPoint = "CHMtableColumnType", CallingConvention = CallingConvention.StdCall)]
      private static extern IntPtr CHMtableColumnTypeP(IntPtr handle, int column_idx, out int column_type);

      [DllImport("CHM_LIB3", EntryPoint = "CHMtableColumnIndex", CallingConvention = CallingConvention.StdCall)]
      private static extern IntPtr CHMtableColumnIndexP(IntPtr handle, IntPtr column_name, out int column_idx);

      [DllImport("CHM_LIB3", EntryPoint = "CHMtableColumnName", CallingConvention = CallingConvention.StdCall)]
      private static extern IntPtr CHMtableColumnNameP(IntPtr handle, int column_idx, out IntPtr clmn_name);

      /// <summary>
      /// Same as above: the export is CHMtableGetIsNull, not the managed name.
      /// </summary>
      [DllImport("CHM_LIB3", EntryPoint = "CHMtableGetIsNull", CallingConvention = CallingConvention.StdCall)]
      private static extern IntPtr CHMtableIsNullP(IntPtr handle, int column_idx, int row_idx, out int is_null);

      /// <summary>
      /// The out value is the raw state code, which GetState casts to State.
      /// </summary>
      [DllImport("CHM_LIB3", EntryPoint = "CHMtableState", CallingConvention = CallingConvention.StdCall)]
      private static extern IntPtr CHMtableStateP(IntPtr handle, int column_idx, int row_idx, out int state);

      [DllImport("CHM_LIB3", EntryPoint = "CHMtableGetString", CallingConvention = CallingConvention.StdCall)]
      private static extern IntPtr CHMtableGetStringP(IntPtr handle, int column_idx, int row_idx, out IntPtr val_str);

      [DllImport("CHM_LIB3", EntryPoint = "CHMtableGetDouble", CallingConvention = CallingConvention.StdCall)]
      private static extern IntPtr CHMtableGetDoubleP(IntPtr handle, int column_idx, int row_idx, out double val);

      [DllImport("CHM_LIB3", EntryPoint = "CHMtableGetInteger", CallingConvention = CallingConvention.StdCall)]
      private static extern IntPtr CHMtableGetIntegerP(IntPtr handle, int column_idx, int row_idx, out int val);

      [DllImport("CHM_LIB3", EntryPoint = "CHMtableGetDateTime", CallingConvention = CallingConvention.StdCall)]
      private static extern IntPtr CHMtableGetDateTimeP(IntPtr handle, int column_idx, int row_idx, out IntPtr val);

      [DllImport("CHM_LIB3", EntryPoint = "CHMtableSetString", CallingConvention = CallingConvention.StdCall)]
      private static extern IntPtr CHMtableSetStringP(IntPtr handle, int column_idx, int row_idx, IntPtr input);

      [DllImport("CHM_LIB3", EntryPoint = "CHMtableSetDouble", CallingConvention = CallingConvention.StdCall)]
      private static extern IntPtr CHMtableSetDoubleP(IntPtr handle, int column_idx, int row_idx, double val);

      [DllImport("CHM_LIB3", EntryPoint = "CHMtableSetInteger", CallingConvention = CallingConvention.StdCall)]
      private static extern IntPtr CHMtableSetIntegerP(IntPtr handle, int column_idx, int row_idx, int val);

      [DllImport("CHM_LIB3", EntryPoint = "CHMtableSetDateTime", CallingConvention = CallingConvention.StdCall)]
      private static extern IntPtr CHMtableSetDateTimeP(IntPtr handle, int column_idx, int row_idx, IntPtr val);

      [DllImport("CHM_LIB3", EntryPoint = "CHMtableAddRow", CallingConvention = CallingConvention.StdCall)]
      private static extern IntPtr CHMtableAddRowP(IntPtr handle);

      [DllImport("CHM_LIB3", EntryPoint = "CHMtableDump", CallingConvention = CallingConvention.StdCall)]
      private static extern IntPtr CHMtableDumpP(IntPtr handle, out IntPtr dump);

      /// <summary>
      /// The buffer pointer is passed by reference, so the native side can overwrite the caller's
      /// variable.
      /// </summary>
      [DllImport("CHM_LIB3", EntryPoint = "CHMtableFreeBuffer", CallingConvention = CallingConvention.StdCall)]
      private static extern IntPtr CHMtableFreeBufferP(out IntPtr buffer);

      // -------------------- Methods --------------------

      public static IntPtr CHMtableCreate()
      {
        IntPtr handle;
        IntPtr result;

        // The handle is only meaningful when the status is zero. It is not read until that check
        // passes.
        result = CHMtableCreateP(out handle);

        if (result != IntPtr.Zero)
          ChameleonException.ThrowChameleonException(result);

        return handle;
      }

      public static void CHMtableAddRef(IntPtr handle) {
        IntPtr result;
        result = CHMtableAddRefP(handle);
        if (result != IntPtr.Zero)
          ChameleonException.ThrowChameleonException(result);
      }

      public static void CHMtableRelease(IntPtr handle) {
        IntPtr result;
        result = CHMtableReleaseP(handle);
        if (result != IntPtr.Zero)
          ChameleonException.ThrowChameleonException(result);
      }

      public static string CHMtableName(IntPtr handle)
      {
        IntPtr abstract_string_handle;
        IntPtr result;

        result = CHMtableNameP(handle, out abstract_string_handle);

        if (result != IntPtr.Zero)
          ChameleonException.ThrowChameleonException(result);

        // The native string is converted only after the status check, because on failure the out
        // pointer is not used.
        return MultiByteString.getUniString(abstract_string_handle);
      }


      /// <summary>
      /// Same status rule as the inline checks in the other methods.
      /// </summary>
      private static void CHMcheckResult(IntPtr Result)    // helper method
      {
        if (Result != IntPtr.Zero) {
          ChameleonException.ThrowChameleonException(Result);
        }
      }


      public static int CHMtableSubTableIndex(IntPtr TableHandle, string SubTableName)
      {
        // The managed string is converted to a native multibyte buffer, and only its pointer
        // crosses into native code.
        MultiByteString mbstr = new MultiByteString(SubTableName);
        int subTableIndex;
        CHMcheckResult(CHMtableSubTableIndexP(TableHandle, mbstr.mbPtr(), out subTableIndex));
        GC.KeepAlive(mbstr);
        return subTableIndex;
      }

      public static IntPtr CHMtableSubTable(IntPtr handle, int row_idx, int tbl_idx)
      {
        IntPtr sub_tbl_handle = IntPtr.Zero;
        IntPtr result;

        result = CHMtableSubTableP(handle, row_idx, tbl_idx, out sub_tbl_handle);

        if (result != IntPtr.Zero)
          ChameleonException.ThrowChameleonException(result);

        return sub_tbl_handle;
      }

      public static int CHMtableCountOfColumn(IntPtr handle)
      {
        int column_cnt = 0;
        IntPtr result;

        result = CHMtableCountOfColumnP(handle,
                    out column_cnt);

        if (result != IntPtr.Zero)
          ChameleonException.ThrowChameleonException(result);

        return column_cnt;
      }

      public static int CHMtableCountOfRow(IntPtr handle)
      {
        int row_cnt = 0;
        IntPtr result;

        result = CHMtableCountOfRowP(handle,
                    out row_cnt);

        if (result != IntPtr.Zero)
          ChameleonException.ThrowChameleonException(result);

        return row_cnt;
      }

      public static int CHMtableCountOfSubTable(IntPtr handle)
      {
        int sub_tbl_cnt = 0;
        IntPtr result;

        result = CHMtableCountOfSubTableP(handle,
                    out sub_tbl_cnt);

        if (result != IntPtr.Zero)
          ChameleonException.ThrowChameleonException(result);

        return sub_tbl_cnt;
      }

      public static int CHMtableColumnType(IntPtr handle, int column_idx)
      {
        int column_type = 0;
        IntPtr result;

        result = CHMtableColumnTypeP(handle, column_idx,
                    out column_type);

        if (result != IntPtr.Zero)
          ChameleonException.ThrowChameleonException(result);

        return column_type;
      }

      public static string CHMtableColumnName(IntPtr handle, int column_idx)
      {
        IntPtr clmn_name;
        IntPtr result;

        result = CHMtableColumnNameP(handle, column_idx,
                    out clmn_name);

        if (result != IntPtr.Zero)
          ChameleonException.ThrowChameleonException(result);

        return MultiByteString.getUniString(clmn_name);
      }

      public static int CHMtableColumnIndex(IntPtr handle, string column_name)
      {
        MultiByteString mbstr = new MultiByteString(column_name);
        int column_idx = 0;
        IntPtr result;

        result = CHMtableColumnIndexP(handle, mbstr.mbPtr(),
                    out column_idx);
        GC.KeepAlive(mbstr);

        if (result != IntPtr.Zero)
          ChameleonException.ThrowChameleonException(result);

        return column_idx;

      }

      public static bool CHMtableIsNull(IntPtr handle, int column_idx, int row_idx)
      {
        int is_null = 0;
        IntPtr result;

        result = CHMtableIsNullP(handle, column_idx, row_idx,
                    out is_null);

        if (result != IntPtr.Zero)
          ChameleonException.ThrowChameleonException(result);

        // Any non-zero value from native code counts as null, not just 1.
        return is_null != 0;
      }

      public static int CHMtableState(IntPtr handle, int column_idx, int row_idx)
      {
        int state = 0;
        IntPtr result;

        result = CHMtableStateP(handle, column_idx, row_idx,
                    out state);

        if (result != IntPtr.Zero)
          ChameleonException.ThrowChameleonException(result);

        return state;
      }


      public static string CHMtableGetString(IntPtr handle, int column_idx, int row_idx)
      {
        IntPtr val_str;
        IntPtr result;

        result = CHMtableGetStringP(handle, column_idx, row_idx,
                    out val_str);

        if (result != IntPtr.Zero)
          ChameleonException.ThrowChameleonException(result);

        return MultiByteString.getUniString(val_str);
      }

      public static double CHMtableGetDouble(IntPtr handle, int column_idx, int row_idx)
      {
        double val = 0;
        IntPtr result;

        result = CHMtableGetDoubleP(handle, column_idx, row_idx,
                    out val);

        if (result != IntPtr.Zero)
          ChameleonException.ThrowChameleonException(result);

        return val;
      }

      public static int CHMtableGetInteger(IntPtr handle, int column_idx, int row_idx)
      {
        int val = 0;
        IntPtr result;

        result = CHMtableGetIntegerP(handle, column_idx, row_idx,
                    out val);

        if (result != IntPtr.Zero)
          ChameleonException.ThrowChameleonException(result);

        return val;
      }

      public static IntPtr CHMtableGetDateTime(IntPtr handle, int column_idx, int row_idx)
      {
        IntPtr val = IntPtr.Zero;
        IntPtr result;
        result = CHMtableGetDateTimeP(handle, column_idx, row_idx,
                    out val);
        if (result != IntPtr.Zero)
          ChameleonException.ThrowChameleonException(result);
        return val;
      }

      public static void CHMtableSetString(IntPtr handle, int column_idx, int row_idx, string val)
      {
        MultiByteString mbstr = new MultiByteString(val);
        IntPtr result;

        result = CHMtableSetStringP(handle, column_idx, row_idx, mbstr.mbPtr());
        GC.KeepAlive(mbstr);

        if (result != IntPtr.Zero)
          ChameleonException.ThrowChameleonException(result);

      }

      public static void CHMtableSetDouble(IntPtr handle, int column_idx, int row_idx, double val)
      {
        IntPtr result;

        result = CHMtableSetDoubleP(handle, column_idx, row_idx, val);

        if (result != IntPtr.Zero)
          ChameleonException.ThrowChameleonException(result);

      }

      public static void CHMtableSetInteger(IntPtr handle, int column_idx, int row_idx, int val)
      {
        IntPtr result;

        result = CHMtableSetIntegerP(handle, column_idx, row_idx, val);


        if (result != IntPtr.Zero)
          ChameleonException.ThrowChameleonException(result);
      }


      public static void CHMtableSetDateTime(IntPtr handle, int column_idx, int row_idx, IntPtr date_time_handle)
      {
        IntPtr result;
        result = CHMtableSetDateTimeP(handle, column_idx, row_idx, date_time_handle);
        if (result != IntPtr.Zero)
          ChameleonException.ThrowChameleonException(result);
      }

      public static void CHMtableAddRow(IntPtr handle)
      {
        IntPtr result;

        result = CHMtableAddRowP(handle);

        if (result != IntPtr.Zero)
          ChameleonException.ThrowChameleonException(result);
      }

      public static string CHMtableDump(IntPtr handle)
      {
        IntPtr abstract_string_handle;
        IntPtr result;
        string dump;

        result = CHMtableDumpP(handle, out abstract_string_handle);

        if (result != IntPtr.Zero)
          ChameleonException.ThrowChameleonException(result);

        // The buffer is freed in finally so it is handed back even if the conversion throws. The
        // conversion must happen first, because it reads from that buffer.
        try
          {
            dump = MultiByteString.getUniString(abstract_string_handle);
          }
        finally
          {
            result = CHMtableFreeBufferP(out abstract_string_handle);
            // If the free fails, this throw from finally replaces any exception raised by the
            // conversion.
            if (result != IntPtr.Zero)
              ChameleonException.ThrowChameleonException(result);
          }

        return dump;
      }
    }
  }
}
