using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Win32;
using SecurityStubs;
using Wave.KTM;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// 006's accounts file, settings and remote accounts. Each test has its own stand-in state and
    /// local application data (accounts file, settings file); remote accounts talk to the archive
    /// server stand-in on 127.0.0.1.
    /// </summary>
    public class WaveAccountsTests : IDisposable
    {
        const string Key = "AAAAAAAA-0000-0000-0000-000000000001";
        readonly string home = TestSupport.FreshStubsHome();
        readonly ArchiveServer.Server server = ArchiveServer.Server.Start("127.0.0.1:0");

        readonly string dataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");

        public WaveAccountsTests()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(home, "data"));
            // DPAPI keeps its key in the user's Mono key pair folder, which Mono finds once a process
            // and keeps using after another test has removed it: make it find (or make) it again
            Type.GetType("Mono.Security.Cryptography.KeyPairPersistence").GetField("_userPathExists", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, false);
            new TrustedPlatformManager.CPlatformManagerExClass().TakeTpmOwnershipEx("owner");
        }

        public void Dispose()
        {
            server.Stop();
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataHome);
        }

        X509Certificate ServerCertificate()
        {
            return new X509Certificate(Convert.FromBase64String(new RemoteService(new Uri(server.Url)).GetServerCertificate()));
        }

        static string AccountsFile
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Wave Systems Corp", "Key Transfer Manager", "accounts.xml"); }
        }

        [Fact]
        public void AccountsFileKeepsLocalAndRemoteAccountsAndTheDefault()
        {
            AccountCollection accounts = AccountCollectionCreator.Create1();
            accounts.Add(new LocalAccount());
            SecureSocketRemoteAccount secure = new SecureSocketRemoteAccount(new Uri(server.Url + "alice/"), ServerCertificate());
            accounts.Add(secure);
            accounts.Add(new DomainCredentialsRemoteAccount(new Uri(server.Url + "bob/"), ServerCertificate(), "bob", "CORP", "secret"));
            accounts.Default = secure;
            accounts.Serialize();

            AccountCollection loaded = AccountCollectionCreator.Create1();
            Assert.Equal(3, loaded.Count);
            Assert.Equal("Localhost", loaded[0].Name);
            Assert.Null(loaded[0].Location);
            Assert.Same(loaded[1], loaded.Default);
            Assert.Equal(server.Url + "alice/", loaded.Default.Location.ToString());
            Assert.Equal(secure.PubKey, loaded.Default.PubKey);
            Assert.Null(((DomainCredentialsRemoteAccount)loaded[2]).encrypted_password);
        }

        [Fact]
        public void AccountsFileOfAnOlderVersionMovesFromTheRoamingFolderAndLoads()
        {
            AccountCollection accounts = AccountCollectionCreator.Create1();
            accounts.Add(new DomainCredentialsRemoteAccount(new Uri(server.Url + "bob/"), ServerCertificate()));
            accounts.Serialize();
            // as an older version wrote it: a versioned assembly, a plain password, no new_member
            string old = File.ReadAllText(AccountsFile)
                .Replace("nsassem/Wave.KTM/ArchiverLibrary\"", "nsassem/Wave.KTM/ArchiverLibrary%2C%20Version%3D1.0.0.0%2C%20Culture%3Dneutral%2C%20PublicKeyToken%3Dnull\"")
                .Replace("<encrypted_password xsi:null=\"1\" />", "<password>secret</password>")
                .Replace("<new_member xsi:null=\"1\" />", "");
            string oldFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "accounts.xml");
            Directory.CreateDirectory(Path.GetDirectoryName(oldFile));
            File.WriteAllText(oldFile, old);
            File.Delete(AccountsFile);

            AccountCollection loaded = AccountCollectionCreator.Create1();
            Assert.False(File.Exists(oldFile));
            DomainCredentialsRemoteAccount account = Assert.IsType<DomainCredentialsRemoteAccount>(Assert.Single(loaded));
            Assert.Equal(server.Url + "bob/", account.Location.ToString());
            Assert.Equal("", account.NewMember);
            Assert.Null(account.encrypted_password);
            Assert.DoesNotContain("secret", File.ReadAllText(AccountsFile));
        }

        [Fact]
        public void BooleanSettingWritesWhatTheNextReadReturns()
        {
            BooleanSetting autoBackup = (BooleanSetting)new SettingsManager().GetConfigurableSettings()[SettingsManager.TypeCode.APP_AUTOBACKUP];
            Assert.True(autoBackup.setting);
            autoBackup.setting = false;
            Assert.False(((BooleanSetting)new SettingsManager().GetConfigurableSettings()[SettingsManager.TypeCode.APP_AUTOBACKUP]).setting);
            Assert.Equal(SettingsManager.ServerType.Local, SettingsManager.GetServerType());
            SettingsManager.SetValue(SettingsManager.TypeCode.APP_SERVERTYPE, "Remote");
            Assert.Equal(SettingsManager.ServerType.Remote, SettingsManager.GetServerType());
        }

        [Fact]
        public void SettingFixedByPolicyIsNotMutableNorConfigurable()
        {
            using (RegistryKey policy = Registry.CurrentUser.CreateSubKey(@"Software\Policies\Wave Systems Corp\Key Transfer Manager"))
                policy.SetValue("Server.URL", "http://127.0.0.1:1/fixed/");
            try
            {
                SettingsManager.SetValue(SettingsManager.TypeCode.SERVICE_URI, "http://127.0.0.1:2/mine/");
                Assert.False(SettingsManager.IsMutable(SettingsManager.TypeCode.SERVICE_URI));
                bool overridden;
                Assert.Equal("http://127.0.0.1:1/fixed/", SettingsManager.GetValue(SettingsManager.TypeCode.SERVICE_URI, TypeCode.String, out overridden));
                Assert.True(overridden);
                Assert.False(new SettingsManager().GetConfigurableSettings().ContainsKey(SettingsManager.TypeCode.SERVICE_URI));
            }
            finally
            {
                Registry.CurrentUser.DeleteSubKeyTree(@"Software\Policies\Wave Systems Corp\Key Transfer Manager");
            }
        }

        [Fact]
        public void ArchiverOnARemoteAccountArchivesToTheServerAndRestores()
        {
            KeyStore.CreateKey("11111111-1111-1111-1111-111111111111", null, "Storage root", false, 0x11, 2, null, 0);
            KeyStore.CreateKey(Key, "11111111-1111-1111-1111-111111111111", "Mail signing key", true, 0x10, 2, null, 0);
            DomainCredentialsRemoteAccount account = new DomainCredentialsRemoteAccount(new Uri(server.Url + "alice"), ServerCertificate());

            new Archiver(account).AutoArchive();
            Assert.Single(Directory.GetFiles(Path.Combine(home, "archive-server", "alice")));
            new CryptoManagerLib.CryptoMgrClass().DeleteKey(Key);
            Assert.Null(KeyStore.Load().Find(Key));

            new Archiver(account).Synchronize();
            Assert.Equal("Mail signing key", KeyStore.Load().Find(Key).FriendlyName);
        }

        [Fact]
        public void RemoteAccountWithoutLocationUsesTheServerUrlSetting()
        {
            SettingsManager.SetValue(SettingsManager.TypeCode.SERVICE_URI, server.Url + "carol/");
            Service service = new ServiceFactory().CreateService(new SecureSocketRemoteAccount(null, ServerCertificate()));
            Assert.Equal(unchecked((int)Archiver.E_INVALID_MP), service.UploadMP("<MigrationPackage/>"));
            Assert.Equal(unchecked((int)Archiver.E_NOT_FOUND_MP), service.DeleteMP(Guid.NewGuid().ToString()));
        }

        [Fact]
        public void ArchiverFailsWhenTheRemoteServerIsNotListening()
        {
            TcpListener closed = new TcpListener(IPAddress.Loopback, 0);
            closed.Start();
            int port = ((IPEndPoint)closed.LocalEndpoint).Port;
            closed.Stop();
            DomainCredentialsRemoteAccount account = new DomainCredentialsRemoteAccount(new Uri("http://127.0.0.1:" + port + "/alice/"), ServerCertificate());
            Assert.Equal(WebExceptionStatus.ConnectFailure, Assert.Throws<WebException>(() => new Archiver(account)).Status);
        }
    }
}
