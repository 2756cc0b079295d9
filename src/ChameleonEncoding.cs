/*
 * Wraps a reference-counted native encoding object from NETDLL2 inside a Component. It also
 * exposes static calls that read and change the translation locale and list the available locales.
 * Every native call returns an error handle, and CheckResult turns any non-zero one into a
 * ChameleonException. Each instance takes one reference on its handle in either constructor, and
 * CleanUp gives it back once; both Dispose and the finalizer reach CleanUp.
 */
namespace talmeTor.Chameleon
{
  using System;
  using System.Runtime.InteropServices;
  using System.ComponentModel;
  
  public class ChameleonEncoding : Component
  {
    /// <summary>
    /// Each import returns an error handle that is zero on success, and passes results back through
    /// out parameters.
    /// </summary>
    [DllImport("NETDLL2", CallingConvention=CallingConvention.StdCall, EntryPoint="CHMchameleonEncodingCreate")]
    static private extern IntPtr CHMchameleonEncodingCreate(
      out IntPtr ReturnValue);
    
    
    [DllImport("NETDLL2", CallingConvention=CallingConvention.StdCall, EntryPoint="CHMchameleonEncodingAddRef")]
    static private extern IntPtr CHMchameleonEncodingAddRef(
      IntPtr ChameleonEncodingHandle);
    
    
    [DllImport("NETDLL2", CallingConvention=CallingConvention.StdCall, EntryPoint="CHMchameleonEncodingRelease")]
    static private extern IntPtr CHMchameleonEncodingRelease(
      IntPtr ChameleonEncodingHandle);
    
    
    [DllImport("NETDLL2", CallingConvention=CallingConvention.StdCall, EntryPoint="CHMchameleonEncodingGetCurrentTranslationLocale")]
    static private extern IntPtr CHMchameleonEncodingGetCurrentTranslationLocale(
      out IntPtr ReturnValue);
    
    
    [DllImport("NETDLL2", CallingConvention=CallingConvention.StdCall, EntryPoint="CHMchameleonEncodingSetCurrentTranslationLocale")]
    static private extern IntPtr CHMchameleonEncodingSetCurrentTranslationLocale(
      IntPtr MbNewLocale);
    
    
    [DllImport("NETDLL2", CallingConvention=CallingConvention.StdCall, EntryPoint="CHMchameleonEncodingCountOfTranslationLocale")]
    static private extern IntPtr CHMchameleonEncodingCountOfTranslationLocale(
      out Int32 ReturnValue);
    
    
    [DllImport("NETDLL2", CallingConvention=CallingConvention.StdCall, EntryPoint="CHMchameleonEncodingTranslationLocale")]
    static private extern IntPtr CHMchameleonEncodingTranslationLocale(
      Int32 LocaleIndex,
      out IntPtr ReturnValue);
    
    private System.ComponentModel.Container components = null;
    
      /// <summary>
      /// Non-zero while this wrapper still owes a Release, and reset to zero once CleanUp has
      /// released it.
      /// </summary>
      private IntPtr ChameleonEncodingHandle;

    /** 
     * Allocate ChameleonEncoding Controller physical and COM objects and
     * Give Controller object handle to allcated ChameleonEncoding object
     */
    public ChameleonEncoding() {
      IntPtr localChameleonEncodingHandle;
      // The handle goes into a local first, so a failing Create throws before the field is set or
      // AddRef is called.
      CheckResult(CHMchameleonEncodingCreate(out localChameleonEncodingHandle));
      this.ChameleonEncodingHandle = localChameleonEncodingHandle;
      // This wrapper adds its own reference on top of the created object, and CleanUp later gives
      // that reference back.
      CheckResult(CHMchameleonEncodingAddRef(this.ChameleonEncodingHandle));
    }
    
    /** 
     * Give External Processes Handle to This Channels Controller
     */
    public ChameleonEncoding(IntPtr Handle) {
      this.ChameleonEncodingHandle = Handle;
      // The caller keeps its own reference to Handle, and this wrapper takes an additional one.
      CheckResult(CHMchameleonEncodingAddRef(this.ChameleonEncodingHandle));
    }
    
    /** clean up method for everything in this file */
    private void CleanUp() {
      // Zeroing the field after Release turns a second call into a no-op, so Dispose followed by
      // the finalizer releases the handle only once.
      if(this.ChameleonEncodingHandle != IntPtr.Zero) {
        CheckResult(CHMchameleonEncodingRelease(this.ChameleonEncodingHandle));
      this.ChameleonEncodingHandle = IntPtr.Zero;
      }
    }
    
    /** Destroy This ChameleonEncodingController Object */
    ~ChameleonEncoding() {
      this.CleanUp();
    }
    
    /** retrieve handle of reflected com object for advanced API usage */
    public IntPtr handle() {
      return this.ChameleonEncodingHandle;
    }
    
    /** Detect a Bad Result and thrown an exception if there is an error */
    private static void CheckResult(IntPtr Result) {
      // Zero means success; any other value is an error handle that is described and thrown.
      if (Result != IntPtr.Zero) {
        ChameleonException.ThrowChameleonException(Result);
      }
    }
    
    /// <summary>
    /// The locale calls are static and use no instance handle, so they work without creating a
    /// ChameleonEncoding.
    /// </summary>
    public static string GetCurrentTranslationLocale() {
      IntPtr ReturnValue;
      CheckResult(CHMchameleonEncodingGetCurrentTranslationLocale(out ReturnValue));
      return MultiByteString.getUniString(ReturnValue);
    }
    
    
    public static void SetCurrentTranslationLocale(string NewLocale) {
      MultiByteString MbNewLocale = new MultiByteString(NewLocale);
      CheckResult(CHMchameleonEncodingSetCurrentTranslationLocale(MbNewLocale.mbPtr()));
      // Keeps MbNewLocale reachable until the native call has returned, so it cannot be collected
      // while its pointer is still in use.
      GC.KeepAlive(MbNewLocale);
    }
    
    
    public static Int32 CountOfTranslationLocale() {
      Int32 ReturnValue;
      CheckResult(CHMchameleonEncodingCountOfTranslationLocale(out ReturnValue));
      return (ReturnValue);
    }
    
    
    /// <summary>
    /// LocaleIndex is passed on unchecked, so an index the native side rejects surfaces as a
    /// ChameleonException from CheckResult.
    /// </summary>
    public static string TranslationLocale(Int32 LocaleIndex) {
      IntPtr ReturnValue;
      CheckResult(CHMchameleonEncodingTranslationLocale(LocaleIndex, out ReturnValue));
      return MultiByteString.getUniString(ReturnValue);
    }

    /** cleanup disposible resources that are being destroyed by GC */
    protected override void Dispose (bool disposing) {  
      // The native handle is released whether disposing is true or false, so Dispose and
      // finalization share one path; only the managed components depend on disposing.
      this.CleanUp();
      if (disposing) {
        if (components != null) {
          components.Dispose();
        }
      }
      base.Dispose (disposing);
    }
    
  } // End of ChameleonEncoding Controller class instantiation
  
} // end of namespace chameleon
