using System;
using System.Collections;
using System.IO;
using System.Text;
using EldaNia;
using ElviRio;

namespace Examples
{
    /// <summary>
    /// 019 EldaNia / 027 ElviRio: plays the client UI, the COM client of the Com* classes (one
    /// command per interface and method family: COMMAND ACTION [ARGS...]); the calls that no COM
    /// interface exposes go to 027 directly.
    /// </summary>
    public static partial class Commands
    {
        static void Show(string what, object value) { Console.WriteLine(what + ": " + value); }

        static string Arg(string[] args, int i, string dflt = "") { return args.Length > i ? args[i] : dflt; }

        static int Unknown(string[] args) { Console.WriteLine("unknown action " + Arg(args, 0)); return 2; }

        static void ShowDevice(string what, USBDeviceInfo d)
        {
            Show(what, d == null ? "none" : d.Name + " (" + d.DeviceID + ", " + d.Manufacturer + ", " + d.Status + ")");
        }

        /// <summary>ICommon UI state: encryption tab hidden, right-to-left, rotate transition.</summary>
        public static int UiState(string[] args)
        {
            ICommon c = new ComCommon();
            Show("HideEncryptionTab", c.HideEncryptionTab(true));
            Show("IsRightToLeftLanguage", c.IsRightToLeftLanguage());
            Show("UseRotateTransition", c.UseRotateTransition());
            return 0;
        }

        /// <summary>ICommon fingerprints: Fingerprints [state | sensor TYPE | delete | clearwbf | deletenonwbf].</summary>
        public static int Fingerprints(string[] args)
        {
            ICommon c = new ComCommon();
            switch (Arg(args, 0, "state"))
            {
                case "state":
                    uint mask = 0;
                    Hashtable sensors = new Hashtable();
                    Show("IsAnyFingerPrintsEnrolled", c.IsAnyFingerPrintsEnrolled());
                    Show("GetNumberOfFingerPrintsEnrolled", c.GetNumberOfFingerPrintsEnrolled(ref mask, true) + ", mask 0x" + mask.ToString("X"));
                    Show("sensor types present", c.GetNumberOfFingerPrintSensorsPresent(ref sensors));
                    foreach (DictionaryEntry e in sensors) Show("  " + e.Key, e.Value + " finger(s)");
                    Show("GetWhichFingerPrintSensorsPresent", "0x" + Common.Instance.GetWhichFingerPrintSensorsPresent().ToString("X"));
                    return 0;
                case "sensor":
                    Show("IsAnyFingerPrintsEnrolled(" + args[1] + ")", c.IsAnyFingerPrintsEnrolled(int.Parse(args[1])));
                    return 0;
                case "delete": Common.Instance.DeleteEnrolledFingerprints(); break;
                case "clearwbf": Common.Instance.ClearWBFDatabase(); break;
                case "deletenonwbf": Common.Instance.DeleteNonWBFFingerprints(); break;
                default: return Unknown(args);
            }
            Show("IsAnyFingerPrintsEnrolled", c.IsAnyFingerPrintsEnrolled());
            return 0;
        }

        /// <summary>ICommon devices present (WMI Win32_PnPEntity).</summary>
        public static int Devices(string[] args)
        {
            ICommon c = new ComCommon();
            Show("GetNumberOfFingerPrintSensorsPresent", c.GetNumberOfFingerPrintSensorsPresent());
            Show("GetNumberOfSmartCardReadersPresent", c.GetNumberOfSmartCardReadersPresent());
            ShowDevice("GetAttachedFingerprintReaderInfo", c.GetAttachedFingerprintReaderInfo());
            ShowDevice("GetAttachedSmartCardInfo", c.GetAttachedSmartCardInfo());
            ShowDevice("GetAttachedContactlessSmartcardReaderInfo", c.GetAttachedContactlessSmartcardReaderInfo());
            foreach (USBDeviceInfo d in Common.Instance.GetAttachedFingerprintReadersInfo(null, null)) ShowDevice("fingerprint reader", d);
            foreach (USBDeviceInfo d in Common.Instance.GetAttachedSmartCardReadersInfo(null, null)) ShowDevice("smart card reader", d);
            return 0;
        }

        /// <summary>027 biometric logon policy (Winbio.dll, HKLM WinBio keys): WinBio [state | enable].</summary>
        public static int WinBio(string[] args)
        {
            bool local;
            if (Arg(args, 0) == "enable") Show("EnableWinBioPolicies", Common.Instance.EnableWinBioPolicies());
            Show("IsWinBioPolicyEnabled", Common.Instance.IsWinBioPolicyEnabled(out local) + ", local setting " + local);
            Show("IsFingerprintEnrollmentUnavailable", Common.Instance.IsFingerprintEnrollmentUnavailable());
            return 0;
        }

        /// <summary>ICommon enrolment and pre-boot state, drive encryption initialised, UPN; ITDMHelper.</summary>
        public static int CommonState(string[] args)
        {
            ICommon c = new ComCommon();
            Show("IsAnySmartCardEnrolled", c.IsAnySmartCardEnrolled());
            Show("IsPreWindowsLoginEnabled", c.IsPreWindowsLoginEnabled(true));
            Show("BIOSSupportsPreboot", c.BIOSSupportsPreboot());
            Show("IsTDMInitialized", c.IsTDMInitialized());
            Show("ITDMHelper.TdmInitialized", new ComTDMHelper().TdmInitialized());
            Show("GetUPN", c.GetUPN());
            return 0;
        }

        /// <summary>ICommon credential store and sensor archive: Ucs [should | archive PWD FILE | restore PWD FILE | backupsensor PWD FILE | restoresensor PWD FILE] (handle 1).</summary>
        public static int Ucs(string[] args)
        {
            ICommon c = new ComCommon();
            c.SetCredentialsHandle(1);
            string action = Arg(args, 0, "should"), data;
            uint rc;
            switch (action)
            {
                case "should": Show("ShouldBackupUCSForCurrentUser", c.ShouldBackupUCSForCurrentUser()); return 0;
                case "archive": rc = Common.Instance.ArchiveUCSForCurrentUser(args[1], out data); if (rc == 0) File.WriteAllText(args[2], data); break;
                case "backupsensor": rc = Common.Instance.BackupSensorForCurrentUser(args[1], out data); if (rc == 0) File.WriteAllText(args[2], data); break;
                case "restore": rc = Common.Instance.RestoreUCSForCurrentUser(args[1], File.ReadAllText(args[2])); break;
                case "restoresensor": rc = Common.Instance.RestoreSensorForCurrentUser(args[1], File.ReadAllText(args[2])); break;
                default: return Unknown(args);
            }
            Show(action, "0x" + rc.ToString("X"));
            return rc == 0 ? 0 : 1;
        }

        /// <summary>IControlVault: ControlVault [status | create PWD | verify PWD | change OLD NEW | backup UPN ADMIN MIGRATION FILE |
        /// restore UPN ADMIN MIGRATION FILE | reset ADMIN | clear | users | deleteuser UPN | enrolled USER DOMAIN | resetauth].</summary>
        public static int ControlVault(string[] args)
        {
            IControlVault cv = new ComControlVault();
            switch (Arg(args, 0, "status"))
            {
                case "status":
                    Show("Exists", cv.Exists());
                    Show("IsDeviceAvailable", cv.IsDeviceAvailable);
                    Show("IsDeviceLocked", cv.IsDeviceLocked());
                    Show("FirmwareVersion", cv.FirmwareVersion);
                    Show("AvailableMemory", cv.AvailableMemory);
                    Show("IsAdminPasswordSet", cv.IsAdminPasswordSet());
                    Show("ControlAdminAuth", cv.ControlAdminAuth());
                    Show("IsCVAvailableForReset", cv.IsCVAvailableForReset());
                    Show("IsCVAvailableForBackup", cv.IsCVAvailableForBackup());
                    Show("CredentialsEnrolled", cv.CredentialsEnrolled());
                    return 0;
                case "create": Show("CreateAdminPassword", cv.CreateAdminPassword(args[1])); return 0;
                case "verify": Show("VerifyCVAdminPassword", cv.VerifyCVAdminPassword(args[1])); return 0;
                case "change": Show("ChangeAdminPassword", cv.ChangeAdminPassword(args[1], args[2])); return 0;
                case "resetauth": Show("ResetAdminAuth", cv.ResetAdminAuth()); return 0;
                case "backup": Show("BackupUser", ElviRio.ControlVault.Instance.BackupUser(args[1], args[2], "", args[3], args[4])); return 0;
                case "restore": Show("RestoreUser", ElviRio.ControlVault.Instance.RestoreUser(args[1], args[2], "", args[3], args[4])); return 0;
                case "reset":
                    bool reboot;
                    Show("ResetControlVault", cv.ResetControlVault(args[1], "", out reboot) + ", reboot " + reboot);
                    return 0;
                case "clear": Show("ClearCredentials", cv.ClearCredentials(true)); return 0;
                case "deleteuser": Show("DeleteCVUser", cv.DeleteCVUser(args[1], "")); return 0;
                case "enrolled": Show("IsUserEnrolled", cv.IsUserEnrolled(args[1], args[2])); return 0;
                case "users":
                    int count;
                    string[] users = cv.GetAllCVUsers(out count);
                    Show("GetAllCVUsers", count + (count > 0 ? ": " + string.Join(", ", users) : ""));
                    return 0;
            }
            return Unknown(args);
        }

        /// <summary>IPasswords: is the current user's Windows password set.</summary>
        public static int WindowsPassword(string[] args)
        {
            Show("IsWindowsPasswordSet", new ComPasswords().IsWindowsPasswordSet());
            return 0;
        }

        /// <summary>IPasswordVault: PasswordVault [status | create PWD | verify PWD | change OLD NEW | lock | get ID | update ID PWD |
        /// delete | timeout MIN | auth TYPE | enable 0|1].</summary>
        public static int PasswordVault(string[] args)
        {
            IPasswordVault pv = new ComPasswordVault();
            switch (Arg(args, 0, "status"))
            {
                case "status":
                    Show("IsVaultPresent (bit 0 present, bit 1 prompt for delete)", pv.IsVaultPresent());
                    Show("IsMasterPasswordSet", pv.IsMasterPasswordSet());
                    Show("IsPwdVaultEnabled", pv.IsPwdVaultEnabled());
                    Show("GetAuthType", pv.GetAuthType() + ", IsAuthEnabled " + pv.IsAuthEnabled());
                    Show("GetTimeout", pv.GetTimeout());
                    Show("IsPwdVaultWritable", pv.IsPwdVaultWritable() + ", IsTimeoutWritable " + pv.IsTimeoutWritable() + ", IsPVEnabledForClientUI " + pv.IsPVEnabledForClientUI());
                    return 0;
                case "create": Show("CreateMasterPassword", pv.CreateMasterPassword(args[1])); return 0;
                case "verify": Show("VerifyMasterPassword", pv.VerifyMasterPassword(args[1])); return 0;
                case "change": Show("ChangeMasterPassword", pv.ChangeMasterPassword(args[1], args[2])); return 0;
                case "lock": pv.LockVault(); Show("LockVault", "done"); return 0;
                case "get": Show("GetPasswordInVault", pv.GetPasswordInVault(args[1]) ?? "(none)"); return 0;
                case "update": Show("UpdatePasswordInVault", pv.UpdatePasswordInVault(args[1], args[2])); return 0;
                case "delete": Show("DeleteVault", pv.DeleteVault()); return 0;
                case "timeout": Show("SetTimeout", pv.SetTimeout(int.Parse(args[1]))); return 0;
                case "auth": Show("SetAuthType", pv.SetAuthType(int.Parse(args[1]))); return 0;
                case "enable": Show("EnablePwdVault", pv.EnablePwdVault(int.Parse(args[1]))); return 0;
            }
            return Unknown(args);
        }

        /// <summary>IPolicy login policy: LoginPolicy [get | set N (0..8, Policy.LOGIN_POLICY)].</summary>
        public static int LoginPolicy(string[] args)
        {
            IPolicy p = new ComPolicy();
            if (Arg(args, 0) == "set") p.SetLoginPolicy(int.Parse(args[1]));
            bool modifiable = false;
            int policy = p.GetLoginPolicy(ref modifiable);
            Show("GetLoginPolicy", policy + " " + (ElviRio.Policy.LOGIN_POLICY)policy + ", modifiable " + modifiable);
            Show("required/optional credentials", "0x" + p.getRequiredCreds().ToString("X") + "/0x" + p.getOptionalCreds().ToString("X"));
            Show("IsLoginPolicySet", p.IsLoginPolicySet());
            Show("IsBIOPolicySet", p.IsBIOPolicySet());
            return 0;
        }

        /// <summary>IPolicy administrator checks.</summary>
        public static int AdminCheck(string[] args)
        {
            IPolicy p = new ComPolicy();
            Show("IsLocalAdmin", p.IsLocalAdmin(true));
            Show("IsLocalAdmin_1", p.IsLocalAdmin_1());
            Show("IsAdministrator", p.IsAdministrator(true));
            Show("TrustedPlatformModule.IsLocalAdmin", TrustedPlatformModule.Instance.IsLocalAdmin());
            return 0;
        }

        /// <summary>IPolicy single sign-on, secure login and Ctrl+Alt+Del: LogonOptions [get | sso on|off | securelogin on|off | cad on|off | vistacad on|off].</summary>
        public static int LogonOptions(string[] args)
        {
            IPolicy p = new ComPolicy();
            bool on = Arg(args, 1) == "on";
            switch (Arg(args, 0, "get"))
            {
                case "get": break;
                case "sso": p.SetSSOPolicy(on); break;
                case "securelogin": Show(on ? "EnableSecureLogin" : "DisableSecureLogin", on ? p.EnableSecureLogin() : p.DisableSecureLogin()); break;
                case "cad": Show(on ? "EnableCAD" : "DisableCAD", on ? p.EnableCAD() : p.DisableCAD()); break;
                case "vistacad": Show("SetVistaDisableCad(" + !on + ")", p.SetVistaDisableCad(!on)); break;
                default: return Unknown(args);
            }
            bool enabled = false, modifiable = false;
            p.GetSSOPolicy(ref enabled, ref modifiable);
            Show("GetSSOPolicy", "enabled " + enabled + ", modifiable " + modifiable);
            Show("IsSecureLoginEnabled", p.IsSecureLoginEnabled() + ", modifiable " + p.IsSecureLoginModifiable());
            Show("IsCADPolicyEnabled", p.IsCADPolicyEnabled());
            return 0;
        }

        /// <summary>IPreboot: Preboot [status | createsys [ADMIN] SYS | verifysys SYS | enrollfp SENSOR FINGER [SYS] | deletefp SENSOR FINGER [SYS] |
        /// enrollcard TYPE CARDHEX [SYS] | enrollcacpiv [SYS] | payload MACHINE USER PWD | backup PWD FILE | restore PWD FILE].</summary>
        public static int Preboot(string[] args)
        {
            IPreboot p = new ComPreboot();
            string user = Environment.UserName, domain = Environment.UserDomainName;
            switch (Arg(args, 0, "status"))
            {
                case "status":
                    Show("IsPrebootEnabled", p.IsPrebootEnabled());
                    Show("IsSystemPasswordSet", p.IsSystemPasswordSet() + ", IsAdminPasswordSet " + p.IsAdminPasswordSet());
                    Show("IsBIOSPwdEnabledForClient", p.IsBIOSPwdEnabledForClient());
                    Show("IsPBACVCapable", p.IsPBACVCapable());
                    Show("IsSensorPBACapable(1)", p.IsSensorPBACapable(1, 0, 0));
                    Show("IsUSHContactlessSCReaderAvailable", ElviRio.Preboot.Instance.IsUSHContactlessSCReaderAvailable());
                    Show("IsDrivePwdCapable", ElviRio.Preboot.Instance.IsDrivePwdCapable());
                    return 0;
                case "createsys":
                    try { Show("CreateSystemPassword", args.Length > 2 ? p.CreateSystemPassword(args[1], args[2]) : p.CreateSystemPassword(args[1])); }
                    catch (FileNotFoundException e) { Show("CreateSystemPassword (needs WPF)", e.Message); }
                    return 0;
                case "verifysys":
                    try { Show("VerifySystemPassword", p.VerifySystemPassword(args[1])); }
                    catch (FileNotFoundException e) { Show("VerifySystemPassword (needs WPF)", e.Message); }
                    return 0;
                case "enrollfp":
                    Show("EnrollFingerPrint", p.EnrollFingerPrint(user, domain, Arg(args, 3), "", int.Parse(args[1]), 1, int.Parse(args[2]), new byte[] { 1, 2, 3, 4 }));
                    return 0;
                case "deletefp":
                    Show("DeleteFingerPrint", p.DeleteFingerPrint(user, domain, Arg(args, 3), int.Parse(args[1]), int.Parse(args[2]), 0, 0));
                    return 0;
                case "enrollcard":
                    byte[] card = new byte[args[2].Length / 2];
                    for (int i = 0; i < card.Length; i++) card[i] = Convert.ToByte(args[2].Substring(2 * i, 2), 16);
                    Show("EnrollContactlessSmartCard", p.EnrollContactlessSmartCard(user, domain, Arg(args, 3), "", "1234", int.Parse(args[1]), card));
                    return 0;
                case "enrollcacpiv":
                    Show("EnrollWindowsUserForCACPIV", ElviRio.Preboot.Instance.EnrollWindowsUserForCACPIV(domain, user, Arg(args, 1), "",
                        new byte[] { 1 }, 65537, new byte[] { 0xAB, 0xCD }, 4, 1, ""));
                    return 0;
                case "payload":
                    byte[] payload = Encoding.UTF8.GetBytes("payload of " + user);
                    Show("UpdatePayloadInfo", p.UpdatePayloadInfo(args[1], args[2], args[3], ref payload));
                    byte[] read;
                    int rc = p.GetPayloadInfo(user, domain, args[1], args[2], out read);
                    Show("GetPayloadInfo", rc + ", " + read.Length + " bytes: " + Encoding.UTF8.GetString(read).TrimEnd('\0'));
                    return 0;
                case "backup":
                    string data;
                    bool ok = ElviRio.Preboot.Instance.BackupSensorForCurrentUser(args[1], out data);
                    if (ok) File.WriteAllText(args[2], data);
                    Show("BackupSensorForCurrentUser", ok);
                    return 0;
                case "restore": Show("RestoreSensorForCurrentUser", ElviRio.Preboot.Instance.RestoreSensorForCurrentUser(args[1], File.ReadAllText(args[2]))); return 0;
            }
            return Unknown(args);
        }

        /// <summary>ITrustedPlatformModule state (and 027's OS-ownership view).</summary>
        public static int TpmStatus(string[] args)
        {
            ITrustedPlatformModule t = new ComTrustedPlatformModule();
            bool locked = false;
            Show("isTpmAvailable", t.isTpmAvailable + ", enabled " + t.IsTpmEnabled + ", activated " + t.IsTpmActivated + ", FIPS " + t.IsTPMFIPS);
            Show("IsTpmOwned", t.IsTpmOwned + ", IsTpmOwnedEx " + TrustedPlatformModule.Instance.IsTpmOwnedEx
                + ", TPMManagedByOperatingSystem " + TrustedPlatformModule.Instance.TPMManagedByOperatingSystem
                + ", IsOwnerAuthAvailable " + TrustedPlatformModule.Instance.IsOwnerAuthAvailable);
            Show("IsTpmLocked", t.IsTpmLocked(ref locked) + ", locked " + locked);
            Show("IsTPMAvailableForBackup", t.IsTPMAvailableForBackup);
            Show("TPM", t.TpmVendor + " " + t.TpmVersion + ", TSS " + t.TssVendor + " " + t.TssVersion);
            Show("IsTPMLocallyManaged", t.IsTPMLocallyManaged() + ", IsTPMEnabledForClientUI " + t.IsTPMEnabledForClientUI()
                + ", IsTPMManagementCapable " + TrustedPlatformModule.Instance.IsTPMManagementCapable()
                + ", IsTPMBackedupToActiveDirectory " + TrustedPlatformModule.Instance.IsTPMBackedupToActiveDirectory);
            Show("isTpmAvailableEx", TrustedPlatformModule.Instance.isTpmAvailableEx);
            Show("TPMMigratableKeyExists", t.TPMMigratableKeyExists());
            return 0;
        }

        /// <summary>ITrustedPlatformModule ownership: TpmOwner [take PWD | change OLD NEW | verify PWD | unlock PWD | fromos NEW | preventos].</summary>
        public static int TpmOwner(string[] args)
        {
            ITrustedPlatformModule t = new ComTrustedPlatformModule();
            switch (Arg(args, 0))
            {
                case "take": Show("TakeOwnership", t.TakeOwnership(args[1])); break;
                case "takeex": Show("TakeOwnershipEx", TrustedPlatformModule.Instance.TakeOwnershipEx(args[1])); break;
                case "change": Show("ChangeOwnership", t.ChangeOwnership(args[1], args[2])); break;
                case "verify": Show("VerifyOwnerPassword", t.VerifyOwnerPassword(args[1])); break;
                case "unlock": t.UnlockTPM(args[1]); Show("UnlockTPM", "called"); break;
                case "fromos": Show("ChangeOwnershipFromOperatingSystem", TrustedPlatformModule.Instance.ChangeOwnershipFromOperatingSystem(args[1])); break;
                case "preventos": Show("SetPoliciesToPreventOSFromTakingOwnership", TrustedPlatformModule.Instance.SetPoliciesToPreventOSFromTakingOwnership()); break;
                default: return Unknown(args);
            }
            bool locked = false;
            t.IsTpmLocked(ref locked);
            Show("IsTpmOwned", t.IsTpmOwned + ", owned by the OS " + TrustedPlatformModule.Instance.TPMManagedByOperatingSystem + ", locked " + locked);
            return 0;
        }

        /// <summary>Plays Windows' TPM auto-provisioning: the OS takes ownership of an unowned TPM with an owner auth of its own.</summary>
        public static int TpmOsProvision(string[] args)
        {
            SecurityStubs.TpmState s = SecurityStubs.TpmState.Load();
            if (s.AutoProvisioning && !s.Owned && s.Enabled && s.Activated)
            {
                s.TakeOwnership(SecurityStubs.TpmState.AuthOf(Guid.NewGuid().ToString()));
                s.OwnedByOs = true;
                s.Save();
            }
            Show("owned", s.Owned + ", by the OS " + s.OwnedByOs + ", auto-provisioning " + s.AutoProvisioning);
            return s.OwnedByOs ? 0 : 1;
        }

        /// <summary>ITrustedPlatformModule archive: TpmArchive [archive OWNER FILE ARCHIVEPWD | restore OWNER FILE ARCHIVEPWD | verify ARCHIVEPWD].</summary>
        public static int TpmArchive(string[] args)
        {
            ITrustedPlatformModule t = new ComTrustedPlatformModule();
            switch (Arg(args, 0))
            {
                case "archive": Show("ArchiveTPM", t.ArchiveTPM(args[1], args[2], args[3])); return 0;
                case "restore": Show("RestoreTPM", t.RestoreTPM(args[1], args[2], args[3])); return 0;
                case "verify": Show("VerifyArchivePassword", TrustedPlatformModule.Instance.VerifyArchivePassword(args[1])); return 0;
            }
            return Unknown(args);
        }

        /// <summary>ITrustedPlatformModule physical presence: TpmPresence [clear [OWNER] | enable | deactivate | disable | capable | last].</summary>
        public static int TpmPresence(string[] args)
        {
            ITrustedPlatformModule t = new ComTrustedPlatformModule();
            TrustedPlatformModule.UserActionRequired action = TrustedPlatformModule.UserActionRequired.NONE;
            long rc;
            switch (Arg(args, 0))
            {
                case "clear": rc = args.Length > 1 ? t.Clear(args[1], out action) : TrustedPlatformModule.Instance.Clear(out action); break;
                case "enable": rc = t.EnableTPM(out action); break;
                case "deactivate": rc = t.DeactivateTPM(out action); break;
                case "disable": rc = t.DisableTPM(out action); break;
                case "capable": Show("IsTPMEnableCapable", t.IsTPMEnableCapable()); return 0;
                case "last":
                    long command, result;
                    rc = t.GetLastCommandResult(out command, out result);
                    Show("GetLastCommandResult", "0x" + rc.ToString("X") + ", command " + command + ", result " + result);
                    return 0;
                default: return Unknown(args);
            }
            Show(args[0], "0x" + (rc & 0xFFFFFFFF).ToString("X") + ", user action " + action);
            return rc == 0 ? 0 : 1;
        }

        /// <summary>ITrustedPlatformModule password rules: TpmPassword PASSWORD.</summary>
        public static int TpmPassword(string[] args)
        {
            ITrustedPlatformModule t = new ComTrustedPlatformModule();
            Show("MinTPMPasswordLength", t.MinTPMPasswordLength);
            Show("CheckPasswordComplexity", t.CheckPasswordComplexity(Arg(args, 0)));
            return 0;
        }

        /// <summary>027 WLogger: ElviRioLog DSM Error|Warning|Info|Debug|Enter|Exit, AM|PBM Error|Warning|Info|Junk|Enter|Exit or TDM Error|Warning|Info|Junk, then MESSAGE; prints the log file.</summary>
        public static int ElviRioLog(string[] args)
        {
            var log = (Action<string, object[]>)Delegate.CreateDelegate(typeof(Action<string, object[]>), typeof(WLogger).GetMethod(args[0] + "Log" + args[1]));
            log(args[2], new object[0]);
            string file = Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "NordaRel"),
                args[0] == "DSM" ? "DSM_trace.log" : "DSM_" + args[0] + ".log");
            Console.Write(File.Exists(file) ? file + ":\n" + File.ReadAllText(file) : file + ": (none)\n");
            return 0;
        }
    }
}
