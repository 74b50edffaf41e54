/*
 * Forwards pre-boot operations from COM clients to one ElviRio.Preboot object. These cover system
 * and admin passwords, fingerprint enrollment and deletion, contactless card and
 * EnrollWindowsUserForCACPIV enrollment, and payload data. Each member passes its arguments
 * straight through and returns the wrapper's result. The exception is the seven-argument
 * EnrollContactlessSmartCard, which routes through the eight-argument overload. Byte arrays such
 * as templates, card IDs and keys reach the wrapper as the same references the caller passed, with
 * no checks in this layer.
 */
using System;

using System.Runtime.InteropServices;


namespace EldaNia
{
    #region ComPreboot Class

    /// <summary>
    /// The COM class which exposes the Preboot functionality to be used in 
    /// the client UI.
    /// These classes internally call the managed wrapper classes.
    /// </summary>
    [
        Guid("345892C1-3D88-4bef-BBD6-A124E58C5076"),
        ClassInterface(ClassInterfaceType.None)
    ]
    public class ComPreboot : IPreboot
    {
        #region Private Members
        /// <summary>
        /// Taken from ElviRio.Preboot.Instance at construction, and used by all members.
        /// </summary>
        ElviRio.Preboot m_Instance = ElviRio.Preboot.Instance;
        #endregion

        #region Public Methods

        public bool IsPrebootEnabled()
        {
            return m_Instance.IsPrebootEnabled();
        }

        public bool IsSystemPasswordSet()
        {
            return m_Instance.IsSystemPasswordSet();
        }

        public bool IsAdminPasswordSet()
        {
            return m_Instance.IsAdminPasswordSet();
        }

        /// <summary>
        /// CreateSystemPassword has two overloads: one takes a single password and the other also
        /// takes adminPassword. Each goes to the matching wrapper overload.
        /// </summary>
        public bool CreateSystemPassword(string biosPassword)
        {
            return m_Instance.CreateSystemPassword(biosPassword);
        }

        public bool CreateSystemPassword(string adminPassword, string biosPassword)
        {
            return m_Instance.CreateSystemPassword(adminPassword, biosPassword);
        }

        public bool IsPBACVCapable()
        {
            return m_Instance.IsPBACVCapable();
        }

        public bool IsUSHContactlessSCReaderAvailable()
        {
            return m_Instance.IsUSHContactlessSCReaderAvailable();
        }

        public bool VerifySystemPassword(string sysPassword)
        {
            return m_Instance.VerifySystemPassword(sysPassword);
        }

        /// <summary>
        /// The sensor, finger number, session handle and unit ID are plain ints passed through as
        /// given, with no range checks in this layer.
        /// </summary>
        public int DeleteFingerPrint(String UserName, String DomainName, String SystemPassword, int SelectedSensor, int nFingerNumber, int SessionHandle, int UnitID)
        {
            return m_Instance.DeleteFingerPrint(UserName, DomainName, SystemPassword, SelectedSensor, nFingerNumber, SessionHandle, UnitID);

        }

        public int EnrollFingerPrint(string Username, string DomainName, string SystemPassword, string WindowsPassword, int SelectedSensor, int fpHandle, int fpNumber, byte[] Template)
        {
            return m_Instance.EnrollFingerPrint(Username, DomainName, SystemPassword, WindowsPassword, SelectedSensor, fpHandle, fpNumber, Template);
        }

        public int EnrollContactlessSmartCard(string UserName, string DomainName, string SystemPassword, string WindowsPassword, string AuthPin, int CardType, byte[] CardID)
        {
            // Forwards to the eight-argument overload below with an empty string as
            // ExpirationDate, so both overloads reach the wrapper through the same call.
            return EnrollContactlessSmartCard(UserName, DomainName, SystemPassword, WindowsPassword, AuthPin, CardType, CardID, "");
        }

        public int EnrollContactlessSmartCard(string UserName, string DomainName, string SystemPassword, string WindowsPassword, string AuthPin, int CardType, byte[] CardID, string ExpirationDate)
        {
            return m_Instance.EnrollContactlessSmartCard(UserName, DomainName, SystemPassword, WindowsPassword, AuthPin, CardType, CardID, ExpirationDate);
        }

        /// <summary>
        /// All ten arguments, including the public key bytes, exponent and hash, go to the wrapper
        /// in the order they were received.
        /// </summary>
        public int EnrollWindowsUserForCACPIV(string DomainName, string UserName, string SystemPassword, string WindowsPassword,
            byte[] Pubkey, uint pubkeyexp, byte[] HashOfCHUIDorCert, int CardType, int signatureAlg, string ExpirationDate)
        {
            return m_Instance.EnrollWindowsUserForCACPIV(DomainName, UserName, SystemPassword, WindowsPassword,
                Pubkey, pubkeyexp, HashOfCHUIDorCert, CardType, signatureAlg, ExpirationDate);
        }

        /// <summary>
        /// PayloadInfo is an out parameter here and is produced by the wrapper. UpdatePayloadInfo
        /// takes it by ref, so that call can replace the caller's array with a different one.
        /// </summary>
        public int GetPayloadInfo(string Username, string DomainName, string machineID, string userID, out byte[] PayloadInfo)
        {
            return m_Instance.GetPayloadInfo(Username, DomainName, machineID, userID, out PayloadInfo);
        }

        public int UpdatePayloadInfo(string machineID, string userID, string password, ref byte[] PayloadInfo)
        {
            return m_Instance.UpdatePayloadInfo(machineID, userID, password, ref PayloadInfo);
        }

        /// <summary>
        /// Uses the same SelectedSensor, SessionHandle and UnitID triple as DeleteFingerPrint.
        /// </summary>
        public bool IsSensorPBACapable(int SelectedSensor, int SessionHandle, int UnitID)
        {
            return m_Instance.IsSensorPBACapable(SelectedSensor, SessionHandle, UnitID);
        }

        public bool IsDrivePwdCapable()
        {
            return m_Instance.IsDrivePwdCapable();
        }

        public bool IsBIOSPwdEnabledForClient()
        {
            return m_Instance.IsBIOSPwdEnabledForClient();
        }

        #endregion
    }
    #endregion
}
