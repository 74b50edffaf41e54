/*
 * Declares the COM contract, with its own interface Guid, that ComControlVault implements for
 * ControlVault properties and operations.
 */
using System;

using System.Runtime.InteropServices;

namespace EldaNia
{
    #region ComControlVault Interface
    /// <summary>
    /// The interface which exposes the ControlVault functionality to be used in 
    /// the client UI
    /// These classes internally call the managed wrapper classes.
    /// </summary>
    [Guid("D03EAD7C-D04A-49cb-A277-34F393142EFE")]
    public interface IControlVault
    {
        #region Properties
        /// <summary>
        /// These read-only properties are declared first, so their get accessors occupy the first
        /// slots of the interface. The dual layout follows declaration order, so reordering changes
        /// what compiled clients bind to.
        /// </summary>
        bool IsDeviceAvailable { get; }
        string FirmwareVersion { get; }
        string AvailableMemory { get; }
        #endregion

        #region Public Methods
        bool IsAdminPasswordSet();
        bool IsCVAvailableForReset();
        bool IsCVAvailableForBackup();
        bool VerifyCVAdminPassword(string strPassword);
        bool CreateAdminPassword(string NewPassword);
        bool ChangeAdminPassword(string OldPassword, string NewPassword);
        UInt32 BackupUser(string UPN, string CVAdminAuth, string BIOSSystemPassword, string MigrationAuth, string Location);
        UInt32 RestoreUser(string UPN, string CVAdminAuth, string BIOSSystemPassword, string MigrationAuth, string Location);
        /// <summary>
        /// Returns two results: the int return value and the RequiresReboot out flag.
        /// </summary>
        int ResetControlVault(string CVAdminPassword, string SystemPassword, out bool RequiresReboot);
        bool CredentialsEnrolled();
        /// <summary>
        /// Count is returned through an out parameter, separately from the array.
        /// </summary>
        string[] GetAllCVUsers(out int Count);
        int DeleteCVUser(string UserPrincipalName, string SystemPassword);
        bool IsUserEnrolled(String UserName, String DomainName);
        bool Exists();
        bool ControlAdminAuth();
        bool ResetAdminAuth();
        bool ClearCredentials(bool bAll);
        bool IsDeviceLocked();
        #endregion

    }
    #endregion
}
