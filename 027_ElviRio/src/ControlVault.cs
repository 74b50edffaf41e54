using System;
using System.IO;
using System.Security.Principal;
using WizardLauncherCOMLib;
using ControlVaultLib;
using PBMCredentialManager;
using Wave.CV;
using Interop.PrebootCVBackup;

namespace ElviRio
{
    /// <summary>
    /// This class exposes the ControlVault APIs as a single C# API easily usable from XAML for binding. 
    /// This is exposed as a singleton class.
    /// </summary>
    public class ControlVault
    {
        #region Member Variables

        /// <summary>
        /// Value COM results are compared against. Any nonzero result counts as non-success.
        /// </summary>
        private const long S_OK = 0;
        /// <summary>
        /// Created once when the type is first used. Every caller shares this one instance and its
        /// cached COM objects and values.
        /// </summary>
        private static readonly ControlVault _instance = new ControlVault();
        /// <summary>
        /// An empty string means "not read yet". A failed read leaves it empty, so the next access
        /// tries the query again.
        /// </summary>
        private string _firmwareversion = "";
        private string _memoryAvailable = "";
        private ControlVaultLib.AdminControlClass _adminControl;
        private CVBackupClass cvBackupClass = null;
        private PBMCredentialManager.Ccredentials2Class _credentials2;
        private Wave.ArchiveInterface.CVArchiveClass _cvArchive;
        private Wave.CV.ManagementClass _cvManagement;

        #endregion

        #region static fields
        public static ControlVault Instance
        {
            get
            {
                return _instance;
            }
        }
        #endregion

        #region properties
        #region private properties
        /// <summary>
        /// Created on first use and then reused. If construction throws, the error is only traced
        /// and null is returned. Every caller wraps its call in a try/catch, so a null here ends up
        /// as the caller's default result (false).
        /// </summary>
        private ControlVaultLib.AdminControlClass AdminControl
        {
            get
            {
                try
                {
                    if (_adminControl == null)
                    {
                        _adminControl = new ControlVaultLib.AdminControlClass();
                    }
                }  catch (Exception E)
                {
                    System.Diagnostics.Trace.WriteLine(E.Message + E.StackTrace);
                }
                return _adminControl;
            }
        }
        /// <summary>
        /// Same lazy pattern as AdminControl. This instance is kept even after IsUserEnrolled calls
        /// Close on it.
        /// </summary>
        private PBMCredentialManager.Ccredentials2Class Credentials2
        {
            get
            {
                try
                {
                    if (_credentials2 == null)
                    {
                        _credentials2 = new PBMCredentialManager.Ccredentials2Class();
                    }
                }  catch (Exception E)
                {
                    System.Diagnostics.Trace.WriteLine(E.Message + E.StackTrace);
                }
                return _credentials2;
            }
        }
        /// <summary>
        /// Same lazy pattern. ResetControlVault does not use this instance; it builds its own
        /// archive object.
        /// </summary>
        private Wave.ArchiveInterface.CVArchiveClass CVArchive
        {
            get
            {
                try
                {
                    if (_cvArchive == null)
                    {
                        _cvArchive = new Wave.ArchiveInterface.CVArchiveClass();
                    }
                }  catch (Exception E)
                {
                    System.Diagnostics.Trace.WriteLine(E.Message + E.StackTrace);
                }
                return _cvArchive;
            }
        }
        /// <summary>
        /// Same lazy pattern. Both cached firmware and memory reads go through this object.
        /// </summary>
        private Wave.CV.ManagementClass CVManagementClass
        {
            get
            {
                try
                {
                    if (_cvManagement == null)
                    {
                        _cvManagement = new Wave.CV.ManagementClass();
                    }
                }  catch (Exception E)
                {
                    System.Diagnostics.Trace.WriteLine(E.Message + E.StackTrace);
                }
                return _cvManagement;
            }
        }
        #endregion



        /// <summary>
        /// Checks if the CV Device is available or not.
        /// </summary>
        /// <value><c>true</c> if [is device available]; otherwise, <c>false</c>.</value>
        public bool IsDeviceAvailable
        {
            get
            {
                // Stays false if the device call throws or the COM object could not be created.
                bool retVal = false;

                try
                {
                    retVal = AdminControl.IsDeviceAvailable();
                }  catch (Exception E)
                {
                    System.Diagnostics.Trace.WriteLine(E.Message + E.StackTrace);
                }
                return retVal;
            }
        }

        /// <summary>
        /// Same lazy pattern as the other COM wrappers. A failed construction yields null, and the
        /// backup or restore call then lands in its catch.
        /// </summary>
        private CVBackupClass CVBackup
        {
            get
            {
                try
                {
                    if (cvBackupClass == null)
                    {
                        cvBackupClass = new CVBackupClass();
                    }
                }  catch (Exception E)
                {
                    System.Diagnostics.Trace.WriteLine(E.Message + E.StackTrace);
                }
                return cvBackupClass;
            }
        }

        /// <summary>
        /// Gets the firmware version.
        /// </summary>
        /// <value>The firmware version.</value>
        public string FirmwareVersion
        {
            get
            {
                try
                {
                    // only for the first time
                    if (_firmwareversion.Trim().Length == 0)
                    {
                        int major = 0, protocol = 0, build = 0, release = 0;
                        int revision = 0;
                        bool bSucceeded = CVManagementClass.FirmwareVersion(out major, out protocol, out build, out release, out revision);
                        if (bSucceeded)
                        {
                            // Each part is formatted in hex, and the first two parts are joined
                            // with no separator. For example, major=1, protocol=2, build=26,
                            // release=3, revision=4 gives "12.1A.3.4".
                            _firmwareversion = major.ToString("X") + protocol.ToString("X") + "." + build.ToString("X") + "." + release.ToString("X") + "." + revision.ToString("X");
                        }
                    }
                }  catch (Exception E)
                {
                    System.Diagnostics.Trace.WriteLine(E.Message + E.StackTrace);
                }
                return _firmwareversion;
            }
        }

        /// <summary>
        /// Gets the available memory space in percentage
        /// </summary>
        /// <value>The available memory.</value>
        public string AvailableMemory
        {
            get
            {
                try
                {
                    // only for the first time
                    if (_memoryAvailable.Trim().Length == 0)
                    {
                        CV_Memory_Info info;

                        bool bSucceeded = CVManagementClass.GetSpace(out info);
                        if (bSucceeded)
                        {
                            // The two percentages are added, not averaged. For example, 40
                            // non-volatile plus 30 volatile gives "70".
                            int totalFreePercentage = info.lPctRemainingNonVolatile +
                                info.lPctRemainingVolatile;

                            _memoryAvailable = totalFreePercentage.ToString();
                        }
                    }
                }  catch (Exception E)
                {
                    System.Diagnostics.Trace.WriteLine(E.Message + E.StackTrace);
                }
                return _memoryAvailable;
            }
        }

        /// <summary>
        /// Checks the firmware version compatibility
        /// </summary>
        /// <value><c>true</c> if compatible; otherwise, <c>false</c>.</value>
        public bool IsUSHFirmwareUptoDate
        {
            get
            {
                bool retVal = false;

                try
                {
                    retVal = CVManagementClass.IsCompatibleFWInstalled();
                    System.Diagnostics.Trace.WriteLine("CVManagementClass.IsCompatibleFWInstalled() returned = " + retVal.ToString());
                }
                catch (Exception E)
                {
                    // Any exception is reported as "not up to date". It is also written to the DSM
                    // log, not only to trace.
                    retVal = false;
                    System.Diagnostics.Trace.WriteLine(E.Message + E.StackTrace);
                    WLogger.DSMLogError(E.Message + E.StackTrace);
                }

                return retVal;
            }
        }

        /// <summary>
        /// Determines whether [is admin password set].
        /// </summary>
        /// <returns>
        ///   <c>true</c> if [is admin password set]; otherwise, <c>false</c>.
        /// </returns>
        public bool IsAdminPasswordSet()
        {
            bool retVal = false;

            try
            {
                retVal = AdminControl.IsPasswordSet();
            }  catch (Exception E)
            {
                System.Diagnostics.Trace.WriteLine(E.Message + E.StackTrace);
            }
            return retVal;
        }

        /// <summary>
        /// Determines whether [is CV available for reset].
        /// </summary>
        /// <returns>
        ///   <c>true</c> if [is CV available for reset]; otherwise, <c>false</c>.
        /// </returns>
        public bool IsCVAvailableForReset()
        {
            bool retVal = false;

            try
            {
                retVal = AdminControl.IsResetCapable();
            }  catch (Exception E)
            {
                System.Diagnostics.Trace.WriteLine(E.Message + E.StackTrace);
            }
            return retVal;
        }

        /// <summary>
        /// Determines whether [is CV available for backup].
        /// </summary>
        /// <returns>
        ///   <c>true</c> if [is CV available for backup]; otherwise, <c>false</c>.
        /// </returns>
        public bool IsCVAvailableForBackup()
        {
            bool retVal = false;

            try
            {
                // A backup is only offered when the device is present and at least one credential
                // is enrolled. Enrollment is not queried if the device is absent.
                retVal = AdminControl.IsDeviceAvailable();

                if (retVal)
                {
                    retVal = AdminControl.CredentialsEnrolled();
                }
            }  catch (Exception E)
            {
                System.Diagnostics.Trace.WriteLine(E.Message + E.StackTrace);
            }
            return retVal;
        }

        /// <summary>
        /// Determines whether [is CV available].
        /// </summary>
        /// <returns>
        ///   <c>true</c> if [is CV available]; otherwise, <c>false</c>.
        /// </returns>
        public bool IsCVAvailable()
        {
            bool retVal = false;

            try
            {
                retVal = AdminControl.IsDeviceAvailable();
            }  catch (Exception E)
            {
                System.Diagnostics.Trace.WriteLine(E.Message + E.StackTrace);
            }
            return retVal;
        }

        #endregion

        #region constructor

        /// <summary>
        /// Prevent external creation of instances. The constructor is made private to prevent direct object instanttiation.
        /// </summary>
        private ControlVault()
        {
        }

        #endregion

        /// <summary>
        /// Verifies the CV admin password.
        /// </summary>
        /// <param name="strPassword">The STR password.</param>
        /// <returns>true if managed to verify admin password otherwise, false.</returns>
        public bool VerifyCVAdminPassword(string strPassword)
        {
            bool retVal = false;

            try
            {
                retVal = AdminControl.VerifyPassword(strPassword);
            }  catch (Exception E)
            {
                System.Diagnostics.Trace.WriteLine(E.Message + E.StackTrace);
            }
            return retVal;
        }

        /// <summary>
        /// Creates the admin password.
        /// </summary>
        /// <param name="NewPassword">The new password.</param>
        /// <returns>true if managed to create password otherwise, false.</returns>
        public bool CreateAdminPassword(string NewPassword)
        {
            bool retVal = false;

            try
            {
                // The new password is passed as both arguments, so the confirmation always
                // matches.
                retVal = AdminControl.CreateAdminPassword(NewPassword, NewPassword);
            }  catch (Exception E)
            {
                System.Diagnostics.Trace.WriteLine(E.Message + E.StackTrace);
            }
            return retVal;
        }

        /// <summary>
        /// Changes the admin password.
        /// </summary>
        /// <param name="OldPassword">The old password.</param>
        /// <param name="NewPassword">The new password.</param>
        /// <returns>true if managed to change password otherwise, false.</returns>
        public bool ChangeAdminPassword(string OldPassword, string NewPassword)
        {
            bool retVal = false;

            try
            {
                retVal = AdminControl.ChangeAdminPassword(OldPassword, NewPassword);
            }  catch (Exception E)
            {
                System.Diagnostics.Trace.WriteLine(E.Message + E.StackTrace);
            }
            return retVal;
        }

        /// <summary>
        /// Backups the User with the security assertions created
        /// </summary>
        /// <param name="UPN">User Principal Name for the credential entry that has to be backed up</param>
        /// <param name="CVAdminAuth">Authentication string passed to the control vault for checking operation permission</param>
        /// <param name="BIOSSystemPassword">The BIOS System Password.</param>
        /// <param name="MigrationAuth">The Migration Authentication string.</param>
        /// <param name="Location">File to which the archive needs to be backedup</param>
        /// <returns>S_OK if success otherwise error code</returns>
        public uint BackupUser(string UPN, string CVAdminAuth, string BIOSSystemPassword, string MigrationAuth, string Location)
        {
            // UInt32.MaxValue is returned when the call throws or the backup object could not be
            // created. It is never S_OK.
            uint retVal = System.UInt32.MaxValue;

            try
            {
                System.Diagnostics.Trace.WriteLine("Calling CVBackupUser: Location = " + Location);
                // The null and 0 arguments are passed unchanged to the backup call, and the last
                // argument is always false.
                retVal = CVBackup.BackupUser(UPN, CVAdminAuth, BIOSSystemPassword, MigrationAuth, null, 0, Location, false);
                System.Diagnostics.Trace.WriteLine("CVBackupUser returned =" + retVal);
            }
            catch (Exception E)
            {
                System.Diagnostics.Trace.WriteLine(E.Message + E.StackTrace);
            }

            return retVal;
        }

        /// <summary>
        /// Restores the User from the available archive
        /// </summary>
        /// <param name="UPN">User Principal Name which has to be restored</param>
        /// <param name="CVAdminAuth">Authentication string passed to the control vault for checking operation permission</param>
        /// <param name="BIOSSystemPassword">The BIOS System Password.</param>
        /// <param name="MigrationAuth">The Migration Authentication string.</param>
        /// <param name="Location">File which holds the user archive</param>
        /// <returns>S_OK if success otherwise error code</returns>
        public uint RestoreUser(string UPN, string CVAdminAuth, string BIOSSystemPassword, string MigrationAuth,
            string Location)
        {
            uint retVal = System.UInt32.MaxValue;

            try
            {
                System.Diagnostics.Trace.WriteLine("Calling clear WBF FPs for USH");
                // Existing WBF fingerprints for USH are cleared before the restore. If this step
                // throws, the restore is skipped and MaxValue is returned.
                Common.Instance.DeleteAnyWBFUSHFingerprints();
                System.Diagnostics.Trace.WriteLine("Calling CVRestoreUser: Location = " + Location);
                retVal = CVBackup.RestoreUser(UPN, CVAdminAuth, BIOSSystemPassword, MigrationAuth, Location, false);
                System.Diagnostics.Trace.WriteLine("CVRestoreUser returned =" + retVal);
            }
            catch (Exception E)
            {
                System.Diagnostics.Trace.WriteLine(E.Message + E.StackTrace);
            }

            return retVal;
        }

        /// <summary>
        /// Resets the control vault.
        /// </summary>
        /// <returns></returns>
        public int ResetControlVault(string CVAdminPassword, string SystemPassword, out bool RequiresReboot)
        {
            System.Diagnostics.Trace.WriteLine("ElviRio.ControlVault.ResetControlVault() - Enter");

            // 6 is returned unchanged if deleting users throws. A failure in clearing the WBF
            // database does not change this value.
            int retVal = 6;

            // An out parameter must be assigned before any path returns. It stays false unless
            // DeleteAllUsers sets it.
            RequiresReboot = false;

            try
            {
                // Clearing the WBF database is best effort. Its failure is only traced, and user
                // deletion still runs.
                WizardLauncherCOMLib.StartWizardClass obj = new WizardLauncherCOMLib.StartWizardClass();
                obj.ClearWBFDatabase();
            }
            catch (Exception E)
            {
                System.Diagnostics.Trace.WriteLine(E.Message + E.StackTrace);
            }
            try
            {
                // A fresh archive object is used here instead of the cached CVArchive property.
                Wave.ArchiveInterface.CVArchiveClass archive = new Wave.ArchiveInterface.CVArchiveClass();
                retVal = archive.DeleteAllUsers(CVAdminPassword, SystemPassword, out RequiresReboot);
            } 
            catch (Exception E)
            { 
                System.Diagnostics.Trace.WriteLine(E.Message + E.StackTrace); 
            }
            
            System.Diagnostics.Trace.WriteLine("ElviRio.ControlVault.ResetControlVault() - Exit");            

            return retVal;
        }

        /// <summary>
        /// Determines whether [the credentials are enrolled] in Control Vault.
        /// </summary>
        /// <returns>
        ///   <c>true</c> if [credentials are enrolled in CV]; otherwise, <c>false</c>.
        /// </returns>
        public bool CredentialsEnrolled()
        {
            bool retVal = false;

            try
            {
                retVal = AdminControl.CredentialsEnrolled();
            }  catch (Exception E)
            {
                System.Diagnostics.Trace.WriteLine(E.Message + E.StackTrace);
            }
            return retVal;
        }

        /// <summary>
        /// Gets all CV users.
        /// </summary>
        /// <param name="Count">The count.</param>
        /// <returns></returns>
        public string[] GetAllCVUsers(out Int32 Count)
        {
            // If ListUsers throws before assigning, the caller gets a one-element array holding
            // "", with Count 0.
            string[] strUsers = new string[1] { "" };
            Count = 0;

            try
            {
                CVArchive.ListUsers(out strUsers, out Count);
            }
            catch (Exception E)
            {
                System.Diagnostics.Trace.WriteLine(E.Message + E.StackTrace);
            }
            return strUsers;
        }

        /// <summary>
        /// Deletes the user from the control vault.
        /// </summary>
        /// <param name="UserPrincipalName">Name of the user principal.</param>
        /// <returns></returns>
        public int DeleteCVUser(string UserPrincipalName, string SystemPassword)
        {
            // -1 is returned when DeleteUser throws or the archive object is missing.
            int retVal = -1;

            try
            {
                retVal = CVArchive.DeleteUser(UserPrincipalName, SystemPassword);
            }  catch (Exception E)
            {
                System.Diagnostics.Trace.WriteLine(E.Message + E.StackTrace);
            }
            return retVal;
        }

        /// <summary>
        /// Determines whether user with the specified user name is enrolled.
        /// </summary>
        /// <param name="UserName">Name of the user.</param>
        /// <param name="DomainName">Name of the domain.</param>
        /// <returns>
        ///   <c>true</c> if the user is enrolled; otherwise, <c>false</c>.
        /// </returns>
        public bool IsUserEnrolled(string UserName, string DomainName)
        {
            bool enrolled = false;

            try
            {
                // The first argument is always an empty string.
                int ret = Credentials2.IsUserEnrolled("", UserName, DomainName);
                if (S_OK != ret)
                {
                    enrolled = true;
                }
                System.Diagnostics.Trace.WriteLine("IsUserEnrolled returned = " + ret);
            }
            catch (Exception E)
            {
                System.Diagnostics.Trace.WriteLine(E.Message + E.StackTrace);
            }
            finally
            {
                // Close runs after both success and exception. If Credentials2 is null, this
                // throws out of the method.
                Credentials2.Close();
            }

            return enrolled;
        }

        /// <summary>
        /// Checks CV device existance
        /// </summary>
        /// <returns></returns>
        public bool Exists()
        {
            bool exists = false;

            try
            {
                exists = AdminControl.Exists();
            }  catch (Exception E)
            {
                System.Diagnostics.Trace.WriteLine(E.Message + E.StackTrace);
            }
            return exists;
        }
   
        public bool ControlAdminAuth()
        {
            bool caa = false;

            try
            {
                caa = AdminControl.ControlAdminAuth();
            }  catch (Exception E)
            {
                System.Diagnostics.Trace.WriteLine(E.Message + E.StackTrace);
            }
            return caa;
        }
       
        public bool ResetAdminAuth()
        {
            bool raa = false;

            try
            {
                raa = AdminControl.ResetAdminAuth();
            }  catch (Exception E)
            {
                System.Diagnostics.Trace.WriteLine(E.Message + E.StackTrace);
            }
            return raa;
        }
    
        public bool ClearCredentials(bool bAll)
        {
            bool cc = false;

            try
            {
                cc = AdminControl.ClearCredentials(bAll);
            }  catch (Exception E)
            {
                System.Diagnostics.Trace.WriteLine(E.Message + E.StackTrace);
            }
            return cc;
        }
   
        public bool IsDeviceLocked()
        {
            bool dl = false;

            try
            {
                dl = AdminControl.IsDeviceLocked();
            }  catch (Exception E)
            {
                System.Diagnostics.Trace.WriteLine(E.Message + E.StackTrace);
            }
            return dl;
        }
 


    }
}
