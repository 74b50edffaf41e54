using System;
using System.Collections;
using System.IO;
using EldaNia;
using ElviRio;
using Microsoft.Win32;
using SecurityStubs;
using Xunit;

namespace Security.Tests
{
    /// <summary>027 ElviRio through 019 EldaNia's COM classes (the client UI's calls) and directly where 023 and 016 call it.</summary>
    public class ElviRioTests
    {
        static string Home() => TestSupport.FreshStubsHome();

        static void Write(string home, string name, string text)
        {
            string path = Path.Combine(home, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
        }

        [Fact]
        public void EncryptionTabIsHiddenWithoutTrustedDrives()
        {
            string home = Home();
            ICommon c = new ComCommon();
            Assert.True(c.HideEncryptionTab(true));
            Write(home, "tdm.xml", "<TdmState><Drives><TrustedDriveInfo DeviceId=\"0\" /></Drives></TdmState>");
            Assert.True(c.HideEncryptionTab(false));
            Assert.False(c.HideEncryptionTab(true));
        }

        [Fact]
        public void TdmIsInitialisedOnceTheSystemDriveIsSetUp()
        {
            string home = Home();
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "examples", "data", "016_tdm.xml"), Path.Combine(home, "tdm.xml"));
            Assert.False(Common.Instance.IsTDMInitialized());
            Assert.False(TDMHelper.Instance.TdmInitialized());
            Helper.ErrorHandler err;
            Assert.True(new TDrive.TrustedDrive().SetupEncryption("0", "WS1", "admin", "Drive-Pass1", false, false, false, "", false, 0, 0, out err), err.ToString());
            Assert.True(Common.Instance.IsTDMInitialized());
            Assert.True(TDMHelper.Instance.TdmInitialized());
        }

        [Fact]
        public void FingerprintCountsComeFromTheFirstPresentSensorWithFingers()
        {
            string home = Home();
            Write(home, "wizard.xml", "<WizardState><Sensors>65</Sensors><Fingers><SensorFingers Sensor=\"64\" Mask=\"5\" />"
                + "<SensorFingers Sensor=\"2\" Mask=\"1\" /></Fingers></WizardState>");
            ICommon c = new ComCommon();
            uint mask = 0;
            Assert.Equal(2, c.GetNumberOfFingerPrintsEnrolled(ref mask, true));
            Assert.Equal(5u, mask);
            Assert.False(c.IsAnyFingerPrintsEnrolled(2));
            Hashtable sensors = new Hashtable();
            Assert.Equal(2, c.GetNumberOfFingerPrintSensorsPresent(ref sensors));
            Assert.Equal(0u, sensors["SENSOR_TYPE_BRALAZO_SECURITY_MODULE"]);
            Common.Instance.DeleteEnrolledFingerprints();
            Assert.True(c.IsAnyFingerPrintsEnrolled());
            Assert.False(c.IsAnyFingerPrintsEnrolled(64));
        }

        [Fact]
        public void OnlyWorkingReadersOfTheirClassAreCounted()
        {
            string home = Home();
            Write(home, "wmi/Win32_PnPEntity.xml", "<devices>"
                + "<device Name=\"FP\" Description=\"Fingerprint Sensor\" Status=\"OK\" ClassGuid=\"{53D29EF7-377C-4D14-864B-EB3A85769359}\" DeviceID=\"1\" PNPDeviceID=\"USB\\1\" Manufacturer=\"M\" />"
                + "<device Name=\"FP2\" Description=\"Fingerprint Sensor\" Status=\"Error\" ClassGuid=\"{53D29EF7-377C-4D14-864B-EB3A85769359}\" DeviceID=\"2\" PNPDeviceID=\"USB\\2\" Manufacturer=\"M\" />"
                + "<device Name=\"SC\" Description=\"Smart Card Reader\" Status=\"OK\" ClassGuid=\"{09E9A11D-CCB2-45ae-9BE8-65C263E60490}\" DeviceID=\"3\" PNPDeviceID=\"USB\\3\" Manufacturer=\"M\" />"
                + "</devices>");
            ICommon c = new ComCommon();
            Assert.Equal(1, c.GetNumberOfFingerPrintSensorsPresent());
            Assert.Equal(1, c.GetNumberOfSmartCardReadersPresent());
            Assert.Equal("USB\\1", c.GetAttachedFingerprintReaderInfo().DeviceID);
            Assert.Null(c.GetAttachedContactlessSmartcardReaderInfo());
        }

        [Fact]
        public void LocallyDisabledBiometricLogonIsEnabledAgain()
        {
            Home();
            const string key = @"SOFTWARE\Microsoft\Windows\CurrentVersion\WinBio";
            using (RegistryKey k = Registry.LocalMachine.CreateSubKey(key + @"\Credential Provider"))
                k.SetValue("Enabled", 0, RegistryValueKind.DWord);
            try
            {
                bool local;
                Assert.False(Common.Instance.IsWinBioPolicyEnabled(out local));
                Assert.True(local);
                Assert.True(Common.Instance.EnableWinBioPolicies());
                Assert.True(Common.Instance.IsWinBioPolicyEnabled(out local));
            }
            finally
            {
                Registry.LocalMachine.DeleteSubKeyTree(key, false);
            }
        }

        [Fact]
        public void UpnFallsBackToUserAtDomain()
        {
            string home = Home();
            ICommon c = new ComCommon();
            Assert.Equal(Environment.UserName + "@" + Environment.UserDomainName, c.GetUPN());
            Write(home, "admin.xml", "<AdminState><Upn>jo@corp.example</Upn></AdminState>");
            Assert.Equal("jo@corp.example", c.GetUPN());
        }

        [Fact]
        public void CredentialStoreArchiveNeedsItsPassword()
        {
            string home = Home();
            Write(home, "ucs/" + Environment.UserName + ".xml", "<ucs>one</ucs>");
            ICommon c = new ComCommon();
            c.SetCredentialsHandle(7);
            Assert.True(c.ShouldBackupUCSForCurrentUser());
            string data;
            Assert.Equal(0u, Common.Instance.ArchiveUCSForCurrentUser("pw", out data));
            Assert.False(c.ShouldBackupUCSForCurrentUser());
            File.Delete(Path.Combine(home, "ucs", Environment.UserName + ".xml"));
            Assert.NotEqual(0u, Common.Instance.RestoreUCSForCurrentUser("wrong", data));
            Assert.Equal(0u, Common.Instance.RestoreUCSForCurrentUser("pw", data));
            Assert.Equal("<ucs>one</ucs>", File.ReadAllText(Path.Combine(home, "ucs", Environment.UserName + ".xml")));
        }

        [Fact]
        public void DeviceVaultAdminPasswordGuardsBackupAndReset()
        {
            string home = Home();
            IControlVault cv = new ComControlVault();
            Assert.True(cv.CreateAdminPassword("adm"));
            Assert.False(cv.CreateAdminPassword("other"));
            Assert.False(cv.VerifyCVAdminPassword("bad"));
            Assert.True(cv.ChangeAdminPassword("adm", "adm2"));
            ControlVaultLib.ControlVaultState.Update(s => { s.Users.Add("jo@corp"); return 0; });
            string file = Path.Combine(home, "cv.bak");
            Assert.Equal(2u, ElviRio.ControlVault.Instance.BackupUser("jo@corp", "adm", "", "mig", file));
            Assert.Equal(0u, ElviRio.ControlVault.Instance.BackupUser("jo@corp", "adm2", "", "mig", file));
            Assert.Equal(0, cv.DeleteCVUser("jo@corp", ""));
            Assert.Equal(0u, ElviRio.ControlVault.Instance.RestoreUser("jo@corp", "adm2", "", "mig", file));
            int count;
            Assert.Equal(new[] { "jo@corp" }, cv.GetAllCVUsers(out count));
            bool reboot;
            Assert.Equal(2, cv.ResetControlVault("bad", "", out reboot));
            Assert.Equal(0, cv.ResetControlVault("adm2", "", out reboot));
            Assert.False(cv.CredentialsEnrolled());
        }

        [Fact]
        public void LoginPolicyIsEncodedAndDecoded()
        {
            Home();
            IPolicy p = new ComPolicy();
            Assert.False(p.IsLoginPolicySet());
            p.SetLoginPolicy((int)ElviRio.Policy.LOGIN_POLICY.SMARTCARD_OR_FINGERPRINT);
            Assert.Equal(2, p.getRequiredCreds());
            Assert.Equal(8, p.getOptionalCreds());
            Assert.Equal((int)ElviRio.Policy.LOGIN_POLICY.SMARTCARD_OR_FINGERPRINT, p.GetLoginPolicy());
            Assert.True(p.IsBIOPolicySet());
            p.setCreds(0x1, 0x4);
            Assert.Equal((int)ElviRio.Policy.LOGIN_POLICY.SMARTCARD_OR_PASSWORD, p.GetLoginPolicy());
            p.setCreds(0x1, 0x10);
            Assert.Equal((int)ElviRio.Policy.LOGIN_POLICY.PASSWORD_ONLY, p.GetLoginPolicy());
        }

        [Fact]
        public void SecureLoginAndSsoFollowTheirPolicies()
        {
            string home = Home();
            IPolicy p = new ComPolicy();
            Assert.Equal(0, p.EnableSecureLogin());
            Assert.True(p.IsSecureLoginEnabled());
            p.SetSSOPolicy(true);
            bool enabled = false, modifiable = false;
            p.GetSSOPolicy(ref enabled, ref modifiable);
            Assert.True(enabled && modifiable);
            Write(home, "escpolicy.xml", "<UserPolicyState><SecureLogin>1</SecureLogin><SecureLoginModifiable>false</SecureLoginModifiable></UserPolicyState>");
            Assert.Equal(-1, p.DisableSecureLogin());
            Assert.True(p.IsSecureLoginEnabled());
        }

        [Fact]
        public void CadFollowsTheDomainPolicyFirst()
        {
            string home = Home();
            IPolicy p = new ComPolicy();
            bool admin = p.IsLocalAdmin(true);
            Assert.Equal(admin, p.EnableCAD());
            Assert.Equal(admin, p.IsCADPolicyEnabled());
            Write(home, "admin.xml", "<AdminState><CadPolicy>2</CadPolicy></AdminState>");
            Assert.False(p.EnableCAD());
            Assert.False(p.IsCADPolicyEnabled());
        }

        [Fact]
        public void PrebootEnrolmentReportsAChangedAuthType()
        {
            Home();
            IPreboot p = new ComPreboot();
            string user = Environment.UserName, domain = Environment.UserDomainName;
            Assert.Equal(0, p.EnrollFingerPrint(user, domain, "", "", 1, 1, 3, new byte[] { 1 }));
            Assert.Equal(0, p.EnrollFingerPrint(user, domain, "", "", 1, 1, 4, new byte[] { 1 }));
            Assert.False(new ComCommon().IsAnySmartCardEnrolled());
            Assert.Equal(52, p.EnrollContactlessSmartCard(user, domain, "", "", "1234", 2, new byte[] { 9, 9 }));
            Assert.True(new ComCommon().IsAnySmartCardEnrolled());
            Assert.Equal(-1, p.DeleteFingerPrint(user, domain, "", 1, 3, 0, 0));
            byte[] payload = { 1, 2, 3 };
            Assert.Equal(0, p.UpdatePayloadInfo("m", "u", "pw", ref payload));
            byte[] read;
            Assert.Equal(0, p.GetPayloadInfo(user, domain, "m", "u", out read));
            Assert.Equal(3, read[2]);
        }

        [Fact]
        public void WrongOwnerPasswordsLockTheTpmUntilUnlocked()
        {
            Home();
            ITrustedPlatformModule t = new ComTrustedPlatformModule();
            Assert.True(t.TakeOwnership("owner"));
            Assert.True(TrustedPlatformModule.Instance.IsTpmOwnedEx);
            Assert.False(t.TakeOwnership("again"));
            Assert.False(TrustedPlatformModule.Instance.TakeOwnershipEx("again"));
            Assert.True(t.ChangeOwnership("owner", "owner2"));
            bool locked = false;
            for (int i = 0; i < 5; i++) Assert.False(t.VerifyOwnerPassword("bad"));
            t.IsTpmLocked(ref locked);
            Assert.True(locked);
            Assert.False(t.VerifyOwnerPassword("owner2"));
            t.UnlockTPM("owner2");
            Assert.True(t.VerifyOwnerPassword("owner2"));
        }

        [Fact]
        public void MachinePolicyHidesTheTpmFromTheClientUI()
        {
            Home();
            const string key = @"Software\Policies\Wave Systems Corp\Installer";
            ITrustedPlatformModule t = new ComTrustedPlatformModule();
            Assert.True(t.IsTPMEnabledForClientUI());
            using (RegistryKey k = Registry.LocalMachine.CreateSubKey(key))
                k.SetValue("DisableClientUIForTPM", 1);
            try
            {
                Assert.False(t.IsTPMEnabledForClientUI());
            }
            finally
            {
                Registry.LocalMachine.DeleteSubKeyTree(key, false);
            }
        }

        [Fact]
        public void OwnershipIsTakenOverFromTheOperatingSystem()
        {
            Home();
            TpmState.Update(s => { s.TakeOwnership(TpmState.AuthOf("os-secret")); s.OwnedByOs = true; });
            TrustedPlatformModule tpm = TrustedPlatformModule.Instance;
            Assert.True(tpm.IsTpmOwned);
            Assert.False(tpm.IsTpmOwnedEx);
            Assert.True(tpm.IsOwnerAuthAvailable);
            Assert.True(tpm.ChangeOwnershipFromOperatingSystem("mine"));
            Assert.True(tpm.IsTpmOwnedEx);
            Assert.False(TpmState.Load().AutoProvisioning);
            Assert.True(tpm.VerifyOwnerPassword("mine"));
        }

        [Fact]
        public void PhysicalPresenceRequestsWaitForTheNextStart()
        {
            Home();
            ITrustedPlatformModule t = new ComTrustedPlatformModule();
            TrustedPlatformModule.UserActionRequired action;
            Assert.Equal(0, t.DisableTPM(out action));
            Assert.Equal(TrustedPlatformModule.UserActionRequired.REBOOT, action);
            Assert.True(t.IsTpmEnabled);
            TpmState.Update(s => s.Boot());
            Assert.False(t.IsTpmEnabled);
            long command, result;
            Assert.Equal(0, t.GetLastCommandResult(out command, out result));
            Assert.Equal(11, command);
            t.EnableTPM(out action);
            TpmState.Update(s => s.Boot());
            Assert.True(t.TakeOwnership("owner"));
            Assert.NotEqual(0, t.Clear("bad", out action));
            Assert.Equal(0, t.Clear("owner", out action));
            Assert.False(t.IsTpmOwned);
        }

        [Fact]
        public void TpmKeysAreArchivedAndRestoredWithTheirPasswords()
        {
            string home = Home();
            ITrustedPlatformModule t = new ComTrustedPlatformModule();
            Assert.True(t.TakeOwnership("owner"));
            Assert.True(TrustedPlatformModule.Instance.VerifyArchivePassword("owner"));
            Assert.False(TrustedPlatformModule.Instance.VerifyArchivePassword("other"));
            Assert.False(t.ArchiveTPM("owner", home, "archive"));
            const string srk = "00000000-0000-0000-0000-000000000001", key = "11111111-2222-3333-4444-555555555555";
            KeyStore.CreateKey(srk, null, "SRK", false, 0x11, 2, null, 0);
            KeyStore.CreateKey(key, srk, "k", true, 0x14, 2, null, 0);
            Assert.True(t.TPMMigratableKeyExists());
            Assert.True(t.ArchiveTPM("owner", home, "archive"));
            KeyStore store = KeyStore.Load();
            store.Keys.RemoveAll(k => k.Uuid == key);
            store.Save();
            Assert.False(t.RestoreTPM("owner", home, "wrong"));
            Assert.True(t.RestoreTPM("owner", home, "archive"));
            Assert.True(t.TPMMigratableKeyExists());
        }

        [Fact]
        public void PasswordRulesComeFromThePolicy()
        {
            string home = Home();
            ITrustedPlatformModule t = new ComTrustedPlatformModule();
            Assert.Equal(8u, t.MinTPMPasswordLength);
            Assert.False(t.CheckPasswordComplexity("short"));
            Assert.True(t.CheckPasswordComplexity("longenough"));
            Write(home, "passwordpolicy", "MinimumPasswordLength=12\nPasswordComplexity=1\n");
            Assert.False(t.CheckPasswordComplexity("longenoughtoo"));
            Assert.True(t.CheckPasswordComplexity("Longenough12"));
        }

        [Fact]
        public void PasswordVaultOpensOnlyWithItsMasterPassword()
        {
            Home();
            IPasswordVault pv = new ComPasswordVault();
            Assert.Equal(0, pv.IsVaultPresent());
            Assert.Equal(0, pv.CreateMasterPassword("master"));
            Assert.Equal(0, pv.UpdatePasswordInVault("web", "secret"));
            pv.LockVault();
            Assert.Null(pv.GetPasswordInVault("web"));
            Assert.Equal(PasswordVaultMgr.PV_E_LOCKED, pv.UpdatePasswordInVault("web", "x"));
            Assert.Equal(PasswordVaultMgr.PV_E_WRONG_PASSWORD, pv.VerifyMasterPassword("wrong"));
            Assert.Equal(0, pv.VerifyMasterPassword("master"));
            Assert.Equal("secret", pv.GetPasswordInVault("web"));
            for (int i = 0; i < 5; i++) pv.VerifyMasterPassword("wrong");
            Assert.Equal(PasswordVaultMgr.PV_E_LOCKED, pv.VerifyMasterPassword("master"));
            Assert.Equal(3, pv.IsVaultPresent());
            Assert.Equal(0, pv.DeleteVault());
            Assert.False(pv.IsMasterPasswordSet());
        }

        [Fact]
        public void WindowsPasswordIsSetUnlessTheAccountTakesAnEmptyOne()
        {
            string home = Home();
            Write(home, "shadow", Environment.UserName + "::19000:0:99999:7:::\n");
            IPasswords p = new ComPasswords();
            Assert.False(p.IsWindowsPasswordSet());
            Write(home, "shadow", Environment.UserName + ":$6$salt$hash:19000:0:99999:7:::\n");
            Assert.True(p.IsWindowsPasswordSet());
        }

        [Fact]
        public void ErrorsAreAlwaysWrittenToTheLog()
        {
            string marker = Guid.NewGuid().ToString();
            WLogger.DSMLogError("test " + marker);
            // the log folder is fixed when the logger is first used
            string log = ((ComponentLogger)typeof(WLogger).GetField("DSMLogger", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(WLogger.Instance)).GetLogFile();
            Assert.Contains("ERROR ElviRioTests::ErrorsAreAlwaysWrittenToTheLog | *** test " + marker, File.ReadAllText(log));
        }
    }
}
