using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using KeyTransferManager;
using SecurityStubs;
using Wave.KTM;
using Xunit;

namespace Security.Tests
{
    public class ArchiverLibraryTests
    {
        const string Root = "00000000-0000-0000-0000-000000000001";
        const string Mail = "3F2504E0-4F89-11D3-9A0C-0305E82C3301";

        /// <summary>A fresh state: an owned TPM with its root key and one migratable key under it; returns an archive folder.</summary>
        static string OwnedTpmWithKey()
        {
            string home = TestSupport.FreshStubsHome();
            new TrustedPlatformManager.CPlatformManagerExClass().TakeTpmOwnershipEx("owner");
            KeyStore.CreateKey(Root, null, "Storage Root", false, 0x11, 2, null, 0);
            KeyStore.CreateKey(Mail, Root, "Mail", true, 0x10, 2, null, 0);
            return Directory.CreateDirectory(Path.Combine(home, "archive")).FullName;
        }

        static int ComError(Action a)
        {
            return Assert.Throws<COMException>(a).ErrorCode;
        }

        [Fact]
        public void ArchiveTPM_then_RestoreTPM_brings_the_keys_back_into_an_emptied_store()
        {
            string dir = OwnedTpmWithKey();
            string msg = new SimpleArchiverEx().ArchiveTPM(dir, "owner", "master", "arch", false);
            Assert.Contains("<result>Archived 1 keys</result>", msg);
            new CryptoManagerLib.CryptoMgrClass().DeleteKey(Mail);

            msg = new SimpleArchiverEx().RestoreTPM(dir, "owner", "master", "arch", false);

            Assert.Contains("<result>Restored 1 keys</result>", msg);
            TpmKey k = KeyStore.Load().Find(Mail);
            Assert.Equal(new object[] { Root, "Mail", true, 0x10 }, new object[] { k.Parent, k.FriendlyName, k.Migratable, k.Usage });
        }

        [Fact]
        public void RestoreTPM_over_a_key_that_exists_replaces_it()
        {
            string dir = OwnedTpmWithKey();
            new SimpleArchiverEx().ArchiveTPM(dir, "owner", "master", "arch", false);
            string before = KeyStore.Load().Find(Mail).Key;

            string msg = new SimpleArchiverEx().RestoreTPM(dir, "owner", "master", "arch", false);

            Assert.Contains("Restored 1 keys", msg);
            Assert.Equal(2, KeyStore.Load().Keys.Count);
            Assert.Equal(before, KeyStore.Load().Find(Mail).Key);
        }

        [Fact]
        public void RestoreTPM_with_a_wrong_archive_password_is_refused_with_minus_12()
        {
            string dir = OwnedTpmWithKey();
            new SimpleArchiverEx().ArchiveTPM(dir, "owner", "master", "arch", false);
            Assert.Equal(-12, ComError(() => new SimpleArchiverEx().RestoreTPM(dir, "owner", "master", "wrong", false)));
        }

        [Fact]
        public void A_key_is_restored_under_its_own_parent_whatever_the_case_of_the_UUID()
        {
            string dir = OwnedTpmWithKey();
            const string parent = "ABCDEF00-1111-2222-3333-444455556666", child = "BBCDEF00-1111-2222-3333-444455556666";
            KeyStore.CreateKey(parent, Root, "User storage", false, 0x11, 2, null, 0);
            KeyStore.CreateKey(child, parent, "Child", true, 0x14, 2, null, 0);
            new CryptoManagerLib.CryptoMgrClass().DeleteKey(Mail);
            new SimpleArchiverEx().ArchiveTPM(dir, "owner", "", "arch", false);
            new CryptoManagerLib.CryptoMgrClass().DeleteKey(child);

            new SimpleArchiverEx().RestoreTPM(dir, "owner", "", "arch", false);

            Assert.Equal(parent, KeyStore.Load().Find(child).Parent);
        }

        [Fact]
        public void Another_users_vault_key_is_not_archived()
        {
            string dir = OwnedTpmWithKey();
            new CryptoManagerLib.CryptoMgrClass().DeleteKey(Mail);
            KeyStore.CreateKey("00000000-0000-0000-0000-0000000000AB", Root, "Vault", true, 0x14, 2, null, 0);

            Assert.False(new SimpleArchiverEx().TPMMigratableKeyExists());
            Assert.Equal(-7, ComError(() => new SimpleArchiverEx().ArchiveTPM(dir, "owner", "", "arch", false)));
        }

        [Fact]
        public void ArchiveTPM_refuses_an_unowned_or_locked_out_TPM_and_a_new_archive_without_password()
        {
            string dir = OwnedTpmWithKey();
            Assert.Equal(-13, ComError(() => new SimpleArchiverEx().ArchiveTPM(dir, "owner", "", "", false)));
            TpmState.Update(s => s.LockedOut = true);
            Assert.Equal(unchecked((int)0x80280803), ComError(() => new SimpleArchiverEx().RestoreTPM(dir, "owner", "", "arch", false)));
            TpmState.Update(s => s.Clear());
            Assert.Equal(-9, ComError(() => new SimpleArchiverEx().ArchiveTPM(dir, "owner", "", "arch", false)));
        }

        [Fact]
        public void ArchiveTPM_with_a_wrong_owner_password_is_refused_with_minus_8_and_archives_nothing()
        {
            string dir = OwnedTpmWithKey();
            Assert.Equal(-8, ComError(() => new SimpleArchiverEx().ArchiveTPM(dir, "wrong", "", "arch", false)));
            Assert.Empty(Directory.GetFiles(dir));
            Assert.Equal(1, TpmState.Load().FailedAuthCount);
            // The owner's password then archives (and is the one the shared migration manager keeps).
            Assert.Contains("Archived 1 keys", new SimpleArchiverEx().ArchiveTPM(dir, "owner", "", "arch", false));
        }

        [Fact]
        public void TPMMigrationTicketExists_once_the_archive_was_made()
        {
            string dir = OwnedTpmWithKey();
            SimpleArchiverEx archiver = new SimpleArchiverEx();
            Assert.False(archiver.TPMMigrationTicketExists(dir));
            archiver.ArchiveTPM(dir, "owner", "", "arch", false);
            Assert.True(archiver.TPMMigrationTicketExists(dir));
        }

        [Fact]
        public void ArchiveTPMKeys_archives_the_migratable_keys_of_a_CSP_container()
        {
            string dir = OwnedTpmWithKey();
            KeyStore.CreateKey("11111111-2222-3333-4444-555555555555", Root, "Exchange", true, 0x14, 2, "box", 1);
            KeyStore.CreateKey("21111111-2222-3333-4444-555555555555", Root, "Signature", false, 0x10, 2, "box", 2);

            Assert.Equal(1, new SimpleArchiverEx().ArchiveTPMKeys("box", 0, dir, "owner", "arch"));
            Assert.Contains("11111111-2222-3333-4444-555555555555", File.ReadAllText(Directory.GetFiles(dir)[0]), StringComparison.OrdinalIgnoreCase);
            Assert.Equal(1, new SimpleArchiverEx().ArchiveTPMKeysEx(Mail.ToLower(), dir, "owner", "arch"));
            Assert.Contains(Mail, File.ReadAllText(Directory.GetFiles(dir)[0]), StringComparison.OrdinalIgnoreCase);
            Assert.Equal(TcgErrorCodes.E_KEY_NOT_FOUND, ComError(() => new SimpleArchiverEx().ArchiveTPMKeys("nobox", 0, dir, "owner", "arch")));
        }

        static Archiver Engine(string dir)
        {
            string file = Path.Combine(dir, "engine.xml");
            CKeyTransferer ktm = new CKeyTransfererClass();
            ktm.Create(file, null, "");
            return new Archiver(new LocalAccount(new Uri(file), null, ktm.PUBKEYMODULUS));
        }

        [Fact]
        public void Archiver_archives_deletes_and_synchronizes_on_a_local_account()
        {
            Archiver archiver = Engine(OwnedTpmWithKey());
            Assert.True(archiver.IsNeeded());
            archiver.Archive();
            Assert.False(archiver.IsNeeded());
            Assert.False(archiver.Archive(Root, "Storage Root"));

            archiver.Delete((MigrationPackageGenerator.MigrationPackage)archiver.Archives[0]);
            Assert.True(archiver.IsNeeded());
            // Synchronize uploads, then restores what is missing here: nothing, which it reports as an error.
            Assert.Equal("There are no keys to restore.", Assert.Throws<Exception>(() => archiver.Synchronize()).Message);
            Assert.False(archiver.IsNeeded());
            Assert.False(archiver.IsEmpty());
        }

        [Fact]
        public void Archiver_restores_the_missing_keys_and_one_key()
        {
            Archiver archiver = Engine(OwnedTpmWithKey());
            archiver.Archive();
            new CryptoManagerLib.CryptoMgrClass().DeleteKey(Mail);

            archiver.RoamingRestore();
            Assert.NotNull(KeyStore.Load().Find(Mail));
            Assert.Equal("There are no keys to restore.", Assert.Throws<Exception>(() => archiver.RoamingRestore()).Message);
            new CryptoManagerLib.CryptoMgrClass().DeleteKey(Mail);
            Assert.True(archiver.RestoreKey(Mail, false));
            Assert.NotNull(KeyStore.Load().Find(Mail));
        }

        [Fact]
        public void SimpleArchiver_Archive_reports_a_cancelled_folder_dialog()
        {
            OwnedTpmWithKey();
            Timer timer = new Timer { Interval = 500 };
            timer.Tick += (s, e) => { foreach (Form f in new System.Collections.ArrayList(Application.OpenForms)) f.DialogResult = DialogResult.Cancel; };
            timer.Start();
            try
            {
                Assert.Equal(-2, ComError(() => new SimpleArchiver().Archive()));
            }
            finally
            {
                timer.Dispose();
            }
        }
    }
}
