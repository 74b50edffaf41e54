/*
 * Declares the COM contract that ComPolicy implements for login, SSO, secure login and CAD policy.
 */
using System;

using System.Runtime.InteropServices;

namespace EldaNia
{
    #region ComPolicy Interface

    /// <summary>
    /// The interface which exposes the Policy functionality to be used in 
    /// the client UI.
    /// These classes internally call the managed wrapper classes.
    /// </summary>
    [Guid("0494D7E8-F7F4-4947-ADBC-D8ADAA81A4B7")]
    public interface IPolicy
    {
        #region Constants
        #endregion

        #region Public Methods
        bool IsLoginPolicyModifiable { get; }
        int GetLoginPolicy(ref bool Modifiable);
        int GetLoginPolicy();
        bool IsBIOPolicySet();
        bool IsLoginPolicySet();
        /// <summary>
        /// Exposes the wrapper's LOGIN_POLICY enum directly on the interface, alongside an
        /// int-index overload.
        /// </summary>
        void SetLoginPolicy(ElviRio.Policy.LOGIN_POLICY policy);
        void SetLoginPolicy(int nIndex);
        bool IsLocalAdmin(bool bRefreshCache);
        /// <summary>
        /// ComPolicy implements this from the thread's Windows principal instead of the wrapper,
        /// and returns false on any exception.
        /// </summary>
        bool IsLocalAdmin_1();
        bool IsAdministrator(bool bRefreshCache);
        bool IsAdministrator();
        void GetSSOPolicy(ref bool Enabled, ref bool Modifiable);
        void SetSSOPolicy(bool bEnable);
        bool IsSecureLoginEnabled();
        int EnableSecureLogin();
        int DisableSecureLogin();
        bool DisableCAD();
        bool IsCADPolicyEnabled();
        bool EnableCAD();
        bool SetVistaDisableCad(bool disable);
        /// <summary>
        /// Declared as a method even though ComPolicy answers it by reading a wrapper property. As
        /// a method, it keeps an ordinary slot in the declared order.
        /// </summary>
        bool IsSecureLoginModifiable();
        int IsSecureLoginSet();
        int getOptionalCreds();
        int getRequiredCreds();
        int isLogonModifiable();
        int SetSecureLogin(int nSet);
        void setCreds(int required, int optional);
        #endregion
    }
    #endregion
}
