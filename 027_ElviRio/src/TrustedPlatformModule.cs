/*
 * Wraps TPM administration for the client behind one shared instance. Status queries and
 * owner-password operations go through COM wrapper objects that are created on first use and kept
 * in fields. Taking ownership from the operating system, clearing, and physical-presence requests
 * go through the WMI Win32_Tpm class, and policy gates read HKLM registry values and an installer
 * policy collection. Ownership paths branch on TPMManagedByOperatingSystem, fetch the OS-held
 * owner auth when the caller gives none, and delete the OwnerAuthUser registry value after a
 * change. Most members catch failures, trace them, and report them as false, an empty string or an
 * error code.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Threading;
using System.Security.Principal;
using Microsoft.Win32;
using System.Diagnostics;
using System.Management;
using System.DirectoryServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.DirectoryServices.AccountManagement;

using TrustedPlatformManager;
using TrustedPlatformUtil;
using Wave.KTM;
using Wave.ESC.Policy;


namespace ElviRio
{
	/// <summary>
	/// The private constructor and the static Instance give one object per process, so every caller
	/// shares the same set of lazily created COM wrappers held in the fields below.
	/// </summary>
	public class TrustedPlatformModule
	{
        /// <summary>
        /// Store the TrustedPlatformModule object instance.
        /// </summary>
        private static readonly TrustedPlatformModule _instance = new TrustedPlatformModule();

		#region  Constants

        /// <summary>
        /// HKLM key read by IsTPMLocallyManaged and MinTPMPasswordLength; the two value names that
        /// follow are looked up under this key.
        /// </summary>
        private const string TPM_MGMT_POLICY_REG_KEY = "SOFTWARE\\Policies\\\\Wave Systems Corp\\\\Common";
        private const string TPM_MGMT_POLICY_REG_VALUE_NAME = "Disable local TPM management";
        private const string TPM_MGMT_POLICY_MIN_PWD_LENGTH_REG_VALUE_NAME = "MinTPMPasswordLengthOverride";

        private const string TPM_ERAS_MGMT_POLICY_REG_KEY = "SOFTWARE\\Policies\\\\Wave Systems Corp\\\\EMBASSY Security";
        private const string TPM_ERAS_MGMT_POLICY_REG_VALUE_NAME = "DisableTPMEnableManagement";

		/// <summary>
		/// Default result of the WMI physical-presence and clear methods: it is returned when the
		/// firmware reports no physical-presence support, when a step fails before a real code is
		/// read, and when any exception is caught.
		/// </summary>
		private const long ERROR_NOT_SUPPORTED              = 0x00000032;
		private const long S_OK                             = 0x00000000;

		private const long TPM_E_AUTHFAIL                   = (long)0x80280001;
        private const long TPM_E_DEFEND_LOCK_RUNNING        = (long)0x80280803;

        /// <summary>
        /// Floor for owner password length, used when no registry override is readable;
        /// CheckPasswordComplexity rejects anything shorter than the effective minimum regardless
        /// of other policy checks.
        /// </summary>
        private const uint MIN_TPM_PASSWORD_LENGTH          = 8;
		private const string EVENT_NAME_TPM = @"Global\TPM{D4EC153C-727F-11E0-B05A-26464824019B}";

		#endregion

		/// <summary>
		/// Each COM wrapper field starts null and is filled by its property on first access; if
		/// construction throws, the field stays null and the next access tries again.
		/// </summary>
		private TrustedPlatformManager.CTrustedPlatformManagerW8Class _tpmW8Class = null;
		private TrustedPlatformManager.CPlatformManagerClass _tpmClass = null;
		private TrustedPlatformManager.CPlatformManagerExClass _tpmExClass = null;
        private TrustedPlatformManager.CPlatformManagerExExClass _tpmExExClass = null;
		private Wave.KTM.SimpleArchiverEx _archiver = null;
		private TrustedPlatformUtil.TpmUtilClass _tpmUtilClass = null;

        /// <summary>
        /// Filled lazily by TPMOwnerPassword and used only for the archive-password check in
        /// VerifyArchivePassword.
        /// </summary>
        private TrustedPlatformManager.CTPMOwnerPasswordClass _tpmOwnerPwd = null;

		#region Constructor

		/// <summary>
		/// Private construtor to prevent instantiation ouside of this instance.
		/// </summary>
		private TrustedPlatformModule()
		{
		}
		#endregion

        #region Properties


        /// <summary>
        /// Gets the TPM owner password object.
        /// </summary>
        private TrustedPlatformManager.CTPMOwnerPasswordClass TPMOwnerPassword
        {
            // Returns null if the COM object cannot be created; the caller then throws a
            // NullReferenceException on use, which VerifyArchivePassword catches and reports as
            // false.
            get
            {
                try
                {
                    if (_tpmOwnerPwd == null)
                    {
                        _tpmOwnerPwd = new TrustedPlatformManager.CTPMOwnerPasswordClass();
                    }
                }
                catch (Exception e)
                {
                    Trace.WriteLine(e.Message + e.StackTrace);
                }

                return _tpmOwnerPwd;
            }
        }

        /// <summary>
		/// Instantiates a single TrustedPlatformModule instance.
		/// </summary>
		public static TrustedPlatformModule Instance 
		{
			// The instance is built during type initialization and the constructor does nothing,
			// so no COM object is created until a property that needs one is read.
			get
			{
				return _instance;
			}
		}

		/// <summary>
        /// Gets the _tpmW8Class object.
		/// </summary>
		private TrustedPlatformManager.CTrustedPlatformManagerW8Class TpmW8Class
		{
			// Used only by ChangeOwnershipFromOperatingSystem to change the owner auth away from
			// the value the OS holds.
			get 
			{
				try
				{
					if(_tpmW8Class == null)
					{
						_tpmW8Class = new TrustedPlatformManager.CTrustedPlatformManagerW8Class();
					}
				}
				catch (Exception e)
                {
                    Trace.WriteLine (e.Message + e.StackTrace);
				}
				return _tpmW8Class;
			}
		}

		/// <summary>
        /// Gets the _tpmClass.
		/// </summary>
		private TrustedPlatformManager.CPlatformManagerClass TpmClass
		{
			// Backs the owned, enabled, activated, vendor and version queries; a null result from
			// a failed construction makes those getters throw and fall back to their defaults.
			get
			{
				try
				{
					if(_tpmClass == null)
					{
						_tpmClass = new TrustedPlatformManager.CPlatformManagerClass();
					}
				}
				catch (Exception e)
                {
                    Trace.WriteLine (e.Message + e.StackTrace);
				}
				return _tpmClass;
			}
		}

		/// <summary>
        /// Gets the _tpmExClass.
		/// </summary>
		private TrustedPlatformManager.CPlatformManagerExClass TpmExClass
		{
			// Used by TakeOwnership, ChangeOwnership and VerifyOwnerPassword for the owner
			// password operations.
			get
			{
				try
				{
					if(_tpmExClass == null)
					{
						_tpmExClass = new TrustedPlatformManager.CPlatformManagerExClass();
					}
				}
				catch (Exception e)
                {
                    Trace.WriteLine (e.Message + e.StackTrace);
				}
				return _tpmExClass;
			}
		}

        /// <summary>
        /// Gets the _tpmExExClass.
        /// </summary>
        private TrustedPlatformManager.CPlatformManagerExExClass TpmExExClass
        {
            // Read only by IsTpmFIPS.
            get
            {
                try
                {
                    if (_tpmExExClass == null)
                    {
                        _tpmExExClass = new TrustedPlatformManager.CPlatformManagerExExClass();
                    }
                }
                catch (Exception e)
                {
                    Trace.WriteLine(e.Message + e.StackTrace);
                }
                return _tpmExExClass;
            }
        }

		/// <summary>
        /// Gets the _archiver.
		/// </summary>
		private Wave.KTM.SimpleArchiverEx Archiver
		{
			// Performs archive and restore and answers TPMMigratableKeyExists.
			get
			{
				try
				{
					if(_archiver == null)
					{
						_archiver = new Wave.KTM.SimpleArchiverEx();
					}
				}
				catch (Exception e)
                {
					Trace.WriteLine(e.Message + e.StackTrace);
				}
				return _archiver;
			}
		}

		/// <summary>
        /// Gets the _tpmUtilClass.
		/// </summary>
		private TrustedPlatformUtil.TpmUtilClass TPMUtils
		{
			// Serves UnlockTPM and IsTpmLocked.
			get
			{
				try
				{
					if(_tpmUtilClass == null)
					{
						_tpmUtilClass = new TpmUtilClass();
					}
				}
				catch (Exception e)
                {
					Trace.WriteLine(e.Message + e.StackTrace);
				}
				return _tpmUtilClass;
			}
		}

        #endregion Properties

        #region NetValidatePasswordPolicy interfaces

        /// <summary>
        /// Password policy validation API.
        /// </summary>
        [DllImport("Netapi32.dll", SetLastError = true, EntryPoint = "NetValidatePasswordPolicy",
                CharSet = CharSet.Unicode)]
        public static extern NET_API_STATUS NetValidatePasswordPolicy(
                    string ServerName,
                    [In]IntPtr Qualifier,
                    _NET_VALIDATE_PASSWORD_TYPE ValidationType,
                    [In]IntPtr InputArg,
                    out IntPtr OutputArg);

        /// <summary>
        /// Releases the output buffer that NetValidatePasswordPolicy returns through OutputArg;
        /// each successful call to the validator needs a matching call here.
        /// </summary>
        [DllImport("Netapi32.dll", SetLastError = true, EntryPoint = "NetValidatePasswordPolicyFree",
                CharSet = CharSet.Unicode)]
        public static extern NET_API_STATUS NetValidatePasswordPolicyFree(
                    [In]IntPtr OutputArg);

        /// <summary>
        /// Imported from a helper library beside the application; CheckPasswordComplexity catches
        /// EntryPointNotFoundException from this call and falls back to a length check based on
        /// RSOP policy.
        /// </summary>
        [DllImport("ElviRioHelper.dll", SetLastError = true, EntryPoint = "VerifyPasswordComplexity",
                CharSet = CharSet.Unicode)]
        public static extern NET_API_STATUS VerifyPasswordComplexity(string Password);

        /// <summary>
        /// These three kernel32 imports, together with the lpfnNetValidatePasswordPolicy delegate
        /// type, let a function be resolved by name from a loaded library and invoked through a
        /// function pointer.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "LoadLibrary")]
        private static extern IntPtr LoadLibrary(string dllname);

        [DllImport("kernel32.dll", EntryPoint = "GetProcAddress")]
        private static extern IntPtr GetProcAddress(IntPtr hModule, string procname);

        [DllImport("kernel32.dll", EntryPoint = "FreeLibrary")]
        private static extern IntPtr FreeLibrary(IntPtr hModule);

        /// <summary>
        /// Codes follow the Win32 NET_API_STATUS and system error values; CheckPasswordComplexity
        /// treats only NERR_Success as passing.
        /// </summary>
        public enum NET_API_STATUS : uint
        {
            NERR_Success = 0,
            NERR_InvalidComputer = 2351,  // There is no such computer name.
            NERR_NotPrimary = 2226,	// The operation is allowed only on the primary domain controller of the domain.
            NERR_SpeGroupOp = 2234,	// This operation is not allowed on this special group.
            NERR_LastAdmin = 2452,	// This operation is not allowed on the last administrative account.
            NERR_BadPassword = 2203,	// The password parameter is invalid.
            NERR_PasswordTooShort = 2245,	// The password does not meet the password policy requirements. Check the minimum password length, password complexity and password history requirements.
            NERR_UserNotFound = 2221,	// The user name could not be found.
            ERROR_ACCESS_DENIED = 5,
            ERROR_NOT_ENOUGH_MEMORY = 8,
            ERROR_INVALID_PARAMETER = 87,
            ERROR_INVALID_NAME = 123,  // Invalid name
            ERROR_INVALID_LEVEL = 124,
            ERROR_MORE_DATA = 234,  // more entries
            ERROR_SESSION_CREDENTIAL_CONFLICT = 1219,  // The credentials supplied conflict with an existing set of credentials.

        }

        /// <summary>
        /// Numbering starts at 1, so NetValidatePasswordChange is 2 and NetValidatePasswordReset is
        /// 3, matching the native enumeration.
        /// </summary>
        public enum _NET_VALIDATE_PASSWORD_TYPE
        {
            NetValidateAuthentication = 1,
            NetValidatePasswordChange,
            NetValidatePasswordReset
        };

        /// <summary>
        /// Field order must match the native structure because C# structs lay out sequentially by
        /// default; reordering fields would shift every offset the native side reads.
        /// </summary>
        public struct NET_VALIDATE_PERSISTED_FIELDS
        {
            public UInt32 PresentFields;

            public System.Runtime.InteropServices.ComTypes.FILETIME PasswordLastSet;

            public System.Runtime.InteropServices.ComTypes.FILETIME BadPasswordTime;

            public System.Runtime.InteropServices.ComTypes.FILETIME LockoutTime;

            public UInt32 BadPasswordCount;

            public UInt32 PasswordHistoryLength;

            public IntPtr PasswordHistory;
        };

        /// <summary>
        /// Length is the byte count of the buffer that Hash points to.
        /// </summary>
        public struct NET_VALIDATE_PASSWORD_HASH
        {
            public UInt32 Length;
            public IntPtr Hash;
        };

        /// <summary>
        /// Input for a password-change validation; the two strings marshal as Unicode pointers and
        /// the bool marshals as a four-byte Win32 BOOL by default.
        /// </summary>
        public struct NET_VALIDATE_PASSWORD_CHANGE_INPUT_ARG
        {
            public NET_VALIDATE_PERSISTED_FIELDS InputPersistedFields;
            public string ClearPassword;
            public string UserAccountName;
            public NET_VALIDATE_PASSWORD_HASH HashedPassword;
            public bool PasswordMatched;
        };

        /// <summary>
        /// Output layout read from the pointer the validator returns; ValidationStatus carries the
        /// per-password verdict, separate from the function's own return code.
        /// </summary>
        public struct NET_VALIDATE_OUTPUT_ARG
        {
            public NET_VALIDATE_PERSISTED_FIELDS ChangedPersistedFields;
            public NET_API_STATUS ValidationStatus;
        };

        public _NET_VALIDATE_PASSWORD_TYPE NET_VALIDATE_PASSWORD_TYPE;

        /// <summary>
        /// StdCall matches the Win32 calling convention, which a delegate built from a raw function
        /// pointer must declare to call the native function correctly.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]

        private delegate NET_API_STATUS lpfnNetValidatePasswordPolicy
                (
                string ServerName,
                IntPtr Qualifier,
                _NET_VALIDATE_PASSWORD_TYPE ValidationType,
                IntPtr InputArg,
                out IntPtr OutputArg
                );

        #endregion NetValidatePasswordPolicy


        /// <summary>
        /// Zero-initialized persisted fields, so PresentFields is 0 and every FILETIME and count
        /// starts at zero.
        /// </summary>
        NET_VALIDATE_PERSISTED_FIELDS m_PersistedFields = new NET_VALIDATE_PERSISTED_FIELDS();

        /// <summary>
        /// Gets a value indicating whether the platform is owned. 
        /// </summary>
        public bool IsTpmOwned
		{
			// Returns false both when the TPM is not owned and when the COM query throws, so
			// callers cannot tell the two apart.
			get
			{
                bool bRetVal = false;
				try
				{
					bRetVal = TpmClass.Owned;
				}
				catch (Exception e)
                {
                    Trace.WriteLine(e.Message + e.StackTrace);
				}
                return bRetVal;
			}
		}

        /// <summary>
        /// Gets the platform's FIPS mode.
        /// </summary>
        public bool IsTpmFIPS
		{
			// False is also the result when the wrapper object cannot be created or the query
			// throws.
			get
			{
                bool bRetVal = false;
				try
				{
					bRetVal = TpmExExClass.FIPSMode();
				}
				catch (Exception e)
                {
                    Trace.WriteLine(e.Message + e.StackTrace);
				}
				return bRetVal;
			}
		}

        /// <summary>
        /// Gets a value indicating whether the platform is owned, treating ownership by the OS as not owned. 
        /// </summary>
        public bool IsTpmOwnedEx
        {
            get
            {
                // Ownership is checked first, and the OS-management check runs only when the TPM
                // reports owned, so an unowned TPM never triggers the device query.
                System.Diagnostics.Trace.WriteLine("IsTpmOwnedEx - Enter");

                bool bRetVal = false;
                try
                {
                    bRetVal = TpmClass.Owned;
                    Trace.WriteLine("TpmClass.Owned returned = " + bRetVal.ToString ());

                    if (bRetVal)
                    {
                        if (TPMManagedByOperatingSystem)
                        {
                            Trace.WriteLine("Wx: IsTpmOwnedEx: TPM is owned by the OS");
                            // OS owns the TPM, so just treat as NOT owned so that user needs to take ownership and we gets user known password to archive.
                            bRetVal = false;
                        }
                        else
                        {
                            Trace.WriteLine("Wx: IsTpmOwnedEx: TPM is NOT owned by the OS");
                        }
                    }
                    else
                    {
                        Trace.WriteLine("Wx: IsTpmOwnedEx: TPM is NOT owned by OS or user");
                    }
                }
                catch (Exception e)
                {
                    Trace.WriteLine(e.Message + e.StackTrace);
                    WLogger.DSMLogError("" + e.Message + e.StackTrace);
                }
                Trace.WriteLine("IsTpmOwnedEx - Returning = " + bRetVal.ToString ());

                return bRetVal;
            }
        }

        /// <summary>
        /// Gets a value indicating whether owner auth is present in WMI for W8 OS. 
        /// </summary>
        public bool IsOwnerAuthAvailable
        {
            // True only when the WMI owner-auth query returns a non-empty string;
            // GetOwnerAuthFromOS returns an empty string rather than null on every failure, so
            // Length is always readable here.
            get
            {
                bool bRetVal = false;
                try
                {
                    string retStr = GetOwnerAuthFromOS();
                    if (retStr.Length > 0)
                    {
                        bRetVal = true;
                    }
                }
                catch (Exception e)
                {
                    Trace.WriteLine(e.Message + e.StackTrace);
                    WLogger.DSMLogError("" + e.Message + e.StackTrace);
                }

                return bRetVal;
            }
        }


		/// <summary>
        /// Gets the TPM enabled indicator. 
		/// </summary>
        public bool IsTpmEnabled
		{
			// False also covers a failed query.
			get
			{
                bool bRetVal = false;
				try
				{
                    bRetVal = TpmClass.Enabled;
				}
				catch (Exception e)
                {
                    Trace.WriteLine(e.Message + e.StackTrace);
				}
				return bRetVal;
			}
		}

	
        /// <summary>
        /// Gets a value indicating whether the platform is activated.
        /// </summary>
        public bool IsTpmActivated
		{
			// False also covers a failed query.
			get
			{
                bool bRetVal = false;
				try
				{
					bRetVal = TpmClass.Activated;
				}
				catch (Exception e)
                {
                    Trace.WriteLine(e.Message + e.StackTrace);
                }
                return bRetVal;
			}
		}

        /// <summary>
        /// Gets a value indicating whether the TPM can be reached.
        /// </summary>
		/// <remarks>OS is NOT differentiated, so should be used for general TPM needs. Otherwise, use "isTpmAvailableEx".</remarks>
        public bool isTpmAvailable
		{
			// The Enabled value is discarded: the result is true whenever the COM call completes
			// without throwing, so a reachable but disabled TPM still counts as available.
			get
			{
				bool bRetVal = false;
				try
				{
					bRetVal = TpmClass.Enabled;
                    bRetVal = true;
                }
                catch (System.Runtime.InteropServices.COMException ce)
                {
                    Trace.WriteLine(ce.Message + ce.ErrorCode.ToString("X") + ce.StackTrace);
                }
                catch (Exception e)
                {
                    Trace.WriteLine(e.Message + e.StackTrace);
				}
				Trace.WriteLine(@"ElviRio.TrustedPlatformModule::isTpmAvailable returned = " + bRetVal.ToString ());
				return bRetVal;
			}
		}

        /// <summary>
        /// Gets a value indicating whether the TPM is available and may be managed locally through the client UI.
        /// </summary>
        public bool isTpmAvailableEx
        {
            get
            {
                bool bRetVal = false;
                try
                {
                    // All four conditions must hold, and evaluation stops at the first false, so
                    // the policy and registry checks run before the COM probe; Instance is the
                    // same object as this.
                    bRetVal = (Instance.IsTPMEnabledForClientUI() &&
                               Instance.IsTPMLocallyManaged() &&
                               !Instance.IsTPMBackedupToActiveDirectory &&
                               Instance.isTpmAvailable);
                }
                catch (Exception e)
                {
                    Trace.WriteLine(e.Message + e.StackTrace);
                    WLogger.DSMLogError("" + e.Message + e.StackTrace);
                }
                Trace.WriteLine(@"ElviRio.TrustedPlatformModule::isTpmAvailableEx returned = " + bRetVal.ToString());
                return bRetVal;
            }
        }

        /// <summary>
		/// Gets a value indicating whether the Tpm is Available For Backup. TpmIsOwned and TpmIsEnabled.
		/// </summary>
        public bool IsTPMAvailableForBackup
		{
			get
			{
                bool bRetVal = false;
				try
				{
                    // Owned is read only after Enabled reports true, so a disabled TPM returns
                    // false without asking about ownership.
                    if (TpmClass.Enabled)
                    {
                        bRetVal = TpmClass.Owned;
                    }
				}
				catch (Exception e)
                {
                    Trace.WriteLine(e.Message + e.StackTrace);
				}
				return bRetVal;
			}
		}

        /// <summary>
        /// Gets the TPM vendor.
        /// </summary>
        public string TpmVendor
		{
			// Vendor and version getters all return an empty string when the query fails.
			get
			{
				string vendorStr = "";
				try
				{
					vendorStr = TpmClass.TpmVendor;
				}
				catch (Exception e)
                {
                    Trace.WriteLine(e.Message + e.StackTrace);
				}
				return vendorStr;
			}
        }

        /// <summary>
        /// Gets the TPM version information.
        /// </summary>
        public string TpmVersion
        {
            // Empty string when the query fails.
            get
            {
                string versionStr = "";
                try
                {
                    versionStr = TpmClass.TpmVersion;
                }
                catch (Exception e)
                {
                    Trace.WriteLine(e.Message + e.StackTrace);
                }
                return versionStr;
            }
        }

        /// <summary>
        /// Gets the TSS vendor.
        /// </summary>
        public string TssVendor
		{
			// Empty string when the query fails.
			get
			{
				string vendorStr = "";
				try
				{
					vendorStr = TpmClass.TssVendor;
				}
				catch (Exception e)
                {
                    Trace.WriteLine(e.Message + e.StackTrace);
				}
				return vendorStr;
			}
        }

        /// <summary>
        /// Gets the TSS version.
        /// </summary>
        public string TssVersion
        {
            // Empty string when the query fails.
            get
            {
                string versionStr = "";
                try
                {
                    versionStr = TpmClass.TssVersion;
                }
                catch (Exception e)
                {
                    Trace.WriteLine(e.Message + e.StackTrace);
                }
                return versionStr;
            }
        }

        /// <summary>
        /// Delegates to DeviceInfo.Instance; any exception is logged and treated as not managed by
        /// the OS, which steers ownership code to the take-ownership path.
        /// </summary>
        public bool TPMManagedByOperatingSystem
        {
            get
            {
                bool managedByOS = false;
                try
                {
                    managedByOS = DeviceInfo.Instance.IsTPMManagedByOperatingSystem();
                }
                catch (Exception e)
                {
                    Trace.WriteLine(e.Message + e.StackTrace);
                    WLogger.DSMLogError("" + e.Message + e.StackTrace);
                    managedByOS = false;
                }

                return managedByOS;
            }
        }

        /// <summary>
        /// Reads the Windows TPM group policy key; a missing key leaves the result false.
        /// </summary>
        public bool IsTPMBackedupToActiveDirectory
        {
            get
            {
                bool bRetVal = false;
                RegistryKey wtpmMgmtSubKey = null;

                try
                {
                    wtpmMgmtSubKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Policies\Microsoft\TPM");

                    if (wtpmMgmtSubKey != null)
                    {
                        int ADBackup = (int)wtpmMgmtSubKey.GetValue("ActiveDirectoryBackup", 0);
                        int ReqADBackup = (int)wtpmMgmtSubKey.GetValue("RequireActiveDirectoryBackup", 0);

                        // Both values must equal 1; for example ActiveDirectoryBackup 1 with
                        // RequireActiveDirectoryBackup 0 gives false. A value of another registry
                        // type makes the int cast throw, and the catch returns false.
                        if (ADBackup == 1 && ReqADBackup == 1)
                        {
                            bRetVal = true;
                        }
                        // Close runs only on this path; when a cast throws, the key is left to
                        // finalization.
                        wtpmMgmtSubKey.Close();
                    }

                }
                catch (Exception e)
                {
                    Trace.WriteLine(e.Message + e.StackTrace);
                    WLogger.DSMLogError(e.Message + e.StackTrace);
                    bRetVal = false;
                }
                Trace.WriteLine(@"ElviRio.TrustedPlatformModule::IsTPMBackedupToActiveDirectory returned = " + bRetVal.ToString());

                return bRetVal;
            }
        }

        /// <summary>
        /// Checks membership of the built-in Administrators role for the current thread's Windows
        /// identity.
        /// </summary>
        public bool IsLocalAdmin()
        {
            bool bRetVal = false;
            try
            {
                System.AppDomain myDomain = System.Threading.Thread.GetDomain();
                // Sets the AppDomain so Thread.CurrentPrincipal yields a WindowsPrincipal; if a
                // different principal type is already attached, the cast below throws and the
                // catch returns false.
                myDomain.SetPrincipalPolicy(
                System.Security.Principal.PrincipalPolicy.WindowsPrincipal);

                System.Security.Principal.WindowsPrincipal myPrincipal = (System.Security.Principal.WindowsPrincipal)System.Threading.Thread.CurrentPrincipal;

                bRetVal = myPrincipal.IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
            }
            catch (Exception e)
            {
                Trace.WriteLine(e.Message + e.StackTrace);
                WLogger.DSMLogError("" + e.Message + e.StackTrace);
                bRetVal = false;
            }

            return bRetVal;
        }

        /// <summary>
        /// Publically available member function to archive TPM.
        /// </summary>
        /// <param name="TPMOwnerPassword">Old TPM owner password.</param>
        /// <param name="Location">Location to archive TPM</param>
        /// <param name="ArchivePassword">archive passoword</param>
        /// <returns></returns>
        public bool ArchiveTPM(string TPMOwnerPassword, string Location, string ArchivePassword)
        {
            // The result reports only whether the archiver call threw; the string it returns is
            // traced but not examined.
            bool bRetVal = true;
            string retStr = "";

            try
            {
                Trace.WriteLine("Calling ArchiveTPM: Location = " + Location);
                // The master password argument is null in this overload, unlike the four-argument
                // form below.
                retStr = Archiver.ArchiveTPM(Location, TPMOwnerPassword, null, ArchivePassword, false);
                Trace.WriteLine("ArchiveTPM result = " + retStr);
            }
            catch (Exception e)
            {
                Trace.WriteLine("ArchiveTPM result = " + retStr);
                Trace.WriteLine(e.Message + e.StackTrace);
                bRetVal = false;
            }

            return bRetVal;
        }

        /// <summary>
        /// Publically available member function to restore TPM ownership
        /// </summary>
        /// <param name="TPMOwnerPassword">Old TPM owner password.</param>
        /// <param name="Location">Location to archive TPM</param>
        /// <param name="ArchivePassword">archive passoword</param>
        /// <returns></returns>
        public bool RestoreTPM(string TPMOwnerPassword, string Location, string ArchivePassword)
        {
            // As with ArchiveTPM, the result reflects only whether the call threw.
            bool bRetVal = true;
            string retStr = "";

            try
            {
                retStr = Archiver.RestoreTPM(Location, TPMOwnerPassword, null, ArchivePassword, false);
                Trace.WriteLine("RestoreTPM result = " + retStr);
            }
            catch (Exception e)
            {
                Trace.WriteLine("RestoreTPM result = " + retStr);
                Trace.WriteLine(e.Message + e.StackTrace);
                bRetVal = false;
            }

            return bRetVal;
        }


        /// <summary>
        /// Publically available member function to archive TPM.
        /// </summary>
        /// <param name="TPMOwnerPassword">Old TPM owner password.</param>
        /// <param name="Location">Location to archive TPM</param>
        /// <param name="ArchivePassword">archive passoword</param>
        /// <returns></returns>
        public bool ArchiveTPM(string TPMOwnerPassword, string MasterPassword, string Location, string ArchivePassword)
        {
            bool bRetVal = true;
            string retStr = "";

            try
            {
                Trace.WriteLine("Calling ArchiveTPM: Location = " + Location);
                // A null, empty or whitespace-only owner password triggers the fallback; any other
                // value is passed through unchanged.
                if (TPMOwnerPassword == null || (TPMOwnerPassword.Trim().Length == 0))
                {
                    if (TPMManagedByOperatingSystem == true)
                    {
                        // Replaces the blank password with the OS-held owner auth wrapped in the
                        // XML envelope built by GetOwnerAuthFromOSForArchive; if the OS holds
                        // none, the value becomes null and is passed to the archiver as null.
                        TPMOwnerPassword = GetOwnerAuthFromOSForArchive();
                    }
                    // else, means we have user provided owner password, so let TPM driver verify it.
                }

                // The owner password, master password, location and archive password are handed to
                // the archiver in that order.
                retStr = Archiver.ArchiveTPM(Location, TPMOwnerPassword, MasterPassword, ArchivePassword, false);
                Trace.WriteLine("ArchiveTPM result = " + retStr);

                // MasterPassword must not be null: a null value throws here after the archive has
                // already run, and the catch then returns false. The vault is locked only after a
                // non-empty master password was used.
                if (MasterPassword.Length > 0)
                {
                    PasswordVaultMgr.Instance.LockVault();
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine("ArchiveTPM result = " + retStr);
                Trace.WriteLine(e.Message + e.StackTrace);
                bRetVal = false;
            }

            return bRetVal;
        }

        /// <summary>
        /// Asks the owner-password COM object whether the archive password authorizes archiving;
        /// the delegation flag it also returns is only traced.
        /// </summary>
        public bool VerifyArchivePassword(string ArchivePassword)
        {
            bool bRetVal = false;
            bool bIsDelegted;

            try
            {
                // Any exception, including a null wrapper object, leaves the result false.
                TPMOwnerPassword.IsAuthorizedForArchiving(ArchivePassword, out bRetVal, out bIsDelegted);
                Trace.WriteLine("IsAuthorizedForArchiving returned bAuthorized = " + bRetVal.ToString() + " bIsDelegatedPassword = " + bIsDelegted.ToString());
            }
            catch (Exception e)
            {
                Trace.WriteLine(e.Message + e.StackTrace);
                bRetVal = false;
            }

            return (bRetVal); 
        }

        /// <summary>
        /// Publically available member function to restore TPM ownership
        /// </summary>
        /// <param name="TPMOwnerPassword">Old TPM owner password.</param>
        /// <param name="Location">Location to archive TPM</param>
        /// <param name="ArchivePassword">archive passoword</param>
        /// <returns></returns>
        public bool RestoreTPM(string TPMOwnerPassword, string MasterPassword, string Location, string ArchivePassword)
        {
            bool bRetVal = true;
            string retStr = "";

            try
            {
                // Same blank-password fallback as the four-argument ArchiveTPM: only an OS-managed
                // TPM gets its owner auth filled in.
                if (TPMOwnerPassword == null || (TPMOwnerPassword.Trim().Length == 0))
                {
                    if (TPMManagedByOperatingSystem == true)
                    {
                        TPMOwnerPassword = GetOwnerAuthFromOSForArchive();
                    }
                    // else, means we have user provided owner password, so let TPM driver verify it.
                }
                // The restore result string is traced but not examined, so success here means only
                // that the call did not throw.
                retStr = Archiver.RestoreTPM(Location, TPMOwnerPassword, MasterPassword, ArchivePassword, false);
                Trace.WriteLine("RestoreTPM result = " + retStr);

                // bRetVal is still true at this point, so the vault lock depends only on
                // MasterPassword, which must not be null.
                if (bRetVal && MasterPassword.Length > 0)
                {
                    PasswordVaultMgr.Instance.LockVault();
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine("RestoreTPM result = " + retStr);
                Trace.WriteLine(e.Message + e.StackTrace);
                bRetVal = false;
            }

            return bRetVal;
        }


		/// <summary>
		/// Publically available member function to take the ownership of this 
		/// platform using the given password.
        /// </summary>
        public bool TakeOwnershipEx(string OwnerPassword)
		{
            bool bRetVal = true;
			try
			{
                // The OS-management check decides between changing the owner auth the OS already
                // set and taking fresh ownership.
                if (TPMManagedByOperatingSystem == true)
                {
                    Trace.WriteLine("TakeOwnershipEx: OS owns, so need to change.");
                    // When the OS holds no owner auth or the change fails, this method returns
                    // false.
                    bRetVal = ChangeOwnershipFromOperatingSystem(OwnerPassword);
                }
                else
                {
                    Trace.WriteLine("TakeOwnershipEx: OS does not own, so need to take.");
                    // TakeOwnership catches its own exceptions and reports them as false. The
                    // outer catch only fires when the OS check or the blob delete throws.
                    bRetVal = TakeOwnership(OwnerPassword);
                }
                // This runs after either branch, even when the branch returned false, because the
                // inner methods catch their own errors. The result of this method is the result of
                // the branch that ran.
                DeleteDelegationBlob();
			}
			catch (Exception e)
			{
				Trace.WriteLine(e.Message + e.StackTrace);
                bRetVal = false;
			}
            return bRetVal;
		}

        /// <summary>
        /// Publically available member function to take the ownership of this 
        /// platform using the given password.
        /// </summary>
        public bool TakeOwnership(string OwnerPassword)
        {
            bool bRetVal = true;
            try
            {
                // A failure from the driver, such as a rejected password, surfaces as an exception
                // and makes the method return false without deleting the blob.
                TpmExClass.TakeTpmOwnershipEx(OwnerPassword);
                // Deleting a value that is already gone is not an error, so TakeOwnershipEx can
                // call DeleteDelegationBlob again after this.
                DeleteDelegationBlob();
            }
            catch (Exception e)
            {
                Trace.WriteLine(e.Message + e.StackTrace);
                bRetVal = false;
            }
            return bRetVal;
        }


        /// <summary>
        /// Publically available member function to take the ownership of this 
        /// platform from the operating system using the given password.
        /// </summary>
        public bool ChangeOwnershipFromOperatingSystem(string NewPassword)
        {
            // Returns false without touching the TPM when the OS holds no owner auth.
            bool bRetVal = false;
            try
            {
                // The current owner auth comes from WMI, so the caller never needs to know the
                // password the OS generated.
                string OldPassword = GetOwnerAuthFromOS();
                if (OldPassword.Length > 0)
                {
                    // Policies are set before the change, and the boolean this returns is ignored,
                    // so the owner auth change goes ahead even if disabling auto-provisioning
                    // fails.
                    SetPoliciesToPreventOSFromTakingOwnership();
                    // Changes from the OS-held auth to the caller's new password; on success the
                    // blob is deleted and true is returned. Exceptions are logged to the DSM log
                    // only, not traced.
                    TpmW8Class.ChangeTPMOwnerAuth(OldPassword, true, NewPassword, false);
                    DeleteDelegationBlob();
                    bRetVal = true;
                    Trace.WriteLine("Called  TpmW8Class.ChangeTPMOwnerAuth() SUCCESS");
                }
            }
            catch (Exception e)
            {
                WLogger.DSMLogError("" + e.Message + e.StackTrace);
            }
            return bRetVal;
        }


        /// <summary>
        /// Sets OSManagedAuthLevel to 0 only after DisableAutoProvisioning succeeds; when it fails,
        /// the registry is left untouched and false is returned.
        /// </summary>
        public bool SetPoliciesToPreventOSFromTakingOwnership()
        {
            bool bRetVal = false;
            try
            {
                bRetVal = DisableAutoProvisioning();
                if (bRetVal == true)
                {
                    // CreateSubKey opens the key or creates it if absent, and needs write access
                    // to HKLM; an access failure is caught and logged, and the result stays as
                    // DisableAutoProvisioning left it.
                    RegistryKey wtpmMgmtSubKey = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Policies\Microsoft\TPM");

                    if (wtpmMgmtSubKey != null)
                    {
                        // Stored as a DWORD of 0 in the Windows TPM policy key.
                        wtpmMgmtSubKey.SetValue("OSManagedAuthLevel", 0, RegistryValueKind.DWord);
                        wtpmMgmtSubKey.Close();
                    }
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine(e.Message + e.StackTrace);
                WLogger.DSMLogError("" + e.Message + e.StackTrace);
            }
            return bRetVal;
        }

        /// <summary>
        /// Private member function to convert a pass phrase to an owner auth through the management object.
        /// </summary>
        /// <param name="passPhrase">Password for the TPM.</param>
        /// <returns>Owner Auth obtained from the ConverToOwnerAuth method.</returns>
        private string ConvertToOwnerAuth(string passPhrase)
        {
            // Converts a passphrase with the WMI ConvertToOwnerAuth method; an empty string means
            // the conversion failed or no Win32_Tpm instance exists.
            string retStr = "";

            try
            {
                ManagementClass mcTrustObj = new ManagementClass("\\root\\Cimv2\\Security\\MicrosoftTpm:Win32_Tpm");
                if (mcTrustObj != null)
                {
                    // Each instance is processed, and the last one that returns 0 supplies the
                    // result.
                    foreach (ManagementObject taObject in mcTrustObj.GetInstances())
                    {
                        ManagementBaseObject inObject = taObject.GetMethodParameters("ConvertToOwnerAuth");
                        inObject["OwnerPassPhrase"] = passPhrase;

                        ManagementBaseObject ResultObject = taObject.InvokeMethod("ConvertToOwnerAuth", inObject, null);

                        uint rc = Convert.ToUInt32(ResultObject["ReturnValue"]);
                        if (rc == 0)
                        {
                            retStr = Convert.ToString(ResultObject["OwnerAuth"]);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine(e.Message + e.StackTrace);
                WLogger.DSMLogError("" + e.Message + e.StackTrace);
            }

            return retStr;
        }

        /// <summary>
        /// Private member function to change the owner auth through the management object.
        /// </summary>
        /// <param name="oldAuth">Old Owner Auth.</param>
        /// <param name="newAuth">New Owner Auth.</param>
        /// <returns>Boolean value for successfull operation on Management Object.</returns>
        private bool ChangeOwnerAuth(string oldAuth, string newAuth)
        {
            // True when any Win32_Tpm instance reports ReturnValue 0 for the change; exceptions
            // are logged and yield false.
            bool bRetVal = false;

            try
            {
                ManagementClass mcTrustObj = new ManagementClass("\\root\\Cimv2\\Security\\MicrosoftTpm:Win32_Tpm");
                if (mcTrustObj != null)
                {
                    foreach (ManagementObject taObject in mcTrustObj.GetInstances())
                    {
                        ManagementBaseObject inObject = taObject.GetMethodParameters("ChangeOwnerAuth");
                        inObject["OldOwnerAuth"] = oldAuth;
                        inObject["NewOwnerAuth"] = newAuth;

                        ManagementBaseObject ResultObject = taObject.InvokeMethod("ChangeOwnerAuth", inObject, null);

                        // The using block disposes the result object once ReturnValue has been
                        // read.
                        using (ResultObject)
                        {
                            uint rc = Convert.ToUInt32(ResultObject["ReturnValue"]);
                            Trace.WriteLine("ChangeOwnerAuth() returned  = " + rc.ToString());
                            if (rc == 0)
                            {
                                bRetVal = true;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                WLogger.DSMLogError("" + e.Message + e.StackTrace);
            }

            return bRetVal;
        }

        /// <summary>
        /// Calls DisableAutoProvisioning on each Win32_Tpm instance; true if any instance returns
        /// 0.
        /// </summary>
        public bool DisableAutoProvisioning()
        {
            bool bRetVal = false;

            try
            {
                ManagementClass mcTrustObj = new ManagementClass("\\root\\Cimv2\\Security\\MicrosoftTpm:Win32_Tpm");
                if (mcTrustObj != null)
                {
                    foreach (ManagementObject taObject in mcTrustObj.GetInstances())
                    {
                        ManagementBaseObject inObject = taObject.GetMethodParameters("DisableAutoProvisioning");
                        // OnlyForNextBoot false asks for a lasting setting rather than a
                        // single-boot one.
                        inObject["OnlyForNextBoot"] = false;

                        ManagementBaseObject ResultObject = taObject.InvokeMethod("DisableAutoProvisioning", inObject, null);

                        using (ResultObject)
                        {
                            uint rc = Convert.ToUInt32(ResultObject["ReturnValue"]);
                            if (rc == 0)
                            {
                                bRetVal = true;
                            }
                            Trace.WriteLine("DisableAutoProvisioning  returned = " + rc.ToString());
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine(e.Message + e.StackTrace);
                WLogger.DSMLogError("" + e.Message + e.StackTrace);
            }

            return bRetVal;
        }

        /// <summary>
        /// Three outcomes: the XML envelope when the OS holds an owner auth, null when it holds
        /// none, and an empty string if an exception is thrown before assignment.
        /// </summary>
        private string GetOwnerAuthFromOSForArchive()
        {
            Trace.WriteLine("GetOwnerAuthFromOSForArchive() - Enter");
            string retStr = "";
            try
            {
                string OwnerPassword = GetOwnerAuthFromOS();
                if (OwnerPassword != null && OwnerPassword.Length > 0)
                {
                    // The owner auth is inserted into the element text as is, without XML
                    // escaping.
                    retStr = String.Format
                       ("<?xml version=\"1.0\"?>\n\t<TPMOwnerAuth version=\"1.0\">{0}</TPMOwnerAuth>", OwnerPassword);
                }
                else
                {
                    // Null, not empty, so the archiver receives no owner password at all in this
                    // case.
                    retStr = null;
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine(e.Message + e.StackTrace);
                WLogger.DSMLogError("" + e.Message + e.StackTrace);
            }
            Trace.WriteLine("GetOwnerAuthFromOSForArchive() - Exit");

            return retStr;
        }


        /// <summary>
        /// Returns the owner auth the OS stores, or an empty string when the call fails, no
        /// instance exists, or an exception is caught; Convert.ToString of a null property also
        /// yields an empty string, so the result is never null.
        /// </summary>
        private string GetOwnerAuthFromOS()
        {
            string retStr = "";

            try
            {
                ManagementClass mcTrustObj = new ManagementClass("\\root\\Cimv2\\Security\\MicrosoftTpm:Win32_Tpm");
                if (mcTrustObj != null)
                {
                    foreach (ManagementObject taObject in mcTrustObj.GetInstances())
                    {
                        ManagementBaseObject inObject = taObject.GetMethodParameters("GetOwnerAuth");

                        ManagementBaseObject ResultObject = taObject.InvokeMethod("GetOwnerAuth", inObject, null);
                        using (ResultObject)
                        {
                            uint rc = Convert.ToUInt32(ResultObject["ReturnValue"]);
                            if (rc == 0)
                            {
                                // With several instances, the last one that succeeds supplies the
                                // value.
                                retStr = Convert.ToString(ResultObject["OwnerAuth"]);
                                Trace.WriteLine("GetOwnerAuth() returned success");
                            }
                            else
                            {
                                Trace.WriteLine("GetOwnerAuth() returned failure errorcode = " + rc.ToString());
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // The reset here keeps the empty-string contract even if an exception is thrown
                // midway.
                WLogger.DSMLogError("" + e.Message + e.StackTrace);
                retStr = "";
            }

            return retStr;
        }

        /// <summary>
		/// Publically available member function to change the TPM owner password
        /// </summary>
        public bool ChangeOwnership(string OldPassword, string NewPassword)
		{
		    // True only when the COM change call does not throw; the blob is deleted only after a
		    // successful change.
		    bool bRetVal = true;
			try
			{
				TpmExClass.ChangeTpmOwnershipEx(OldPassword, NewPassword);
                DeleteDelegationBlob();
			}
			catch (Exception e)
			{
				Trace.WriteLine(e.Message + e.StackTrace);
                bRetVal = false;
			}
			return bRetVal;
		}

        /// <summary>
        /// Publically available member function to verify the TPM owner password
        /// 
        /// CAUTIONS: to allow the user to verify the TPM owner password. But, the original API can be used to change
        /// the TPM owner password since it's always verified using the same password.
        /// 
        /// </summary>
        public bool VerifyOwnerPassword(string OwnerPassword)
        {
            // Checks the password by changing the owner password to itself: the driver accepts the
            // call only if the old password is correct, and the stored password stays the same
            // either way.
            bool bRetVal = true;
            try
            {
                // No DeleteDelegationBlob call follows, unlike ChangeOwnership, so the registry is
                // left as it was.
                TpmExClass.ChangeTpmOwnershipEx(OwnerPassword, OwnerPassword);
            }
            catch (Exception e)
            {
                Trace.WriteLine(e.Message + e.StackTrace);
                bRetVal = false;
            }
            return bRetVal;
        }


		/// <summary>
		/// Publically available member function to reset the owner auth lockout
		/// count for the platform.
		/// </summary>
		/// <remarks>This function is obsolete.</remarks>
        public void UnlockTPM(string OwnerPassword)
		{
			// Failures are traced only; the caller gets no indication of whether the reset worked.
			try
			{
				TPMUtils.ResetAuthLockOut(OwnerPassword);
			}
			catch  (Exception e)
            {
                Trace.WriteLine (e.Message + e.StackTrace);
            }
		}

        /// <summary>
        /// Filled by casting the numeric Transition value from WMI, so 0 to 3 map to these names
        /// and any other number becomes an unnamed enum value.
        /// </summary>
        public enum UserActionRequired
        {
            NONE = 0,
            SHUTDOWN ,
            REBOOT,
            UNKNOWN
        };

        /// <summary>
        /// Deletes the TPM ownership
        /// </summary>
        /// <returns>Integer result code s_ok (0) for success</returns>
        public int Clear(string OwnerPassword, out UserActionRequired ActionRequired)
        {
            // Starts at ERROR_NOT_SUPPORTED, so every path that never reads a real code, including
            // a failed passphrase conversion, returns that value.
            long rc = ERROR_NOT_SUPPORTED;
            ActionRequired = UserActionRequired.NONE;

            try
            {
                ManagementClass mcTrustObj = new ManagementClass("root\\Cimv2\\Security\\MicrosoftTpm:Win32_Tpm");
                if (mcTrustObj != null)
                {
                    foreach (ManagementObject taObject in mcTrustObj.GetInstances())
                    {
                        // Each Win32_Tpm instance is handled in turn; with more than one, the last
                        // instance processed decides rc and ActionRequired.
                        string PPI = (string)taObject["PhysicalPresenceVersionInfo"];

                        Trace.WriteLine("PhysicalPresenceVersionInfo = " + PPI);

                        // hack to use PPI 1.1
                        if (PPI != "Not Supported")
                        {
                            // get the clear disable Flag

                            ManagementBaseObject IsClearDisabledOutBoundParams = taObject.InvokeMethod("IsOwnerClearDisabled", null, null);

                            // If the clear-disabled query itself fails, no clear is attempted and
                            // rc stays at its initial value.
                            uint ccRc = System.Convert.ToUInt32(IsClearDisabledOutBoundParams["ReturnValue"]);
                            Trace.WriteLine("IsOwnerClearDisabled returnvalue uint rc = " + ccRc.ToString());

                            if (ccRc == 0)
                            {
                                bool IsClearDisabled = System.Convert.ToBoolean(IsClearDisabledOutBoundParams["IsOwnerClearDisabled"]);
                                Trace.WriteLine("IsOwnerClearDisabled IsOwnerClearDisabled = " + IsClearDisabled.ToString());
                                // When owner clear is allowed, the passphrase is converted and
                                // used to clear directly; when it is disabled, the method falls
                                // back to a physical-presence request, which needs the user at the
                                // machine during boot.
                                if (!IsClearDisabled)
                                {
                                    ManagementBaseObject inObject = taObject.GetMethodParameters("ConvertToOwnerAuth");
                                    inObject["OwnerPassPhrase"] = OwnerPassword;

                                    ManagementBaseObject ConvertToOwnerAuthResultObject = taObject.InvokeMethod("ConvertToOwnerAuth", inObject, null);

                                    uint convertRc = Convert.ToUInt32(ConvertToOwnerAuthResultObject["ReturnValue"]);
                                    // A non-zero conversion code leaves rc at ERROR_NOT_SUPPORTED
                                    // and skips the clear.
                                    if (convertRc == 0)
                                    {
                                        // This holds the owner auth converted from the
                                        // passphrase, and it is passed to Clear.
                                        string ownerAuth = Convert.ToString(ConvertToOwnerAuthResultObject["OwnerAuth"]);

                                        object[] parms1 = new object[1] { ownerAuth };
                                        // The method's return value is read straight from
                                        // InvokeMethod and converted to a number.
                                        object result1 = taObject.InvokeMethod("Clear", parms1);
                                        rc = Convert.ToUInt32(result1);
                                        Trace.WriteLine("TPM Clear returned = " + rc.ToString());
                                    }
                                }
                                else
                                {
                                    // Invoke method here to ask for PPI clear.
                                    Trace.WriteLine("Calling PP request 5 to clear the TPM");
                                    // Request 5 is the clear request, as the trace above states.
                                    object[] parms1 = new object[1] { 5 };
                                    object result1 = taObject.InvokeMethod("SetPhysicalPresenceRequest", parms1);
                                    rc = Convert.ToInt32(result1);
                                    Trace.WriteLine("TPM PPI Clear returned = " + rc.ToString());
                                    if (rc == 0)
                                    {
                                        ManagementBaseObject GetPPRequestOutBoundParams = taObject.InvokeMethod("GetPhysicalPresenceTransition", null, null);

                                        uint ggrc = System.Convert.ToUInt32(GetPPRequestOutBoundParams["ReturnValue"]);
                                        Trace.WriteLine("GetPhysicalPresenceTransition returned = " + ggrc.ToString());

                                        if (ggrc == 0)
                                        {
                                            // For example, Transition 2 casts to REBOOT and
                                            // Transition 1 to SHUTDOWN, which tells the caller
                                            // what the user must do for the request to take
                                            // effect.
                                            uint Transition = Convert.ToUInt32(GetPPRequestOutBoundParams["Transition"]);
                                            ActionRequired = (UserActionRequired)Transition;
                                            Trace.WriteLine("PP Transition Action required = " + ActionRequired.ToString());
                                        }
                                    }
                                }
                            }
                        }
                        else
                        {
                            // Firmware that reports no physical-presence support gets
                            // ERROR_NOT_SUPPORTED and no action.
                            rc = ERROR_NOT_SUPPORTED;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                rc = ERROR_NOT_SUPPORTED;
                Trace.WriteLine(e.Message + e.StackTrace);
            }

            // Codes above int.MaxValue wrap to negatives in this cast; for example 0x80280001
            // becomes -2144862207.
            return (int)rc;
        }

        /// <summary>
        /// Deletes the TPM ownership
        /// </summary>
        /// <returns>Integer result code s_ok (0) for success</returns>
        public int Clear(out UserActionRequired ActionRequired)
        {
            // Same flow as the overload above, except the clear is issued without an owner auth
            // argument.
            long rc = ERROR_NOT_SUPPORTED;
            ActionRequired = UserActionRequired.NONE;

            try
            {
                ManagementClass mcTrustObj = new ManagementClass("root\\Cimv2\\Security\\MicrosoftTpm:Win32_Tpm");
                if (mcTrustObj != null)
                {
                    foreach (ManagementObject taObject in mcTrustObj.GetInstances())
                    {
                        string PPI = (string)taObject["PhysicalPresenceVersionInfo"];

                        Trace.WriteLine("PhysicalPresenceVersionInfo = " + PPI);

                        // hack to use PPI 1.1
                        if (PPI != "Not Supported")
                        {
                            // get the clear disable Flag

                            ManagementBaseObject IsClearDisabledOutBoundParams = taObject.InvokeMethod("IsOwnerClearDisabled", null, null);

                            uint ccRc = System.Convert.ToUInt32(IsClearDisabledOutBoundParams["ReturnValue"]);
                            Trace.WriteLine("IsOwnerClearDisabled returnvalue uint rc = " + ccRc.ToString());

                            if (ccRc == 0)
                            {
                                bool IsClearDisabled = System.Convert.ToBoolean(IsClearDisabledOutBoundParams["IsOwnerClearDisabled"]);
                                Trace.WriteLine("IsOwnerClearDisabled IsOwnerClearDisabled = " + IsClearDisabled.ToString());
                                if (!IsClearDisabled)
                                {
                                    // Clear is invoked with no arguments at all when owner clear
                                    // is allowed.
                                    object result1 = taObject.InvokeMethod("Clear", null);
                                    rc = Convert.ToUInt32(result1);
                                    Trace.WriteLine("TPM Clear returned = " + rc.ToString());
                                }
                                else
                                {
                                    // Invoke method here to ask for PPI clear.
                                    Trace.WriteLine("Calling PP request 5 to clear the TPM");
                                    object[] parms1 = new object[1] { 5 };
                                    object result1 = taObject.InvokeMethod("SetPhysicalPresenceRequest", parms1);
                                    rc = Convert.ToInt32(result1);
                                    Trace.WriteLine("TPM PPI Clear returned = " + rc.ToString());
                                    if (rc == 0)
                                    {
                                        ManagementBaseObject GetPPRequestOutBoundParams = taObject.InvokeMethod("GetPhysicalPresenceTransition", null, null);

                                        uint ggrc = System.Convert.ToUInt32(GetPPRequestOutBoundParams["ReturnValue"]);
                                        Trace.WriteLine("GetPhysicalPresenceTransition returned = " + ggrc.ToString());

                                        if (ggrc == 0)
                                        {
                                            uint Transition = Convert.ToUInt32(GetPPRequestOutBoundParams["Transition"]);
                                            ActionRequired = (UserActionRequired)Transition;
                                            Trace.WriteLine("PP Transition Action required = " + ActionRequired.ToString());
                                        }
                                    }
                                }
                            }
                        }
                        else
                        {
                            rc = ERROR_NOT_SUPPORTED;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                rc = ERROR_NOT_SUPPORTED;
                Trace.WriteLine(e.Message + e.StackTrace);
            }

            return (int)rc;
        }

        /// <summary>
        /// Shared by EnableTPM, DeactivateTPM and DisableTPM; returns the WMI result code, or
        /// ERROR_NOT_SUPPORTED when the firmware reports no support or a call throws.
        /// </summary>
        private long SetPhysicalPresenceRequest(int command)
        {
            long rc = ERROR_NOT_SUPPORTED;

            try
            {
                ManagementClass mcTrustObj = new ManagementClass("root\\Cimv2\\Security\\MicrosoftTpm:Win32_Tpm");
                if (mcTrustObj != null)
                {
                    foreach (ManagementObject taObject in mcTrustObj.GetInstances())
                    {
                        string PPI = (string)taObject["PhysicalPresenceVersionInfo"];
                        // The command number is passed through unchanged as the single method
                        // argument.
                        object[] parms = new object[1] { command };

                        if (PPI != "Not Supported")
                        {
                            object result = taObject.InvokeMethod("SetPhysicalPresenceRequest", parms);
                            // The last instance processed decides the result.
                            rc = Convert.ToUInt32(result);          
                        }
                        else
                        {
                            rc = ERROR_NOT_SUPPORTED;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                rc = ERROR_NOT_SUPPORTED;
                Trace.WriteLine(e.Message + e.StackTrace);
            }

            return rc;
        }

        /// <summary>
        /// Submits request 10, and reads the required user action only when the request is accepted
        /// with 0; otherwise ActionRequired stays NONE.
        /// </summary>
        public long EnableTPM(out UserActionRequired ActionRequired)
        {
            long rc = ERROR_NOT_SUPPORTED;
            ActionRequired = UserActionRequired.NONE;

            try
            {
                rc = SetPhysicalPresenceRequest(10);
                if (rc == 0)
                {
                    GetPhysicalPresenceTransition(out ActionRequired);
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine(e.Message + e.StackTrace);
            }
            return rc;
        }

        /// <summary>
        /// Submits request 4 and follows the same pattern as EnableTPM.
        /// </summary>
        public long DeactivateTPM(out UserActionRequired ActionRequired)
        {
            long rc = ERROR_NOT_SUPPORTED; ;
            ActionRequired = UserActionRequired.NONE;

            try
            {
                rc = SetPhysicalPresenceRequest(4);
                if (rc == 0)
                {
                    GetPhysicalPresenceTransition(out ActionRequired);
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine(e.Message + e.StackTrace);
            }
            return rc;
        }

        /// <summary>
        /// Submits request 11 and follows the same pattern as EnableTPM.
        /// </summary>
        public long DisableTPM(out UserActionRequired ActionRequired)
        {
            long rc = ERROR_NOT_SUPPORTED;
            ActionRequired = UserActionRequired.NONE;

            try
            {
                rc = SetPhysicalPresenceRequest(11);
                if (rc == 0)
                {
                    GetPhysicalPresenceTransition(out ActionRequired);
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine(e.Message + e.StackTrace);
            }
            return rc;
        }

        /// <summary>
        /// True as soon as any instance reports physical-presence support other than the exact text
        /// Not Supported; a null property also counts as supported, since null differs from that
        /// text.
        /// </summary>
        public bool IsTPMEnableCapable()
        {
            bool bRetVal = false;
            try
            {
                ManagementClass mcTrustObj = new ManagementClass("root\\Cimv2\\Security\\MicrosoftTpm:Win32_Tpm");
                if (mcTrustObj != null)
                {
                    foreach (ManagementObject taObject in mcTrustObj.GetInstances())
                    {
                        string PPI = (string)taObject["PhysicalPresenceVersionInfo"];

                        // hack to use PPI 1.1
                        if (PPI != "Not Supported")
                        {
                            bRetVal = true;
                            break;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                bRetVal = false;
                Trace.WriteLine(e.Message + e.StackTrace);
            }

            return bRetVal;
        }

        /// <summary>
        /// Reads the last physical-presence request and the firmware's response; both outputs stay
        /// 0 when support is missing or a call throws.
        /// </summary>
        public long GetLastCommandResult(out long command, out long result)
        {
            long rc = ERROR_NOT_SUPPORTED;
            command = 0;
            result = 0;
            try
            {
                ManagementClass mcTrustObj = new ManagementClass("root\\Cimv2\\Security\\MicrosoftTpm:Win32_Tpm");
                if (mcTrustObj != null)
                {
                    foreach (ManagementObject taObject in mcTrustObj.GetInstances())
                    {
                        string PPI = (string)taObject["PhysicalPresenceVersionInfo"];

                        // hack to use PPI 1.1
                        if (PPI != "Not Supported")
                        {

                            // rc, command and result are all taken from the same response object,
                            // so they describe the same request.
                            ManagementBaseObject GetPPResponseOutBoundParams = taObject.InvokeMethod("GetPhysicalPresenceResponse", null, null);

                            rc = Convert.ToUInt32(GetPPResponseOutBoundParams["ReturnValue"]);
                            command = Convert.ToUInt32(GetPPResponseOutBoundParams["Request"]);
                            result = Convert.ToUInt32(GetPPResponseOutBoundParams["Response"]);  
                        }
                        else
                        {
                            rc = ERROR_NOT_SUPPORTED;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                rc = ERROR_NOT_SUPPORTED;
                Trace.WriteLine(e.Message + e.StackTrace);
            }

            return rc;
        }

        /// <summary>
        /// Fills ActionRequired from the firmware's pending transition; callers in this class read
        /// only ActionRequired and ignore the returned code.
        /// </summary>
        private uint GetPhysicalPresenceTransition(out UserActionRequired ActionRequired)
        {
            // No shown path changes rc from this initial value except the catch, which sets the
            // same value.
            uint rc = (uint)ERROR_NOT_SUPPORTED;
            ActionRequired = UserActionRequired.NONE;

            try
            {
                ManagementClass mcTrustObj = new ManagementClass("root\\Cimv2\\Security\\MicrosoftTpm:Win32_Tpm");
                if (mcTrustObj != null)
                {
                    foreach (ManagementObject taObject in mcTrustObj.GetInstances())
                    {
                        string PPI = (string)taObject["PhysicalPresenceVersionInfo"];

                        // hack to use PPI 1.1
                        if (PPI != "Not Supported")
                        {

                            ManagementBaseObject GetPPRequestOutBoundParams = taObject.InvokeMethod("GetPhysicalPresenceTransition", null, null);

                            uint ggrc = System.Convert.ToUInt32(GetPPRequestOutBoundParams["ReturnValue"]);
                            if (ggrc == 0)
                            {
                                uint Transition = Convert.ToUInt32(GetPPRequestOutBoundParams["Transition"]);
                                ActionRequired = (UserActionRequired)Transition;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                rc = (uint)ERROR_NOT_SUPPORTED;
                Trace.WriteLine(e.Message + e.StackTrace);
            }

            return rc;
        }


		/// <summary>
		/// Publically available third party function. Determine if the 
		/// platform  is locked.
		/// </summary>
		/// <param name="bLockedOut">True if platform is locked, false otherwise.</param>
		/// <returns>S_OK if success, or COM error code.</returns>
		public int IsTpmLocked( ref bool bLockedOut )
		{
			// Returns 0 when the query completes and -1 when it throws; bLockedOut is reset to
			// false first, so a failed query never reports locked.
			int hResult = 0;
			bLockedOut = false;
			try
			{
				 TPMUtils.IsAuthLockOut(ref bLockedOut);
			}
			catch(Exception e)
			{
				hResult = -1;
				Trace.WriteLine(e.Message + e.StackTrace);
			}
			return hResult;
		}

		/// <summary>
		/// Queries the operating system for Trusted Platform Module (TPM) management support.
		/// </summary>
		/// <returns><b>true</b> if the operating system supports Trusted Platform Module (TPM) management ; otherwise <b>false</b>.</returns>
        public bool IsTPMManagementCapable()
		{
			// True when any Win32_Tpm instance answers the auto-provisioning query with
			// ReturnValue 0; the enabled flag the query returns is not read, so a successful query
			// is the only signal.
			bool retVal = false;

			try
			{
                ManagementClass mcTrustObj = new ManagementClass("\\root\\Cimv2\\Security\\MicrosoftTpm:Win32_Tpm");
				if ( mcTrustObj != null )
				{
					foreach ( ManagementObject taObject in mcTrustObj.GetInstances() )
					{
                        ManagementBaseObject inObject = taObject.GetMethodParameters("IsAutoProvisioningEnabled");

                        ManagementBaseObject ResultObject = taObject.InvokeMethod("IsAutoProvisioningEnabled", inObject, null);

                        using (ResultObject)
                        {
                            uint rc = Convert.ToUInt32(ResultObject["ReturnValue"]);
                            if (rc == 0)
                            {
                                retVal = true;
                            }
                        }                        
					}
				}
			}
			catch (Exception e)
			{
				WLogger.DSMLogError("" + e.Message + e.StackTrace);
				retVal = false;
			}

			return retVal;
		}

        public bool IsTPMLocallyManaged()
        {
            // Defaults to true: local management is blocked only when the policy value is exactly
            // 1.
            bool bRetVal = true;

            try
            {
                RegistryKey wtpmMgmtSubKey = Registry.LocalMachine.OpenSubKey(TPM_MGMT_POLICY_REG_KEY);

                if (wtpmMgmtSubKey != null)
                {
                    int val = (int)(wtpmMgmtSubKey.GetValue(TPM_MGMT_POLICY_REG_VALUE_NAME, 0));
                    // For example 1 gives false, while 0, 2 or a missing value gives true.
                    bRetVal = (val == 1) ? false : true;
                }
            }
            catch (Exception)
            {
                // A value of another registry type makes the int cast throw; that also yields
                // true.
                bRetVal = true;
            }
            Trace.WriteLine(@"ElviRio.TrustedPlatformModule::IsTPMLocallyManaged() returned = " + bRetVal.ToString());
            return bRetVal;
        }

        public bool IsTPMEnabledForClientUI()
        {
            // Defaults to true: the client UI is turned off only by a DisableClientUIForTPM value
            // that parses to a non-zero integer.
            bool bRetVal = true;

            try
            {
                Wave.Configuration.PolicyManager polMgr = new Wave.Configuration.PolicyManager();
                Wave.Configuration.PolicyCollection polcolInstaller = polMgr.GetPolicyCollection("Installer", Wave.Configuration.PolicyManager.Scope.BOTH);

                if (polcolInstaller != null)
                {
                    Wave.Configuration.Policy clientUIPolicy = polcolInstaller["DisableClientUIForTPM"];
                    if (clientUIPolicy != null)
                    {
                        // For example 1 gives false and 0 keeps true; a value that does not parse
                        // as an integer throws, and the catch leaves true.
                        if (Int32.Parse(clientUIPolicy.Value.ToString()) != 0)
                        {
                            bRetVal = false;
                        }
                    }
                }
                else
                {
                    Trace.WriteLine("Not find the 'DisableClientUIForTPM' parameter in the Registry");
                }
            }
            catch
            {
                // Any failure leaves the UI enabled.
                Trace.WriteLine("Exception when trying to get the value for 'DisableClientUIForTPM' from the Registry.");
            }
            Trace.WriteLine(@"ElviRio.TrustedPlatformModule::IsTPMEnabledForClientUI() returned = " + bRetVal.ToString());
            return bRetVal;
        }

        /// <summary>
        /// Determines if the platform has user secret embedded in the key.
        /// </summary>
        /// <returns><b>True</b>If user secret is authdata.</returns>
        public bool TPMMigratableKeyExists()
        {
            // False also when the archiver cannot be created or the call throws.
            bool bRetVal = false;

            try
            {
                bRetVal = Archiver.TPMMigratableKeyExists();
                Trace.WriteLine("Archiver.TPMMigratableKeyExists() returned = " + bRetVal.ToString());
            }
            catch (Exception e)
            {
                Trace.WriteLine(e.Message + e.StackTrace);
            }
            return bRetVal;
        }

        /// <summary>
        /// Check to see if the password meets the complexity requriements if any
        /// </summary>
        /// <returns><b>True</b>If the password meets the requirements.</returns>
        public bool CheckPasswordComplexity(string password)
        {
            // password must not be null: its Length is read after the try blocks, where nothing
            // catches the exception.
            Trace.WriteLine(@"TrustedPlatformModule::CheckPasswordComplexity - Enter");
            bool bRetVal = false;
            // Read once up front so every length comparison below uses the same minimum, taken
            // from the registry override or 8.
            uint tmpMinTPMPasswordLength = MinTPMPasswordLength;

            try
            {
                // The helper library's verdict is tried first; only NERR_Success sets the result
                // to true.
                NET_API_STATUS status = VerifyPasswordComplexity(password);
                Trace.WriteLine("VerifyPasswordComplexity returned = " + status.ToString());

                if (status == NET_API_STATUS.NERR_Success)
                {
                    bRetVal = true;
                }
            }
            catch (System.EntryPointNotFoundException ep)
            {
                // Only a missing entry point triggers the fallback; a missing library raises a
                // different exception, which goes to the last catch and leaves the result false.
                Trace.WriteLine(ep.Message + ep.StackTrace);
                try
                {
                    // Reads the effective minimum password length from RSOP security settings.
                    ROOT.RSOP.COMPUTER.RSOP.SecuritySettingNumeric minPasswordLength = new ROOT.RSOP.COMPUTER.RSOP.SecuritySettingNumeric("MinimumPasswordLength", 1);
                    uint MinPwdLength = minPasswordLength.Setting;

                    Trace.WriteLine("RSOP MinPwdLength = " + MinPwdLength.ToString());
                    // Passes if the password meets either minimum; the final check below still
                    // enforces the TPM minimum.
                    if (password.Length >= MinPwdLength || (password.Length >= tmpMinTPMPasswordLength))
                    {
                        bRetVal = true;
                    }
                }
                catch (Exception e)
                {
                    Trace.WriteLine(e.Message + e.StackTrace);
                    // If RSOP cannot be read, only the TPM minimum applies.
                    if (password.Length >= tmpMinTPMPasswordLength)
                    {
                        bRetVal = true;
                    }
                }
            }
            catch (Exception e)
            {
                // Any other failure, such as a missing helper library, leaves the result false.
                Trace.WriteLine(e.Message + e.StackTrace);
            }
            Trace.WriteLine("checking min length before returning, current bRetval = " + bRetVal.ToString());
            Trace.WriteLine("password.Length = " + password.Length.ToString() + " MinimumTPMPasswordLength = " + tmpMinTPMPasswordLength.ToString());

            // Final gate: the TPM minimum always applies. For example, with a minimum of 8 a
            // 7-character password fails even when the helper or RSOP check passed, and a
            // 9-character one passes only if an earlier check succeeded.
            if (bRetVal == false || (password.Length < tmpMinTPMPasswordLength))
            {
                bRetVal = false;
            }
            else
            {
                bRetVal = true;
            }
            

            Trace.WriteLine(@"TrustedPlatformModule::CheckPasswordComplexity returned = " + bRetVal.ToString());
            return bRetVal;
        }


        public uint MinTPMPasswordLength
        {
            get
            {
                // Defaults to 8 and is replaced only when the override value can be read as an
                // integer.
                uint retVal = MIN_TPM_PASSWORD_LENGTH;

                RegistryKey localMachine = Registry.LocalMachine;
                try
                {
                    RegistryKey policiesTpmKey = localMachine.OpenSubKey(TPM_MGMT_POLICY_REG_KEY);
                    if (policiesTpmKey != null)
                    {
                        // When the value is missing, GetValue returns the boxed uint default, and
                        // unboxing it to int throws; the catch then leaves the result at 8.
                        int regVal = (int)policiesTpmKey.GetValue(TPM_MGMT_POLICY_MIN_PWD_LENGTH_REG_VALUE_NAME, MIN_TPM_PASSWORD_LENGTH);
                        Trace.WriteLine("TrustedPlatformModule::MinTPMPasswordLength regVal  = " + regVal.ToString());
                        // A stored DWORD of 12 gives 12; a negative stored value wraps in this
                        // unchecked cast, so -1 becomes 4294967295 and no password can meet the
                        // minimum.
                        retVal = (uint)regVal;
                    }
                }
                catch (Exception e)
                {
                    Trace.WriteLine(e.Message + e.StackTrace);
                }
                Trace.WriteLine(@"TrustedPlatformModule::MinTPMPasswordLength returned = " + retVal.ToString());
                return retVal;
            }
        }

        /// <summary>
        /// Delete Delegation Blob
        /// </summary>
        private void DeleteDelegationBlob()
        {
            // Called after each successful take or change of ownership; failures are logged but
            // never change the caller's result.
            try
            {
                // The key is opened writable, which needs write access to HKLM; a missing key
                // makes the method do nothing.
                RegistryKey userKey = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\TPM\WMI\User", true);
       
                if (userKey != null)
                {
                    // Passing false means a value that is already absent is ignored, so repeated
                    // calls after one ownership change are harmless.
                    userKey.DeleteValue("OwnerAuthUser", false);
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine(e.Message + e.StackTrace);
                WLogger.DSMLogError("" + e.Message + e.StackTrace);
            }
        }
	}
}
