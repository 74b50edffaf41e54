/*
 * Forwards ControlVault operations from COM clients to a single ElviRio.ControlVault object
 * through the IControlVault interface. Properties and methods are all one-line pass-throughs.
 * Arguments, including out parameters, go to the wrapper unchanged and its return values come
 * straight back, with no checks or translation in this layer. Passwords and user principal names
 * cross this boundary as plain strings.
 */
using System;

using System.Runtime.InteropServices;

namespace EldaNia
{
    #region ComControlVault Class

    /// <summary>
    /// The COM class which exposes the ControlVault functionality to be used in 
    /// the client UI.
    /// These classes internally call the managed wrapper classes.
    /// </summary>
    [
        Guid("8FE511C4-BDF5-45db-8926-48A2EDA76901"),
        ClassInterface(ClassInterfaceType.None)
    ]
    public class ComControlVault : IControlVault
    {
        #region Private Members
        /// <summary>
        /// Taken from ElviRio.ControlVault.Instance when this object is constructed, and used by
        /// every member afterwards.
        /// </summary>
        ElviRio.ControlVault m_Instance = ElviRio.ControlVault.Instance;
        #endregion

        #region Public Methods

        /// <summary>
        /// This is a read-only property, so through COM it appears as a get accessor on
        /// IControlVault. FirmwareVersion and AvailableMemory work the same way.
        /// </summary>
        public bool IsDeviceAvailable
        {
            get { return m_Instance.IsDeviceAvailable; }
        }

        public bool IsAdminPasswordSet()
        {
            return m_Instance.IsAdminPasswordSet();
        }

        public bool IsCVAvailableForReset()
        {
            return m_Instance.IsCVAvailableForReset();
        }

        public bool IsCVAvailableForBackup()
        {
            return m_Instance.IsCVAvailableForBackup();
        }

        public string FirmwareVersion
        {
            get { return m_Instance.FirmwareVersion; }
        }

        public string AvailableMemory
        {
            get
            {
                return m_Instance.AvailableMemory;
            }
        }

        public bool VerifyCVAdminPassword(string strPassword)
        {
            return m_Instance.VerifyCVAdminPassword(strPassword);
        }

        public bool CreateAdminPassword(string NewPassword)
        {
            return m_Instance.CreateAdminPassword(NewPassword);
        }

        public bool ChangeAdminPassword(string OldPassword, string NewPassword)
        {
            return m_Instance.ChangeAdminPassword(OldPassword, NewPassword);
        }

        /// <summary>
        /// BackupUser and RestoreUser take identical parameter lists: UPN, the admin and BIOS
        /// passwords, the migration credential and Location. Both return the wrapper's UInt32
        /// status unchanged.
        /// </summary>
        public UInt32 BackupUser(string UPN, string CVAdminAuth, string BIOSSystemPassword, string MigrationAuth, string Location)
        {
            return m_Instance.BackupUser(UPN, CVAdminAuth, BIOSSystemPassword, MigrationAuth, Location);
        }

        public UInt32 RestoreUser(string UPN, string CVAdminAuth, string BIOSSystemPassword, string MigrationAuth, string Location)
        {
            return m_Instance.RestoreUser(UPN, CVAdminAuth, BIOSSystemPassword, MigrationAuth, Location);
        }

        /// <summary>
        /// RequiresReboot is an out flag written by the wrapper and returned to the COM caller
        /// along with the int result.
        /// </summary>
        public int ResetControlVault(string CVAdminPassword, string SystemPassword, out bool RequiresReboot)
        {
            return m_Instance.ResetControlVault(CVAdminPassword, SystemPassword, out RequiresReboot);
        }

        public bool CredentialsEnrolled()
        {
            return m_Instance.CredentialsEnrolled();
        }

        /// <summary>
        /// The user array and Count come back separately, both from the wrapper. This layer does
        /// not check that Count matches the array length.
        /// </summary>
        public string[] GetAllCVUsers(out int Count)
        {
            return m_Instance.GetAllCVUsers(out Count);
        }

        public int DeleteCVUser(string UserPrincipalName, string SystemPassword)
        {
            return m_Instance.DeleteCVUser(UserPrincipalName, SystemPassword);
        }

        public bool IsUserEnrolled(String UserName, String DomainName)
        {
            return m_Instance.IsUserEnrolled(UserName, DomainName);
        }

        public bool Exists()
        {
            return m_Instance.Exists();
        }

        public bool ControlAdminAuth()
        {
            return m_Instance.ControlAdminAuth();
        }

        public bool ResetAdminAuth()
        {
            return m_Instance.ResetAdminAuth();
        }

        /// <summary>
        /// bAll is passed through as given, and the wrapper decides what it selects.
        /// </summary>
        public bool ClearCredentials(bool bAll)
        {
            return m_Instance.ClearCredentials(bAll);
        }

        public bool IsDeviceLocked()
        {
            return m_Instance.IsDeviceLocked();
        }

        #endregion

    }

    #endregion
}
