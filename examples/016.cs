using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Win32;
using TDrive;

namespace Examples
{
    // 016: the drive-encryption screens' part (drive list, set-up wizard, drive users, settings,
    // unlock and recovery, smart-card enrolment) over TDrive.TrustedDrive; each failure prints its
    // SEDErrorCause. The drives are the TdmServiceLib stand-in's ($SECURITY_STUBS_HOME/tdm.xml).
    public static partial class Commands
    {
        static TrustedDrive Sed => TrustedDrive.Instance;

        static int Report(string what, bool ok, Helper.ErrorHandler err)
        {
            Console.WriteLine(what + ": " + (ok ? "ok" : "failed" + (err.IsEmpty() ? "" : ", " + err)));
            return ok ? 0 : 1;
        }

        static int Report(string what, Helper.ErrorHandler err) => Report(what, err.IsEmpty(), err);

        static void PrintDrive(Helper.DriveInfo d)
        {
            Console.WriteLine("drive " + d.m_deviceId + ": SN " + d.SerialNumber + ", " + d.driveModelNumber + ", firmware " + d.driveFirmwareVersion
                + "/" + d.driveSecurityFirmwareVersion + ", layout " + d.driveLayout + ", letters " + string.Join(" ", d.DriveLetters ?? new string[0]));
            Console.WriteLine("  boot " + d.IsBootDrive + ", initialized " + d.IsInitialized + ", security " + d.isSecurityEnabled + ", locked " + d.IsLocked
                + ", remotely managed " + d.RemotelyManaged + ", SSO settable " + d.IsSSOEnabled + ", WPS " + d.IsWps + ", S3 " + d.isS3
                + ", RLU " + d.isRlu + ", user tabbing " + d.isUsernameTabbing + ", local management disabled " + d.disableLocalTDMManagement);
            if (d.IsInitialized)
                Console.WriteLine("  admin " + d.AdminDomain + "\\" + d.AdminUser + " (" + d.AdminSID + ")");
            for (int i = 0; i < d.driveUserNameList.Count; i++)
                Console.WriteLine("  user " + d.driveUserDomainList[i] + "\\" + d.driveUserNameList[i] + " (" + d.driveUserSidList[i] + ")");
        }

        /// <summary>SedDrives [SERIAL [LETTER]]: drive discovery and status.</summary>
        public static int SedDrives(string[] args)
        {
            Console.WriteLine("trusted drive available: " + Sed.IsAnyTrustedDriveAvailable());
            Console.WriteLine("boot drive initialized: " + Sed.IsBootDriveInitialized());
            string id;
            Console.WriteLine("set-up wizard: " + (Sed.LaunchSEDWizard(out id) ? "to start, for drive '" + id + "'" : "not needed"));
            List<Helper.DriveInfo> drives;
            Sed.PopulateDriveList(out drives);
            foreach (Helper.DriveInfo d in drives)
                PrintDrive(d);
            Console.WriteLine("policies: DisableLocalTDManagement " + Sed.GetBoolPolicyFromRegistry(false, "DisableLocalTDManagement", false)
                + ", EnableMFEWizard " + Sed.GetBoolPolicyFromRegistry(true, "EnableMFEWizard", false));
            if (args.Length == 0)
                return 0;
            string device = "";
            bool found = Sed.FindDrive(args[0], ref device);
            Console.WriteLine("drive with SN " + args[0] + ": " + (found ? device : "none"));
            if (found && args.Length > 1)
                Console.WriteLine(args[1] + " is on it: " + Sed.IsCurrentDrive(device, args[1]));
            return found ? 0 : 1;
        }

        /// <summary>SedCheck DEVICE DOMAIN USER PASSWORD [s3]: credential and user checks.</summary>
        public static int SedCheck(string[] args)
        {
            Helper.ErrorHandler err;
            int rc = Report("password complexity", Sed.CheckPasswordComplexity(args[1], args[3], args.Length > 4 && args[4] == "s3", out err), err);
            rc |= Report("admin rights of " + args[1] + "\\" + args[2], Sed.HasAdminRights(args[1], args[2], out err), err);
            bool exists = Sed.UserExists(args[2], args[1], args[0], out err);
            Console.WriteLine("drive user " + args[1] + "\\" + args[2] + ": " + (exists ? "yes" : "no") + (err.IsEmpty() ? "" : ", " + err));
            rc |= Report("credential on the drive", Sed.Validate(args[1], args[2], args[3], args[0], out err), err);
            rc |= Report("drive admin password", Sed.VerifySEDAdminPassword(args[0], args[3], out err), err);
            return rc;
        }

        /// <summary>SedSetup DEVICE DOMAIN ADMIN PASSWORD [BACKUPDIR [sso] [s3]]: sets up encryption, with the backup file.</summary>
        public static int SedSetup(string[] args)
        {
            Helper.ErrorHandler err;
            string backup = args.Length > 4 ? args[4] : "";
            bool sso = Array.IndexOf(args, "sso") > 4, s3 = Array.IndexOf(args, "s3") > 4;
            int rc = Report("set up encryption on " + args[0], Sed.SetupEncryption(args[0], args[1], args[2], args[3], false, sso, s3, backup, false, 0, 0, out err), err);
            if (backup != "" && Directory.Exists(backup))
                foreach (string file in Directory.GetFiles(backup, "wave_tdm_backup_*.txt"))
                    Console.WriteLine("backup file " + file + ":" + Environment.NewLine + File.ReadAllText(file).TrimEnd());
            return rc;
        }

        /// <summary>SedRemove reset|disable|erase DEVICE DOMAIN ADMIN PASSWORD: removes protection or crypto-erases.</summary>
        public static int SedRemove(string[] args)
        {
            Helper.ErrorHandler err;
            switch (args[0])
            {
                case "reset": return Report("reset drive " + args[1], Sed.ResetTrustedDrive(args[1], args[4], out err), err);
                case "disable": return Report("disable protection of " + args[1], Sed.DisableProtection(args[2], args[3], args[4], args[1], out err), err);
                case "erase": return Report("crypto-erase " + args[1], Sed.PerformCryptoErase(args[1], args[2], args[3], args[4], out err), err);
            }
            return 2;
        }

        /// <summary>
        /// SedUsers list DEVICE | add DEVICE ADOMAIN ADMIN APWD DOMAIN USER PWD [reset] | remove DEVICE ADOMAIN ADMIN APWD DOMAIN USER
        /// | reset DEVICE ADOMAIN ADMIN APWD DOMAIN USER NEWPWD [reset] | change DEVICE DOMAIN USER OLDPWD NEWPWD
        /// | admin DEVICE ODOMAIN OADMIN OPWD NDOMAIN NADMIN NPWD: the drive's users.
        /// </summary>
        public static int SedUsers(string[] args)
        {
            Helper.ErrorHandler err;
            string dev = args[1];
            switch (args[0])
            {
                case "list":
                    List<string> users = new List<string>();
                    bool any = Sed.IsSEDUserPresent(dev, ref users);
                    Console.WriteLine(any ? "drive users besides the admin: " + string.Join(", ", users) : "no drive users besides the admin");
                    return 0;
                case "add":
                    return Report("add " + args[5] + "\\" + args[6], Sed.AddUser(args.Length > 8 && args[8] == "reset", args[5], args[6], args[2], args[3], dev, args[4], args[7], out err), err);
                case "remove":
                    return Report("remove " + args[5] + "\\" + args[6], Sed.RemoveChosenUser(dev, args[2], args[3], args[4], args[5], args[6], out err), err);
                case "reset":
                    return Report("reset password of " + args[5] + "\\" + args[6], Sed.ChangePassword(args.Length > 8 && args[8] == "reset", dev, args[2], args[3], args[4], args[5], args[6], args[7], out err), err);
                case "change":
                    if (Report("change password of " + args[2] + "\\" + args[3], Sed.ChangeUserPassword(dev, args[2], args[3], args[4], args[5]), Helper.ErrorHandler.EmptyReport) != 0)
                        return 1;
                    return Report("new password of " + args[2] + "\\" + args[3] + " works", Sed.Validate(args[2], args[3], args[5], dev, out err), err);
                case "admin":
                    Helper.DriveInfo info = new Helper.DriveInfo();
                    Sed.PopulateDriveInfo(dev, ref info);
                    return Report("drive admin to " + args[5] + "\\" + args[6], Sed.ChangeAdmin(args[2], args[3], args[4], args[5], args[6], args[7], info.SerialNumber, dev, out err), err);
            }
            return 2;
        }

        /// <summary>
        /// SedSettings DEVICE DOMAIN ADMIN PASSWORD security|wps|rlu|tabbing on|off | preboot: the drive's settings;
        /// SedSettings policy NAME 0|1: sets a machine policy (DisableLocalTDManagement, EnableMFEWizard), the domain admin's part.
        /// </summary>
        public static int SedSettings(string[] args)
        {
            if (args[0] == "policy")
            {
                string folder = args[1] == "EnableMFEWizard" ? "Trusted Drive Manager" : "Common";
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Policies\Wave Systems Corp\" + folder))
                    key.SetValue(args[1], int.Parse(args[2]), RegistryValueKind.DWord);
                Console.WriteLine(args[1] + ": " + Sed.GetBoolPolicyFromRegistry(folder != "Common", args[1], false));
                return 0;
            }
            string dev = args[0], dom = args[1], admin = args[2], pwd = args[3];
            bool on = args.Length > 5 && args[5] == "on", done;
            switch (args[4])
            {
                case "security": done = on ? Sed.EnableSecurity(dev, dom, admin, pwd) : Sed.DisableSecurity(dev, dom, admin, pwd); break;
                case "wps": done = Sed.SetIsWPS(dev, dom, admin, pwd, on); break;
                case "rlu": done = Sed.SetIsRLU(dev, dom, admin, pwd, on); break;
                case "tabbing": done = Sed.SetIsUserTabbing(dev, dom, admin, pwd, on); break;
                case "preboot": return Report("update pre-boot", Sed.UpdatePreboot(dev, dom, admin, pwd));
                default: return 2;
            }
            Helper.DriveInfo info = new Helper.DriveInfo();
            if (Sed.PopulateDriveInfo(dev, ref info))
                PrintDrive(info);
            return Report(args[4] + " " + (on ? "on" : "off"), done, Helper.ErrorHandler.EmptyReport);
        }

        /// <summary>
        /// SedUnlock user DEVICE DOMAIN USER PWD | method DEVICE | challenge DEVICE DOMAIN USER | response DEVICE DOMAIN USER RESPONSE
        /// | static DEVICE PWD | last DEVICE; the hosts' parts: poweroff (the drives lose power) and helpdesk DEVICE CHALLENGE
        /// (the management server's answer).
        /// </summary>
        public static int SedUnlock(string[] args)
        {
            Helper.ErrorHandler err;
            switch (args[0])
            {
                case "poweroff":
                    TdmServiceLib.TdmState.PowerCycle();
                    List<Helper.DriveInfo> drives;
                    Sed.PopulateDriveList(out drives);
                    foreach (Helper.DriveInfo d in drives)
                        Console.WriteLine("drive " + d.m_deviceId + (d.IsLocked ? " locked" : " unlocked"));
                    return 0;
                case "helpdesk":
                    Console.WriteLine("response: " + TdmServiceLib.Super2RecoveryMethodClass.ServerResponse(args[1], args[2]));
                    return 0;
                case "user":
                    return Report("unlock " + args[1] + " as " + args[2] + "\\" + args[3], Sed.UnlockDrive(args[1], args[2], args[3], args[4], out err), err);
                case "method":
                    int drive = 0, user = 0;
                    int rc = Report("drive recovery method", Sed.GetPasswordRecoveryMethod(args[1], true, ref drive));
                    rc |= Report("user recovery method", Sed.GetPasswordRecoveryMethod(args[1], false, ref user));
                    Console.WriteLine("drive " + drive + ", user " + user);
                    return rc;
                case "challenge":
                    string challenge = "";
                    err = Sed.GenerateCRRPIIChallenge(args[1], args[2], args[3], ref challenge);
                    if (err.IsEmpty())
                        Console.WriteLine("challenge: " + challenge);
                    return Report("challenge for " + args[2] + "\\" + args[3], err);
                case "response":
                    Sed.CreateWCLActivationContext();
                    foreach (string bank in args[4].Split('-'))
                    {
                        bool valid = false;
                        err = Sed.IsValidCRRPIIBank(bank, ref valid);
                        if (!err.IsEmpty())
                            return Report("response bank " + bank, err);
                        if (!valid)
                        {
                            Console.WriteLine("response bank " + bank + ": wrong check character");
                            return 1;
                        }
                    }
                    return Report("unlock " + args[1] + " with the response", Sed.UnlockDriveUsingCRRPIIResponse(args[1], args[2], args[3], args[4]));
                case "static":
                    return Report("unlock " + args[1] + " with the static recovery password", Sed.UnlockDriveUsingStaticRecovery(args[1], args[2]));
                case "last":
                    string domain = "", name = "";
                    err = Sed.GetLastLoggedUser(args[1], ref domain, ref name);
                    Console.WriteLine("last logged user: " + (name == "" ? "none" : domain + "\\" + name));
                    return Report("last logged user", err);
            }
            return 2;
        }

        /// <summary>SedSmartcard DEVICE DOMAIN USER PIN DRIVEPASSWORD: enrols the certificate of the inserted card for a drive user.</summary>
        public static int SedSmartcard(string[] args)
        {
            string dev = args[0], domain = args[1], user = args[2], pin = args[3];
            bool allow = false;
            Helper.ErrorHandler err = Sed.ShouldAllowEnrollment(dev, ref allow);
            Console.WriteLine("enrolment allowed: " + allow);
            if (!err.IsEmpty() || !allow)
                return Report("enrolment policy", allow, err);
            int readers = 0, withCard = 0;
            Sed.DetectSmartcardReaders(false, ref readers);
            Sed.DetectSmartcardReaders(true, ref withCard);
            Console.WriteLine("readers: " + readers + ", with a card: " + withCard);
            int type = 0;
            string cardName = "", csp = "", reader = "";
            byte[] chuid = null;
            err = Sed.GetSmartcardInfo(ref type, ref cardName, ref csp, ref reader, ref chuid);
            if (!err.IsEmpty())
                return Report("card", err);
            Console.WriteLine("card " + cardName + " (type " + type + ", " + csp + ") in " + reader);
            string[] containers = null;
            object[] certificates = null;
            err = Sed.EnumerateCertsOnCard(ref containers, ref certificates);
            if (!err.IsEmpty() || certificates.Length == 0)
                return Report("certificates on the card", certificates != null && certificates.Length > 0, err);
            X509Certificate2 cert = new X509Certificate2((byte[])certificates[0]);
            string upn = cert.GetNameInfo(X509NameType.UpnName, false);
            Console.WriteLine("certificate " + cert.Subject + " (UPN " + upn + ", thumbprint " + cert.Thumbprint + ") in container " + containers[0]);
            bool exists = false, enrolled = false;
            int pinType = 0;
            err = Sed.IsSCCredentialEnrolled(dev, domain, user, cert.GetCertHash(), ref exists, ref enrolled, ref pinType);
            Console.WriteLine("drive user " + domain + "\\" + user + ": " + (exists ? "yes" : "no") + ", certificate enrolled: " + enrolled);
            if (!err.IsEmpty() || !exists)
                return Report("drive user", exists, err);
            bool verified;
            err = Sed.VerifySmartcardPIN(pin, out verified);
            if (!err.IsEmpty() || !verified)
                return Report("card PIN", verified, err);
            int rc = Report("enrol the certificate", Sed.EnrollSmartcardCertificate(reader, containers[0], csp, domain, user, pin, upn,
                cert.SerialNumber, cert.Thumbprint, cert.Issuer, args[4]));
            string foundDomain = "", foundName = "";
            Sed.IsSCCredentialEnrolled(dev, upn, cert.GetCertHash(), ref exists, ref enrolled, ref pinType, ref foundDomain, ref foundName);
            Console.WriteLine("by UPN " + upn + ": " + (exists ? foundDomain + "\\" + foundName : "no drive user") + ", enrolled: " + enrolled);
            rc |= Report("PIN type", Sed.GetUserPINType(domain, user, dev, ref pinType));
            Console.WriteLine("PIN type: " + pinType);
            return rc;
        }
    }
}
