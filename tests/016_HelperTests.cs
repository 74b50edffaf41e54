using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Helper;
using Microsoft.Win32;
using TDrive;
using Xunit;
using DriveInfo = Helper.DriveInfo;

namespace Security.Tests
{
    /// <summary>016's TrustedDrive jobs on the drive stand-in seeded with examples/data/016_tdm.xml.</summary>
    public class HelperTests : IDisposable
    {
        static readonly string Data = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "examples", "data");
        const string Dom = "WS1", Admin = "admin", Pwd = "Drive-Pass1", Dev = "0";
        const string MfePolicy = @"SOFTWARE\Policies\Wave Systems Corp\Trusted Drive Manager";
        readonly TrustedDrive sed = new TrustedDrive();
        readonly string home;
        ErrorHandler err;

        public HelperTests()
        {
            home = TestSupport.FreshStubsHome();
            File.Copy(Path.Combine(Data, "016_tdm.xml"), Path.Combine(home, "tdm.xml"));
        }

        public void Dispose()
        {
            Registry.LocalMachine.DeleteSubKeyTree(MfePolicy, false);
        }

        void SetUp(string backup = "")
        {
            Assert.True(sed.SetupEncryption(Dev, Dom, Admin, Pwd, false, true, false, backup, false, 0, 0, out err), err.ToString());
        }

        void AddAlice()
        {
            Assert.True(sed.AddUser(false, Dom, "alice", Dom, Admin, Dev, Pwd, "Alice-Pass1", out err), err.ToString());
        }

        DriveInfo Info()
        {
            DriveInfo info = new DriveInfo();
            sed.PopulateDriveInfo(Dev, ref info);
            return info;
        }

        [Fact]
        public void DiscoversTheDriveAndItsStatus()
        {
            string id;
            Assert.True(sed.LaunchSEDWizard(out id));
            Assert.Equal(Dev, id);
            Assert.False(sed.IsBootDriveInitialized());
            List<DriveInfo> drives;
            sed.PopulateDriveList(out drives);
            DriveInfo d = Assert.Single(drives);
            Assert.Equal(new[] { "S2R5NX0J601234", "EMT02B6Q", "MBR" }, new[] { d.SerialNumber, d.driveFirmwareVersion, d.driveLayout });
            Assert.True(d.IsBootDrive && d.RemotelyManaged && !d.IsInitialized);
            string found = "";
            Assert.True(sed.FindDrive("S2R5NX0J601234", ref found));
            Assert.True(sed.IsCurrentDrive(found, "c:"));
            DriveInfo none = new DriveInfo();
            Assert.False(sed.PopulateDriveInfo("9", ref none));
        }

        [Fact]
        public void ChecksPasswordsAndAdminRights()
        {
            File.WriteAllLines(Path.Combine(home, "passwd"), new[] { "alice:x:1000:1000::/home/alice:/bin/sh", "bob:x:1001:1001::/home/bob:/bin/sh" });
            File.WriteAllLines(Path.Combine(home, "group"), new[] { "sudo:x:27:alice" });
            Assert.True(sed.HasAdminRights(Environment.MachineName, "alice", out err));
            Assert.False(sed.HasAdminRights(Environment.MachineName, "bob", out err));
            Assert.Equal(SEDErrorCause.NotAdmin, err.Cause);
            Assert.False(sed.CheckPasswordComplexity(Dom, "password", false, out err));
            Assert.Equal(SEDErrorCause.PwdComplexity, err.Cause);
            Assert.True(sed.CheckPasswordComplexity(Dom, Pwd, true, out err));
        }

        [Fact]
        public void SetsUpEncryptionWithTheBackupFile()
        {
            string backup = Directory.CreateDirectory(Path.Combine(home, "backup")).FullName;
            SetUp(backup);
            DriveInfo d = Info();
            Assert.True(d.IsInitialized && d.isSecurityEnabled && d.isRlu);
            Assert.Equal(Admin, d.AdminUser);
            string[] ini = File.ReadAllLines(Directory.GetFiles(backup, "wave_tdm_backup_*.txt").Single());
            Assert.Equal(new[] { "[DriveAdmin]", "Name=admin", "Domain=WS1", "Password=\"Drive-Pass1\"", "[KeyBoardLayout]" }, ini.Take(5));
            Assert.Matches("^KeyBoardLayout=[0-9A-F]{8}$", ini[5]);
            Assert.Contains("LastBackupTime=", File.ReadAllText(Path.Combine(home, "tdm.xml")));
            Assert.True(ElviRio.Policy.Instance.IsSecureLoginEnabled());
        }

        [Fact]
        public void SetupRefusesADriveWithAnAtaPassword()
        {
            string tdm = Path.Combine(home, "tdm.xml");
            File.WriteAllText(tdm, File.ReadAllText(tdm).Replace("\"ATASecurityEnabled\">false", "\"ATASecurityEnabled\">true"));
            Assert.False(sed.SetupEncryption(Dev, Dom, Admin, Pwd, false, false, false, "", false, 0, 0, out err));
            Assert.Equal(SEDErrorCause.ATASecurityEnabled, err.Cause);
            Assert.False(Info().IsInitialized);
        }

        [Fact]
        public void CryptoErasesOnlyWithTheAdminPassword()
        {
            SetUp();
            Assert.False(sed.PerformCryptoErase(Dev, Dom, Admin, "wrong", out err));
            Assert.Equal(SEDErrorCause.COMException, err.Cause);
            Assert.True(sed.PerformCryptoErase(Dev, Dom, Admin, Pwd, out err));
            Assert.False(Info().IsInitialized);
            Assert.True(sed.IsAnyTrustedDriveAvailable());
        }

        [Fact]
        public void ManagesDriveUsers()
        {
            SetUp();
            AddAlice();
            Assert.True(sed.UserExists("ALICE", Dom, Dev, out err));
            Assert.Equal(SEDErrorCause.UserExists, err.Cause);
            Assert.False(sed.ChangeUserPassword(Dev, Dom, "alice", "wrong", "Alice-Pass2"));
            Assert.True(sed.ChangeUserPassword(Dev, Dom, "alice", "Alice-Pass1", "Alice-Pass2"));
            Assert.True(sed.Validate(Dom, "alice", "Alice-Pass2", Dev, out err));
            Assert.True(sed.RemoveChosenUser(Dev, Dom, Admin, Pwd, Dom, "alice", out err));
            Assert.False(sed.IsSEDUserPresent(Dev));
        }

        [Fact]
        public void MapsTheServiceHResults()
        {
            SetUp();
            Assert.False(sed.UnlockDrive(Dev, Dom, "nobody", Pwd, out err));
            Assert.Equal("InvalidDriveUser", err.Context);
            for (int i = 0; i < 5; i++)
            {
                Assert.False(sed.VerifySEDAdminPassword(Dev, "wrong", out err));
                Assert.Equal("InvalidPassword", err.Context);
            }
            Assert.False(sed.Validate(Dom, Admin, Pwd, Dev, out err));
            Assert.Equal("LockedOut", err.Context);
            TdmServiceLib.TdmState.PowerCycle();
            for (int i = 0; i < 3; i++)
                Assert.True(sed.AddUser(false, Dom, "user" + i, Dom, Admin, Dev, Pwd, "User-Pass1", out err), err.ToString());
            Assert.False(sed.AddUser(false, Dom, "user3", Dom, Admin, Dev, Pwd, "User-Pass1", out err));
            Assert.Equal("MaxUsersReached", err.Context);
        }

        [Fact]
        public void ChangesSettingsOnlyWithTheAdminPassword()
        {
            SetUp();
            Assert.False(sed.SetIsWPS(Dev, Dom, Admin, "wrong", true));
            Assert.False(Info().IsWps);
            Assert.True(sed.SetIsWPS(Dev, Dom, Admin, Pwd, true));
            Assert.True(Info().IsWps);
            Assert.True(sed.DisableSecurity(Dev, Dom, Admin, Pwd));
            Assert.False(Info().isSecurityEnabled);
            Assert.False(sed.EnableSecurity(Dev, Dom, Admin, "wrong"));
            Assert.False(Info().isSecurityEnabled);
            Assert.Equal(SEDErrorCause.InjectMBRFailed, sed.UpdatePreboot(Dev, Dom, Admin, Pwd).Cause);
        }

        [Fact]
        public void UnlocksWithAUserStaticRecoveryAndChallengeResponse()
        {
            SetUp();
            AddAlice();
            TdmServiceLib.TdmState.PowerCycle();
            Assert.True(Info().IsLocked);
            Assert.True(sed.UnlockDrive(Dev, Dom, "alice", "Alice-Pass1", out err));
            string domain = "", user = "";
            Assert.True(sed.GetLastLoggedUser(Dev, ref domain, ref user).IsEmpty());
            Assert.Equal("alice", user);

            TdmServiceLib.TdmState.PowerCycle();
            Assert.Equal("InvalidPassword", sed.UnlockDriveUsingStaticRecovery(Dev, "wrong").Context);
            Assert.True(sed.UnlockDriveUsingStaticRecovery(Dev, "Recovery-2468").IsEmpty());
            Assert.False(Info().IsLocked);

            TdmServiceLib.TdmState.PowerCycle();
            string challenge = "";
            Assert.True(sed.GenerateCRRPIIChallenge(Dev, Dom, "alice", ref challenge).IsEmpty());
            string response = TdmServiceLib.Super2RecoveryMethodClass.ServerResponse(Dev, challenge);
            bool valid = false;
            Assert.True(response.Split('-').All(bank => sed.IsValidCRRPIIBank(bank, ref valid).IsEmpty() && valid));
            Assert.True(sed.IsValidCRRPIIBank("ABCDE", ref valid).IsEmpty());
            Assert.False(valid);
            Assert.True(sed.UnlockDriveUsingCRRPIIResponse(Dev, Dom, "alice", response).IsEmpty());
            Assert.False(Info().IsLocked);
            Assert.Equal(SEDErrorCause.COMException, sed.UnlockDriveUsingCRRPIIResponse(Dev, Dom, "alice", response).Cause);
        }

        [Fact]
        public void EnrolsTheSmartCardCertificate()
        {
            File.Copy(Path.Combine(Data, "016_smartcard.xml"), Path.Combine(home, "smartcard.xml"));
            SetUp();
            AddAlice();
            bool allow = true;
            Assert.True(sed.ShouldAllowEnrollment(Dev, ref allow).IsEmpty());
            Assert.False(allow);
            using (RegistryKey k = Registry.LocalMachine.CreateSubKey(MfePolicy))
                k.SetValue("EnableMFEWizard", 1, RegistryValueKind.DWord);
            Assert.True(sed.ShouldAllowEnrollment(Dev, ref allow).IsEmpty() && allow);

            int type = 0;
            string name = "", csp = "", reader = "";
            byte[] chuid = null;
            Assert.True(sed.GetSmartcardInfo(ref type, ref name, ref csp, ref reader, ref chuid).IsEmpty());
            string[] containers = null;
            object[] certs = null;
            Assert.True(sed.EnumerateCertsOnCard(ref containers, ref certs).IsEmpty());
            X509Certificate2 cert = new X509Certificate2((byte[])certs[0]);
            bool verified;
            sed.VerifySmartcardPIN("0000", out verified);
            Assert.False(verified);
            Assert.True(sed.EnrollSmartcardCertificate(reader, containers[0], csp, Dom, "alice", "123456", "alice@example.local",
                cert.SerialNumber, cert.Thumbprint, cert.Issuer, "Alice-Pass1").IsEmpty());
            bool exists = false, enrolled = false;
            int pinType = 0;
            string dom = "", user = "";
            Assert.True(sed.IsSCCredentialEnrolled(Dev, "alice@example.local", cert.GetCertHash(), ref exists, ref enrolled, ref pinType, ref dom, ref user).IsEmpty());
            Assert.True(exists && enrolled);
            Assert.Equal("alice", user);
        }
    }
}
