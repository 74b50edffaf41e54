using System;
using System.IO;
using System.Runtime.InteropServices;
using KeyTransferManager;
using SecurityStubs;
using Wave.KTM;

namespace Examples
{
    // 006 ArchiverLibrary: plays the COM clients of SimpleArchiver/SimpleArchiverEx and the
    // key-transfer GUI that drives the Archiver engine. Setup commands put keys into the TPM
    // stand-in's key store (what applications do through the CSP) and take the TPM's ownership.
    public static partial class Commands
    {
        /// <summary>Setup: TpmOwn PASSWORD — the owner takes ownership of the TPM stand-in.</summary>
        public static int TpmOwn(string[] args)
        {
            new TrustedPlatformManager.CPlatformManagerExClass().TakeTpmOwnershipEx(args[0]);
            Console.WriteLine("TPM owned");
            return 0;
        }

        /// <summary>Setup: TpmKeyAdd UUID PARENT NAME [migratable|fixed] [USAGE] [CONTAINER KEYSPEC [machine]]
        /// — creates a key in the TPM stand-in (usage 0x10 signing, 0x11 storage, 0x14 binding).</summary>
        public static int TpmKeyAdd(string[] args)
        {
            TpmKey k = KeyStore.CreateKey(args[0], args[1] == "-" ? null : args[1], args[2], args.Length < 4 || args[3] != "fixed",
                args.Length > 4 ? Convert.ToInt32(args[4], 16) : 0x14, args.Length > 7 && args[7] == "machine" ? 1 : 2,
                args.Length > 5 ? args[5] : null, args.Length > 6 ? int.Parse(args[6]) : 0);
            Console.WriteLine("created key " + k.Uuid + " under " + k.Parent);
            return 0;
        }

        /// <summary>Setup: TpmKeyDelete UUID — removes a key from the TPM stand-in.</summary>
        public static int TpmKeyDelete(string[] args)
        {
            new CryptoManagerLib.CryptoMgrClass().DeleteKey(args[0]);
            Console.WriteLine("deleted key " + args[0]);
            return 0;
        }

        /// <summary>Setup: TpmKeys — lists the keys of the TPM stand-in.</summary>
        public static int TpmKeys(string[] args)
        {
            foreach (TpmKey k in KeyStore.Load().Keys)
                Console.WriteLine(k.Uuid + " parent " + (k.Parent ?? "-") + " " + (k.Migratable ? "migratable" : "fixed") + " '" + k.FriendlyName + "'");
            return 0;
        }

        static int Run006(Func<object> job)
        {
            try
            {
                object result = job();
                Console.WriteLine("result: " + result);
                return 0;
            }
            catch (COMException e)
            {
                Console.WriteLine("COMException " + e.ErrorCode + ": " + e.Message);
                return 1;
            }
        }

        /// <summary>ArchiveTPM LOCATION OWNERPWD MASTERPWD ARCHIVEPWD [prompt] — archives the migratable keys to LOCATION\USER_keyarchive.xml; prints the result message.</summary>
        public static int ArchiveTPM(string[] args)
        {
            return Run006(() => new SimpleArchiverEx().ArchiveTPM(args[0], args[1], args[2], args[3], args.Length > 4 && args[4] == "prompt"));
        }

        /// <summary>ArchiveTPM2 LOCATION OWNERPWD MASTERPWD ARCHIVEPWD FINGERPRINT</summary>
        public static int ArchiveTPM2(string[] args)
        {
            return Run006(() => new SimpleArchiverEx().ArchiveTPM2(args[0], args[1], args[2], args[3], args[4]));
        }

        /// <summary>RestoreTPM LOCATION OWNERPWD MASTERPWD ARCHIVEPWD — restores the archived keys into the TPM.</summary>
        public static int RestoreTPM(string[] args)
        {
            return Run006(() => new SimpleArchiverEx().RestoreTPM(args[0], args[1], args[2], args[3], false));
        }

        /// <summary>RestoreTPM2 LOCATION OWNERPWD MASTERPWD ARCHIVEPWD FINGERPRINT</summary>
        public static int RestoreTPM2(string[] args)
        {
            return Run006(() => new SimpleArchiverEx().RestoreTPM2(args[0], args[1], args[2], args[3], args[4]));
        }

        /// <summary>TPMMigratableKeyExists</summary>
        public static int TPMMigratableKeyExists(string[] args)
        {
            return Run006(() => new SimpleArchiverEx().TPMMigratableKeyExists());
        }

        /// <summary>TPMMigrationTicketExists LOCATION — is there a migration ticket for the archive there.</summary>
        public static int TPMMigrationTicketExists(string[] args)
        {
            return Run006(() => new SimpleArchiverEx().TPMMigrationTicketExists(args[0]));
        }

        /// <summary>ArchiveTPMKeys CONTAINER MACHINEKEYSET(0|1) LOCATION OWNERPWD ARCHIVEPWD — archives the CSP container's migratable keys (a window: xvfb-run).</summary>
        public static int ArchiveTPMKeys(string[] args)
        {
            return Run006(() => new SimpleArchiverEx().ArchiveTPMKeys(args[0], int.Parse(args[1]), args[2], args[3], args[4]));
        }

        /// <summary>ArchiveTPMKeysEx UUID LOCATION OWNERPWD ARCHIVEPWD — archives one key (a window: xvfb-run).</summary>
        public static int ArchiveTPMKeysEx(string[] args)
        {
            return Run006(() => new SimpleArchiverEx().ArchiveTPMKeysEx(args[0], args[1], args[2], args[3]));
        }

        /// <summary>SimpleArchive — archives the migratable keys to a folder picked in a dialog (a display).</summary>
        public static int SimpleArchive(string[] args)
        {
            return Run006(() => new SimpleArchiver().Archive());
        }

        /// <summary>SimpleRestore — restores from the archive in a folder picked in a dialog (a display).</summary>
        public static int SimpleRestore(string[] args)
        {
            return Run006(() => { new SimpleArchiver().Restore(); return "restored"; });
        }

        /// <summary>
        /// The Archiver engine on a local account for the archive FILE (created, without archive
        /// password, when missing); prints the status log lines the job wrote.
        /// </summary>
        static int Engine(string file, Func<Archiver, object> job)
        {
            CKeyTransferer ktm = new CKeyTransfererClass();
            if (File.Exists(file)) ktm.URI = file; else ktm.Create(file, null, "");
            string log = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ExampleVendor", "Key Transfer Manager", "com.example.status.txt");
            long seen = File.Exists(log) ? new FileInfo(log).Length : 0;
            int rc = 0;
            try
            {
                Console.WriteLine("result: " + job(new Archiver(new LocalAccount(new Uri(Path.GetFullPath(file)), null, ktm.PUBKEYMODULUS))));
            }
            catch (Exception e)
            {
                Console.WriteLine(e.GetType().Name + ": " + e.Message);
                rc = 1;
            }
            if (File.Exists(log))
                using (FileStream s = File.OpenRead(log))
                {
                    s.Seek(seen, SeekOrigin.Begin);
                    foreach (string line in new StreamReader(s).ReadToEnd().Split('\n'))
                        if (line.Trim().Length > 0) Console.WriteLine("status: " + line.Trim());
                }
            return rc;
        }

        /// <summary>KtmArchive FILE — archives all migratable keys (progress window: xvfb-run).</summary>
        public static int KtmArchive(string[] args) { return Engine(args[0], a => a.Archive()); }

        /// <summary>KtmArchiveKey FILE UUID — archives one key.</summary>
        public static int KtmArchiveKey(string[] args) { return Engine(args[0], a => a.ArchiveKey(args[1])); }

        /// <summary>KtmAutoArchive FILE — archives the keys that are not archived yet (no window).</summary>
        public static int KtmAutoArchive(string[] args) { return Engine(args[0], a => { a.AutoArchive(); return "done"; }); }

        /// <summary>KtmRestore FILE — restores all archived keys.</summary>
        public static int KtmRestore(string[] args) { return Engine(args[0], a => { a.Restore(); return "done"; }); }

        /// <summary>KtmRoamingRestore FILE — restores the archived keys missing here.</summary>
        public static int KtmRoamingRestore(string[] args) { return Engine(args[0], a => { a.RoamingRestore(); return "done"; }); }

        /// <summary>KtmRestoreKey FILE UUID — restores one key.</summary>
        public static int KtmRestoreKey(string[] args) { return Engine(args[0], a => a.RestoreKey(args[1], true)); }

        /// <summary>KtmSynchronize FILE — archives the local keys, then restores the missing ones (no window).</summary>
        public static int KtmSynchronize(string[] args) { return Engine(args[0], a => { a.Synchronize(); return "done"; }); }

        /// <summary>KtmDelete FILE UUID — deletes the archived package of a key.</summary>
        public static int KtmDelete(string[] args)
        {
            return Engine(args[0], a =>
            {
                foreach (MigrationPackageGenerator.MigrationPackage p in a.Archives)
                    if (string.Compare(p.MigratingKey.UUID.ToString(), args[1], true) == 0) { a.Delete(p); return "deleted " + p.PackageID; }
                return "no package of " + args[1];
            });
        }

        /// <summary>KtmState FILE — is an archive needed, is it empty, is the engine locked.</summary>
        public static int KtmState(string[] args)
        {
            return Engine(args[0], a => "needed " + a.IsNeeded() + ", empty " + a.IsEmpty() + ", locked " + a.IsLocked());
        }
        /// <summary>KtmAccounts [FILE] — adds a local account for the archive FILE to the saved accounts, then loads and lists them.</summary>
        public static int KtmAccounts(string[] args)
        {
            if (args.Length > 0)
            {
                AccountCollection accounts = AccountCollectionCreator.Create();
                accounts.Add(new LocalAccount(new Uri(Path.GetFullPath(args[0]))));
                accounts.Serialize();
            }
            foreach (Account a in AccountCollectionCreator.Create1())
                Console.WriteLine(a.Type + " " + a.Name + " " + a.Location);
            return 0;
        }

        /// <summary>KtmSettings [SETTING VALUE] — sets a user setting (e.g. APP_AUTOBACKUP False), then lists the configurable settings.</summary>
        public static int KtmSettings(string[] args)
        {
            if (args.Length > 1)
                SettingsManager.SetValue((SettingsManager.TypeCode)Enum.Parse(typeof(SettingsManager.TypeCode), args[0]), args[1]);
            foreach (System.Collections.DictionaryEntry e in new SettingsManager().GetConfigurableSettings())
            {
                Setting setting = (Setting)e.Value;
                Console.WriteLine(e.Key + " (" + setting + "): " + setting.setting + (setting.IsOverridden ? " (policy)" : ""));
            }
            Console.WriteLine("server type: " + SettingsManager.GetServerType());
            return 0;
        }
    }
}
