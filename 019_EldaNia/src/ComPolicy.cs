/*
 * Exposes login policy, SSO, secure login and CAD settings to COM clients through IPolicy by
 * forwarding to one ElviRio.Policy object. Every member except IsLocalAdmin_1 is a pass-through.
 * IsLocalAdmin_1 instead works out local administrator membership from the current thread's
 * Windows principal and never calls the wrapper. IsSecureLoginModifiable reads a wrapper property
 * but is exposed to COM as a method.
 */
using System;
using System.Security.Principal;
using System.Security;
using System.Threading;

using System.Runtime.InteropServices;

namespace EldaNia
{
    #region ComPolicy Class

    /// <summary>
    /// The COM class which exposes the Policy functionality to be used in 
    /// the client UI.
    /// These classes internally call the managed wrapper classes.
    /// </summary>
    [
        Guid("5FB924EE-BDCA-414f-96B5-44F0408A7FA2"),
        ClassInterface(ClassInterfaceType.None)
    ]
    public class ComPolicy : IPolicy
    {
        #region Constants
        #endregion

        #region Public Methods

        /// <summary>
        /// Read from ElviRio.Policy.Instance when the object is constructed, and shared by every
        /// forwarding member.
        /// </summary>
        private ElviRio.Policy m_Instance = ElviRio.Policy.Instance;

        /*
         * See if the logon policy is settable.
         */
        public bool IsLoginPolicyModifiable
        {
            // This is a get-only property, so COM sees it as a property getter rather than a
            // method.
            get { return m_Instance.IsLoginPolicyModifiable; }
        }

        /// <summary>
        /// Modifiable is passed by ref so the wrapper can write a second result back alongside the
        /// int. The parameterless overload returns only the int.
        /// </summary>
        public int GetLoginPolicy(ref bool Modifiable)
        {
            return m_Instance.GetLoginPolicy(ref Modifiable);
        }

        public int GetLoginPolicy()
        {
            return m_Instance.GetLoginPolicy();
        }

        
        public bool IsBIOPolicySet()
        {
            return m_Instance.IsBIOPolicySet();
        }

        public bool IsLoginPolicySet()
        {
            return m_Instance.IsLoginPolicySet();
        }

        /// <summary>
        /// There are two overloads for setting the policy: one takes the wrapper's LOGIN_POLICY
        /// enum and the other takes a plain int index. Both forward their argument unchanged.
        /// </summary>
        public void SetLoginPolicy(ElviRio.Policy.LOGIN_POLICY policy)
        {
            m_Instance.SetLoginPolicy(policy);
        }

        public void SetLoginPolicy(int nIndex)
        {
            m_Instance.SetLoginPolicy(nIndex);
        }

        public bool IsLocalAdmin(bool bRefreshCache)
        {
            return m_Instance.IsLocalAdmin(bRefreshCache);
        }

        /// <summary>
        /// Sets the AppDomain principal policy to WindowsPrincipal so that Thread.CurrentPrincipal
        /// is built from the Windows identity, then checks whether that principal is in the
        /// built-in Administrators role. Any exception is written to Trace and the method returns
        /// false. That includes an InvalidCastException when the thread already carries a principal
        /// that is not a WindowsPrincipal.
        /// </summary>
        public bool IsLocalAdmin_1()
        {
            bool result = false;
            try
            {
                AppDomain thisDomain = Thread.GetDomain();
                // This setting applies to the whole AppDomain, not just this call: from now on,
                // any thread there that has not yet been given a principal receives a
                // WindowsPrincipal.
                thisDomain.SetPrincipalPolicy(PrincipalPolicy.WindowsPrincipal);
                WindowsPrincipal principal = (WindowsPrincipal)Thread.CurrentPrincipal;
                result = principal.IsInRole(WindowsBuiltInRole.Administrator);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine("IsLocalAdmin() Exception: " + ex.Message);
            }

            return result;
        }

        public bool IsAdministrator(bool bRefreshCache)
        {
            return m_Instance.IsAdministrator(bRefreshCache);
        }

        public bool IsAdministrator()
        {
            return m_Instance.IsAdministrator();
        }

        public void GetSSOPolicy(ref bool Enabled, ref bool Modifiable)
        {
            m_Instance.GetSSOPolicy(ref Enabled, ref Modifiable);
        }

        public void SetSSOPolicy(bool bEnable)
        {
            m_Instance.SetSSOPolicy(bEnable);
        }

        public bool IsSecureLoginEnabled()
        {
            return m_Instance.IsSecureLoginEnabled();
        }

        public int EnableSecureLogin()
        {
            return m_Instance.EnableSecureLogin();
        }

        public int DisableSecureLogin()
        {
            return m_Instance.DisableSecureLogin();
        }

        public bool DisableCAD()
        {
            return m_Instance.DisableCAD();
        }

        public bool IsCADPolicyEnabled()
        {
            return m_Instance.IsCADPolicyEnabled();
        }

        public bool EnableCAD()
        {
            return m_Instance.EnableCAD();
        }

        public bool SetVistaDisableCad(bool disable)
        {
            return m_Instance.SetVistaDisableCad(disable);
        }


        public int IsSecureLoginSet()
        {
            return m_Instance.IsSecureLoginSet();
        }

        public int getOptionalCreds()
        {
            return m_Instance.getOptionalCreds();
        }

        public int getRequiredCreds()
        {
            return m_Instance.getRequiredCreds();
        }


        public int isLogonModifiable()
        {
            return m_Instance.isLogonModifiable();
        }

        public int SetSecureLogin(int nSet)
        {
            return m_Instance.SetSecureLogin(nSet);
        }

        public void setCreds(int required, int optional)
        {
            m_Instance.setCreds(required, optional);
        }

        /// <summary>
        /// Exposes the wrapper's IsSecureLoginModifiable property as a method, matching the way
        /// IPolicy declares it.
        /// </summary>
        public bool IsSecureLoginModifiable()
        {
            return m_Instance.IsSecureLoginModifiable;
        }

        #endregion
    }
    #endregion
}
