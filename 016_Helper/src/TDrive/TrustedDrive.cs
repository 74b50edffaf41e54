/*
 * Wraps a COM drive manager so the rest of the helper can query and administer self-encrypting
 * drives and smart cards, and get back a bool, an ErrorHandler report or both. Nearly every drive
 * operation creates a fresh TrustedDriveManagerClass, finds a drive by device ID or walks the
 * whole collection, builds credentials through Helper.DriveHelper, makes one ITrustedDrive call
 * and then releases the manager with Marshal.ReleaseComObject. Most methods catch failures, log
 * them through Trace and WLogger, and turn them into a false return or a filled report instead of
 * throwing. The only shared state is the singleton instance and a fallback layout string.
 * SetupEncryption chains Initialize, EnableSecurity, the property settings, MakeBackup and
 * RecordBackupTime in that order. Defining TRACE here keeps this file's Trace.Write calls compiled
 * in whatever the build configuration.
 */
#define TRACE
using System;
using System.IO;
using System.Security.Cryptography;

using System.Diagnostics;
using System.Runtime.InteropServices;
using TdmServiceLib;
using TdmUserCredentialsLib;
using Microsoft.Win32;
using ElviRio;

using System.Collections.Generic;
using System.Management;
using WCL;

using IDriveUserCredential = TdmServiceLib.IDriveUserCredential;
using IAuthenticationFactorCollection = TdmServiceLib.IAuthenticationFactorCollection;

namespace TDrive
{
    public class TrustedDrive
    {
        /// <summary>
        /// Created once when the type initializes. The class has no per-instance fields, so
        /// Instance and any object made through the public constructor below behave the same.
        /// </summary>
        private static readonly TrustedDrive _instance = new TrustedDrive();

        public static TrustedDrive Instance
        {
            get
            {
                return _instance;
            }
        }

        public TrustedDrive()
        {
        }

        /// <summary>
        /// Checks a candidate password against the drive's registered administrator. The admin's
        /// domain and user name are read from the drive itself, so the caller supplies only the
        /// password. The method returns true only when Validate returns without throwing; otherwise
        /// it returns false and returnedErrorCode describes the failure.
        /// </summary>
        public bool VerifySEDAdminPassword(string DriveDeviceId, string password, out Helper.ErrorHandler returnedErrorCode)
        {
            bool ret = false;
            // Starts as the empty report. The catch blocks fill it, so an empty report on return
            // goes with a true result.
            Helper.ErrorHandler errorReport = Helper.ErrorHandler.EmptyReport;
            TrustedDriveManager tdm = null;

            try
            {
                Trace.Write("TrustedDrive.VerifySEDAdminPassword() " + "DriveDeviceId:" + DriveDeviceId);

                tdm = new TrustedDriveManagerClass();
                ITrustedDrive d = tdm.TrustedDriveCollection[DriveDeviceId];
                IDriveUserInfo driveAdmin = d.DriveAdmin;

                // The credential joins the stored admin identity with the password under test, so
                // a correct password for some other account cannot pass this check.
                IDriveUserCredential cred = Helper.DriveHelper.CreateUserCredential(driveAdmin.DomainName, driveAdmin.UserName, password);
                // Validate reports a wrong password by throwing, not by returning a value, which
                // is why ret is set only on the next line.
                d.Validate(cred);
                ret = true;
            }
            catch (COMException comException)
            {
                // ErrorCode is a signed Int32. Formatting it with "x" gives its 32-bit
                // two's-complement form in lowercase hex with no prefix, so every HRESULT
                // comparison in this class must use a lowercase eight-digit string. The code
                // labels this value an invalid password and reports it with the InvalidPassword
                // detail.
                if (comException.ErrorCode.ToString("x").Equals("8004050c"))
                {
                    Trace.Write("TrustedDrive.VerifySEDAdminPassword() : Failure (Specified Drive Admin password is invalid)");
                    ElviRio.WLogger.TDMLogError("TrustedDrive.VerifySEDAdminPassword() : Failure (Specified Drive Admin password is invalid)");
                    errorReport.GenerateSEDError(Helper.SEDErrorCause.COMException, "InvalidPassword");
                }
                else if (comException.ErrorCode.ToString("x").Equals("80040506"))
                {
                    // Lockout gets its own LockedOut detail, separate from InvalidPassword, so the
                    // caller can tell the two cases apart.
                    Trace.Write("TrustedDrive.VerifySEDAdminPassword() : Failure (Drive locked out due to too many invalid password attempts)");
                    ElviRio.WLogger.TDMLogError("TrustedDrive.VerifySEDAdminPassword() : Failure (Drive locked out due to too many invalid password attempts)");
                    errorReport.GenerateSEDError(Helper.SEDErrorCause.COMException, "LockedOut");
                }
                else
                {
                    // Any other HRESULT produces a COMException report with no detail string. The
                    // numeric code appears only in the trace and the log.
                    Trace.Write("TrustedDrive.VerifySEDAdminPassword() : Failure (COM Exception occurred while validating): " + comException.ErrorCode.ToString("x"));
                    ElviRio.WLogger.TDMLogError("TrustedDrive.VerifySEDAdminPassword() : Failure (COM Exception occurred while validating): " + comException.ErrorCode.ToString("x"));
                    errorReport.GenerateSEDError(Helper.SEDErrorCause.COMException);
                }
            }
            catch (Exception ex)
            {
                Trace.Write("TrustedDrive.VerifySEDAdminPassword() : Failure (Unhandled Exception occurred while validating): " + ex.Message + ex.StackTrace);
                ElviRio.WLogger.TDMLogError("TrustedDrive.VerifySEDAdminPassword() : Failure (Unhandled Exception occurred while validating): " + ex.Message + ex.StackTrace);
                errorReport.GenerateSEDError(Helper.SEDErrorCause.Exception);
            }

            // Runs after both success and failure, because neither catch block returns early.
            // IsComObject keeps ReleaseComObject from being called on something that is not a
            // runtime callable wrapper.
            if (tdm != null && Marshal.IsComObject(tdm)) Marshal.ReleaseComObject(tdm);

            returnedErrorCode = errorReport;

            return ret;
        }

        /// <summary>
        /// Uninitializes the drive using the administrator identity read from the drive plus the
        /// caller's password. DisableProtection makes the same Uninitialize call but takes the
        /// admin domain and name from its caller. Any COM failure is reported with no detail
        /// string.
        /// </summary>
        public bool ResetTrustedDrive(string DriveDeviceId, string Password, out Helper.ErrorHandler returnedErrorCode)
        {
            bool success = false;
            Trace.Write("TrustedDrive.DeactivateEncryption() " + "DriveDeviceId:" + DriveDeviceId);
            Helper.ErrorHandler errorReport = Helper.ErrorHandler.EmptyReport;
            TrustedDriveManager _trusteddrivemanager = null;
            try
            {
                _trusteddrivemanager = new TrustedDriveManagerClass();
                // The admin's domain and name come from the drive's DriveAdmin, so they are read
                // before the credential exists. A failure while reading them is caught like a
                // failure of Uninitialize.
                ITrustedDrive _trusteddrive = _trusteddrivemanager.TrustedDriveCollection[DriveDeviceId];
                IDriveUserCredential _logoncredential = Helper.DriveHelper.CreateUserCredential(_trusteddrive.DriveAdmin.DomainName, _trusteddrive.DriveAdmin.UserName, Password);
                _trusteddrive.Uninitialize(_logoncredential);
                success = true;
            }
            catch (COMException exception)
            {
                Trace.Write("TrustedDrive.DeactivateEncryption() : Failure (COM Exception during uninit): " + exception.ErrorCode.ToString("x"));
                ElviRio.WLogger.TDMLogError("TrustedDrive.DeactivateEncryption() : Failure (COM Exception during uninit): " + exception.ErrorCode.ToString("x"));
                errorReport.GenerateSEDError(Helper.SEDErrorCause.COMException);
            }
            catch (Exception ex)
            {
                Trace.Write("TrustedDrive.DeactivateEncryption() : Failure (Unhandled Exception during uninit): " + ex.Message + ex.StackTrace);
                ElviRio.WLogger.TDMLogError("Failure (Unhandled Exception during uninit): " + ex.Message + ex.StackTrace);
                errorReport.GenerateSEDError(Helper.SEDErrorCause.Exception);
            }

            if (_trusteddrivemanager != null && Marshal.IsComObject(_trusteddrivemanager))
                Marshal.ReleaseComObject(_trusteddrivemanager);

            returnedErrorCode = errorReport;
            return success;
        }

        /// <summary>
        /// Returns true when at least one drive is both initialized and has its IsBootDrive
        /// property set to true, and stops at the first such drive. With no drives the loop never
        /// runs and the result is false.
        /// </summary>
        public bool IsBootDriveInitialized()
        {
            Trace.Write("TrustedDrive.IsBootDriveInitialized()");
            bool bootdrivestatus = false;
            try
            {
                TrustedDriveManager trusteddrivemanager = new TrustedDriveManagerClass();
                // Count is read again through the collection on every pass, and each drive is
                // fetched by integer index rather than by device ID.
                for (int _i = 0; _i < trusteddrivemanager.TrustedDriveCollection.Count; _i++)
                {
                    ITrustedDrive trusteddrive = trusteddrivemanager.TrustedDriveCollection[_i];
                    if (trusteddrive.IsInitialized == true)
                    {
                        // The property bag returns an object. The bool cast throws if the value is
                        // missing or not a boolean, and the catch below then makes the whole
                        // answer false, even if a later drive would have matched.
                        if ((bool)trusteddrive.Properties["IsBootDrive"])
                        {
                            bootdrivestatus = true;
                            break;
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                // Errors here are only traced, not sent to WLogger, and this method has no error
                // report.
                Trace.WriteLine(exc.Message + exc.StackTrace);
                bootdrivestatus = false;
            }
            Trace.Write("TrustedDrive.IsBootDriveInitialized() " + bootdrivestatus);

            return bootdrivestatus;
        }

        /// <summary>
        /// True when the manager reports at least one drive, whether initialized or not. Any
        /// failure to create or query the manager reads as "no drive".
        /// </summary>
        public bool IsAnyTrustedDriveAvailable()
        {
            bool driveAvailable = false;
            Trace.Write("TrustedDrive.IsAnyTrustedDriveAvailable() ");
            try
            {
                TrustedDriveManagerClass tdm = new TrustedDriveManagerClass();
                // Only the count is checked, so an enumerated drive in any state counts as
                // available.
                if (tdm.TrustedDriveCollection.Count > 0)
                    driveAvailable = true;
            }
            catch (Exception exc)
            {
                Trace.WriteLine(exc.Message + exc.StackTrace);
                driveAvailable = false;
            }
            Trace.Write("TrustedDrive.IsAnyTrustedDriveAvailable() return " + driveAvailable);

            return driveAvailable;
        }

        /// <summary>
        /// Decides whether the setup wizard is needed and which drive it should target. It returns
        /// the negation of ret, and ret becomes true only when every drive is already initialized.
        /// So false means there is nothing to set up, and true means there is work. In that case
        /// deviceIDToAssociate names the single uninitialized drive, or is empty when there are
        /// several.
        /// </summary>
        public bool LaunchSEDWizard(out string deviceIDToAssociate)
        {
            bool ret = false;
            bool foundIncomplete = false;
            TrustedDriveManager trusteddrivemanager = null;
            deviceIDToAssociate = "";

            try
            {
                Trace.Write("TrustedDrive.LaunchSEDWizard() : deviceIDToAssociate:" + deviceIDToAssociate);

                trusteddrivemanager = new TrustedDriveManagerClass();
                ITrustedDrive trusteddrive;
                // With two or more drives the loop looks for uninitialized ones. Take three drives
                // [initialized, uninitialized A, initialized]: index 1 records A and sets
                // foundIncomplete, and at index 2 the last-drive test fails because
                // foundIncomplete is true, so the method returns true with A. With [uninitialized
                // A, uninitialized B, initialized], index 1 clears the ID and breaks, so the
                // method returns true with an empty ID.
                if (trusteddrivemanager.TrustedDriveCollection.Count > 1)
                {
                    for (int _i = 0; _i < trusteddrivemanager.TrustedDriveCollection.Count; _i++)
                    {
                        trusteddrive = trusteddrivemanager.TrustedDriveCollection[_i];
                        if (trusteddrive.IsInitialized == false)
                        {
                            // The first uninitialized drive found is kept. The continue skips the
                            // last-drive test for that index, so an uninitialized last drive can
                            // never set ret.
                            if (!foundIncomplete)    // reset deviceid so that we should associate latest available device
                            {
                                deviceIDToAssociate = trusteddrive.DeviceId;
                                foundIncomplete = true;
                                continue;
                            }
                            else
                            {
                                // A second uninitialized drive means there is no single target.
                                // The ID is emptied and the scan stops, so ret stays false and the
                                // method returns true with no drive named.
                                deviceIDToAssociate = "";
                                break;
                            }
                        }
                        else if ((_i == (trusteddrivemanager.TrustedDriveCollection.Count - 1)) && !foundIncomplete)
                        {
                            // Reached only at the last index, when the last drive is initialized
                            // and no uninitialized drive was seen earlier. When every drive is
                            // initialized, this is the path that makes the method return false.
                            ret = true;
                        }
                    }
                }
                else
                {
                    // With zero drives the method returns false at once, meaning no wizard.
                    if (trusteddrivemanager.TrustedDriveCollection.Count == 0)
                        return false;

                    // With exactly one drive, an initialized drive means no wizard. An
                    // uninitialized one becomes the target through its device ID.
                    trusteddrive = trusteddrivemanager.TrustedDriveCollection[0];
                    if (trusteddrive.IsInitialized == true)
                        ret = true;
                    else
                        deviceIDToAssociate = trusteddrive.DeviceId;
                }
            }
            catch (COMException exception)
            {
                // After either exception ret stays false, so the method still returns true.
                // deviceIDToAssociate then holds whatever it held at the point of failure, which
                // is empty if no drive had been examined yet.
                Trace.Write("Common.LaunchSEDWizard() : Failure (COM exception occurred): " + exception.ErrorCode.ToString("x"));
                ElviRio.WLogger.TDMLogError("Common.LaunchSEDWizard(): Failure (COM exception occurred): " + exception.ErrorCode.ToString("x"));
            }
            catch (Exception ex)
            {
                Trace.Write("Common.LaunchSEDWizard() : Failure (Unhandled exception occurred): " + ex.Message + ex.StackTrace);
                ElviRio.WLogger.TDMLogError("Common.LaunchSEDWizard(): Failure (Unhandled exception occurred): " + ex.Message + ex.StackTrace);
            }

            if (trusteddrivemanager != null && Marshal.IsComObject(trusteddrivemanager))
                Marshal.ReleaseComObject(trusteddrivemanager);

            return !ret;
        }
        //for change password
        public bool CheckPasswordComplexity(string domain, string passwordFieldPassword, bool IsS3, out Helper.ErrorHandler errorReport)
        {
            // Asks the manager's AccountService whether the password meets the complexity rules
            // for the given domain, passing IsS3 through unchanged. A non-compliant password is a
            // normal outcome: false plus a PwdComplexity report. Exceptions give false plus a
            // COMException or Exception report, both with the PasswordComplexity detail.
            errorReport = Helper.ErrorHandler.EmptyReport;

            Trace.Write("TrustedDrive.CheckPasswordComplexity() : domain:" + domain + " IsS3:" + IsS3);
            TrustedDriveManager trusteddrivemanager = null;
            bool Compliant = false;
            try
            {
                if (trusteddrivemanager != null && Marshal.IsComObject(trusteddrivemanager))
                    Marshal.ReleaseComObject(trusteddrivemanager);
                trusteddrivemanager = new TrustedDriveManagerClass();

                // The service is looked up by name and cast to IAccountService. If the manager
                // does not know the name, or the object lacks that interface, the failure happens
                // here or at the next call and is caught below.
                IAccountService pa = (IAccountService)trusteddrivemanager.get_Service("AccountService");

                // The bool returned here is the only sign of compliance. The method sets Compliant
                // only in the else branch, so the report and the return value always agree on this
                // path.
                if (!pa.CheckPasswordComplexity(domain, passwordFieldPassword, IsS3))
                {
                    errorReport.GenerateSEDError(Helper.SEDErrorCause.PwdComplexity);
                    Trace.Write("TrustedDrive.CheckPasswordComplexity() : Failure (Specified password did not meet complexity requirements).");
                    ElviRio.WLogger.TDMLogError("Failure (Specified password did not meet complexity requirements).");
                }
                else
                {
                    Trace.Write("DiskEncryptionChangeUserSetPassword.IsDataValid() : Success");
                    Compliant = true;
                    ElviRio.WLogger.TDMLogInfo("Success");
                }
            }
            catch (COMException exception)
            {
                Trace.Write("TrustedDrive.CheckPasswordComplexity() : Failure (COM exception occurred during password complexity check): " + exception.ErrorCode.ToString("x"));
                ElviRio.WLogger.TDMLogError("Failure (COM exception occurred during password complexity check): " + exception.ErrorCode.ToString("x"));
                errorReport.GenerateSEDError(Helper.SEDErrorCause.COMException, "PasswordComplexity");
            }
            catch (Exception ex)
            {
                errorReport.GenerateSEDError(Helper.SEDErrorCause.Exception, "PasswordComplexity");

                Trace.Write("TrustedDrive.CheckPasswordComplexity() : Failure (Unhandled exception occurred while checking password complexity): " + ex.Message + ex.StackTrace);
                ElviRio.WLogger.TDMLogError("Failure (Unhandled exception occurred while checking password complexity): " + ex.Message + ex.StackTrace);
            }

            if (trusteddrivemanager != null && Marshal.IsComObject(trusteddrivemanager))
                Marshal.ReleaseComObject(trusteddrivemanager);

            return Compliant;
        }

        /// <summary>
        /// Scans the drive's users, administrator included, for an entry that matches both user
        /// name and domain without regard to case, and stops at the first hit. A hit gives true
        /// plus a UserExists report. An exception gives false plus an Exception report, so a caller
        /// that checks only the bool would treat a failed lookup as "no such user".
        /// </summary>
        public bool UserExists(string newUserName, string newUserDomain, string DriveDeviceId, out Helper.ErrorHandler errorReport)
        {
            errorReport = Helper.ErrorHandler.EmptyReport;

            TrustedDriveManager trusteddrivemanager = null;
            Trace.Write("TrustedDrive.UserExists() : newUserName:" + newUserName + " newUserDomain:" + newUserDomain + " DriveDeviceId:" + DriveDeviceId);
            bool Exists = false;
            try
            {
                trusteddrivemanager = new TrustedDriveManagerClass();

                // The drive is looked up by device ID before the loop. A bad ID fails here, and
                // the catch turns that into false with an Exception report.
                ITrustedDrive TrustedDrive = trusteddrivemanager.TrustedDriveCollection[DriveDeviceId];

                for (int i = 0; i < TrustedDrive.DriveUsers.Count; i++)
                {
                    // Comparison ignores case under the current culture, so "Domain"/"Bob" matches
                    // "DOMAIN"/"bob". Both parts must match on the same user entry; a name from
                    // one user and a domain from another do not count.
                    if (string.Compare(newUserName, TrustedDrive.DriveUsers[i].UserName, true) == 0 && string.Compare(newUserDomain, TrustedDrive.DriveUsers[i].DomainName, true) == 0)
                    {
                        errorReport.GenerateSEDError(Helper.SEDErrorCause.UserExists);

                        Trace.Write("TrustedDrive.UserExists() : Failure (Drive User already exists): " + newUserDomain + "\\" + newUserName);
                        ElviRio.WLogger.TDMLogError("Failure (Drive User already exists): " + newUserDomain + "\\" + newUserName);

                        Exists = true;
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                errorReport.GenerateSEDError(Helper.SEDErrorCause.Exception, "UserExists");

                Trace.Write("TrustedDrive.UserExists() : Failure (Unhandled exception occurred): " + ex.Message + ex.StackTrace);
                ElviRio.WLogger.TDMLogError("Failure (Unhandled exception occurred): " + ex.Message + ex.StackTrace);
            }

            if (trusteddrivemanager != null && Marshal.IsComObject(trusteddrivemanager))
                Marshal.ReleaseComObject(trusteddrivemanager);

            return Exists;
        }

        /// <summary>
        /// Delegates to AccountService.IsPlatformAdmin, passing domain and then name in the same
        /// order this method takes them. A user without admin rights gives false with a NotAdmin
        /// report. An exception gives false with an Exception report carrying the HasAdminRights
        /// detail.
        /// </summary>
        public bool HasAdminRights(string newUserDomain, string newUserName, out Helper.ErrorHandler errorReport)
        {
            errorReport = Helper.ErrorHandler.EmptyReport;

            TrustedDriveManager trusteddrivemanager = null;
            Trace.Write("TrustedDrive.HasAdminRights() : newUserDomain:" + newUserDomain + " newUserName:" + newUserName);
            bool Admin = false;
            try
            {
                trusteddrivemanager = new TrustedDriveManagerClass();
                IAccountService pa = (IAccountService)trusteddrivemanager.get_Service("AccountService");

                // The account service answers for the platform, not for any drive, so no device ID
                // is needed here.
                if (!pa.IsPlatformAdmin(newUserDomain, newUserName))
                {
                    errorReport.GenerateSEDError(Helper.SEDErrorCause.NotAdmin);

                    Trace.Write("TrustedDrive.HasAdminRights() : Failure (specified user does NOT have admin right)s: " + newUserDomain + @"\" + newUserName);
                    ElviRio.WLogger.TDMLogError("Failure (specified user does NOT have admin right)s: " + newUserDomain + @"\" + newUserName);
                }
                else
                {
                    Admin = true;
                    Trace.Write("TrustedDrive.HasAdminRights() : Success (specified user DOES have admin rights):" + newUserDomain + @"\" + newUserName);
                    ElviRio.WLogger.TDMLogInfo("Success (specified user DOES have admin rights):" + newUserDomain + @"\" + newUserName);
                }
            }
            catch (Exception ex)
            {
                errorReport.GenerateSEDError(Helper.SEDErrorCause.Exception, "HasAdminRights");

                Trace.Write("TrustedDrive.HasAdminRights() : Failure (Unhandled exception occurred): " + ex.Message + ex.StackTrace);
                ElviRio.WLogger.TDMLogError("Failure (Unhandled exception occurred): " + ex.Message + ex.StackTrace);
            }

            if (trusteddrivemanager != null && Marshal.IsComObject(trusteddrivemanager))
                Marshal.ReleaseComObject(trusteddrivemanager);

            return Admin;
        }
        //for change SED Admin Password
        public bool ChangeAdmin(string oldAdminDomain, string oldAdminUsername, string oldAdminPassword, string newAdminDomain, string newAdminUsername, string newAdminPassword, string driveSN, string DriveDeviceId, out Helper.ErrorHandler errorReport)
        {
            // Replaces the drive administrator. Both the old and the new admin become full
            // credentials (domain, name, password) and are passed to ChangeAdminAccount in
            // old-then-new order. driveSN appears only in trace and log text. COM and other
            // failures are both reported with the ChangeAdmin detail, with no separate case for a
            // wrong old password.
            errorReport = Helper.ErrorHandler.EmptyReport;

            TrustedDriveManager trusteddrivemanager = null;
            Trace.Write("TrustedDrive.ChangeAdmin() : DriveDeviceId:" + DriveDeviceId + " oldAdminDomain:" + oldAdminDomain + " oldAdminUsername:" + oldAdminUsername);
            Trace.Write("TrustedDrive.ChangeAdmin() : newAdminUsername:" + newAdminUsername + " driveSN:" + driveSN);
            bool ret = false;
            try
            {
                trusteddrivemanager = new TrustedDriveManagerClass();
                // The drive is looked up before either credential is built, so a bad device ID
                // fails before any password is handled.
                ITrustedDrive TrustedDrive = trusteddrivemanager.TrustedDriveCollection[DriveDeviceId];
                IDriveUserCredential oldAdminUserCredential = Helper.DriveHelper.CreateUserCredential(oldAdminDomain, oldAdminUsername, oldAdminPassword);
                IDriveUserCredential newAdminUserCredential = Helper.DriveHelper.CreateUserCredential(newAdminDomain, newAdminUsername, newAdminPassword);

                TrustedDrive.ChangeAdminAccount(oldAdminUserCredential, newAdminUserCredential);

                Trace.Write("TrustedDrive.ChangeAdmin() : Success (SED Administrator of SED w/ SN " + driveSN + " changed from " +
                    oldAdminDomain + @"\" + oldAdminUsername + " to " + newAdminDomain + @"\" + newAdminUsername + ")");
                ElviRio.WLogger.TDMLogInfo("Success (SED Administrator of SED w/ SN " + driveSN + " changed from " +
                    oldAdminDomain + @"\" + oldAdminUsername + " to " + newAdminDomain + @"\" + newAdminUsername + ")");

                ret = true;

            }
            catch (COMException exception)
            {
                Trace.Write("TrustedDrive.ChangeAdmin() : COM exception occurred: " + exception.ErrorCode.ToString("x"));
                ElviRio.WLogger.TDMLogError("COM exception occurred: " + exception.ErrorCode.ToString("x"));
                errorReport.GenerateSEDError(Helper.SEDErrorCause.COMException, "ChangeAdmin");

            }
            catch (Exception ex)
            {
                Trace.Write("TrustedDrive.ChangeAdmin() : Unhandled exception occurred: " + ex.Message + ex.StackTrace);
                ElviRio.WLogger.TDMLogError("Unhandled exception occurred: " + ex.Message + ex.StackTrace);
                errorReport.GenerateSEDError(Helper.SEDErrorCause.Exception, "ChangeAdmin");
            }

            if (trusteddrivemanager != null && Marshal.IsComObject(trusteddrivemanager))
                Marshal.ReleaseComObject(trusteddrivemanager);

            return ret;
        }

        /// <summary>
        /// Stamps the drive's last-backup time through SetLastBackupTime, authenticating with the
        /// given admin domain, name and password. SetupEncryption calls it right after MakeBackup
        /// succeeds. Its parameters run domain, user, password, device ID, unlike MakeBackup's. It
        /// returns true only when SetLastBackupTime returns without throwing.
        /// </summary>
        public bool RecordBackupTime(string DriveDomainName, string DriveUserName, string newDriveAdminPwd, string DriveDeviceId, out Helper.ErrorHandler errorReport)
        {
            errorReport = Helper.ErrorHandler.EmptyReport;

            Trace.Write("TrustedDrive.RecordBackupTime() : DriveDeviceId:" + DriveDeviceId + " DriveDomainName:" + DriveDomainName + " DriveUserName:" + DriveUserName);

            bool isasuccess = false;
            try
            {
                TrustedDriveManager trusteddrivemanager = new TrustedDriveManagerClass();
                ITrustedDrive _TrustedDrive = trusteddrivemanager.TrustedDriveCollection[DriveDeviceId];
                // The credential must hold the drive admin's password for the stamp to be
                // accepted; a rejection arrives as a COMException and is reported with the
                // RecordBackupTime detail.
                IDriveUserCredential newcredential = Helper.DriveHelper.CreateUserCredential(DriveDomainName, DriveUserName, newDriveAdminPwd);
                _TrustedDrive.SetLastBackupTime(newcredential);
                if (trusteddrivemanager != null && Marshal.IsComObject(trusteddrivemanager))
                    Marshal.ReleaseComObject(trusteddrivemanager);

                Trace.Write("TrustedDrive.RecordBackupTime() : Success");
                ElviRio.WLogger.TDMLogInfo("Success");

                isasuccess = true;
            }
            catch (COMException exception)
            {
                Trace.Write("TrustedDrive.RecordBackupTime() : Failure (COM exception occurred): " + exception.ErrorCode.ToString("x"));
                ElviRio.WLogger.TDMLogError("Failure (COM exception occurred): " + exception.ErrorCode.ToString("x"));
                errorReport.GenerateSEDError(Helper.SEDErrorCause.COMException, "RecordBackupTime");
            }
            catch (Exception ex)
            {
                Trace.Write("TrustedDrive.RecordBackupTime() : Failure (Unhandled exception occurred): " + ex.Message + ex.StackTrace);
                ElviRio.WLogger.TDMLogError("Failure (Unhandled exception occurred): " + ex.Message + ex.StackTrace);
                errorReport.GenerateSEDError(Helper.SEDErrorCause.Exception, "RecordBackupTime");
            }

            return isasuccess;
        }

        /// <summary>
        /// Performs the same validation as VerifySEDAdminPassword, but the credential is built from
        /// whatever domain and user the caller supplies, not from the stored admin. The HRESULT
        /// mapping is the same: InvalidPassword, LockedOut, or otherwise a bare COMException
        /// report.
        /// </summary>
        public bool Validate(string domain, string loggedUser, string Password, string DriveDeviceId, out Helper.ErrorHandler errorReport)
        {
            Trace.Write("TrustedDrive.Validate() : DriveDeviceId:" + DriveDeviceId + " domain:" + domain + " loggedUser:" + loggedUser);

            TrustedDriveManager trusteddrivemanager = null;
            bool validate = false;
            errorReport = Helper.ErrorHandler.EmptyReport;

            try
            {
                trusteddrivemanager = new TrustedDriveManagerClass();
                ITrustedDrive tdrive = trusteddrivemanager.TrustedDriveCollection[DriveDeviceId];
                IDriveUserCredential cred = Helper.DriveHelper.CreateUserCredential(domain, loggedUser, Password);
                // Success is shown only by Validate returning. The catch blocks below take any
                // thrown result as a failed validation.
                tdrive.Validate(cred);
                Trace.Write("TrustedDrive.Validate() : Successful:");
                validate = true;
            }
            catch (COMException exception)
            {
                if (exception.ErrorCode.ToString("x").Equals("8004050c"))
                {
                    Trace.Write("TrustedDrive.Validate() : Failure (Specified Drive Admin login info is invalid)");
                    ElviRio.WLogger.TDMLogError("Failure (Specified Drive Admin login info is invalid)");
                    errorReport.GenerateSEDError(Helper.SEDErrorCause.COMException, "InvalidPassword");
                }
                else if (exception.ErrorCode.ToString("x").Equals("80040506"))
                {
                    Trace.Write("TrustedDrive.Validate() : Failure (Drive locked out due to too many invalid password attempts)");
                    ElviRio.WLogger.TDMLogError("Failure (Drive locked out due to too many invalid password attempts)");
                    errorReport.GenerateSEDError(Helper.SEDErrorCause.COMException, "LockedOut");
                }
                else
                {
                    Trace.Write("TrustedDrive.Validate() : Failure (COM Exception occurred while validating): " + exception.ErrorCode.ToString("x"));
                    ElviRio.WLogger.TDMLogError("Failure (COM Exception occurred while validating): " + exception.ErrorCode.ToString("x"));
                    errorReport.GenerateSEDError(Helper.SEDErrorCause.COMException);
                }
            }
            catch (Exception ex)
            {
                Trace.Write("TrustedDrive.Validate() : Failure (Unhandled Exception occurred while validating): " + ex.Message + ex.StackTrace);
                ElviRio.WLogger.TDMLogError("Failure (Unhandled Exception occurred while validating): " + ex.Message + ex.StackTrace);
                errorReport.GenerateSEDError(Helper.SEDErrorCause.Exception);
            }

            if (trusteddrivemanager != null && Marshal.IsComObject(trusteddrivemanager))
                System.Runtime.InteropServices.Marshal.ReleaseComObject(trusteddrivemanager);

            return validate;
        }

        /// <summary>
        /// Tells whether selectedDrive is one of the drive letters the device reports. Any
        /// exception, including one caused by a null selectedDrive, gives false with nothing
        /// logged.
        /// </summary>
        public bool IsCurrentDrive(string DriveDeviceId, string selectedDrive)
        {
            Trace.Write("TrustedDrive.IsCurrentDrive() : DriveDeviceId:" + DriveDeviceId + "selectedDrive" + selectedDrive);
            bool bIsCurrentDrive = false;
            try
            {
                TrustedDriveManager tdm = new TrustedDriveManagerClass();

                ITrustedDrive TrustedDrive = tdm.TrustedDriveCollection[DriveDeviceId];
                string[] driveLetters = TrustedDrive.DriveLetters;
                // Array.IndexOf compares exactly, which is why both the upper- and lower-case
                // forms are tried: "d" finds either "D" or "d" in DriveLetters.
                if (Array.IndexOf(driveLetters, selectedDrive.ToUpper()) >= 0 || Array.IndexOf(driveLetters, selectedDrive.ToLower()) >= 0)
                {
                    bIsCurrentDrive = true;
                }
                else
                {

                    bIsCurrentDrive = false;
                }
                if (tdm != null && Marshal.IsComObject(tdm))
                    Marshal.ReleaseComObject(tdm);

            }
            catch (Exception) { }

            return bIsCurrentDrive;
        }

        /// <summary>
        /// Resets a drive user's credentials under administrator authority. The admin credential
        /// authorizes the change, the selected user's credential carries the supplied password, and
        /// resetRequired is passed to ResetCredentials unchanged. The drive must be initialized; if
        /// it is not, a plain Exception is thrown inside the try and reported as Exception with the
        /// ChangePassword detail.
        /// </summary>
        public bool ChangePassword(bool resetRequired, string DriveDeviceId, string DriveDomainName, string DriveAdminName, string DrivePassword, string SelectedDomainName, string SelectedUserName, string Password, out Helper.ErrorHandler errorReport)
        {
            bool changed = false;
            errorReport = Helper.ErrorHandler.EmptyReport;

            TrustedDriveManager tdm = null;

            try
            {
                Trace.Write("TrustedDrive.ChangePassword() : DriveDeviceId:" + DriveDeviceId + "DriveDomainName" + DriveDomainName + "DriveAdminName" + DriveAdminName);
                Trace.Write("TrustedDrive.ChangePassword() : SelectedDomainName:" + SelectedDomainName + "SelectedUserName" + SelectedUserName);
                tdm = new TrustedDriveManagerClass();
                ITrustedDrive TrustedDrive = tdm.TrustedDriveCollection[DriveDeviceId];
                // Checked before any credential is built, so an uninitialized drive never receives
                // the passwords.
                if (TrustedDrive.IsInitialized == false)
                    throw new Exception("Exception thrown in TrustedDrive::ChangePassword: the drive is not initialized.");

                // Two credentials in a fixed order: the first authorizes the reset, the second
                // names the user and carries the password to set. The fourth ResetCredentials
                // argument is null, as in AddUser.
                IDriveUserCredential cred = Helper.DriveHelper.CreateUserCredential(DriveDomainName, DriveAdminName, DrivePassword);
                IDriveUserCredential credu = Helper.DriveHelper.CreateUserCredential(SelectedDomainName, SelectedUserName, Password);

                TrustedDrive.ResetCredentials(cred, credu, resetRequired, null);
                changed = true;
                Trace.Write("TrustedDrive.ChangePassword() : Success (Changed password for Drive User " + SelectedDomainName + @"\" + SelectedUserName + ")");
                ElviRio.WLogger.TDMLogInfo("Success (Changed password for Drive User " + SelectedDomainName + @"\" + SelectedUserName + ")");
            }
            catch (COMException exception)
            {
                Trace.Write("TrustedDrive.ChangePassword() : Failure (COM Exception occurred during password change): " + exception.ErrorCode.ToString("x"));
                ElviRio.WLogger.TDMLogError("Failure (COM Exception occurred during password change): " + exception.ErrorCode.ToString("x"));
                errorReport.GenerateSEDError(Helper.SEDErrorCause.COMException, "ChangePassword");
            }
            catch (Exception ex)
            {
                Trace.Write("TrustedDrive.ChangePassword() : Failure (Unhandled Exception occurred during password change): " + ex.Message + ex.StackTrace);
                ElviRio.WLogger.TDMLogError("Failure (Unhandled Exception occurred during password change): " + ex.Message + ex.StackTrace);
                errorReport.GenerateSEDError(Helper.SEDErrorCause.Exception, "ChangePassword");
            }

            if (tdm != null && Marshal.IsComObject(tdm))
                Marshal.ReleaseComObject(tdm);

            return changed;
        }

        /// <summary>
        /// Builds one Helper.DriveInfo per drive in collection order, so DriveList[i] describes
        /// TrustedDriveCollection[i]. Admin and user lists are filled only for initialized drives.
        /// DriveList is always a new list, even on failure. Exceptions are logged and stop the
        /// scan, and the list keeps whatever was built up to that point.
        /// </summary>
        public void PopulateDriveList(out List<Helper.DriveInfo> DriveList)
        {
            DriveList = new List<Helper.DriveInfo>();
            TrustedDriveManager tdm = null;
            try
            {
                tdm = new TrustedDriveManagerClass();

                // Each pass reads Count and indexes the collection by position, so the list order
                // matches the manager's enumeration order at the time of the call.
                for (int _i = 0; _i < tdm.TrustedDriveCollection.Count; _i++)
                {
                    Helper.DriveInfo DI = new Helper.DriveInfo();
                    // The entry is added before any field is read. A failure while reading one
                    // drive therefore leaves that drive in the list partly filled, and the drives
                    // after it are missing.
                    DriveList.Add(DI);
                    ITrustedDrive trusteddrive = tdm.TrustedDriveCollection[_i];

                    // Several values come from the untyped Properties bag and are cast directly. A
                    // missing key, or a value of another type, throws and ends the scan for every
                    // later drive.
                    DriveList[_i].IsBootDrive = (bool)trusteddrive.Properties["IsBootDrive"];
                    DriveList[_i].m_deviceId = trusteddrive.DeviceId;
                    DriveList[_i].DriveLetters = trusteddrive.DriveLetters;
                    // IsSSOEnabled records whether the SSOEnabled property can be set, not its
                    // current value.
                    DriveList[_i].IsSSOEnabled = trusteddrive.IsPropertySettable("SSOEnabled");
                    DriveList[_i].SerialNumber = trusteddrive.SerialNumber;
                    DriveList[_i].IsInitialized = trusteddrive.IsInitialized;
                    DriveList[_i].RemotelyManaged = trusteddrive.IsRemotelyManaged;
                    DriveList[_i].IsWps = (bool)trusteddrive.Properties["WPSEnabled"];
                    DriveList[_i].IsLocked = trusteddrive.IsLocked;
                    DriveList[_i].isS3 = (bool)trusteddrive.Properties["S3Enabled"];
                    DriveList[_i].isSecurityEnabled = trusteddrive.IsSecurityEnabled;
                    DriveList[_i].isRlu = (bool)trusteddrive.Properties["CacheLastUser"];
                    DriveList[_i].isUsernameTabbing = (bool)trusteddrive.Properties["PrebootTabbing"];

                    DriveList[_i].driveModelNumber = trusteddrive.ModelNumber;
                    DriveList[_i].driveFirmwareVersion = (string)trusteddrive.Properties["FirmwareRevision"];
                    DriveList[_i].driveSecurityFirmwareVersion = (string)trusteddrive.Properties["SecurityFirmwareRevision"];
                    DriveList[_i].driveLayout = (string)trusteddrive.Properties["DriveLayout"];

                    // Read from the Common policy folder (first argument false), once per drive,
                    // even though the value is the same for every drive in one call.
                    DriveList[_i].disableLocalTDMManagement = GetBoolPolicyFromRegistry(false, "DisableLocalTDManagement", false);

                    // DriveAdmin and DriveUsers are read only for initialized drives. For an
                    // uninitialized drive those DriveInfo fields keep whatever the DriveInfo
                    // constructor gave them.
                    if (trusteddrive.IsInitialized == true)
                    {
                        DriveList[_i].AdminUser = trusteddrive.DriveAdmin.UserName;
                        DriveList[_i].AdminDomain = trusteddrive.DriveAdmin.DomainName;
                        DriveList[_i].AdminSID = trusteddrive.DriveAdmin.UserSid;

                        // The three user lists are appended in step, so index j in the domain,
                        // name and SID lists refers to the same drive user. If the drive includes
                        // its administrator among DriveUsers, the administrator appears here too.
                        for (int _j = 0; _j < trusteddrive.DriveUsers.Count; _j++)
                        {
                            DriveList[_i].driveUserDomainList.Add(trusteddrive.DriveUsers[_j].DomainName);
                            DriveList[_i].driveUserNameList.Add(trusteddrive.DriveUsers[_j].UserName);
                            DriveList[_i].driveUserSidList.Add(trusteddrive.DriveUsers[_j].UserSid);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.Write("TrustedDrive.PopulateDriveList() : Failure (Unhandled Exception occurred while observing drive users): " + ex.Message + ex.StackTrace);
                ElviRio.WLogger.TDMLogError("Failure (Unhandled Exception occurred while observing drive users): " + ex.Message + ex.StackTrace);
            }

            if (tdm != null && Marshal.IsComObject(tdm))
                Marshal.ReleaseComObject(tdm);
        }

        /// <summary>
        /// Fills a caller-supplied DriveInfo for one device, with the same fields and casts as
        /// PopulateDriveList. It returns false on any exception, leaving in place whatever fields
        /// were assigned before the failure, and returns true otherwise.
        /// </summary>
        public bool PopulateDriveInfo(string DriveDeviceId, ref Helper.DriveInfo DriveInfo)
        {
            TrustedDriveManager tdm = null;

            try
            {
                tdm = new TrustedDriveManagerClass();
                Trace.Write("TrustedDrive.PopulateDriveInfo() : DriveDeviceId:" + DriveDeviceId);

                // A bad device ID fails here, before any field of DriveInfo has changed.
                ITrustedDrive trusteddrive = tdm.TrustedDriveCollection[DriveDeviceId];

                DriveInfo.IsBootDrive = (bool)trusteddrive.Properties["IsBootDrive"];
                DriveInfo.m_deviceId = trusteddrive.DeviceId;
                DriveInfo.DriveLetters = trusteddrive.DriveLetters;
                DriveInfo.IsSSOEnabled = trusteddrive.IsPropertySettable("SSOEnabled");
                DriveInfo.SerialNumber = trusteddrive.SerialNumber;
                DriveInfo.IsInitialized = trusteddrive.IsInitialized;
                DriveInfo.RemotelyManaged = trusteddrive.IsRemotelyManaged;
                DriveInfo.IsWps = (bool)trusteddrive.Properties["WPSEnabled"];
                DriveInfo.IsLocked = trusteddrive.IsLocked;
                DriveInfo.isS3 = (bool)trusteddrive.Properties["S3Enabled"];
                DriveInfo.isSecurityEnabled = trusteddrive.IsSecurityEnabled;
                DriveInfo.isRlu = (bool)trusteddrive.Properties["CacheLastUser"];
                DriveInfo.isUsernameTabbing = (bool)trusteddrive.Properties["PrebootTabbing"];

                DriveInfo.driveModelNumber = trusteddrive.ModelNumber;
                DriveInfo.driveFirmwareVersion = (string)trusteddrive.Properties["FirmwareRevision"];
                DriveInfo.driveSecurityFirmwareVersion = (string)trusteddrive.Properties["SecurityFirmwareRevision"];
                DriveInfo.driveLayout = (string)trusteddrive.Properties["DriveLayout"];

                DriveInfo.disableLocalTDMManagement = GetBoolPolicyFromRegistry(false, "DisableLocalTDManagement", false);

                // Admin and user details exist only on initialized drives. For any other drive
                // those fields are left as the caller passed them.
                if (trusteddrive.IsInitialized == true)
                {
                    DriveInfo.AdminUser = trusteddrive.DriveAdmin.UserName;
                    DriveInfo.AdminDomain = trusteddrive.DriveAdmin.DomainName;
                    DriveInfo.AdminSID = trusteddrive.DriveAdmin.UserSid;

                    DriveInfo.AdminSID = trusteddrive.DriveAdmin.UserSid;

                    IDriveUserCollection users = trusteddrive.DriveUsers;
                    // Only the SID list is cleared before it is refilled. The name and domain
                    // lists are appended to as they stand, so they stay in step with the SID list
                    // only if they start out empty.
                    DriveInfo.driveUserSidList.Clear();
                    for (int j = 0; j < users.Count; j++)
                    {
                        IDriveUserInfo currentUser = users[j];

                        DriveInfo.driveUserSidList.Add(currentUser.UserSid);
                        DriveInfo.driveUserNameList.Add(currentUser.UserName);
                        DriveInfo.driveUserDomainList.Add(currentUser.DomainName);
                    }
                }
                if (tdm != null && Marshal.IsComObject(tdm))
                    Marshal.ReleaseComObject(tdm);
            }
            catch (Exception) { return false; }

            // The trace depends on DriveInfo's ToString; nothing here formats its fields.
            Trace.Write("TrustedDrive.PopulateDriveInfo() : DriveInfo:" + DriveInfo);

            return true;
        }

        public bool IsSEDUserPresent(string DriveDeviceId, ref List<string> DriveUserList)
        {
            bool ret = false;
            Trace.Write("TrustedDrive.IsSEDUserPresent() : DriveDeviceId:" + DriveDeviceId);
            TrustedDriveManager tdm = null;

            try
            {
                tdm = new TrustedDriveManagerClass();

                ITrustedDrive d = tdm.TrustedDriveCollection[DriveDeviceId];
                IDriveUserCollection users = d.DriveUsers;
                // Cleared right before filling, so on success the list holds only this drive's
                // non-admin users.
                DriveUserList.Clear();

                for (int i = 0; i < users.Count; i++)
                {
                    IDriveUserInfo currentUser = users[i];

                    // The administrator is recognized by SID using the string != operator, which
                    // compares ordinally and with case. The admin's SID is read again from the
                    // drive on every pass.
                    if (currentUser.UserSid != d.DriveAdmin.UserSid)
                    {
                        if (currentUser == null) { }
                        else
                        {
                            DriveUserList.Add(currentUser.DomainName + @"\" + currentUser.UserName);
                            ret = true;
                        }
                    }
                }
            }
            catch (COMException comException)
            {
                Trace.Write("TrustedDrive.IsSEDUserPresent() : Failure (COM Exception occurred while observing drive users): " + comException.ErrorCode.ToString("x"));
                ElviRio.WLogger.TDMLogError("Failure (COM Exception occurred while observing drive users): " + comException.ErrorCode.ToString("x"));
            }
            catch (Exception ex)
            {
                Trace.Write("TrustedDrive.IsSEDUserPresent() : Failure (Unhandled Exception occurred while observing drive users): " + ex.Message + ex.StackTrace);
                ElviRio.WLogger.TDMLogError("Failure (Unhandled Exception occurred while observing drive users): " + ex.Message + ex.StackTrace);
            }

            if (tdm != null && Marshal.IsComObject(tdm))
                Marshal.ReleaseComObject(tdm);

            Trace.Write("TrustedDrive.IsSEDUserPresent() : ret:" + ret + "DriveUserList" + DriveUserList);
            return ret;
        }

        /// <summary>
        /// Short form of the overload above. It returns true at the first user whose SID differs
        /// from the administrator's, without building a list, and returns false when no such user
        /// exists or when any exception is caught.
        /// </summary>
        public bool IsSEDUserPresent(string DriveDeviceId)
        {
            bool ret = false;
            Trace.Write("TrustedDrive.AddUser() : DriveDeviceId:" + DriveDeviceId);
            TrustedDriveManager tdm = null;

            try
            {
                tdm = new TrustedDriveManagerClass();

                ITrustedDrive d = tdm.TrustedDriveCollection[DriveDeviceId];
                IDriveUserCollection users = d.DriveUsers;
                for (int i = 0; i < users.Count; i++)
                {
                    IDriveUserInfo currentUser = users[i];

                    // Same SID test as the list overload. The first non-admin user found ends the
                    // search at once.
                    if (currentUser.UserSid != d.DriveAdmin.UserSid)
                    {
                        if (currentUser == null) { }
                        else
                            return true;
                    }
                }
            }
            catch (COMException comException)
            {
                Trace.Write("TrustedDrive.IsSEDUserPresent() : Failure (COM Exception occurred while observing drive users): " + comException.ErrorCode.ToString("x"));
                ElviRio.WLogger.TDMLogError("Failure (COM Exception occurred while observing drive users): " + comException.ErrorCode.ToString("x"));
            }
            catch (Exception ex)
            {
                Trace.Write("TrustedDrive.IsSEDUserPresent() : Failure (Unhandled Exception occurred while observing drive users): " + ex.Message + ex.StackTrace);
                ElviRio.WLogger.TDMLogError("Failure (Unhandled Exception occurred while observing drive users): " + ex.Message + ex.StackTrace);
            }

            if (tdm != null && Marshal.IsComObject(tdm))
                Marshal.ReleaseComObject(tdm);

            Trace.Write("TrustedDrive.AddUser() : ret:" + ret);
            return ret;
        }

        /// <summary>
        /// Adds a new drive user. The administrator credential authorizes the change, the new
        /// user's credential carries that user's initial password, and resetRequired is passed to
        /// ITrustedDrive.AddUser. One HRESULT is reported with the MaxUsersReached detail; every
        /// other COM failure gets the AddUser detail.
        /// </summary>
        public bool AddUser(bool resetRequired, string newUserDomain, string newUserName, string driveAdminDomain, string driveAdminName, string deviceID, string driveAdminPwd, string newUserPwd, out Helper.ErrorHandler errorReport)
        {
            errorReport = Helper.ErrorHandler.EmptyReport;

            Trace.Write("TrustedDrive.AddUser() : DriveDomainName:" + newUserDomain + " DriveUserName:" + newUserName + " DriveAdminDomain:" + driveAdminDomain +
                " DriveAdminName:" + driveAdminName + " DriveDeviceId:" + deviceID);

            bool ret = false;
            TrustedDriveManager tdm = null;

            try
            {
                tdm = new TrustedDriveManagerClass();

                // The drive is fetched before the credentials are built, so a bad device ID fails
                // before either password is handled.
                ITrustedDrive trusteddrive = tdm.TrustedDriveCollection[deviceID];
                IDriveUserCredential cred = Helper.DriveHelper.CreateUserCredential(driveAdminDomain, driveAdminName, driveAdminPwd);
                IDriveUserCredential credu = Helper.DriveHelper.CreateUserCredential(newUserDomain, newUserName, newUserPwd);
                IActiveAgent _agent = (IActiveAgent)tdm.get_Service("ActiveAgent");

                // The admin credential comes first and the new user's credential second. The last
                // argument is null, as in ChangePassword's ResetCredentials call.
                trusteddrive.AddUser(cred, credu, resetRequired, null);
                ret = true;

                Trace.Write("TrustedDrive.AddUser() : Success (Added Drive User " + newUserDomain + "\\" + newUserName + ")");
                ElviRio.WLogger.TDMLogInfo("Success (Added Drive User " + newUserDomain + "\\" + newUserName + ")");
            }
            catch (COMException comException)
            {
                // Compared as lowercase hex, as explained in VerifySEDAdminPassword. The code's
                // own log text labels this value as the maximum number of users having been
                // reached.
                if (comException.ErrorCode.ToString("x").Equals("80040511"))
                {
                    Trace.Write("TrustedDrive.AddUser() : Failure (COM Exception while adding drive user: MAX USERS REACHED): " + comException.ErrorCode.ToString("x"));
                    ElviRio.WLogger.TDMLogError("Failure (COM Exception while adding drive user: MAX USERS REACHED): " + comException.ErrorCode.ToString("x"));
                    errorReport.GenerateSEDError(Helper.SEDErrorCause.COMException, "MaxUsersReached");
                }
                else
                {
                    Trace.Write("TrustedDrive.AddUser() : Failure (COM Exception while adding drive user): " + comException.ErrorCode.ToString("x"));
                    ElviRio.WLogger.TDMLogError("Failure (COM Exception while adding drive user): " + comException.ErrorCode.ToString("x"));
                    errorReport.GenerateSEDError(Helper.SEDErrorCause.COMException, "AddUser");
                }
            }
            catch (Exception ex)
            {
                Trace.Write("TrustedDrive.AddUser() : Failure (Unhandled Exception while adding drive user): " + ex.Message + ex.StackTrace);
                ElviRio.WLogger.TDMLogError("Failure (Unhandled Exception while adding drive user): " + ex.Message + ex.StackTrace);
                errorReport.GenerateSEDError(Helper.SEDErrorCause.Exception, "AddUser");

            }

            if (tdm != null && Marshal.IsComObject(tdm))
                Marshal.ReleaseComObject(tdm);

            return ret;
        }
        //Remove User starts from here
        public bool RemoveChosenUser(string DriveDeviceId, string DriveDomainName, string DriveAdminName, string DrivePassword, string SelectedDomainName, string SelectedUserName, out Helper.ErrorHandler errorReport)
        {
            // Deletes a drive user under administrator authority. Only the admin needs a password:
            // the user to remove is described by domain and name alone, through
            // CreateUserWithoutCredential. Success means DeleteUser returned; failures are
            // reported with the RemoveUser detail.
            errorReport = Helper.ErrorHandler.EmptyReport;

            Trace.Write("TrustedDrive.RemoveChosenUser() : DriveDomainName:" + DriveDomainName + " DriveAdminName:" + DriveAdminName + " DriveDeviceId:" + DriveDeviceId);
            Trace.Write("TrustedDrive.RemoveChosenUser() : SelectedDomainName:" + SelectedDomainName + " SelectedUserName:" + SelectedUserName);

            bool removedSuccess = false;
            TrustedDriveManager tdm = null;
            try
            {
                tdm = new TrustedDriveManagerClass();

                ITrustedDrive d = tdm.TrustedDriveCollection[DriveDeviceId];
                IDriveUserCredential cred = Helper.DriveHelper.CreateUserCredential(DriveDomainName, DriveAdminName, DrivePassword);
                IDriveUserCredential credu = Helper.DriveHelper.CreateUserWithoutCredential(SelectedDomainName, SelectedUserName);

                // The admin credential comes first and the target user second, the same order
                // AddUser uses.
                d.DeleteUser(cred, credu);
                Trace.Write("TrustedDrive.RemoveChosenUser() : Success (Removed Drive User " + SelectedDomainName + @"\" + SelectedUserName + ")");
                ElviRio.WLogger.TDMLogInfo("Success (Removed Drive User " + SelectedDomainName + @"\" + SelectedUserName + ")");
                removedSuccess = true;
            }
            catch (COMException exception)
            {
                Trace.Write("TrustedDrive.RemoveChosenUser() : Failure (COM Exception occurred): " + exception.ErrorCode.ToString("x"));
                ElviRio.WLogger.TDMLogError("Failure (COM Exception occurred): " + exception.ErrorCode.ToString("x"));
                errorReport.GenerateSEDError(Helper.SEDErrorCause.COMException, "RemoveUser");
            }
            catch (Exception ex)
            {
                Trace.Write("TrustedDrive.RemoveChosenUser() : Failure (Unhandled Exception occurred): " + ex.Message + ex.StackTrace);
                ElviRio.WLogger.TDMLogError("Failure (Unhandled Exception occurred): " + ex.Message + ex.StackTrace);
                errorReport.GenerateSEDError(Helper.SEDErrorCause.Exception, "RemoveUser");
            }

            if (tdm != null && Marshal.IsComObject(tdm))
                Marshal.ReleaseComObject(tdm);
            return removedSuccess;
        }

        //performs crypto erase
        public bool PerformCryptoErase(string DriveDeviceId, string DriveDomainName, string DriveAdminName, string DrivePassword, out Helper.ErrorHandler errorReport)
        {
            // Crypto-erases the drive with the administrator credential. Failures are reported
            // with no detail string, so a caller cannot tell a wrong password apart from other COM
            // errors here.
            errorReport = Helper.ErrorHandler.EmptyReport;

            Trace.Write("TrustedDrive.PerformCryptoErase() : DriveDomainName:" + DriveDomainName + " DriveAdminName:" + DriveAdminName + " DriveDeviceId:" + DriveDeviceId);
            TrustedDriveManager tdm = null;

            bool ret = false;

            try
            {
                tdm = new TrustedDriveManagerClass();
                ITrustedDrive _TrustedDrive = tdm.TrustedDriveCollection[DriveDeviceId];

                // The serial number is read before the erase, so the success messages can name the
                // drive afterwards.
                string pSerial = _TrustedDrive.SerialNumber;

                IDriveUserCredential cred = Helper.DriveHelper.CreateUserCredential(DriveDomainName, DriveAdminName, DrivePassword);
                _TrustedDrive.CryptoErase(cred);

                Trace.Write("TrustedDrive.PerformCryptoErase() : Successfully crypto-erased SED w/ SN " + pSerial);
                ElviRio.WLogger.TDMLogInfo("Successfully crypto-erased SED w/ SN " + pSerial);

                ret = true;
            }
            catch (COMException exception)
            {
                Trace.Write("TrustedDrive.PerformCryptoErase() : Failure (COM Exception occurred during crypto-erase): " + exception.ErrorCode.ToString("x"));
                ElviRio.WLogger.TDMLogError("Failure (COM Exception occurred during crypto-erase): " + exception.ErrorCode.ToString("x"));
                errorReport.GenerateSEDError(Helper.SEDErrorCause.COMException);
            }
            catch (Exception ex)
            {
                Trace.Write("TrustedDrive.PerformCryptoErase() : Failure (Unhandled Exception occurred during crypto-erase): " + ex.Message + ex.StackTrace);
                ElviRio.WLogger.TDMLogError("Failure (Unhandled Exception occurred during crypto-erase): " + ex.Message + ex.StackTrace);
                errorReport.GenerateSEDError(Helper.SEDErrorCause.Exception);
            }

            if (tdm != null && Marshal.IsComObject(tdm))
                Marshal.ReleaseComObject(tdm);
            return ret;
        }

        /// <summary>
        /// Uninitializes the drive with an admin identity that the caller supplies.
        /// ResetTrustedDrive makes the same Uninitialize call but reads the admin domain and name
        /// from the drive. Reports here carry no detail string.
        /// </summary>
        public bool DisableProtection(string DriveDomainName, string DriveAdminName, string DrivePassword, string DriveDeviceId, out Helper.ErrorHandler errorReport)
        {
            errorReport = Helper.ErrorHandler.EmptyReport;

            Trace.Write("TrustedDrive.DisableProtection() : DriveDomainName:" + DriveDomainName + " DriveAdminName:" + DriveAdminName + " DriveDeviceId:" + DriveDeviceId);

            bool ret = false;
            TrustedDriveManager tdm = null;

            try
            {
                tdm = new TrustedDriveManagerClass();
                ITrustedDrive _TrustedDrive = tdm.TrustedDriveCollection[DriveDeviceId];

                string pSerial = _TrustedDrive.SerialNumber;

                IDriveUserCredential cred = Helper.DriveHelper.CreateUserCredential(DriveDomainName, DriveAdminName, DrivePassword);
                // Success depends only on Uninitialize returning without an exception.
                _TrustedDrive.Uninitialize(cred);
                ret = true;

                if (tdm != null && Marshal.IsComObject(tdm))
                    Marshal.ReleaseComObject(tdm);

            }
            catch (COMException exception)
            {
                Trace.Write("TrustedDrive.DisableProtection() : Failure (COM Exception during uninit): " + exception.ErrorCode.ToString("x"));
                ElviRio.WLogger.TDMLogError("Failure (COM Exception during uninit): " + exception.ErrorCode.ToString("x"));
                errorReport.GenerateSEDError(Helper.SEDErrorCause.COMException);
            }
            catch (Exception ex)
            {
                Trace.Write("TrustedDrive.DisableProtection() : Failure (Unhandled Exception during uninit): " + ex.Message + ex.StackTrace);
                ElviRio.WLogger.TDMLogError("Failure (Unhandled Exception during uninit): " + ex.Message + ex.StackTrace);
                errorReport.GenerateSEDError(Helper.SEDErrorCause.Exception);
            }

            return ret;
        }
        //Encryption Setup starts from here
        public bool SetupEncryption(string DriveDeviceId, string DriveDomainName, string DriveAdminName, string DrivePassword, bool initSuccess, bool sso, bool s3, string backupPath, bool extendedUserAcct, short ALBE, short recoveryKeyLength, out Helper.ErrorHandler errorReport)
        {
            // Takes a drive through setup in a fixed order. It refuses if ATA security is on, then
            // runs Initialize with the chosen options, then EnableSecurity. It then sets
            // CacheLastUser when the drive allows it, and sets SSOEnabled and turns on secure
            // logon when requested and allowed. Last, it can write a backup file and record the
            // backup time. A failing stage makes the method return false, except the CacheLastUser
            // stage and the secure-logon step, which only record or log. The method returns true
            // only after every required stage has run.
            Trace.Write("TrustedDrive.SetupEncryption() : devid " + DriveDeviceId + " name" + DriveAdminName + " domain" + DriveDomainName + " backupPath " + backupPath);
            Trace.Write("TrustedDrive.SetupEncryption() : initSuccess:" + initSuccess + " sso:" + sso + " extendedUserAcct:" + extendedUserAcct
                + " ALBE:" + ALBE + " recoveryKeyLength:" + recoveryKeyLength);
            errorReport = Helper.ErrorHandler.EmptyReport;

            bool ret = false;
            TrustedDriveManager tdm = null;
            ITrustedDrive trusteddrive = null;
            IDriveUserCredential thecredential = null;
            string serialNumber = "";

            try
            {
                tdm = new TrustedDriveManagerClass();
                // A bad device ID fails here inside the first try, so it is reported with the
                // Initialize detail.
                trusteddrive = tdm.TrustedDriveCollection[DriveDeviceId];
                // Read before any change is made. When it is true the method returns at once with
                // an ATASecurityEnabled report, and the drive is left untouched.
                if ((bool)trusteddrive.Properties["ATASecurityEnabled"])
                {
                    WLogger.TDMLogInfo("TrustedDrive.SetupEncryption(): HDD password is set on " + DriveDeviceId + "! Bailing out.");
                    errorReport.GenerateSEDError(Helper.SEDErrorCause.ATASecurityEnabled);
                    return ret;
                }

                // One credential serves every later stage: Initialize, EnableSecurity, both
                // SetProperty calls, and indirectly the backup steps, which rebuild their own from
                // the same strings.
                thecredential = Helper.DriveHelper.CreateUserCredential(DriveDomainName, DriveAdminName, DrivePassword);
                serialNumber = trusteddrive.SerialNumber;

                // Options are built first and then passed to Initialize. The first option is fixed
                // at 0, and s3, extendedUserAcct, ALBE and recoveryKeyLength follow unchanged. The
                // sso flag is not an option; it is applied later as a drive property.
                InitializationOptions initoptions = new InitializationOptionsClass();
                //we set S3 here along with extended user accounts.
                initoptions.Initialize((short)0, s3, extendedUserAcct, ALBE, recoveryKeyLength);
                trusteddrive.Initialize(thecredential, initoptions);

                Trace.Write("TrustedDrive.SetupEncryption() : Successfully initialized SED w/ SN " + serialNumber);
                ElviRio.WLogger.TDMLogInfo("Successfully initialized SED w/ SN " + serialNumber);

                // Set only after Initialize returns; the check below reads it to decide whether to
                // continue to EnableSecurity.
                initSuccess = true;
            }
            catch (COMException exception)
            {
                Trace.Write("TrustedDrive.SetupEncryption() : Failure (COM exception occurred during init): " + exception.ErrorCode.ToString("x"));
                ElviRio.WLogger.TDMLogError("Failure (COM exception occurred during init): " + exception.ErrorCode.ToString("x"));
                errorReport.GenerateSEDError(Helper.SEDErrorCause.COMException, "Initialize");
            }
            catch (Exception ex)
            {
                Trace.Write("TrustedDrive.SetupEncryption() : Failure (Unhandled exception occurred during init): " + ex.Message + ex.StackTrace);
                ElviRio.WLogger.TDMLogError("Failure (Unhandled exception occurred during init): " + ex.Message + ex.StackTrace);
                errorReport.GenerateSEDError(Helper.SEDErrorCause.Exception, "Initialize");
            }

            // Stops before EnableSecurity when initialization did not complete. By then the report
            // already holds the Initialize detail from the catch blocks.
            if (!initSuccess)
            {
                if (tdm != null && Marshal.IsComObject(tdm))
                    Marshal.ReleaseComObject(tdm);
                return ret;
            }

            try
            {
                // This stage is judged by the report, not by a flag: the catch blocks fill the
                // report and the IsEmpty check below stops the method.
                trusteddrive.EnableSecurity(thecredential);

                Trace.Write("TrustedDrive.SetupEncryption() : Successfully enabled security on SED w/ SN " + serialNumber);
                ElviRio.WLogger.TDMLogInfo("Successfully enabled security on SED w/ SN " + serialNumber);
            }
            catch (COMException exception)
            {
                Trace.Write("TrustedDrive.SetupEncryption() : Failure (COM exception occurred during enabling security): " + exception.ErrorCode.ToString("x"));
                ElviRio.WLogger.TDMLogError("Failure (COM exception occurred during enabling security): " + exception.ErrorCode.ToString("x"));
                errorReport.GenerateSEDError(Helper.SEDErrorCause.COMException, "EnableSecurity");
            }
            catch (Exception ex)
            {
                Trace.Write("TrustedDrive.SetupEncryption() : Failure (Unhandled exception occurred during enabling security): " + ex.Message + ex.StackTrace);
                ElviRio.WLogger.TDMLogError("Failure (Unhandled exception occurred during enabling security): " + ex.Message + ex.StackTrace);
                errorReport.GenerateSEDError(Helper.SEDErrorCause.Exception, "EnableSecurity");
            }

            // Whatever was recorded so far ends setup here, with the manager released and false
            // returned.
            if (!errorReport.IsEmpty())
            {
                if (tdm != null && Marshal.IsComObject(tdm))
                    Marshal.ReleaseComObject(tdm);
                return ret;
            }

            // CacheLastUser is set to true whenever the drive allows it, whatever the parameters
            // say. A failure is recorded with the SetSSOProperty detail but does not return. It
            // stops the method only if the SSO stage below runs and its IsEmpty check sees the
            // recorded error.
            if (trusteddrive.IsPropertySettable("CacheLastUser") == true)
            {
                try
                {
                    trusteddrive.SetProperty(thecredential, "CacheLastUser", true);

                    Trace.Write("TrustedDrive.SetupEncryption() : Successfully set CLU=TRUE on SED w/ SN " + serialNumber);
                    ElviRio.WLogger.TDMLogInfo("Successfully set CLU=TRUE on SED w/ SN " + serialNumber);
                }
                catch (COMException exception)
                {
                    Trace.Write("TrustedDrive.SetupEncryption() : Failure (COM exception occurred during setting of CLU property): " + exception.ErrorCode.ToString("x"));
                    ElviRio.WLogger.TDMLogError("Failure (COM exception occurred during setting of CLU property): " + exception.ErrorCode.ToString("x"));
                    errorReport.GenerateSEDError(Helper.SEDErrorCause.COMException, "SetSSOProperty");
                }
                catch (Exception ex)
                {
                    Trace.Write("TrustedDrive.SetupEncryption() : Failure (Unhandled exception occurred during setting of CLU property): " + ex.Message + ex.StackTrace);
                    ElviRio.WLogger.TDMLogError("Failure (Unhandled exception occurred during setting of CLU property): " + ex.Message + ex.StackTrace);
                    errorReport.GenerateSEDError(Helper.SEDErrorCause.Exception, "SetSSOProperty");
                }

            }

            // SSOEnabled is set only when the drive allows it and the caller asked for sso.
            // Otherwise the stage is skipped and nothing is reported.
            if (trusteddrive.IsPropertySettable("SSOEnabled") == true)
            {
                if (sso == true)
                {
                    try
                    {
                        trusteddrive.SetProperty(thecredential, "SSOEnabled", true);

                        Trace.Write("TrustedDrive.SetupEncryption() : Successfully set SSO=TRUE on SED w/ SN " + serialNumber);
                        ElviRio.WLogger.TDMLogInfo("Successfully set SSO=TRUE on SED w/ SN " + serialNumber);
                    }
                    catch (COMException exception)
                    {
                        Trace.Write("TrustedDrive.SetupEncryption() : Failure (COM exception occurred during setting of SSO property): " + exception.ErrorCode.ToString("x"));
                        ElviRio.WLogger.TDMLogError("Failure (COM exception occurred during setting of SSO property): " + exception.ErrorCode.ToString("x"));
                        errorReport.GenerateSEDError(Helper.SEDErrorCause.COMException, "SetSSOProperty");
                    }
                    catch (Exception ex)
                    {
                        Trace.Write("TrustedDrive.SetupEncryption() : Failure (Unhandled exception occurred during setting of SSO property): " + ex.Message + ex.StackTrace);
                        ElviRio.WLogger.TDMLogError("Failure (Unhandled exception occurred during setting of SSO property): " + ex.Message + ex.StackTrace);
                        errorReport.GenerateSEDError(Helper.SEDErrorCause.Exception, "SetSSOProperty");
                    }

                    // Sees any error from this SSO attempt, and also any CacheLastUser error
                    // recorded above, since both use the same report.
                    if (!errorReport.IsEmpty())
                    {
                        if (tdm != null && Marshal.IsComObject(tdm))
                            Marshal.ReleaseComObject(tdm);
                        return ret;
                    }

                    // Secure logon is switched on only after SSO has been set on the drive. If it
                    // fails, the failure is logged but the report is unchanged and setup
                    // continues.
                    if (!Helper.WavePolicyHelper.TurnSecureLogonOn())
                    {
                        Trace.Write("TrustedDrive.SetupEncryption() : Failed to enable secure logon.");
                        WLogger.TDMLogError("Failed to enable secure logon.");
                    }
                    else
                    {
                        Trace.Write("TrustedDrive.SetupEncryption() : Successfully enabled secure logon.");
                        WLogger.TDMLogError("Successfully enabled secure logon.");
                    }
                }
            }

            // An empty backupPath skips both the backup file and the backup timestamp. backupPath
            // is dereferenced outside any try, so a null path throws to the caller.
            if (!backupPath.Equals(""))
            {
                // MakeBackup and RecordBackupTime both assign errorReport through their out
                // parameters. From here on the report reflects only those calls, and anything the
                // CacheLastUser stage recorded earlier is replaced.
                if (!MakeBackup(backupPath, DriveAdminName, DriveDomainName, DrivePassword, out errorReport))
                {
                    if (tdm != null && Marshal.IsComObject(tdm))
                        Marshal.ReleaseComObject(tdm);
                    return ret;
                }

                // Runs only after the backup file was written, so the drive never records a backup
                // time without a file having been produced in this call.
                if (!RecordBackupTime(DriveDomainName, DriveAdminName, DrivePassword, DriveDeviceId, out errorReport))
                {
                    if (tdm != null && Marshal.IsComObject(tdm))
                        Marshal.ReleaseComObject(tdm);
                    return ret;
                }
            }

            // Reached after every required stage has passed, and in the no-backup case also after
            // the optional property stages, even if the CacheLastUser stage recorded an error that
            // no later check saw.
            ret = true;

            if (tdm != null && Marshal.IsComObject(tdm))
                Marshal.ReleaseComObject(tdm);

            return ret;
        }

        /// <summary>
        /// Writes an INI-style text file into backupPath through Helper.IniFile. The file holds the
        /// admin's name, domain and password (wrapped in double quotes), plus the keyboard layout.
        /// It returns false with an Exception report carrying the MakeBackup detail if anything
        /// throws.
        /// </summary>
        private bool MakeBackup(string backupPath, string DriveAdminName, string DriveDomainName, string DrivePassword, out Helper.ErrorHandler errorReport)
        {
            errorReport = Helper.ErrorHandler.EmptyReport;

            bool bSuccess = false;
            Trace.Write("TrustedDrive.MakeBackup() : path " + backupPath + "name" + DriveAdminName + "domain" + DriveDomainName);
            try
            {
                // The name is built from the current local time, and single-digit parts are not
                // padded: month 3 and minute 5 give "_3_" and "_5", not "_03_" and "_05". Two
                // calls in the same minute use the same file name. A backslash is always added, so
                // a backupPath that already ends in one gives a doubled separator.
                string path = backupPath + "\\wave_tdm_backup_" + DateTime.Now.Year + "_" + DateTime.Now.Month +
                    "_" + DateTime.Now.Day + "_" + DateTime.Now.Hour + "_" + DateTime.Now.Minute + ".txt";

                Helper.IniFile ini = new Helper.IniFile(path);
                ini.IniWriteValue("DriveAdmin", "Name", DriveAdminName);
                ini.IniWriteValue("DriveAdmin", "Domain", DriveDomainName);
                // The password is wrapped in literal double quotes, so a reader of this file must
                // strip them to get the exact password back.
                ini.IniWriteValue("DriveAdmin", "Password", "\"" + DrivePassword + "\"");
                // getKeyboardLayout catches its own failures and falls back to ENGLISHLAYOUT, so
                // the KeyBoardLayout entry is written on every successful path.
                ini.IniWriteValue("KeyBoardLayout", "KeyBoardLayout", getKeyboardLayout());

                Trace.Write("TrustedDrive.MakeBackup() : Success (Wrote backup file " + path + ")");
                ElviRio.WLogger.TDMLogInfo("Success (Wrote backup file " + path + ")");

                bSuccess = true;
            }
            catch (Exception ex)
            {
                Trace.Write("TrustedDrive.MakeBackup() : Failure (Unhandled exception occurred): " + ex.Message + ex.StackTrace);
                ElviRio.WLogger.TDMLogError("Failure (Unhandled exception occurred): " + ex.Message + ex.StackTrace);
                errorReport.GenerateSEDError(Helper.SEDErrorCause.Exception, "MakeBackup");
            }

            return bSuccess;
        }

        /// <summary>
        /// Fallback returned by getKeyboardLayout when WMI gives no layout value or fails.
        /// </summary>
        private static string ENGLISHLAYOUT = "00000409";

        //helper function	
        private string getKeyboardLayout()
        {
            // Queries WMI's Win32_Keyboard class and returns the layout value of the first
            // keyboard that has one, as a string. With no keyboards, no layout values or any WMI
            // failure, it returns ENGLISHLAYOUT.
            try
            {
                ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_Keyboard");
                foreach (ManagementObject mo in searcher.Get())
                {
                    // Keyboards with a null layout are skipped, so a later keyboard can still
                    // supply the value.
                    Object layout = mo["layout"];
                    if (layout != null)
                    {
                        return layout.ToString();
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.Write("TrustedDrive.getKeyboardLayout() : Failure (Exception occurred while getting keyboard layout): " + ex.Message + ex.StackTrace);
                ElviRio.WLogger.TDMLogError("Failure (Exception occurred while getting keyboard layout): " + ex.Message + ex.StackTrace);
            }
            return ENGLISHLAYOUT;
        }


        // ITrustedDrive.TrustedDriveListener helper functions
        public bool FindDrive(string SerialNumber, ref string deviceid)
        {
            // Maps a drive serial number to its device ID. The match is an exact, case-sensitive
            // string Equals, and the first match wins. deviceid is written only on a match, so
            // with no match it keeps the caller's value and the method returns false.
            Trace.Write("TrustedDrive.FindDrive() : SerialNumber " + SerialNumber);

            bool ret = false;
            TrustedDriveManager trusteddrivemanager = null;
            try
            {
                trusteddrivemanager = new TrustedDriveManagerClass();

                for (int i = 0; i < trusteddrivemanager.TrustedDriveCollection.Count; i++)
                {
                    ITrustedDrive trusteddrive = trusteddrivemanager.TrustedDriveCollection[i];
                    // Serial numbers that differ only in case or in surrounding spaces do not
                    // match.
                    if (trusteddrive.SerialNumber.Equals(SerialNumber))
                    {
                        ret = true;
                        deviceid = trusteddrive.DeviceId;
                        break;
                    }
                }
            }

            catch (COMException e)
            {
                Trace.Write("SelfEncryptingDrive.FindDrive() : Failure (COM Exception occurred):" + e.ErrorCode.ToString("x"));
                ElviRio.WLogger.TDMLogError("Failure (COM Exception occurred):" + e.ErrorCode.ToString("x"));
            }
            catch (Exception ex)
            {
                Trace.Write("SelfEncryptingDrive.FindDrive() : Failure (Unhandled Exception occurred): " + ex.Message + ex.StackTrace);
                ElviRio.WLogger.TDMLogError("Failure (Unhandled Exception occurred): " + ex.Message + ex.StackTrace);
            }

            if (trusteddrivemanager != null && Marshal.IsComObject(trusteddrivemanager))
                Marshal.ReleaseComObject(trusteddrivemanager);

            Trace.Write("TrustedDrive.FindDrive() : Devid " + deviceid + " serial " + SerialNumber + "found " + ret);

            return ret;
        }

        public bool ChangeUserPassword(string deviceid, string domainname, string username, string ExistingPassword, string NewPassword)
        {
            // Lets a drive user change their own password. The existing password goes into the
            // user credential that authenticates, and the new password is wrapped as an
            // authentication factor collection for ChangeCredentials. There is no error report:
            // every failure, COM or otherwise, is logged and returns false.
            Trace.Write("TrustedDrive.ChangeUserPassword() : Devid " + deviceid + " domain " + domainname + " user " + username);

            bool ret = false;
            TrustedDriveManager trusteddrivemanager = null;
            try
            {
                trusteddrivemanager = new TrustedDriveManagerClass();

                ITrustedDrive trusteddrive = trusteddrivemanager.TrustedDriveCollection[deviceid];


                IDriveUserCredential ucred = Helper.DriveHelper.CreateUserCredential(domainname, username, ExistingPassword);
                // The new password travels as an authentication factor, not as a second
                // credential, which is how this path differs from ChangePassword's
                // ResetCredentials.
                IAuthenticationFactorCollection authcol = Helper.DriveHelper.CreatePasswordAuthenticationFactor(NewPassword);
                trusteddrive.ChangeCredentials(ucred, authcol);
                ret = true;
            }
            catch (Exception ex)
            {
                Trace.Write("TrustedDrive.ChangeUserPassword() : Failure (Exception occurred while changing password): " + ex.Message + ex.StackTrace);
                ElviRio.WLogger.TDMLogError("Failure (Exception occurred while changing password): " + ex.Message + ex.StackTrace);
            }
            if (trusteddrivemanager != null && Marshal.IsComObject(trusteddrivemanager))
                Marshal.ReleaseComObject(trusteddrivemanager);
            return ret;
        }


        // DiskEncryptionUnlocked helper functions
        public bool UnlockDrive(string deviceid, string Domainname, string Username, string Password, out Helper.ErrorHandler errorReport)
        {
            // Unlocks the drive with a user credential. Three HRESULTs get their own details
            // (InvalidDriveUser, InvalidPassword and LockedOut); any other COM failure gets a bare
            // COMException report.
            errorReport = Helper.ErrorHandler.EmptyReport;

            Trace.Write("TrustedDrive.UnlockDrive() : Devid " + deviceid + " domain " + Domainname + " user " + Username);

            bool ret = false;
            TrustedDriveManager trusteddrivemanager = null;

            try
            {
                trusteddrivemanager = new TrustedDriveManagerClass();
                ITrustedDrive TrustedDrive = trusteddrivemanager.TrustedDriveCollection[deviceid];
                string pSerial = TrustedDrive.SerialNumber;

                IDriveUserCredential cred = Helper.DriveHelper.CreateUserCredential(Domainname, Username, Password);
                // Success is shown only by UnlockDrive returning. The serial number read above is
                // used only for the success messages.
                TrustedDrive.UnlockDrive(cred);

                Trace.Write("DiskEncryptionUnlock.UnlockDrive() : Successfully unlocked SED w/ SN " + pSerial);
                ElviRio.WLogger.TDMLogInfo("Successfully unlocked SED w/ SN " + pSerial);

                ret = true;
            }
            catch (COMException comException)
            {
                // Compared as lowercase hex, as in VerifySEDAdminPassword. The code's own label
                // for this value is a drive user that does not exist.
                if (comException.ErrorCode.ToString("x").Equals("8004050b"))
                {
                    Trace.Write("DiskEncryptionUnlock.UnlockDrive() : Failure (Specified Drive User does not exist)");
                    ElviRio.WLogger.TDMLogError("Failure (Specified Drive User does not exist)");
                    errorReport.GenerateSEDError(Helper.SEDErrorCause.COMException, "InvalidDriveUser");
                }
                else if (comException.ErrorCode.ToString("x").Equals("8004050c"))
                {
                    Trace.Write("DiskEncryptionUnlock.UnlockDrive() : Failure (Specified Drive Admin password is invalid)");
                    ElviRio.WLogger.TDMLogError("Failure (Specified Drive Admin password is invalid)");
                    errorReport.GenerateSEDError(Helper.SEDErrorCause.COMException, "InvalidPassword");
                }
                else if (comException.ErrorCode.ToString("x").Equals("80040506"))
                {
                    Trace.Write("DiskEncryptionUnlock.UnlockDrive() : Failure (Drive locked out due to too many invalid password attempts)");
                    ElviRio.WLogger.TDMLogError("Failure (Drive locked out due to too many invalid password attempts)");
                    errorReport.GenerateSEDError(Helper.SEDErrorCause.COMException, "LockedOut");
                }

                else
                {
                    Trace.Write("DiskEncryptionUnlock.UnlockDrive() : Failure (COM Exception occurred while unlocking): " + comException.ErrorCode.ToString("x"));
                    ElviRio.WLogger.TDMLogError("Failure (COM Exception occurred while unlocking): " + comException.ErrorCode.ToString("x"));
                    errorReport.GenerateSEDError(Helper.SEDErrorCause.COMException);
                }
            }
            catch (Exception ex)
            {
                Trace.Write("DiskEncryptionUnlock.UnlockDrive() : Failure (Unhandled Exception occurred while unlocking): " + ex.Message + ex.StackTrace);
                ElviRio.WLogger.TDMLogError("Failure (Unhandled Exception occurred while unlocking): " + ex.Message + ex.StackTrace);
                errorReport.GenerateSEDError(Helper.SEDErrorCause.Exception);
            }

            if (trusteddrivemanager != null && Marshal.IsComObject(trusteddrivemanager))
                Marshal.ReleaseComObject(trusteddrivemanager);
            return ret;
        }




        /// <summary>
        /// Reads a DWORD policy from a vendor key under HKLM\SOFTWARE\Policies, in the "Trusted
        /// Drive Manager" subfolder when tdmSpecificPolicy is true and the "Common" subfolder
        /// otherwise. With checkExistanceOnly set, any value that is present returns true,
        /// including 0. Without it, the value must unbox to int and be greater than 0: 1 gives
        /// true, 0 gives false.
        /// </summary>
        public bool GetBoolPolicyFromRegistry(bool tdmSpecificPolicy, string policyName, bool checkExistanceOnly)
        {
            string folder = "Common";
            if (tdmSpecificPolicy)
                folder = "Trusted Drive Manager";

            try
            {
                string policykey = "SOFTWARE\\Policies\\Wave Systems Corp\\" + folder + "\\";
                // OpenSubKey returns null when the key is absent. GetValue then throws
                // NullReferenceException, and the catch turns that into false, so a missing policy
                // key reads as disabled.
                RegistryKey key = Registry.LocalMachine.OpenSubKey(policykey);

                object DWORD = key.GetValue(policyName);
                key.Close();
                // When checkExistanceOnly is true and the value is absent, control falls through
                // to the int cast of null, which throws and also yields false. A value of another
                // registry type, such as a string, fails the cast and yields false too.
                if (checkExistanceOnly && (null != DWORD))
                    return true;
                else if ((int)DWORD > 0)
                    return true;
            }
            catch (Exception) { return false; }

            return false;
        }


        /// <summary>
        /// Turns drive security on with the admin credential and reports only success or failure;
        /// exceptions are swallowed without being logged. SetupEncryption calls
        /// ITrustedDrive.EnableSecurity directly, not through this wrapper.
        /// </summary>
        public bool EnableSecurity(string deviceid, string winDomain, string winUserName, string driveAdminPwd)
        {
            Trace.Write("TrustedDrive.EnableSecurity() : Devid " + deviceid + " domain " + winDomain + " user " + winUserName);

            bool ret = false;
            TrustedDriveManager trusteddrivemanager = null;

            try
            {
                trusteddrivemanager = new TrustedDriveManagerClass();
                ITrustedDrive trusteddrive = trusteddrivemanager.TrustedDriveCollection[deviceid];
                IDriveUserCredential cred = Helper.DriveHelper.CreateUserCredential(winDomain, winUserName, driveAdminPwd);

                trusteddrive.EnableSecurity(cred);
                ret = true;
            }
            catch (Exception)
            {
            }
            if (trusteddrivemanager != null && Marshal.IsComObject(trusteddrivemanager))
                Marshal.ReleaseComObject(trusteddrivemanager);
            return ret;
        }

        /// <summary>
        /// Counterpart of EnableSecurity that calls ITrustedDrive.DisableSecurity with the admin
        /// credential. Failures are handled the same silent way.
        /// </summary>
        public bool DisableSecurity(string deviceid, string winDomain, string winUserName, string driveAdminPwd)
        {
            Trace.Write("TrustedDrive.DisableSecurity() : Devid " + deviceid + " domain " + winDomain + " user " + winUserName);

            bool ret = false;
            TrustedDriveManager trusteddrivemanager = null;

            try
            {
                trusteddrivemanager = new TrustedDriveManagerClass();
                ITrustedDrive trusteddrive = trusteddrivemanager.TrustedDriveCollection[deviceid];
                IDriveUserCredential cred = Helper.DriveHelper.CreateUserCredential(winDomain, winUserName, driveAdminPwd);

                trusteddrive.DisableSecurity(cred);
                ret = true;
            }
            catch (Exception)
            {
            }
            if (trusteddrivemanager != null && Marshal.IsComObject(trusteddrivemanager))
                Marshal.ReleaseComObject(trusteddrivemanager);
            return ret;
        }
        /// <summary>
        /// Writes the WPSEnabled drive property, the same key PopulateDriveInfo reads into IsWps.
        /// IsPropertySettable is not checked first, so a property that cannot be set shows up only
        /// as a false return.
        /// </summary>
        public bool SetIsWPS(string deviceid, string winDomain, string winUserName, string driveAdminPwd, bool state)
        {
            Trace.Write("TrustedDrive.SetIsWPS() : Devid " + deviceid + " domain " + winDomain + " user " + winUserName);

            bool ret = false;
            TrustedDriveManager trusteddrivemanager = null;

            try
            {
                trusteddrivemanager = new TrustedDriveManagerClass();
                ITrustedDrive trusteddrive = trusteddrivemanager.TrustedDriveCollection[deviceid];
                IDriveUserCredential cred = Helper.DriveHelper.CreateUserCredential(winDomain, winUserName, driveAdminPwd);

                trusteddrive.SetProperty(cred, "WPSEnabled", state);
                ret = true;
            }
            catch (Exception)
            {
            }
            if (trusteddrivemanager != null && Marshal.IsComObject(trusteddrivemanager))
                Marshal.ReleaseComObject(trusteddrivemanager);
            return ret;
        }

        /// <summary>
        /// Writes CacheLastUser, which PopulateDriveInfo reads back into isRlu and SetupEncryption
        /// forces to true when the drive allows it. Failures give false with nothing logged.
        /// </summary>
        public bool SetIsRLU(string deviceid, string winDomain, string winUserName, string driveAdminPwd, bool state)
        {
            Trace.Write("TrustedDrive.SetIsRLU() : Devid " + deviceid + " domain " + winDomain + " user " + winUserName);

            bool ret = false;
            TrustedDriveManager trusteddrivemanager = null;

            try
            {
                trusteddrivemanager = new TrustedDriveManagerClass();
                ITrustedDrive trusteddrive = trusteddrivemanager.TrustedDriveCollection[deviceid];
                IDriveUserCredential cred = Helper.DriveHelper.CreateUserCredential(winDomain, winUserName, driveAdminPwd);

                trusteddrive.SetProperty(cred, "CacheLastUser", state);
                ret = true;
            }
            catch (Exception)
            {
            }
            if (trusteddrivemanager != null && Marshal.IsComObject(trusteddrivemanager))
                Marshal.ReleaseComObject(trusteddrivemanager);
            return ret;
        }

        /// <summary>
        /// Writes PrebootTabbing, which PopulateDriveInfo reads back into isUsernameTabbing. The
        /// "done" trace appears only when SetProperty returned.
        /// </summary>
        public bool SetIsUserTabbing(string deviceid, string winDomain, string winUserName, string driveAdminPwd, bool state)
        {
            Trace.Write("TrustedDrive.SetIsUserTabbing() : Devid " + deviceid + " domain " + winDomain + " user " + winUserName);

            bool ret = false;
            TrustedDriveManager trusteddrivemanager = null;

            try
            {
                trusteddrivemanager = new TrustedDriveManagerClass();
                ITrustedDrive trusteddrive = trusteddrivemanager.TrustedDriveCollection[deviceid];
                IDriveUserCredential cred = Helper.DriveHelper.CreateUserCredential(winDomain, winUserName, driveAdminPwd);

                trusteddrive.SetProperty(cred, "PrebootTabbing", state);
                ret = true;

                Trace.Write("TrustedDrive.SetIsUserTabbing() : done");
            }
            catch (Exception)
            {
            }
            if (trusteddrivemanager != null && Marshal.IsComObject(trusteddrivemanager))
                Marshal.ReleaseComObject(trusteddrivemanager);
            return ret;
        }

        /// <summary>
        /// Decides whether smart-card enrolment should be offered for a drive. Three conditions
        /// must all hold: the TDM-specific EnableMFEWizard policy is greater than 0, the drive is
        /// initialized, and its AfPolicy property equals one fixed value. A failed condition sets
        /// allowEnrollment to false with an empty report. An exception returns a filled report and
        /// leaves allowEnrollment as the caller passed it.
        /// </summary>
        public Helper.ErrorHandler ShouldAllowEnrollment(string deviceID, ref bool allowEnrollment)
        {
            Helper.ErrorHandler errorReport = Helper.ErrorHandler.EmptyReport;
            TrustedDriveManager trusteddrivemanager = null;

            try
            {
                // The registry policy is checked before any COM object is created, so a disabled
                // or missing policy never touches the drive manager.
                if (!GetBoolPolicyFromRegistry(true, "EnableMFEWizard", false))
                {
                    WLogger.TDMLogInfo("'EnableMFEWizard' is 0. Returning false.");
                    allowEnrollment = false;
                    return errorReport;
                }

                trusteddrivemanager = new TrustedDriveManagerClass();
                if (trusteddrivemanager == null)
                {
                    errorReport.GenerateSEDError(Helper.SEDErrorCause.Unknown);
                    WLogger.TDMLogError("Failure--TrustedDriveManager instance is null!");

                    return errorReport;
                }

                ITrustedDrive trusteddrive = trusteddrivemanager.TrustedDriveCollection[deviceID];
                if (trusteddrive == null)
                {
                    errorReport.GenerateSEDError(Helper.SEDErrorCause.Unknown);
                    WLogger.TDMLogError("Failure--ITrustedDrive instance for drive w/ device ID " + deviceID + " is null!");

                    return errorReport;
                }

                // An uninitialized drive has no enrolled users to extend, and is refused before
                // its properties are read.
                if (!trusteddrive.IsInitialized)
                {
                    WLogger.TDMLogInfo("Drive is not initialized. Returning false.");
                    allowEnrollment = false;
                    return errorReport;
                }

                // Unboxing needs the exact type, so the cast throws if AfPolicy is missing or
                // stored as any type other than int, and the failure is reported as Exception.
                int pipLevel = (int)trusteddrive.Properties["AfPolicy"];
                if (pipLevel != 262144)
                {
                    WLogger.TDMLogInfo("AF policy is " + pipLevel + " (not SC). Returning false.");
                    allowEnrollment = false;
                    return errorReport;
                }

                allowEnrollment = true;

                return errorReport;
            }
            catch (COMException comExc)
            {
                errorReport.GenerateSEDError(Helper.SEDErrorCause.COMException);
                WLogger.TDMLogError("Failure (ShouldAllowEnrollment() threw COM exception): " + comExc.Message + comExc.StackTrace);
            }
            catch (Exception exc)
            {
                errorReport.GenerateSEDError(Helper.SEDErrorCause.Exception);
                WLogger.TDMLogError("Failure (ShouldAllowEnrollment() threw unhandled exception): " + exc.Message + exc.StackTrace);
            }

            return errorReport;
        }

        /// <summary>
        /// Counts smart-card readers, either all of them or only those holding a card. nReaders is
        /// zeroed first, so on failure the caller sees 0 together with the error report. A null
        /// array from the helper also counts as 0.
        /// </summary>
        public Helper.ErrorHandler DetectSmartcardReaders(bool detectReadersWithCardsOnly, ref int nReaders)
        {
            Helper.ErrorHandler errorReport = Helper.ErrorHandler.EmptyReport;
          
            try
            {
                nReaders = 0;

                TdmSmartCardLib.IWinSCardHelper scHelper = new TdmSmartCardLib.WinSCardHelperClass();
                // Each array property is read twice, once for the null check and once for Length.
                // Each read is a separate call on the COM helper, and the count comes from the
                // second read.
                nReaders = (detectReadersWithCardsOnly) ?
                    ((scHelper.CardReadersWithCardInserted == null) ? 0 : scHelper.CardReadersWithCardInserted.Length) :
                    ((scHelper.CardReaders == null) ? 0 : scHelper.CardReaders.Length);
            }
            catch (COMException comExc)
            {
                errorReport.GenerateSEDError(Helper.SEDErrorCause.COMException);
                WLogger.TDMLogError("Failure (COM Exception occurred while detecting SC readers): " + comExc.Message + comExc.StackTrace);
            }
            catch (Exception exc)
            {
                errorReport.GenerateSEDError(Helper.SEDErrorCause.Exception);
                WLogger.TDMLogError("Failure (Unhandled Exception occurred while detecting SC readers): " + exc.Message + exc.StackTrace);
            }

            return errorReport;
        }

        /// <summary>
        /// Reads identity data from the single inserted card: type, name, CSP name, reader name and
        /// the UniqueCardData bytes. Without exactly one reader holding a card the result is
        /// WrongSmartcardCount, and a SmartCardType of 255 is treated as UnknownSmartcard. The ref
        /// outputs are assigned only after both checks pass, and on those paths and on success the
        /// card is disconnected before the method returns.
        /// </summary>
        public Helper.ErrorHandler GetSmartcardInfo(ref int cardType, ref string cardName, ref string cardCspName, ref string cardReaderName, ref byte[] chUid)
        {
            Helper.ErrorHandler errorReport = Helper.ErrorHandler.EmptyReport;
            
            try
            {
                // A fresh helper per call. A null CardReadersWithCardInserted array would throw on
                // Length below and be reported as Exception.
                TdmSmartCardLib.WinSCardHelper helper = new TdmSmartCardLib.WinSCardHelperClass();

                // check number of smartcard readers with cards inserted (only one smartcard at a time is supported)
                if (helper.CardReadersWithCardInserted.Length != 1)
                {
                    errorReport.GenerateSEDError(Helper.SEDErrorCause.WrongSmartcardCount);
                    return errorReport;
                }

                // Kept in a local, so the same reader name is used to connect and returned in
                // cardReaderName.
                string _cardReaderName = helper.CardReadersWithCardInserted[0];
                helper.ConnectToCard(_cardReaderName);

                // Type is read only after ConnectToCard; before a connection there is no card to
                // classify.
                if ((int)helper.SmartCardType == 255)
                {
                    errorReport.GenerateSEDError(Helper.SEDErrorCause.UnknownSmartcard);
                    helper.DisconnectFromCard();
                    return errorReport;
                }

                cardType = (int)helper.SmartCardType;
                cardName = helper.ConnectedCardName;
                cardCspName = helper.ConnectedCardCspName;
                cardReaderName = _cardReaderName;
                chUid = helper.UniqueCardData;

                helper.DisconnectFromCard();

                // Only the length of chUid is traced, not its bytes.
                Trace.Write("TrustedDrive.GetSmartcardInfo(): Got card data: " + Environment.NewLine
                    + "Card Type  : " + cardType + Environment.NewLine
                    + "Card Name  : " + cardName + Environment.NewLine
                    + "Card CSP   : " + cardCspName + Environment.NewLine
                    + "Card Reader: " + cardReaderName + Environment.NewLine
                    + "ChUid (n)  : " + ((chUid == null) ? "(null)" : chUid.Length.ToString())
                );
            }
            catch (COMException comExc)
            {
                errorReport.GenerateSEDError(Helper.SEDErrorCause.COMException);
                WLogger.TDMLogError("Failure (COM Exception occurred while getting SC info): " + comExc.Message + comExc.StackTrace);
            }
            catch (Exception exc)
            {
                errorReport.GenerateSEDError(Helper.SEDErrorCause.Exception);
                WLogger.TDMLogError("Failure (Unhandled Exception occurred while getting SC info): " + exc.Message + exc.StackTrace);
            }

            return errorReport;
        }

        /// <summary>
        /// Lists certificates on the single inserted card in two steps. The WinSCard helper
        /// connects to learn the card's CSP name and then disconnects; a CAPI helper then connects
        /// through that CSP to enumerate. containers is filled by EnumerateCertificates through its
        /// ref argument, and certificates receives the returned value cast to object[].
        /// </summary>
        public Helper.ErrorHandler EnumerateCertsOnCard(ref string[] containers, ref object[] certificates)
        {
            Helper.ErrorHandler errorReport = Helper.ErrorHandler.EmptyReport;
            
            try
            {
                TdmSmartCardLib.WinSCardHelper helper = new TdmSmartCardLib.WinSCardHelperClass();

                // check number of smartcard readers with cards inserted (only one smartcard at a time is supported)
                if (helper.CardReadersWithCardInserted.Length != 1)
                {
                    errorReport.GenerateSEDError(Helper.SEDErrorCause.WrongSmartcardCount);
                    return errorReport;
                }

                helper.ConnectToCard(helper.CardReadersWithCardInserted[0]);

                // Same unknown-card test as GetSmartcardInfo. The connection is closed before
                // returning so the reader is not left held.
                if ((int)helper.SmartCardType == 255)
                {
                    errorReport.GenerateSEDError(Helper.SEDErrorCause.UnknownSmartcard);
                    helper.DisconnectFromCard();
                    return errorReport;
                }

                string cspName = helper.ConnectedCardCspName;
                helper.DisconnectFromCard();

                TdmSmartCardLib.ICapiHelper capiHelper = new TdmSmartCardLib.CapiHelperClass();
                // The WinSCard connection is already closed when the CAPI helper connects. The
                // reader name is fetched again from CardReadersWithCardInserted for this second
                // connection.
                capiHelper.ConnectToCard(helper.CardReadersWithCardInserted[0], cspName);

                certificates = (object[])capiHelper.EnumerateCertificates(ref containers);
                capiHelper.Disconnect();
            }
            catch (COMException comExc)
            {
                errorReport.GenerateSEDError(Helper.SEDErrorCause.COMException);
                WLogger.TDMLogError("Failure (COM Exception occurred while enumerating certs): " + comExc.Message + comExc.StackTrace);
            }
            catch (Exception exc)
            {
                errorReport.GenerateSEDError(Helper.SEDErrorCause.Exception);
                WLogger.TDMLogError("Failure (Unhandled Exception occurred while enumerating certs): " + exc.Message + exc.StackTrace);
            }

            return errorReport;
        }

        /// <summary>
        /// Looks up a drive user by domain and name, ignoring case and skipping the administrator
        /// by SID, and asks whether the certificate identified by certHashBlob is enrolled for that
        /// user. Not finding the user is a normal result: userExists and credentialEnrolled become
        /// false and userPinType 0, with an empty report.
        /// </summary>
        public Helper.ErrorHandler IsSCCredentialEnrolled(string deviceID, string upnDomain, string upnName, byte[] certHashBlob,
                                                          ref bool userExists, ref bool credentialEnrolled, ref int userPinType)
        {
            Helper.ErrorHandler errorReport = Helper.ErrorHandler.EmptyReport;

            TrustedDriveManager trusteddrivemanager = null;
            
            try
            {
                trusteddrivemanager = new TrustedDriveManagerClass();
                if (trusteddrivemanager == null)
                {
                    errorReport.GenerateSEDError(Helper.SEDErrorCause.Unknown);
                    WLogger.TDMLogError("Failure--TrustedDriveManager instance is null!");

                    return errorReport;
                }

                ITrustedDrive trusteddrive = trusteddrivemanager.TrustedDriveCollection[deviceID];
                if (trusteddrive == null)
                {
                    errorReport.GenerateSEDError(Helper.SEDErrorCause.Unknown);
                    WLogger.TDMLogError("Failure--ITrustedDrive instance for drive w/ device ID " + deviceID + " is null!");

                    return errorReport;
                }

                IDriveUserCollection driveUsers = trusteddrive.DriveUsers;
                if (driveUsers == null)
                {
                    errorReport.GenerateSEDError(Helper.SEDErrorCause.Unknown);
                    WLogger.TDMLogError("Failure--IDriveUserCollection instance for drive w/ device ID " + deviceID + " is null!");
                    
                    return errorReport;
                }

                IDriveUserInfo userFound = null;
                // The loop has no break, so when several entries match, the last one is used.
                for (int i = 0;  i < driveUsers.Count;  i++)
                {
                    // The SID test excludes the drive administrator even when its domain and name
                    // match, so an admin-only drive answers "user not found".
                    if (string.Compare(driveUsers[i].DomainName, upnDomain, true) == 0
                        && string.Compare(driveUsers[i].UserName, upnName, true) == 0
                        && string.Compare(driveUsers[i].UserSid, trusteddrive.DriveAdmin.UserSid, true) != 0)
                    {
                        userFound = driveUsers[i];
                    }
                }

                if (userFound == null)
                {
                    userExists = false;
                    credentialEnrolled = false;
                    userPinType = 0;
                    return errorReport;
                }

                // The IDriveUserInfo2 cast gives access to get_PkiEnrolled and PinType, which the
                // base interface lacks.
                IDriveUserInfo2 userFound2 = (IDriveUserInfo2)userFound;
                if (userFound2 == null)
                {
                    errorReport.GenerateSEDError(Helper.SEDErrorCause.Unknown);
                    WLogger.TDMLogError("Failure--IDriveUserInfo2 instance is null.");

                    return errorReport;
                }

                userExists = true;
                Trace.Write("TrustedDrive.IsSCCredentialEnrolled(): Found drive user : " + upnDomain + "\\" + upnName);

                // Enrolment is asked per certificate hash, so the same user can return true for
                // one card certificate and false for another.
                credentialEnrolled = userFound2.get_PkiEnrolled(certHashBlob);
                userPinType = userFound2.PinType;
            }
            catch (COMException comExc)
            {
                errorReport.GenerateSEDError(Helper.SEDErrorCause.COMException);
                WLogger.TDMLogError("Failure (COM Exception occurred while checking if SC certificate is already enrolled): " + comExc.Message + comExc.StackTrace);
            }
            catch (Exception exc)
            {
                errorReport.GenerateSEDError(Helper.SEDErrorCause.Exception);
                WLogger.TDMLogError("Failure (Unhandled Exception occurred while checking if SC certificate is already enrolled): " + exc.Message + exc.StackTrace);
            }

            return errorReport;
        }

        /// <summary>
        /// Returns the PIN type of the drive user matching domain and name, ignoring case. The
        /// administrator is not excluded here.
        /// </summary>
        public Helper.ErrorHandler GetUserPINType(string domain, string username, string deviceID, ref int userPinType)
        {
            Helper.ErrorHandler errorReport = Helper.ErrorHandler.EmptyReport;

            TrustedDriveManager trusteddrivemanager = null;

            // Zeroed before the lookup. The check after the loop uses 0 to mean "not found".
            userPinType = 0;

            try
            {
                trusteddrivemanager = new TrustedDriveManagerClass();
                if (trusteddrivemanager == null)
                {
                    errorReport.GenerateSEDError(Helper.SEDErrorCause.Unknown);
                    WLogger.TDMLogError("Failure--TrustedDriveManager instance is null!");

                    return errorReport;
                }

                ITrustedDrive trusteddrive = trusteddrivemanager.TrustedDriveCollection[deviceID];
                if (trusteddrive == null)
                {
                    errorReport.GenerateSEDError(Helper.SEDErrorCause.Unknown);
                    WLogger.TDMLogError("Failure--ITrustedDrive instance for drive w/ device ID " + deviceID + " is null!");
                    Trace.Write("Failure--ITrustedDrive instance for drive w/ device ID " + deviceID + " is null!");

                    return errorReport;
                }

                IDriveUserCollection driveUsers = trusteddrive.DriveUsers;
                if (driveUsers == null)
                {
                    errorReport.GenerateSEDError(Helper.SEDErrorCause.Unknown);
                    WLogger.TDMLogError("Failure--IDriveUserCollection instance for drive w/ device ID " + deviceID + " is null!");
                    Trace.Write("Failure--IDriveUserCollection instance for drive w/ device ID " + deviceID + " is null!");

                    return errorReport;
                }

                IDriveUserInfo2 userFound = null;
                for (int i = 0;  i < driveUsers.Count;  i++)
                {
                    IDriveUserInfo currentDriveUser = driveUsers[i];
                    // Reset on every pass. Each match overwrites userPinType, so the last matching
                    // user wins.
                    userFound = null;
                    if (string.Compare(currentDriveUser.DomainName, domain, true) == 0
                        && string.Compare(currentDriveUser.UserName, username, true) == 0)
                    {
                        // A failed IDriveUserInfo2 cast or PinType read is only traced, and the
                        // loop moves on to the next user.
                        try
                        {
                            userFound = (IDriveUserInfo2)currentDriveUser;
                            if (userFound == null)
                                continue;

                            userPinType = userFound.PinType;
                        }
                        catch (Exception exc)
                        {
                            Trace.Write("Caught exception while creating IDriveUserInfo2 object: " + exc.Message
                                + Environment.NewLine + exc.StackTrace);
                        }
                    }
                }

                // Success is judged by the value, not by whether a user matched. A matched user
                // whose PinType is 0 is reported exactly like a missing user, with an Unknown
                // report.
                if (userPinType == 0)
                {
                    Trace.Write("TrustedDrive.GetUserPINType(): Could not find drive user " + domain + @"\" + username + "!");
                    errorReport.GenerateSEDError(Helper.SEDErrorCause.Unknown);

                    return errorReport;
                }

                errorReport = Helper.ErrorHandler.EmptyReport;
            }
            catch (COMException comExc)
            {
                errorReport.GenerateSEDError(Helper.SEDErrorCause.COMException);
                WLogger.TDMLogError("Failure (COM Exception occurred while detecting SC readers): " + comExc.Message + comExc.StackTrace);
            }
            catch (Exception exc)
            {
                errorReport.GenerateSEDError(Helper.SEDErrorCause.Exception);
                WLogger.TDMLogError("Failure (Unhandled Exception occurred while detecting SC readers): " + exc.Message + exc.StackTrace);
            }

            return errorReport;
        }

        /// <summary>
        /// Finds the drive user whose principalName property equals the certificate's UPN, ignoring
        /// case under the current culture. It reports that user's domain, name, enrolment state for
        /// certHashBlob and PIN type. Unlike the domain-and-name overload, it does not exclude the
        /// administrator, and the first match stops the search.
        /// </summary>
        public Helper.ErrorHandler IsSCCredentialEnrolled(string deviceID, string upn, byte[] certHashBlob,
                                                          ref bool userExists, ref bool credentialEnrolled, ref int userPinType, ref string userDomain, ref string userName)
        {
            Helper.ErrorHandler errorReport = Helper.ErrorHandler.EmptyReport;

            TrustedDriveManager trusteddrivemanager = null;
            
            try
            {
                trusteddrivemanager = new TrustedDriveManagerClass();
                if (trusteddrivemanager == null)
                {
                    errorReport.GenerateSEDError(Helper.SEDErrorCause.Unknown);
                    WLogger.TDMLogError("Failure--TrustedDriveManager instance is null!");

                    return errorReport;
                }

                ITrustedDrive trusteddrive = trusteddrivemanager.TrustedDriveCollection[deviceID];
                if (trusteddrive == null)
                {
                    errorReport.GenerateSEDError(Helper.SEDErrorCause.Unknown);
                    WLogger.TDMLogError("Failure--ITrustedDrive instance for drive w/ device ID " + deviceID + " is null!");
                    Trace.Write("Failure--ITrustedDrive instance for drive w/ device ID " + deviceID + " is null!");

                    return errorReport;
                }

                IDriveUserCollection driveUsers = trusteddrive.DriveUsers;
                if (driveUsers == null)
                {
                    errorReport.GenerateSEDError(Helper.SEDErrorCause.Unknown);
                    WLogger.TDMLogError("Failure--IDriveUserCollection instance for drive w/ device ID " + deviceID + " is null!");
                    Trace.Write("Failure--IDriveUserCollection instance for drive w/ device ID " + deviceID + " is null!");

                    return errorReport;
                }

                IDriveUserInfo2 userFound = null;
                for (int i = 0;  i < driveUsers.Count;  i++)
                {
                    IDriveUserInfo currentDriveUser = driveUsers[i];
                    try
                    {
                        // Before each new cast, the wrapper kept from the previous pass is
                        // released.
                        if (userFound != null && Marshal.IsComObject(userFound))
                            Marshal.ReleaseComObject(userFound);

                        userFound = (IDriveUserInfo2)(currentDriveUser);
                    }
                    catch (Exception exc)
                    {
                        Trace.Write("Caught exception while creating IDriveUserInfo2 object: " + exc.Message 
                            + Environment.NewLine + exc.StackTrace);
                        continue;
                    }

                    if (userFound != null)
                    {
                        string principalName = null;
                        try
                        {
                            // principalName comes from the untyped property bag. If reading or
                            // casting it fails, this user is skipped.
                            principalName = (string)(userFound.Properties["principalName"]);
                            Trace.Write("TrustedDrive.IsSCCredentialEnrolled(): Got principal name for user "
                                + userFound.DomainName + "\\" + userFound.UserName + ": " + principalName);
                        }
                        catch
                        {
                            Trace.Write("Caught unhandled exception while getting principal name from IDriveUserInfo2 object!");
                            continue;
                        }

                        // With a null principalName and a non-null upn this comparison is false,
                        // so users without the property never match.
                        if (string.Equals(principalName, upn, StringComparison.CurrentCultureIgnoreCase))
                        {
                            Trace.Write("Found drive user from UPN: " + principalName);
                            break;
                        }
                        else
                        {
                            Trace.Write("Principal name does not match SC certificate UPN.");
                            userFound = null;
                        }
                    }
                }

                // Not found gives the same normal "no user" result as the other overload;
                // userDomain and userName are left as the caller passed them.
                if (userFound == null)
                {
                    userExists = false;
                    credentialEnrolled = false;
                    userPinType = 0;
                    return errorReport;
                }

                userExists = true;
                // The returned domain and name come from the drive's record, so their casing is
                // the drive's, not the certificate's.
                userDomain = userFound.DomainName;
                userName = userFound.UserName;
                credentialEnrolled = userFound.get_PkiEnrolled(certHashBlob);
                userPinType = userFound.PinType;
            }
            catch (COMException comExc)
            {
                errorReport.GenerateSEDError(Helper.SEDErrorCause.COMException);
                WLogger.TDMLogError("Failure (COM Exception occurred while checking if SC certificate is already enrolled): " + comExc.Message + comExc.StackTrace);
            }
            catch (Exception exc)
            {
                errorReport.GenerateSEDError(Helper.SEDErrorCause.Exception);
                WLogger.TDMLogError("Failure (Unhandled Exception occurred while checking if SC certificate is already enrolled): " + exc.Message + exc.StackTrace);
            }

            return errorReport;
        }

        /// <summary>
        /// Checks a PIN against the single inserted card, using the same two-step pattern as
        /// EnumerateCertsOnCard: WinSCard to find the CSP name, then CAPI to verify. verified is
        /// false unless VerifyPin returns true. Card-count and unknown-card failures come back as
        /// reports, with verified still false.
        /// </summary>
        public Helper.ErrorHandler VerifySmartcardPIN(string pin, out bool verified)
        {
            Helper.ErrorHandler errorReport = Helper.ErrorHandler.EmptyReport;
            verified = false;

            try
            {
                TdmSmartCardLib.WinSCardHelper helper = new TdmSmartCardLib.WinSCardHelperClass();

                // check number of smartcard readers with cards inserted (only one smartcard at a time is supported)
                if (helper.CardReadersWithCardInserted.Length != 1)
                {
                    errorReport.GenerateSEDError(Helper.SEDErrorCause.WrongSmartcardCount);
                    return errorReport;
                }

                helper.ConnectToCard(helper.CardReadersWithCardInserted[0]);

                if ((int)helper.SmartCardType == 255)
                {
                    errorReport.GenerateSEDError(Helper.SEDErrorCause.UnknownSmartcard);
                    return errorReport;
                }

                string cspName = helper.ConnectedCardCspName;
                helper.DisconnectFromCard();

                TdmSmartCardLib.ICapiHelper capiHelper = new TdmSmartCardLib.CapiHelperClass();
                capiHelper.ConnectToCard(helper.CardReadersWithCardInserted[0], cspName);

                // A wrong PIN is a normal false from VerifyPin, not an error; the report stays
                // empty in that case.
                verified = capiHelper.VerifyPin(pin);
                capiHelper.Disconnect();
            }
            catch (COMException comExc)
            {
                errorReport.GenerateSEDError(Helper.SEDErrorCause.COMException);
                WLogger.TDMLogError("Failure (COM Exception occurred while verifying smartcard PIN): " + comExc.Message + comExc.StackTrace);
            }
            catch (Exception exc)
            {
                errorReport.GenerateSEDError(Helper.SEDErrorCause.Exception);
                WLogger.TDMLogError("Failure (Unhandled Exception occurred while verifying smartcard PIN): " + exc.Message + exc.StackTrace);
            }

            return errorReport;
        }

        public Helper.ErrorHandler EnrollSmartcardCertificate(
            string cardReaderName, string containerName, string cspName, string domainName, string userName, string pin,
            string upnName, string certSerialNumber, string certHashString, string issuerID, string drivePassword
        )
        {
            // Passes enrolment to the manager's SmartCardEnrollmentService. The service call takes
            // its arguments in a different order from this method's parameters: CSP before
            // container, user before domain, and the PIN near the end. Any change to either
            // signature must keep that mapping. Success is simply the call returning, with the
            // report left empty.
            Helper.ErrorHandler errorReport = Helper.ErrorHandler.EmptyReport;
            TrustedDriveManager trusteddrivemanager = null;

            try
            {
                trusteddrivemanager = new TrustedDriveManagerClass();
                ISmartCardEnrollmentService smartcardEnrollmentService = (ISmartCardEnrollmentService)trusteddrivemanager.get_Service(
                    "SmartCardEnrollmentService");

                // Only whether drivePassword is empty is traced. A null drivePassword throws here
                // and is reported as Exception before the service is called.
                Trace.Write("TrustedDrive.EnrollSmartcardCertificate(): Drive pwd is " + ((drivePassword.Length > 0) ? "present." : "blank."));
                Trace.Write("TrustedDrive.EnrollSmartcardCertificate(): Calling SmartCardEnrollmentService.EnrollSmartCardUser()...");
                smartcardEnrollmentService.EnrollSmartCardUser(cardReaderName, cspName, containerName, userName, domainName,
                    upnName, certSerialNumber, certHashString, issuerID, pin, drivePassword);
                Trace.Write("TrustedDrive.EnrollSmartcardCertificate(): Returned from SmartCardEnrollmentService.EnrollSmartCardUser().");
            }
            catch (COMException comExc)
            {
                errorReport.GenerateSEDError(Helper.SEDErrorCause.COMException);
                WLogger.TDMLogError("Failure (EnrollSmartcardCertificate() threw COM exception): " + comExc.Message + comExc.StackTrace);
                Trace.Write("Failure (EnrollSmartcardCertificate() threw COM exception): " + comExc.Message + comExc.StackTrace);
            }
            catch (Exception exc)
            {
                errorReport.GenerateSEDError(Helper.SEDErrorCause.Exception);
                WLogger.TDMLogError("Failure (EnrollSmartcardCertificate() threw an exception): " + exc.Message + exc.StackTrace);
                Trace.Write("Failure (EnrollSmartcardCertificate() threw an exception): " + exc.Message + exc.StackTrace);
            }

            return errorReport;
        }

        /// <summary>
        /// Returns the recovery-method number for a drive. It is 0, with an empty report, when the
        /// drive is not initialized or not remotely managed. Otherwise it is the
        /// DriveRecoveryPolicy or the UserRecoveryPolicy property, chosen by driveBased, returned
        /// as stored.
        /// </summary>
        public Helper.ErrorHandler GetPasswordRecoveryMethod(string deviceID, bool driveBased, ref int recoveryMethod)
        {
            Helper.ErrorHandler errorReport = Helper.ErrorHandler.EmptyReport;
            TrustedDriveManager trusteddrivemanager = null;

            try
            {
                trusteddrivemanager = new TrustedDriveManagerClass();
                if (trusteddrivemanager == null)
                {
                    errorReport.GenerateSEDError(Helper.SEDErrorCause.Unknown);
                    WLogger.TDMLogError("Failure--TrustedDriveManager instance is null!");

                    return errorReport;
                }

                ITrustedDrive trusteddrive = trusteddrivemanager.TrustedDriveCollection[deviceID];
                if (trusteddrive == null)
                {
                    errorReport.GenerateSEDError(Helper.SEDErrorCause.Unknown);
                    WLogger.TDMLogError("Failure--ITrustedDrive instance for drive w/ device ID " + deviceID + " is null!");
                    Trace.Write("Failure--ITrustedDrive instance for drive w/ device ID " + deviceID + " is null!");

                    return errorReport;
                }

                if ((!trusteddrive.IsInitialized) || (!trusteddrive.IsRemotelyManaged))
                {
                    errorReport = Helper.ErrorHandler.EmptyReport;
                    recoveryMethod = 0;
                    return errorReport;
                }

                // Unboxed straight to int, so a property stored as another type throws and is
                // reported as Exception.
                recoveryMethod = (int)trusteddrive.Properties[(driveBased ? "DriveRecoveryPolicy" : "UserRecoveryPolicy")];
                errorReport = Helper.ErrorHandler.EmptyReport;
            }
            catch (COMException comExc)
            {
                errorReport.GenerateSEDError(Helper.SEDErrorCause.COMException);
                WLogger.TDMLogError("Failure (GetPasswordRecoveryMethod() threw COM exception): " + comExc.Message + comExc.StackTrace);
                Trace.Write("Failure (GetPasswordRecoveryMethod() threw COM exception): " + comExc.Message + comExc.StackTrace);
            }
            catch (Exception exc)
            {
                errorReport.GenerateSEDError(Helper.SEDErrorCause.Exception);
                WLogger.TDMLogError("Failure (GetPasswordRecoveryMethod() threw an exception): " + exc.Message + exc.StackTrace);
                Trace.Write("Failure (GetPasswordRecoveryMethod() threw an exception): " + exc.Message + exc.StackTrace);
            }

            return errorReport;
        }

        /// <summary>
        /// Produces a recovery challenge for a user on an initialized, remotely managed drive. The
        /// drive's RecoveryMethod object is treated as a collection, and its first entry cast to
        /// ISuper2RecoveryMethod requests the challenge. A drive without both states, or with no
        /// usable recovery method, gives UnrecognizedRecoveryMethod. An empty challenge gives
        /// ChallengeGenerationFailed.
        /// </summary>
        public Helper.ErrorHandler GenerateCRRPIIChallenge(string deviceID, string domain, string username, ref string superChallenge)
        {
            Helper.ErrorHandler errorReport = Helper.ErrorHandler.EmptyReport;
            TrustedDriveManager trusteddrivemanager = null;

            try
            {
                trusteddrivemanager = new TrustedDriveManagerClass();
                if (trusteddrivemanager == null)
                {
                    errorReport.GenerateSEDError(Helper.SEDErrorCause.Unknown);
                    WLogger.TDMLogError("Failure--TrustedDriveManager instance is null!");

                    return errorReport;
                }

                ITrustedDrive trusteddrive = trusteddrivemanager.TrustedDriveCollection[deviceID];
                if (trusteddrive == null)
                {
                    errorReport.GenerateSEDError(Helper.SEDErrorCause.Unknown);
                    WLogger.TDMLogError("Failure--ITrustedDrive instance for drive w/ device ID " + deviceID + " is null!");
                    Trace.Write("Failure--ITrustedDrive instance for drive w/ device ID " + deviceID + " is null!");

                    return errorReport;
                }

                if ((!trusteddrive.IsInitialized) || (!trusteddrive.IsRemotelyManaged))
                {
                    errorReport.GenerateSEDError(Helper.SEDErrorCause.UnrecognizedRecoveryMethod);
                    return errorReport;
                }

                DriveUserCredentialFactory credFactory = new DriveUserCredentialFactoryClass();
                // The credential is made from domain and logon name only, through the
                // TdmUserCredentialsLib factory. It is later cast to the TdmServiceLib interface
                // that RequestChallenge expects. Both libraries define an IDriveUserCredential,
                // which is why the using alias at the top ties the short name to TdmServiceLib.
                TdmUserCredentialsLib.IDriveUserCredential userCred = credFactory.CreateDriveUserCredentialByLogonId(domain, username);
                if (userCred == null)
                {
                    errorReport.GenerateSEDError(Helper.SEDErrorCause.Unknown);
                    WLogger.TDMLogError("Failure--IDriveUserCredential instance for " + domain + "\\" + username + " is null!");
                    Trace.Write("Failure--IDriveUserCredential instance for " + domain + "\\" + username + " is null!");

                    return errorReport;
                }

                object recoveryMethodObject = trusteddrive.RecoveryMethod;
                if (recoveryMethodObject == null)
                {
                    errorReport.GenerateSEDError(Helper.SEDErrorCause.UnrecognizedRecoveryMethod);
                    WLogger.TDMLogError("RecoveryMethod of " + deviceID + " is null!");
                    Trace.Write("RecoveryMethod of " + deviceID + " is null!");

                    return errorReport;
                }

                // RecoveryMethod is typed as object, so the collection interface is reached only
                // by this cast.
                IRecoveryMethodCollection recoveryMethodCollection = (IRecoveryMethodCollection)recoveryMethodObject;
                if (recoveryMethodCollection == null)
                {
                    errorReport.GenerateSEDError(Helper.SEDErrorCause.UnrecognizedRecoveryMethod);
                    WLogger.TDMLogError("IRecoveryMethodCollection of " + deviceID + " is null!");
                    Trace.Write("IRecoveryMethodCollection of " + deviceID + " is null!");

                    return errorReport;
                }

                Trace.Write("IRecoveryMethodCollection for " + deviceID + " has count " + recoveryMethodCollection.Count + ".");

                ISuper2RecoveryMethod recoveryMethod = null;
                for (int i = 0;  i < recoveryMethodCollection.Count;  i++)
                {
                    // This cast is not wrapped in its own try, unlike the legacy lookup in
                    // UnlockDriveUsingStaticRecovery. A COM entry that lacks the interface throws
                    // InvalidCastException, which the outer catch reports as Exception.
                    recoveryMethod = (ISuper2RecoveryMethod)recoveryMethodCollection[i];
                    if (recoveryMethod != null)
                        break;
                }

                if (recoveryMethod == null)
                {
                    errorReport.GenerateSEDError(Helper.SEDErrorCause.UnrecognizedRecoveryMethod);
                    WLogger.TDMLogError("Could not find ISuper2RecoveryMethod in recovery method collection of " + deviceID + "!");
                    Trace.Write("Could not find ISuper2RecoveryMethod in recovery method collection of " + deviceID + "!");

                    return errorReport;
                }

                superChallenge = recoveryMethod.RequestChallenge((IDriveUserCredential)userCred);
                // A null challenge would throw on Length and be reported as Exception, not as
                // ChallengeGenerationFailed.
                if (superChallenge.Length == 0)
                {
                    errorReport.GenerateSEDError(Helper.SEDErrorCause.ChallengeGenerationFailed);
                    WLogger.TDMLogError("ISuper2RecoveryMethod.RequestChallenge() returned blank challenge for " + domain + "\\" + username
                                      + " on " + deviceID + "!");
                    Trace.Write("ISuper2RecoveryMethod.RequestChallenge() returned blank challenge for " + domain + "\\" + username
                              + " on " + deviceID + "!");

                    return errorReport;
                }

                errorReport = Helper.ErrorHandler.EmptyReport;
            }
            catch (COMException comExc)
            {
                errorReport.GenerateSEDError(Helper.SEDErrorCause.COMException);
                WLogger.TDMLogError("Failure (GenerateCRRPIIChallenge() threw COM exception): " + comExc.Message + comExc.StackTrace);
                Trace.Write("Failure (GenerateCRRPIIChallenge() threw COM exception): " + comExc.Message + comExc.StackTrace);
            }
            catch (Exception exc)
            {
                errorReport.GenerateSEDError(Helper.SEDErrorCause.Exception);
                WLogger.TDMLogError("Failure (GenerateCRRPIIChallenge() threw an exception): " + exc.Message + exc.StackTrace);
                Trace.Write("Failure (GenerateCRRPIIChallenge() threw an exception): " + exc.Message + exc.StackTrace);
            }

            return errorReport;
        }

        /// <summary>
        /// Returns nothing and produces no report. The Base32Luhn result is thrown away, and any
        /// exception is only logged.
        /// </summary>
        public void CreateWCLActivationContext()
        {
            string testString = "ABCDEF";

            try
            {
                // need to do something that calls into WCL, causing it to try to create the RAW activation context
                WclSuper2Wrapper.Base32Luhn(testString);
                Trace.Write("Successfully created WCL activation context.");
            }
            catch (COMException comExc)
            {
                WLogger.TDMLogError("Failure (LoadWCRActivationContext() threw COM exception): " + comExc.Message + comExc.StackTrace);
                Trace.Write("Failure (LoadWCRActivationContext() threw COM exception): " + comExc.Message + comExc.StackTrace);
            }
            catch (Exception exc)
            {
                WLogger.TDMLogError("Failure (LoadWCRActivationContext() threw an exception): " + exc.Message + exc.StackTrace);
                Trace.Write("Failure (LoadWCRActivationContext() threw an exception): " + exc.Message + exc.StackTrace);
            }
        }

        /// <summary>
        /// Checks a block of characters whose last character is a check character over the rest,
        /// computed by WclSuper2Wrapper.Base32Luhn. For "ABCDX" the check character is 'X' and
        /// "ABCD" is passed to Base32Luhn, so isValid is true only if that returns exactly 'X'.
        /// char.CompareTo is ordinal, so a lowercase check character fails against an uppercase
        /// result.
        /// </summary>
        public Helper.ErrorHandler IsValidCRRPIIBank(string chars, ref bool isValid)
        {
            isValid = false;
            Helper.ErrorHandler errorReport = Helper.ErrorHandler.EmptyReport;

            try
            {
                // An empty string makes the index -1 and throws, and null throws on Length. Both
                // end in the Exception catch with isValid false.
                char checkChar = chars[chars.Length - 1];
                string toCheck = chars.Substring(0, chars.Length - 1);

                char calculatedChar = WclSuper2Wrapper.Base32Luhn(toCheck);

                if (checkChar.CompareTo(calculatedChar) == 0)
                {
                    isValid = true;
                    return errorReport;
                }

                isValid = false;
                return errorReport;
            }
            catch (COMException comExc)
            {
                errorReport.GenerateSEDError(Helper.SEDErrorCause.COMException);
                WLogger.TDMLogError("Failure (IsValidCRRPIIBank() threw COM exception): " + comExc.Message + comExc.StackTrace);
                Trace.Write("Failure (IsValidCRRPIIBank() threw COM exception): " + comExc.Message + comExc.StackTrace);
            }
            catch (Exception exc)
            {
                errorReport.GenerateSEDError(Helper.SEDErrorCause.Exception);
                WLogger.TDMLogError("Failure (IsValidCRRPIIBank() threw an exception): " + exc.Message + exc.StackTrace);
                Trace.Write("Failure (IsValidCRRPIIBank() threw an exception): " + exc.Message + exc.StackTrace);
            }

            return errorReport;
        }

        /// <summary>
        /// Unlocks a drive with a recovery response instead of a password. The credential is made
        /// from domain and logon name, with no password supplied. The response is attached as a
        /// RecoveryAuthenticationFactor appended to the credential's authentication factors, and
        /// that credential is then passed to UnlockDrive. The factor has to be appended before
        /// UnlockDrive is called.
        /// </summary>
        public Helper.ErrorHandler UnlockDriveUsingCRRPIIResponse(string deviceID, string domain, string username, string superResponse)
        {
            Helper.ErrorHandler errorReport = Helper.ErrorHandler.EmptyReport;
            TrustedDriveManager trusteddrivemanager = null;

            try
            {
                trusteddrivemanager = new TrustedDriveManagerClass();
                if (trusteddrivemanager == null)
                {
                    errorReport.GenerateSEDError(Helper.SEDErrorCause.Unknown);
                    WLogger.TDMLogError("Failure--TrustedDriveManager instance is null!");

                    return errorReport;
                }

                ITrustedDrive trusteddrive = trusteddrivemanager.TrustedDriveCollection[deviceID];
                if (trusteddrive == null)
                {
                    errorReport.GenerateSEDError(Helper.SEDErrorCause.Unknown);
                    WLogger.TDMLogError("Failure--ITrustedDrive instance for drive w/ device ID " + deviceID + " is null!");
                    Trace.Write("Failure--ITrustedDrive instance for drive w/ device ID " + deviceID + " is null!");

                    return errorReport;
                }

                if ((!trusteddrive.IsInitialized) || (!trusteddrive.IsRemotelyManaged))
                {
                    errorReport.GenerateSEDError(Helper.SEDErrorCause.UnrecognizedRecoveryMethod);
                    return errorReport;
                }

                DriveUserCredentialFactory credFactory = new DriveUserCredentialFactoryClass();
                // Same credential construction as GenerateCRRPIIChallenge, so the unlock names the
                // same user the challenge was issued for.
                TdmUserCredentialsLib.IDriveUserCredential userCred = credFactory.CreateDriveUserCredentialByLogonId(domain, username);
                if (userCred == null)
                {
                    errorReport.GenerateSEDError(Helper.SEDErrorCause.Unknown);
                    WLogger.TDMLogError("Failure--IDriveUserCredential instance for " + domain + "\\" + username + " is null!");
                    Trace.Write("Failure--IDriveUserCredential instance for " + domain + "\\" + username + " is null!");

                    return errorReport;
                }

                Trace.Write("Creating RecoveryAuthenticationFactor using CRRPII response string...");
                AuthenticationFactorCollection authFactors = (AuthenticationFactorCollection)userCred.AuthenticationFactors;
                // AuthenticationFactors is cast to the AuthenticationFactorCollection type above
                // to reach Append. The response string is set on the factor before the factor is
                // appended.
                RecoveryAuthenticationFactor recoveryAuthFactor = new RecoveryAuthenticationFactorClass();
                recoveryAuthFactor.Response = superResponse;
                authFactors.Append(recoveryAuthFactor);

                Trace.Write("Calling ITrustedDrive.Unlock() with user credential of " + userCred.DomainName + "\\" + userCred.UserName + "...");
                // The cross-library cast matches the one in GenerateCRRPIIChallenge. A rejected
                // response arrives here as a COMException and is reported with no detail string.
                trusteddrive.UnlockDrive((IDriveUserCredential)userCred);

                Trace.Write("Successfully unlocked " + deviceID + " using CRRPII response for " + domain + "\\" + username + ".");
                ElviRio.WLogger.TDMLogInfo("Successfully unlocked " + deviceID + " using CRRPII response for " + domain + "\\" + username + ".");

                errorReport = Helper.ErrorHandler.EmptyReport;
            }
            catch (COMException comExc)
            {
                errorReport.GenerateSEDError(Helper.SEDErrorCause.COMException);
                WLogger.TDMLogError("Failure (UnlockDriveUsingCRRPII() threw COM exception): " + comExc.Message + comExc.StackTrace);
                Trace.Write("Failure (UnlockDriveUsingCRRPII() threw COM exception): " + comExc.Message + comExc.StackTrace);
            }
            catch (Exception exc)
            {
                errorReport.GenerateSEDError(Helper.SEDErrorCause.Exception);
                WLogger.TDMLogError("Failure (UnlockDriveUsingCRRPII() threw an exception): " + exc.Message + exc.StackTrace);
                Trace.Write("Failure (UnlockDriveUsingCRRPII() threw an exception): " + exc.Message + exc.StackTrace);
            }

            return errorReport;
        }

        /// <summary>
        /// Unlocks an initialized, remotely managed drive with a static recovery password, through
        /// the first recovery method that can be cast to ILegacyRecoveryMethod. Wrong-password and
        /// lockout HRESULTs map to InvalidPassword and LockedOut, as in UnlockDrive.
        /// </summary>
        public Helper.ErrorHandler UnlockDriveUsingStaticRecovery(string deviceID, string staticRecoveryPwd)
        {
            Helper.ErrorHandler errorReport = Helper.ErrorHandler.EmptyReport;
            TrustedDriveManager trusteddrivemanager = null;

            try
            {
                trusteddrivemanager = new TrustedDriveManagerClass();
                if (trusteddrivemanager == null)
                {
                    errorReport.GenerateSEDError(Helper.SEDErrorCause.Unknown);
                    WLogger.TDMLogError("Failure--TrustedDriveManager instance is null!");

                    return errorReport;
                }

                ITrustedDrive trusteddrive = trusteddrivemanager.TrustedDriveCollection[deviceID];
                if (trusteddrive == null)
                {
                    errorReport.GenerateSEDError(Helper.SEDErrorCause.Unknown);
                    WLogger.TDMLogError("Failure--ITrustedDrive instance for drive w/ device ID " + deviceID + " is null!");
                    Trace.Write("Failure--ITrustedDrive instance for drive w/ device ID " + deviceID + " is null!");

                    return errorReport;
                }

                if ((!trusteddrive.IsInitialized) || (!trusteddrive.IsRemotelyManaged))
                {
                    errorReport.GenerateSEDError(Helper.SEDErrorCause.UnrecognizedRecoveryMethod);
                    return errorReport;
                }

                object recoveryMethodObject = trusteddrive.RecoveryMethod;
                if (recoveryMethodObject == null)
                {
                    errorReport.GenerateSEDError(Helper.SEDErrorCause.UnrecognizedRecoveryMethod);
                    WLogger.TDMLogError("RecoveryMethod of " + deviceID + " is null!");
                    Trace.Write("RecoveryMethod of " + deviceID + " is null!");

                    return errorReport;
                }

                IRecoveryMethodCollection recoveryMethodCollection = (IRecoveryMethodCollection)recoveryMethodObject;
                if (recoveryMethodCollection == null)
                {
                    errorReport.GenerateSEDError(Helper.SEDErrorCause.UnrecognizedRecoveryMethod);
                    WLogger.TDMLogError("IRecoveryMethodCollection of " + deviceID + " is null!");
                    Trace.Write("IRecoveryMethodCollection of " + deviceID + " is null!");

                    return errorReport;
                }

                Trace.Write("IRecoveryMethodCollection for " + deviceID + " has count " + recoveryMethodCollection.Count + ".");

                ILegacyRecoveryMethod legacyRecoveryMethod = null;
                // Each cast is wrapped in its own try, so entries that lack the legacy interface
                // are skipped and the search goes on. If none qualifies, the report is
                // UnrecognizedRecoveryMethod.
                for (int i = 0;  i < recoveryMethodCollection.Count;  i++)
                {
                    try
                    {
                        legacyRecoveryMethod = (ILegacyRecoveryMethod)recoveryMethodCollection[i];
                        if (legacyRecoveryMethod != null)
                            break;
                    }
                    catch (COMException) { }
                    catch (Exception) { }
                }

                if (legacyRecoveryMethod == null)
                {
                    errorReport.GenerateSEDError(Helper.SEDErrorCause.UnrecognizedRecoveryMethod);
                    WLogger.TDMLogError("Could not find ILegacyRecoveryMethod in recovery method collection of " + deviceID + "!");
                    Trace.Write("Could not find ILegacyRecoveryMethod in recovery method collection of " + deviceID + "!");

                    return errorReport;
                }

                // The recovery password goes straight to the legacy method. No user credential is
                // involved on this path.
                legacyRecoveryMethod.UnlockDrive(staticRecoveryPwd);

                Trace.Write("Successfully unlocked " + deviceID + " using static drive recovery method.");
                ElviRio.WLogger.TDMLogInfo("Successfully unlocked " + deviceID + " using static drive recovery method.");

                errorReport = Helper.ErrorHandler.EmptyReport;
            }
            catch (COMException comException)
            {
                // Lowercase hex compare, as in VerifySEDAdminPassword. Here the InvalidPassword
                // detail refers to the static recovery password.
                if (comException.ErrorCode.ToString("x").Equals("8004050c"))
                {
                    Trace.Write("TrustedDrive.UnlockDriveUsingStaticRecovery() : Failure (Specified Drive Admin password is invalid)");
                    ElviRio.WLogger.TDMLogError("Failure (Specified static recovery password is invalid)");
                    errorReport.GenerateSEDError(Helper.SEDErrorCause.COMException, "InvalidPassword");
                }
                else if (comException.ErrorCode.ToString("x").Equals("80040506"))
                {
                    Trace.Write("TrustedDrive.UnlockDriveUsingStaticRecovery() : Failure (Drive locked out due to too many invalid password attempts)");
                    ElviRio.WLogger.TDMLogError("Failure (Drive locked out due to too many invalid password attempts)");
                    errorReport.GenerateSEDError(Helper.SEDErrorCause.COMException, "LockedOut");
                }
                else
                {
                    errorReport.GenerateSEDError(Helper.SEDErrorCause.COMException);
                    WLogger.TDMLogError("Failure (UnlockDriveUsingStaticRecovery() threw COM exception): " + comException.Message + comException.StackTrace);
                    Trace.Write("Failure (UnlockDriveUsingStaticRecovery() threw COM exception): " + comException.Message + comException.StackTrace);
                }
            }
            catch (Exception exc)
            {
                errorReport.GenerateSEDError(Helper.SEDErrorCause.Exception);
                WLogger.TDMLogError("Failure (UnlockDriveUsingStaticRecovery() threw an exception): " + exc.Message + exc.StackTrace);
                Trace.Write("Failure (UnlockDriveUsingStaticRecovery() threw an exception): " + exc.Message + exc.StackTrace);
            }

            return errorReport;
        }

        /// <summary>
        /// Returns the domain and name of the first drive user whose isLastLoggedUser property is
        /// true. An uninitialized drive gives an Unknown report and leaves the outputs as passed
        /// in.
        /// </summary>
        public Helper.ErrorHandler GetLastLoggedUser(string deviceID, ref string domain, ref string username)
        {
            Helper.ErrorHandler errorReport = Helper.ErrorHandler.EmptyReport;
            TrustedDriveManager trusteddrivemanager = null;

            try
            {
                trusteddrivemanager = new TrustedDriveManagerClass();
                if (trusteddrivemanager == null)
                {
                    errorReport.GenerateSEDError(Helper.SEDErrorCause.Unknown);
                    WLogger.TDMLogError("Failure--TrustedDriveManager instance is null!");

                    return errorReport;
                }

                ITrustedDrive trusteddrive = trusteddrivemanager.TrustedDriveCollection[deviceID];
                if (trusteddrive == null)
                {
                    errorReport.GenerateSEDError(Helper.SEDErrorCause.Unknown);
                    WLogger.TDMLogError("Failure--ITrustedDrive instance for drive w/ device ID " + deviceID + " is null!");
                    Trace.Write("Failure--ITrustedDrive instance for drive w/ device ID " + deviceID + " is null!");
                    return errorReport;
                }

                if (!trusteddrive.IsInitialized)
                {
                    errorReport.GenerateSEDError(Helper.SEDErrorCause.Unknown);
                    return errorReport;
                }

                IDriveUserCollection driveUsers = trusteddrive.DriveUsers;
                if (driveUsers == null)
                {
                    errorReport.GenerateSEDError(Helper.SEDErrorCause.Unknown);
                    WLogger.TDMLogError("Failure--IDriveUserCollection instance for drive w/ device ID " + deviceID + " is null!");
                    Trace.Write("Failure--IDriveUserCollection instance for drive w/ device ID " + deviceID + " is null!");

                    return errorReport;
                }

                for (int i = 0;  i < driveUsers.Count;  i++)
                {
                    IDriveUserInfo currentDriveUser = driveUsers[i];
                    // The property is unboxed straight to bool, so a user without it throws and
                    // the method reports Exception instead of moving to the next user.
                    if ((bool)(currentDriveUser.Properties["isLastLoggedUser"]))
                    {
                        domain = currentDriveUser.DomainName;
                        username = currentDriveUser.UserName;

                        return errorReport;
                    }
                }

                // Reached only when no user is flagged. Both outputs are cleared and the report
                // stays empty, so "no last user" is not treated as an error.
                domain = "";
                username = "";
            }
            catch (COMException comExc)
            {
                errorReport.GenerateSEDError(Helper.SEDErrorCause.COMException);
                WLogger.TDMLogError("Failure (GetLastLoggedUser() threw COM exception): " + comExc.Message + comExc.StackTrace);
                Trace.Write("Failure (GetLastLoggedUser() threw COM exception): " + comExc.Message + comExc.StackTrace);
            }
            catch (Exception exc)
            {
                errorReport.GenerateSEDError(Helper.SEDErrorCause.Exception);
                WLogger.TDMLogError("Failure (GetLastLoggedUser() threw an exception): " + exc.Message + exc.StackTrace);
                Trace.Write("Failure (GetLastLoggedUser() threw an exception): " + exc.Message + exc.StackTrace);
            }

            return errorReport;
        }

        /// <summary>
        /// Calls ITrustedDrive.UpdatePreboot on an initialized drive with a user credential. An
        /// uninitialized drive gives an Unknown report.
        /// </summary>
        public Helper.ErrorHandler UpdatePreboot(string deviceID, string domain, string username, string password)
        {
            Helper.ErrorHandler errorReport = Helper.ErrorHandler.EmptyReport;

            TrustedDriveManager trusteddrivemanager = null;

            try
            {
                trusteddrivemanager = new TrustedDriveManagerClass();
                if (trusteddrivemanager == null)
                {
                    errorReport.GenerateSEDError(Helper.SEDErrorCause.Unknown);
                    WLogger.TDMLogError("Failure--TrustedDriveManager instance is null!");

                    return errorReport;
                }

                ITrustedDrive trusteddrive = trusteddrivemanager.TrustedDriveCollection[deviceID];
                if (trusteddrive == null)
                {
                    errorReport.GenerateSEDError(Helper.SEDErrorCause.Unknown);
                    WLogger.TDMLogError("Failure--ITrustedDrive instance for drive w/ device ID " + deviceID + " is null!");
                    Trace.Write("Failure--ITrustedDrive instance for drive w/ device ID " + deviceID + " is null!");

                    return errorReport;
                }

                if (!trusteddrive.IsInitialized)
                {
                    errorReport.GenerateSEDError(Helper.SEDErrorCause.Unknown);
                    return errorReport;
                }

                // The credential uses the caller's domain, user and password, so UpdatePreboot
                // runs under that user's authority.
                IDriveUserCredential cred = Helper.DriveHelper.CreateUserCredential(domain, username, password);
                trusteddrive.UpdatePreboot(cred, "");
            }
            catch (COMException comExc)
            {
                // Lowercase hex compare, as in VerifySEDAdminPassword. The code maps this one
                // HRESULT to InjectMBRFailed, using its own label for it, and every other COM
                // failure becomes a bare COMException report.
                if (comExc.ErrorCode.ToString("x").Equals("80040513"))
                {
                    errorReport.GenerateSEDError(Helper.SEDErrorCause.InjectMBRFailed);
                    WLogger.TDMLogError("Failure (UpdatePreboot() failed with E_FDE_INJECT_MBR_FAILED).");
                }
                else
                {
                    errorReport.GenerateSEDError(Helper.SEDErrorCause.COMException);
                    WLogger.TDMLogError("Failure (UpdatePreboot() threw COM exception): " + comExc.Message + comExc.StackTrace);
                }
            }
            catch (Exception exc)
            {
                errorReport.GenerateSEDError(Helper.SEDErrorCause.Exception);
                WLogger.TDMLogError("Failure (GetLastLoggedUser() threw an exception): " + exc.Message + exc.StackTrace);
            }

            return errorReport;
        }
    }
}
