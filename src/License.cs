/*
 * Wraps a native license object from NETDLL2 in a Component, so each public member passes the held
 * handle and its string arguments to a matching native function and turns the reply back into
 * managed values. Strings go in as MultiByteString pointers and come back through
 * MultiByteString.getUniString, and dates cross as OLE Automation doubles. Every native call
 * returns an IntPtr status that CheckResult turns into a ChameleonException when it is non-zero.
 * The instance holds one native reference from construction until CleanUp, which Dispose or the
 * finalizer runs, whichever comes first.
 */
using System;
using talmeTor;
using talmeTor.Chameleon;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace talmeTor.Chameleon
{
	/// <summary>
	/// Wraps the native license object.
	/// </summary>
	public class License : System.ComponentModel.Component
	{
		/// <summary>
		/// Native handle this wrapper holds one reference on; it is zero after CleanUp, which is
		/// how CleanUp knows there is nothing left to release.
		/// </summary>
		private IntPtr LicenseHandle;

		/// <summary>
		/// Each import returns a status pointer where zero means success, so results come back
		/// through out parameters instead of the return value.
		/// </summary>
		[DllImport("NETDLL2", CallingConvention=CallingConvention.StdCall)]
		private static extern IntPtr CHMlicenseCreate( out IntPtr ReturnValue);
		[DllImport("NETDLL2", CallingConvention=CallingConvention.StdCall)]
		private static extern IntPtr CHMlicenseAddRef( IntPtr LicenseHandle);
		[DllImport("NETDLL2", CallingConvention=CallingConvention.StdCall)]
		private static extern IntPtr CHMlicenseRelease( IntPtr LicenseHandle);
		[DllImport("NETDLL2", CallingConvention=CallingConvention.StdCall)]
		private static extern IntPtr CHMlicenseGetIsLicensed( IntPtr LicenseHandle, [MarshalAs(UnmanagedType.I1)] out bool ReturnValue);
		[DllImport("NETDLL2", CallingConvention=CallingConvention.StdCall)]
		private static extern IntPtr CHMlicenseGetProxy( IntPtr LicenseHandle, out IntPtr ReturnValue);
		[DllImport("NETDLL2", CallingConvention=CallingConvention.StdCall)]
		private static extern IntPtr CHMlicenseSetProxy( IntPtr LicenseHandle, IntPtr MbValue);
		[DllImport("NETDLL2", CallingConvention=CallingConvention.StdCall)]
		private static extern IntPtr CHMlicenseGetMachineId( IntPtr LicenseHandle, out IntPtr ReturnValue);
		[DllImport("NETDLL2", CallingConvention=CallingConvention.StdCall)]
		private static extern IntPtr CHMlicenseFetchRegistrationCode( IntPtr LicenseHandle, IntPtr MbMachineId, IntPtr MbEmailAddress, IntPtr MbPassword, IntPtr MbDescription, out IntPtr ReturnValue);
		[DllImport("NETDLL2", CallingConvention=CallingConvention.StdCall)]
		private static extern IntPtr CHMlicenseRegisterHost( IntPtr LicenseHandle, IntPtr MbRegistrationCode);
		[DllImport("NETDLL2", CallingConvention=CallingConvention.StdCall)]
		private static extern IntPtr CHMlicenseFetchTrialRegistrationCode( IntPtr LicenseHandle, out double ExpiryDate, IntPtr MbMachineId, IntPtr MbEmailAddress, IntPtr MbPassword, IntPtr MbDescription, out IntPtr ReturnValue);
		[DllImport("NETDLL2", CallingConvention=CallingConvention.StdCall)]
		private static extern IntPtr CHMlicenseGetRegistrationCode( IntPtr LicenseHandle, out double ExpiryDate, IntPtr MbLicenseType, IntPtr MbMachineId, IntPtr MbEmailAddress, IntPtr MbPassword, IntPtr MbDescription, out IntPtr ReturnValue);
		[DllImport("NETDLL2", CallingConvention=CallingConvention.StdCall)]
		private static extern IntPtr CHMlicenseRegisterTrialHost( IntPtr LicenseHandle, IntPtr MbRegistrationCode, double ExpiryDate);

		/// <summary> 
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;
		/// <summary>
		/// Constructor, creates a new native license object.
		/// </summary>
		public License()
		{
			// Create hands back the handle through an out parameter, then AddRef takes the
			// reference that CleanUp later gives back with a single Release.
			IntPtr Temp;
			CheckResult(CHMlicenseCreate( out Temp ));
			LicenseHandle = Temp;
			CheckResult(CHMlicenseAddRef( LicenseHandle ));
		}
		/// <summary>
		/// Constructor, wraps an existing native license handle.
		/// </summary>
		public License( IntPtr Handle )
		{
			// The caller keeps its own reference to Handle; AddRef gives this wrapper a separate
			// one, so the Release in CleanUp does not drop the caller's.
			LicenseHandle = Handle;
			CheckResult(CHMlicenseAddRef( LicenseHandle ));
		}

		/// <summary>
		/// Cleans up whatever what we've initialized so far.
		/// </summary>
		private void CleanUp()
		{
			// Make sure we don't look at an uninitialized handle
			if ( LicenseHandle != IntPtr.Zero )
			{
				// Zeroing the handle after the release means a second CleanUp, such as Dispose
				// followed by the finalizer, finds zero and skips the release.
				CheckResult(CHMlicenseRelease( LicenseHandle ));
				LicenseHandle = IntPtr.Zero;
			}
		}
		/// <summary>
		/// Destructor
		/// </summary>
		~License()
		{
			CleanUp();
		}
		/// <summary>
		/// Returns the object's handle, usually used to pass this component
		/// to another using an IntPtr.
		/// </summary>
		public IntPtr handle()   
		{
			return LicenseHandle;
		}
		/// <summary>
		/// Checks the pointer being passed up and throws an appropriate Exception if it's not zero.
		/// </summary>
		private static void CheckResult( IntPtr Result )
		{
			// Zero means success and returns quietly; any other value is handed to
			// ChameleonException.ThrowChameleonException, which builds the exception from it.
			if ( Result != IntPtr.Zero ) 
			{
				ChameleonException.ThrowChameleonException( Result );
			}
		}

		/// <summary>
		/// Sends machine id, email address, password and description to the native side and returns
		/// the registration code it produces, converted from the native string pointer.
		/// </summary>
		public string FetchRegistrationCode( string MachineId, string EmailAddress, string Password, string Description)
		{
			MultiByteString MbMachineId = new MultiByteString(MachineId);
			MultiByteString MbEmailAddress = new MultiByteString(EmailAddress);
			MultiByteString MbPassword = new MultiByteString(Password);
			MultiByteString MbDescription = new MultiByteString(Description);
			IntPtr Result;
			CheckResult(CHMlicenseFetchRegistrationCode( LicenseHandle, MbMachineId.mbPtr(),MbEmailAddress.mbPtr(),MbPassword.mbPtr(),MbDescription.mbPtr(), out Result));
			string ReturnValue = MultiByteString.getUniString(Result);
			// Keeps the wrapper reachable until the native call has returned, so the finalizer
			// cannot release the handle while the call is still using it.
			GC.KeepAlive(this);
			return ReturnValue;
		}

		public void RegisterHost( string RegistrationCode)
		{
			MultiByteString MbRegistrationCode = new MultiByteString(RegistrationCode);
			CheckResult(CHMlicenseRegisterHost( LicenseHandle, MbRegistrationCode.mbPtr()));
			GC.KeepAlive(this);
		}

		/// <summary>
		/// Works like FetchRegistrationCode, but the native side also writes an expiry date as an
		/// OLE Automation double, which reaches the caller through ExpiryDate.
		/// </summary>
		public string FetchTrialRegistrationCode(out DateTime ExpiryDate, string MachineId, string EmailAddress, string Password, string Description)
		{
			double ed;
			MultiByteString MbMachineId = new MultiByteString(MachineId);
			MultiByteString MbEmailAddress = new MultiByteString(EmailAddress);
			MultiByteString MbPassword = new MultiByteString(Password);
			MultiByteString MbDescription = new MultiByteString(Description);
			IntPtr Result;
			CheckResult(CHMlicenseFetchTrialRegistrationCode( LicenseHandle, out ed, MbMachineId.mbPtr(), MbEmailAddress.mbPtr(), MbPassword.mbPtr(), MbDescription.mbPtr(), out Result));
			// FromOADate reads the whole part as days since the OLE Automation epoch and the
			// fraction as time of day, so a value ending in .5 gives noon on that day.
			ExpiryDate =DateTime.FromOADate(ed);
			string ReturnValue = MultiByteString.getUniString(Result);
			GC.KeepAlive(this);
			return ReturnValue;
		}

		/// <summary>
		/// Adds a license type in front of the same four strings and, like the trial variant,
		/// returns both a code and its expiry date.
		/// </summary>
		public string GetRegistrationCode(out DateTime ExpiryDate, string LicenseType, string MachineId, string EmailAddress, string Password, string Description)
		{
			double ed;
			MultiByteString MbLicenseType = new MultiByteString(LicenseType);
			MultiByteString MbMachineId = new MultiByteString(MachineId);
			MultiByteString MbEmailAddress = new MultiByteString(EmailAddress);
			MultiByteString MbPassword = new MultiByteString(Password);
			MultiByteString MbDescription = new MultiByteString(Description);
			IntPtr Result;
			CheckResult(CHMlicenseGetRegistrationCode( LicenseHandle, out ed, MbLicenseType.mbPtr(), MbMachineId.mbPtr(), MbEmailAddress.mbPtr(), MbPassword.mbPtr(), MbDescription.mbPtr(), out Result));
			ExpiryDate =DateTime.FromOADate(ed);
			string ReturnValue = MultiByteString.getUniString(Result);
			GC.KeepAlive(this);
			return ReturnValue;
		}
		public void RegisterTrialHost( string RegistrationCode, DateTime ExpiryDate)
		{
			MultiByteString MbRegistrationCode = new MultiByteString(RegistrationCode);
			// The expiry date goes to the native side as an OLE Automation double, the inverse of
			// the FromOADate conversion used by the fetch methods.
			CheckResult(CHMlicenseRegisterTrialHost( LicenseHandle, MbRegistrationCode.mbPtr(), ExpiryDate.ToOADate()));
			GC.KeepAlive(this);
		}
		public bool IsLicensed{
			get
			{
				bool ReturnValue;
				// The bool is marshalled as a single byte to match the I1 attribute on the import.
				CheckResult(CHMlicenseGetIsLicensed ( LicenseHandle, out ReturnValue) );
				GC.KeepAlive(this);
				return ReturnValue;
			}
		}
		/// <summary>
		/// Proxy setting read from and written to the native object: the getter converts the native
		/// string pointer, and the setter hands over a MultiByteString pointer.
		/// </summary>
		public string Proxy{
			get
			{
				IntPtr Result;
				CheckResult(CHMlicenseGetProxy ( LicenseHandle, out Result));

				string ReturnValue = MultiByteString.getUniString(Result);
				GC.KeepAlive(this);
				return ReturnValue;
			}
			set
			{
				MultiByteString MbValue = new MultiByteString(value);
				CheckResult(CHMlicenseSetProxy ( LicenseHandle, MbValue.mbPtr()) );

				GC.KeepAlive(this);
			}
		}
		/// <summary>
		/// Read-only string from the native object, converted the same way as the Proxy getter.
		/// </summary>
		public string MachineId{
			get
			{
				IntPtr Result;
				CheckResult(CHMlicenseGetMachineId ( LicenseHandle, out Result));

				string ReturnValue = MultiByteString.getUniString(Result);
				GC.KeepAlive(this);
				return ReturnValue;
			}
		}
		/// <summary>
		///  Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			// CleanUp runs whether or not disposing is true, because the native handle is not
			// managed memory and must also be released on the finalizer path; components are
			// managed and are only disposed on the explicit path.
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
