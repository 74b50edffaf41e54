/*
 * Declares the COM contract that ComPreboot implements for pre-boot passwords, fingerprint and
 * card enrollment, and payload data.
 */
using System;

using System.Runtime.InteropServices;

namespace EldaNia
{
    #region ComPreboot Interface

    /// <summary>
    /// The interface which exposes the Preboot functionality to be used in 
    /// the client UI.
    /// These classes internally call the managed wrapper classes.
    /// </summary>
    [Guid("115A99CC-BA14-4071-A02D-9FACD6D02FD2")]
    public interface IPreboot
    {
        #region Public Methods

        /// <summary>
        /// The declaration order here, not the order of ComPreboot's methods, fixes the vtable
        /// layout, and several members appear in a different order than in the class.
        /// </summary>
        bool IsPrebootEnabled();

        bool IsSystemPasswordSet();

        bool IsAdminPasswordSet();

        /// <summary>
        /// ComPreboot names this parameter biosPassword. C# matches an implementation to the
        /// interface by parameter types and order, not by parameter names.
        /// </summary>
        bool CreateSystemPassword(string sysPassword );

        bool CreateSystemPassword(string adminPassword, string sysPassword);

        bool IsPBACVCapable();

        bool IsSensorPBACapable(int SelectedSensor, int SessionHandle, int UnitID);

        bool IsBIOSPwdEnabledForClient();

        bool VerifySystemPassword(string sysPassword);

        int EnrollFingerPrint(string Username, string DomainName, string SystemPassword, string WindowsPassword, int SelectedSensor, int fpHandle, int fpNumber, byte[] Template);

        int DeleteFingerPrint(String UserName, String DomainName, String SystemPassword, int SelectedSensor, int nFingerNumber, int SessionHandle, int UnitID);

        /// <summary>
        /// The eight-argument overload with ExpirationDate is declared before the seven-argument
        /// one, so it takes the earlier slot. In ComPreboot, the seven-argument form forwards to
        /// it.
        /// </summary>
        int EnrollContactlessSmartCard(string UserName, string DomainName, string SystemPassword, string WindowsPassword, string AuthPin, int CardType, byte[] CardID, string ExpirationDate); 
        int EnrollContactlessSmartCard(string UserName, string DomainName, string SystemPassword, string WindowsPassword, string AuthPin, int CardType, byte[] CardID);

        int GetPayloadInfo(string Username, string DomainName, string machineID, string userID, out byte[] PayloadInfo);

        /// <summary>
        /// PayloadInfo is passed by ref here, unlike the out parameter of GetPayloadInfo, so
        /// callers must pass in an existing array.
        /// </summary>
        int UpdatePayloadInfo(string machineID, string userID, string password, ref byte[] PayloadInfo);

        int EnrollWindowsUserForCACPIV(string DomainName, string UserName, string SystemPassword, string WindowsPassword,
            byte[] Pubkey, uint pubkeyexp, byte[] HashOfCHUIDorCert, int CardType, int signatureAlg, string ExpirationDate);

        #endregion
    }
    #endregion
}
