using System;
using System.Diagnostics;
using Microsoft.Win32;
using PBMCredentialManager;
using Admin;
using Wave.ESC.Policy;
using Wave.SecureLoginSupport;

namespace ElviRio
{
    public sealed class Policy
    {
        // Summary:
        //     Login Policy types
        public enum LOGIN_POLICY
        {
            //     Use password only
            PASSWORD_ONLY = 0,
            //     Use password or fingerprint
            PASSWORD_OR_FINGERPRINT = 1,
            //     Use password and fingerprint
            PASSWORD_AND_FINGERPRINT = 2,
            //     Use fingerprint only
            FINGERPRINT_ONLY = 3,
            //     Use smartcard or password
            SMARTCARD_OR_PASSWORD = 4,
            //     Use smartcard and password
            SMARTCARD_AND_PASSWORD = 5,
            //     Use smartcard only
            SMARTCARD_ONLY = 6,
            //     Use smartcard or fingerprint
            SMARTCARD_OR_FINGERPRINT = 7,
            //     Use smartcard and fingerprint
            SMARTCARD_AND_FINGERPRINT = 8
        }

        private const String sWinLogonReg = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Winlogon";
        private const String sWaveCommonReg = @"SOFTWARE\Wave Systems Corp.\Common";
        private const String sDisableCad = "DisableCAD";

        private bool bIsUserLocalAdmin_Cached = false;
        private bool bIsUserLocalAdmin = false;
        private bool bIsAdministrator_Cached = false;
        private bool bIsAdministrator = false;
        private bool bIsCADDomainPolicy;
        private bool bIsCADDomainPolicy_Cached;
        private bool bIsSecureLoginModifable = true;
        private bool bIsSecureLoginModifable_Cached;

        private UserPolicy _EscUserPolicy = null;
        private CheckServices _ESCCheckServices = null;
        private CAutoLogonPolicyClass _AutoLogonPolicyClass = null;
        private LoginManagerClass _login = null;
        private CcommonClass _AdminCommon = null;
        private bool _IsLogonPolicyModifiable = false;

        // singleton pattern
        private static readonly Policy _instance = new Policy();
        public static Policy Instance
        {
            get { return _instance; }
        }

        #region Private Property

        /// <summary>
        /// Created on first use. If construction throws, the error is only traced and null is
        /// returned, so the next access tries again. A caller then fails with
        /// NullReferenceException inside its own try block and falls back to its default result.
        /// </summary>
        private UserPolicy ESCUserPolicy
        {
            get
            {
                try
                {
                    if (_EscUserPolicy == null)
                    {
                        _EscUserPolicy = new UserPolicy();
                    }
                }
                catch (Exception e)
                {
                    Trace.WriteLine(e.Message + e.StackTrace);
                }
                return _EscUserPolicy;
            }
        }

        /// <summary>
        /// Created lazily like ESCUserPolicy; it returns null when construction fails.
        /// </summary>
        private CheckServices ESCCheckServices
        {
            get
            {
                try
                {
                    if (_ESCCheckServices == null)
                    {
                        _ESCCheckServices = new CheckServices();
                    }
                }
                catch (Exception e)
                {
                    Trace.WriteLine(e.Message + e.StackTrace);
                }

                return _ESCCheckServices;
            }
        }

        /// <summary>
        /// Created lazily; it returns null when construction fails. GetSSOPolicy catches
        /// NullReferenceException, so a failed creation takes the same path as an unconfigured
        /// policy.
        /// </summary>
        private CAutoLogonPolicyClass AutoLogonPolicyClass
        {
            get
            {
                try
                {
                    if (_AutoLogonPolicyClass == null)
                    {
                        _AutoLogonPolicyClass = new CAutoLogonPolicyClass();
                    }
                }
                catch (Exception e)
                {
                    Trace.WriteLine(e.Message + e.StackTrace);
                }

                return _AutoLogonPolicyClass;
            }
        }

        /// <summary>
        /// Created lazily; it returns null when construction fails.
        /// </summary>
        private LoginManagerClass LoginMgrClass
        {
            get
            {
                try
                {
                    if (_login == null)
                    {
                        _login = new LoginManagerClass();
                    }
                }
                catch (Exception e)
                {
                    Trace.WriteLine(e.Message + e.StackTrace);
                }
                return _login;
            }
        }

        /// <summary>
        /// Created lazily; it returns null when construction fails. It is used for the CAD and
        /// administrator queries.
        /// </summary>
        private CcommonClass AdminCommon
        {
            get
            {
                try
                {
                    if (_AdminCommon == null)
                    {
                        _AdminCommon = new CcommonClass();
                    }
                }
                catch (Exception e)
                {
                    Trace.WriteLine(e.Message + e.StackTrace);
                }
                return _AdminCommon;
            }
        }
        #endregion

        /// <summary>
        /// Values 2 and 3 count as domain-driven. Once true, the value is never reset for the life
        /// of the process. If the query throws, nothing is cached and the next read tries again.
        /// </summary>
        public bool IsCADDomainPolicy
        {
            get
            {
                try
                {
                    if (!bIsCADDomainPolicy_Cached)
                    {
                        int nCadPolicy = AdminCommon.GetCADPolicy();
                        if (nCadPolicy == 2 || nCadPolicy == 3)
                        {
                            bIsCADDomainPolicy = true;
                        }
                        bIsCADDomainPolicy_Cached = true;
                    }
                }
                catch (Exception e)
                {
                    Trace.WriteLine(e.Message + e.StackTrace);
                }

                return bIsCADDomainPolicy;
            }
        }

        /// <summary>
        /// This defaults to true, so if the first query throws, callers see modifiable until a
        /// later read succeeds. Only a result of exactly 1 counts as modifiable.
        /// </summary>
        public bool IsSecureLoginModifiable
        {
            get
            {
                try
                {
                    if (!bIsSecureLoginModifable_Cached)
                    {
                        int nSecLogonmodifiable = ESCUserPolicy.isSecureLoginModifiable();
                        if (nSecLogonmodifiable == 1)
                        {
                            bIsSecureLoginModifable = true;
                        }
                        else
                        {
                            bIsSecureLoginModifable = false;
                        }
                        bIsSecureLoginModifable_Cached = true;
                    }
                }
                catch (Exception e)
                {
                    Trace.WriteLine(e.Message + e.StackTrace);
                }

                return bIsSecureLoginModifable;
            }
        }

        #region Private Property
        // Credentials flags
        private int CRED_PASSWORD = 0x0001;
        /// <summary>
        /// These flag values must match the bit layout decoded in GetLoginPolicy.
        /// </summary>
        private int CRED_SMARTCARD = 0x0002;
        private int CRED_TPM_PKI = 0x0004;
        private int CRED_FINGERPRINT = 0x0008;
        #endregion

        #region Constructor

        /// <summary>
        /// the private constructor used for the singleton.
        /// </summary>
        private Policy()
        {
        }
        #endregion
        
        #region Properties
        /// <summary>
        /// This is not cached; every read queries again. Any nonzero result counts as modifiable,
        /// and an exception gives false.
        /// </summary>
        public bool IsLoginPolicyModifiable
        {
            get
            {
                try
                {
                    int nRet = ESCUserPolicy.isLogonModifiable();
                    _IsLogonPolicyModifiable = nRet != 0 ? true : false;
                }
                catch (Exception e)
                {
                    Trace.WriteLine(e.Message + e.StackTrace);
                    _IsLogonPolicyModifiable = false;
                }
                return _IsLogonPolicyModifiable;
            }
        }
        #endregion

        /// <summary>
        /// Get login policy for user.  
        /// </summary>
        /// <param name="Modifiable">true if the returned value can be set; false otherwise.</param>
        /// <returns>LOGIN_POLICY index</returns>
        public int GetLoginPolicy(ref bool Modifiable)
        {
            int nLoginPolicy = (int)LOGIN_POLICY.PASSWORD_ONLY;

            try
            {
                int nRet = ESCUserPolicy.isLogonModifiable();
                Modifiable = nRet != 0 ? true : false;

                nLoginPolicy = GetLoginPolicy();
            }
            catch (Exception e)
            {
                nLoginPolicy = (int)LOGIN_POLICY.PASSWORD_ONLY;;
                Trace.WriteLine(e.Message + e.StackTrace);
            }
            return nLoginPolicy;
        }

        /// <summary>
        /// Get login policy for user.  
        /// </summary>
        /// <returns>LOGIN_POLICY index</returns>
        public int GetLoginPolicy()
        {
            int nLoginPolicy = (int)LOGIN_POLICY.PASSWORD_ONLY;

            try
            {
                int nRequired = ESCUserPolicy.GetRequiredCreds(true);
                int nOptional = ESCUserPolicy.GetOptionalCreds(true);

                int nTemp = nOptional;
                // The optional credential flags go in the high 16 bits and the required flags in
                // the low 16 bits. For example, a required password (0x1) with an optional
                // fingerprint (0x8) packs to 0x00080001.
                nTemp <<= 16;
                nTemp |= nRequired;

                // Every combination not listed below falls to PASSWORD_ONLY. That includes zero
                // required flags, two optional flags together, or any three-flag set.
                switch (nTemp)
                {
                    case 0x00000001: // password only
                        nLoginPolicy = (int)LOGIN_POLICY.PASSWORD_ONLY;
                        break;
                    // The "or" policies are matched in either order, with either credential as the
                    // required one. SetLoginPolicy writes only one of those orders.
                    case 0x00010008: // fp, optional password
                    case 0x00080001: // password, optional fp
                        nLoginPolicy = (int)LOGIN_POLICY.PASSWORD_OR_FINGERPRINT;
                        break;
                    case 0x00000009: // password and fp
                        nLoginPolicy = (int)LOGIN_POLICY.PASSWORD_AND_FINGERPRINT;
                        break;
                    case 0x00000008: // fp only
                        nLoginPolicy = (int)LOGIN_POLICY.FINGERPRINT_ONLY;
                        break;
                    // TPM PKI flags (0x4) read back as the smartcard policies. SetLoginPolicy
                    // never writes the TPM PKI flag, so reading and then saving one of these
                    // policies stores the smartcard flag (0x2) in its place.
                    case 0x00010002: // smartcard, optional password
                    case 0x00010004: // tpm pki, optional password
                    case 0x00020001: // password, optional smartcard
                    case 0x00040001: // password, optional tpm pki
                        nLoginPolicy = (int)LOGIN_POLICY.SMARTCARD_OR_PASSWORD;
                        break;
                    case 0x00000003: // smartcard and password
                    case 0x00000005: // tpm pki and password
                        nLoginPolicy = (int)LOGIN_POLICY.SMARTCARD_AND_PASSWORD;
                        break;
                    case 0x00000002: // smartcard only
                    case 0x00000004: // tpm pki only
                        nLoginPolicy = (int)LOGIN_POLICY.SMARTCARD_ONLY;
                        break;
                    case 0x00020008: // fp, optional smartcard
                    case 0x00040008: // fp, optional tpm pki
                    case 0x00080002: // smartcard, optional fp
                    case 0x00080004: // tpm pki, optional fp
                        nLoginPolicy = (int)LOGIN_POLICY.SMARTCARD_OR_FINGERPRINT;
                        break;
                    case 0x0000000A: // smartcard and fp
                    case 0x0000000C: // tpm pki and fp
                        nLoginPolicy = (int)LOGIN_POLICY.SMARTCARD_AND_FINGERPRINT;
                        break;
                    default:
                        nLoginPolicy = (int)LOGIN_POLICY.PASSWORD_ONLY;;
                        break;
                }
            }
            catch (Exception e)
            {
                nLoginPolicy = (int)LOGIN_POLICY.PASSWORD_ONLY;;
                Trace.WriteLine(e.Message + e.StackTrace);
            }
            return nLoginPolicy;
        }

        /// <summary>
        /// check Bio policy is set or not.
        /// </summary>
        /// <returns>True if Bio policy is set; False otherwise.</returns>
        public bool IsBIOPolicySet()
        {
            bool bPolicySet = false;
            int nLoginPolicy = GetLoginPolicy();
            switch (nLoginPolicy)
            {
                case (int)LOGIN_POLICY.PASSWORD_OR_FINGERPRINT:
                case (int)LOGIN_POLICY.PASSWORD_AND_FINGERPRINT:
                case (int)LOGIN_POLICY.FINGERPRINT_ONLY:
                case (int)LOGIN_POLICY.SMARTCARD_OR_FINGERPRINT:
                case (int)LOGIN_POLICY.SMARTCARD_AND_FINGERPRINT:
                    bPolicySet = true;
                    break;
                default:
                    bPolicySet = false;
                    break;
            }
            return bPolicySet;
        }

        /// <summary>
        /// check smartcard policy is set or not.
        /// </summary>
        /// <returns>True if smartcard policy is set; False otherwise.</returns>
        public bool IsPKIPolicySet()
        {
            bool bPolicySet = false;
            int nLoginPolicy = GetLoginPolicy();
            switch (nLoginPolicy)
            {
                case (int)LOGIN_POLICY.SMARTCARD_OR_PASSWORD:
                case (int)LOGIN_POLICY.SMARTCARD_AND_PASSWORD:
                case (int)LOGIN_POLICY.SMARTCARD_ONLY:
                case (int)LOGIN_POLICY.SMARTCARD_OR_FINGERPRINT:
                case (int)LOGIN_POLICY.SMARTCARD_AND_FINGERPRINT:
                    bPolicySet = true;
                    break;
                default:
                    bPolicySet = false;
                    break;
            }
            return bPolicySet;
        }

        /// <summary>
        /// check logon policy is set or not.
        /// </summary>
        /// <returns>True if logon policy is set; False otherwise.</returns>
        public bool IsLoginPolicySet()
        {
            bool bPolicySet = false;
            try
            {
                // Only exactly 1 counts as set; any other value or an exception gives false.
                int nRet = ESCUserPolicy.IsLogonEnabled();
                if (nRet == 1)
                {
                    bPolicySet = true;
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine(e.Message + e.StackTrace);
            }
            return bPolicySet;
        }

        /// <summary>
        /// set login policy
        /// </summary>
        /// <param name="policy">LOGIN_POLICY index</param>
        public void SetLoginPolicy(LOGIN_POLICY policy)
        {
            try
            {
                SetLoginPolicy((int)policy);
            }
            catch (Exception e)
            {
                Trace.WriteLine(e.Message + e.StackTrace);
            }
        }
        
        /// <summary>
        /// set login policy
        /// </summary>
        /// <param name="nIndex">LOGIN_POLICY index</param>
        public void SetLoginPolicy(int nIndex)
        {
            try
            {
                int Creds = 0;
                int OptCreds = 0;
                switch (nIndex)
                {
                    case (int)LOGIN_POLICY.PASSWORD_ONLY:
                        Creds |= CRED_PASSWORD;
                        break;
                    case (int)LOGIN_POLICY.PASSWORD_OR_FINGERPRINT:
                        Creds |= CRED_PASSWORD;
                        OptCreds |= CRED_FINGERPRINT;
                        break;
                    case (int)LOGIN_POLICY.PASSWORD_AND_FINGERPRINT:
                        Creds |= CRED_PASSWORD;
                        Creds |= CRED_FINGERPRINT;
                        break;
                    case (int)LOGIN_POLICY.FINGERPRINT_ONLY:
                        Creds |= CRED_FINGERPRINT;
                        break;
                    case (int)LOGIN_POLICY.SMARTCARD_OR_PASSWORD:
                        Creds |= CRED_PASSWORD;
                        OptCreds |= CRED_SMARTCARD;
                        break;
                    case (int)LOGIN_POLICY.SMARTCARD_AND_PASSWORD:
                        Creds |= CRED_SMARTCARD;
                        Creds |= CRED_PASSWORD;
                        break;
                    case (int)LOGIN_POLICY.SMARTCARD_ONLY:
                        Creds |= CRED_SMARTCARD;
                        break;
                    case (int)LOGIN_POLICY.SMARTCARD_OR_FINGERPRINT:
                        Creds |= CRED_SMARTCARD;
                        OptCreds |= CRED_FINGERPRINT;
                        break;
                    case (int)LOGIN_POLICY.SMARTCARD_AND_FINGERPRINT:
                        Creds |= CRED_SMARTCARD;
                        Creds |= CRED_FINGERPRINT;
                        break;
                    default:
                        Creds |= CRED_PASSWORD;
                        break;
                }
                ESCUserPolicy.setCreds(Creds, OptCreds);
            }
            catch (Exception e)
            {
                Trace.WriteLine(e.Message + e.StackTrace);
            }
        }

        /// <summary>
        /// check the current user is local admin or not.
        /// </summary>
        /// <param name="bRefreshCache">refreash the cache value when set true.</param>
        /// <returns></returns>
        public bool IsLocalAdmin(bool bRefreshCache)
        {
            // The cache flag is set before the call. A failed check therefore caches false until a
            // caller passes bRefreshCache.
            if (bIsUserLocalAdmin_Cached == false || bRefreshCache == true)
            {
                bIsUserLocalAdmin_Cached = true;
                try
                {
                    bIsUserLocalAdmin = ESCCheckServices.IsLocalAdmin();
                }
                catch (Exception e)
                {
                    bIsUserLocalAdmin = false;
                    Trace.WriteLine(e.Message + e.StackTrace);
                }
            }
            return bIsUserLocalAdmin;
        }
        public bool IsLocalAdmin()
        {
            return IsLocalAdmin(false);
        }

        /// <summary>
        /// check the current user is administrator or not.
        /// </summary>
        /// <param name="bRefreshCache">refreash the cache value when set true.</param>
        /// <returns></returns>
        public bool IsAdministrator(bool bRefreshCache)
        {
            // Same caching rule as IsLocalAdmin: a failure is cached as false, and any nonzero
            // result means administrator.
            if (bIsAdministrator_Cached == false || bRefreshCache == true)
            {
                bIsAdministrator_Cached = true;
                try
                {
                    int retVal = AdminCommon.isAdministrator(0);
                    bIsAdministrator = retVal != 0 ? true : false;
                }
                catch (Exception e)
                {
                    bIsAdministrator = false;
                    Trace.WriteLine(e.Message + e.StackTrace);
                }
            }
            return bIsAdministrator;
        }
        public bool IsAdministrator()
        {
            return IsAdministrator(false);
        }

        /// <summary>
        ///	Gets the current domain Single Sign On policy statuses
        /// </summary>
        /// <param name="Enabled">ref variable to hold Single Sign On status</param>
        /// <param name="Modifiable">ref variable to policy modifiability</param>
        public void GetSSOPolicy(ref bool Enabled, ref bool Modifiable)
        {
            Trace.WriteLine("Entering GetSSOPolicy");
            
            try
            {
                // A NullReferenceException is read as "policy not configured".
                AutoLogonPolicyClass.GetSSOPolicy(ref Enabled, ref Modifiable);
            }
            catch (NullReferenceException)
            {
                //if not configured, initialize to disabled
                if (IsLocalAdmin() == true) //only a local admin may initialize the policy
                {
                    SetSSOPolicy(false); //disable it
                    Enabled = false; // not configured as enabled
                    Modifiable = true; // not configured as modifiable
                }
                else
                {
                    Enabled = Modifiable = false;
                    Trace.WriteLine("SSOPolicy has not been configured.  No Admin privilege: RETURN false");
                }
            }
            catch (Exception e)
            {
                Enabled = Modifiable = false;
                Trace.WriteLine(e.Message + e.StackTrace);
            }
        }
        
        /// <summary>
        ///	Sets the current domain Single Sign On policy statuses
        /// </summary>
        /// <param name="bEnable">new Single Sign On status</param>
        public void SetSSOPolicy(bool bEnable)
        {
            try
            {
                AutoLogonPolicyClass.SetSSOPolicy(bEnable);
            }
            catch (Exception e)
            {
                Trace.WriteLine(e.Message + e.StackTrace);
            }
        }
        
        /// <summary>
        ///	Is secure login enabled for the user
        /// </summary>
        /// <returns>true, if secure login is enabled; false otherwise</returns>
        public bool IsSecureLoginEnabled()
        {
            bool bEnabled = false;
            try
            {
                int nRet = ESCUserPolicy.isSecureLoginSet();
                if (nRet == 1)
                {
                    bEnabled = true;
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine(e.Message + e.StackTrace);
            }
            return bEnabled;
        }

        /// <summary>
        ///	Set secure login is enabled if secure login is settable
        /// </summary>
        /// <returns>the result of setting secure login; -1 if it is not settable</returns>
        public int EnableSecureLogin()
        {
            int nRet = -1;
            try
            {
                // Modifiability is queried fresh here rather than read from the cached
                // IsSecureLoginModifiable. The result is -1 when it is not exactly 1 or when
                // anything throws.
                if (ESCUserPolicy.isSecureLoginModifiable() == 1)
                {
                    nRet = ESCUserPolicy.SetSecureLogin(1);
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine(e.Message + e.StackTrace);
            }
            return nRet;
        }

        /// <summary>
        ///	Set secure login is disabled if secure login is settable
        /// </summary>
        /// <returns>the result of setting secure login; -1 if it is not settable</returns>
        public int DisableSecureLogin()
        {
            int nRet = -1;
            try
            {
                // Same rule as EnableSecureLogin: the result is -1 unless the fresh query returns
                // exactly 1.
                if (ESCUserPolicy.isSecureLoginModifiable() == 1)
                {
                    nRet = ESCUserPolicy.SetSecureLogin(0);
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine(e.Message + e.StackTrace);
            }
            return nRet;
        }
        
        /// <summary>
        ///	Disable the CAD policy if it is not driven by Domain Group Policy
        /// </summary>
        /// <returns>true if the policy is disabled; false otherwise</returns>
        public bool DisableCAD()
        {
            bool bSuccess = false;
            Trace.WriteLine("DisableCAD  start");
            try
            {
                // The domain check uses the cached IsCADDomainPolicy, but the admin check calls
                // the service directly, so admin rights are checked fresh on each call.
                if ((IsCADDomainPolicy == false) // not Domain Group Policy
                    && (ESCCheckServices.IsLocalAdmin() == true)) // is local admin
                {
                    AdminCommon.SetCADPolicy(0 /* off */);
                    bSuccess = true;
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine(e.Message + e.StackTrace);
            }
            Trace.WriteLine("DisableCAD  end");
            return bSuccess;
        }

        /// <summary>
        ///	Is CAD policy enabled
        /// </summary>
        /// <returns>true if the CAD policy is enabled; false otherwise</returns>
        public bool IsCADPolicyEnabled()
        {
            bool bEnable = false;
            try
            {
                int nRet = AdminCommon.GetCADPolicy();
                // Here 1 and 3 count as enabled, while IsCADDomainPolicy treats 2 and 3 as
                // domain-driven.
                if ((nRet == 1) || (nRet == 3)) // enabled b the Domain Group Policy or by user
                {
                    bEnable = true;
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine(e.Message + e.StackTrace);
            }
            return bEnable;
        }
        
        /// <summary>
        ///	Enable the CAD policy if it is not driven by Domain Group Policy
        /// </summary>
        /// <returns>true if the policy is enabled; false otherwise</returns>
        public bool EnableCAD()
        {
            bool bSuccess = false;
            try
            {
                // This fails without writing anything when a domain policy drives CAD or the user
                // is not a local admin.
                if (IsCADDomainPolicy == false) // not Domain Group Policy
                {
                    if (ESCCheckServices.IsLocalAdmin() == true)
                    {
                        AdminCommon.SetCADPolicy(1 /* on */);
                        bSuccess = true;
                    }
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine(e.Message + e.StackTrace);
            }
            return bSuccess;
        }

        /// <summary>
        /// On Vista and later, this function will change the CAD setting immediately.
        /// If set to true, this function will disable CAD.
        /// If set to false, this function will re-enable CAD when it was the last
        /// current instance of ESC requesting it to be disabled.
        /// </summary>
        /// <param name="disable">false if requesting to enable CAD; true if requesting to disable CAD</param>
        /// <returns>true if the setting has been applied, false otherwise</returns>
        public bool SetVistaDisableCad(bool disable)
        {
            // On an OS older than major version 6 nothing is written, and the method still reports
            // success.
            bool bSuccess = true;
            try
            {
                // Vista check
                if (IsVistaOS() == true)
                {
                    // From here on, every early return and every exception reports failure.
                    bSuccess = false;
                    // Get the HK_LM Wave registry entry.
                    RegistryKey EsserKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(sWaveCommonReg, true);
                    if (null == EsserKey)
                    {
                        return false;
                    }

                    // DisableCAD here is a count of outstanding disable requests, not a boolean. A
                    // missing value converts to 0, so the first request stores 1. For example, two
                    // disables give 2, and one later enable gives 1, which still leaves CAD
                    // disabled.
                    uint VistaCadFlags = Convert.ToUInt32(EsserKey.GetValue(sDisableCad));
                    if (disable)
                    {
                        VistaCadFlags++;
                    }
                    else if (0 < VistaCadFlags)
                    {
                        VistaCadFlags--;
                    }
                    EsserKey.SetValue(sDisableCad, VistaCadFlags, RegistryValueKind.DWord);


                    // Get WinLogin key
                    RegistryKey WinLogKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(sWinLogonReg, true);
                    // If this key cannot be opened, the decremented or incremented count has
                    // already been written above, yet the method returns false.
                    if (null == WinLogKey)
                    {
                        return false;
                    }

                    // Winlogon gets 1 while any disable request is outstanding, and 0 once the
                    // count reaches zero.
                    WinLogKey.SetValue(sDisableCad, (0 >= VistaCadFlags) ? 0 : 1);
                    
                    // Set success
                    bSuccess = true;
                }
            }
            catch (System.Exception e1)
            {
                // The exception is only discarded here; unlike the other methods, nothing is
                // traced.
                e1.GetType();
                bSuccess = false;
            }
            return bSuccess;
        }

        /// <summary>
        /// IsVistaOS returns true if this Operating system is Vista or later
        /// </summary>
        /// <returns></returns>
        private bool IsVistaOS()
        {
            // Major version 6 and above counts as this OS or later.
            return (Environment.OSVersion.Version.Major >= 6) ? true : false;
        }

        /// <summary>
        ///	Is secure login set.  
        /// </summary>
        /// <returns>
        ///     0: cound not retrieve
        ///     1: set, 
        ///     2: unset
        /// </returns>
        public int IsSecureLoginSet()
        {
            int nRet = 0;
            try
            {
                nRet = ESCUserPolicy.isSecureLoginSet();            
            }
            catch (Exception e)
            {
                Trace.WriteLine(e.Message + e.StackTrace);
            }
            return nRet;
        }

        /// <summary>
        ///	Get Optional Credentials.  
        /// </summary>
        /// <returns>optional credentials</returns>
        public int getOptionalCreds()
        {
            int nRet = 0;
            try
            {
                nRet = ESCUserPolicy.getOptionalCreds();
            }
            catch (Exception e)
            {
                Trace.WriteLine(e.Message + e.StackTrace);
            }
            return nRet;
        }

        /// <summary>
        ///	Get Required Credentials.  
        /// </summary>
        /// <returns>required credentials</returns>
        public int getRequiredCreds()
        {
            int nRet = 0;
            try
            {
                nRet = ESCUserPolicy.getRequiredCreds();
            }
            catch (Exception e)
            {
                Trace.WriteLine(e.Message + e.StackTrace);
            }
            return nRet;
        }

        /// <summary>
        ///	Is login modifiable.  
        /// </summary>
        /// <returns>
        ///     0: cound not retrieve
        ///     1: modifiable, 
        ///     2: unmodifiable
        /// </returns>
        public int isLogonModifiable()
        {
            int nRet = 0;
            try
            {
                nRet = ESCUserPolicy.isLogonModifiable();
            }
            catch (Exception e)
            {
                Trace.WriteLine(e.Message + e.StackTrace);
            }
            return nRet;
        }

        /// <summary>
        ///	Set Secure Login.  
        /// </summary>
        /// <param name="nSet">
        ///     1: set
        ///     0: unset
        /// </param>
        /// <returns>
        ///     0: set sucessfully, 
        ///     1: fail
        /// </returns>
        public int SetSecureLogin(int nSet)
        {
            int nRet = 0;
            try
            {
                nRet = ESCUserPolicy.SetSecureLogin(nSet);
            }
            catch (Exception e)
            {
                Trace.WriteLine(e.Message + e.StackTrace);
            }
            return nRet;
        }

        /// <summary>
        ///	Set required / optional Credentials.  
        /// </summary>
        /// <param name="required">required credentials</param>
        /// <param name="optional">optional credentials</param>
        public void setCreds(int required, int optional)
        {
            try
            {
                ESCUserPolicy.setCreds(required, optional);
            }
            catch (Exception e)
            {
                Trace.WriteLine(e.Message + e.StackTrace);
            }
        }
    }
}
