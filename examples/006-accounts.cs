using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using KeyTransferManager;
using Wave.KTM;

namespace Examples
{
    // 006 ArchiverLibrary, the key-transfer GUI's part: the accounts file, the settings, and the
    // Archiver on the default account (a local archive file or a remote archive server).
    public static partial class Commands
    {
        /// <summary>
        /// KtmAccountAdd local FILE | remote [URL [USER DOMAIN PASSWORD]] | secure [URL] — adds an
        /// account to the accounts file as its default; a remote one gets the server's certificate
        /// from its service, at URL or else at the Server.URL setting.
        /// </summary>
        public static int KtmAccountAdd(string[] args)
        {
            Account account;
            if (args[0] == "local")
            {
                CKeyTransferer ktm = new CKeyTransfererClass();
                if (File.Exists(args[1])) ktm.URI = args[1]; else ktm.Create(args[1], null, "");
                account = new LocalAccount(new Uri(Path.GetFullPath(args[1])), null, ktm.PUBKEYMODULUS);
            }
            else
            {
                Uri url = new Uri(args.Length > 1 ? args[1] : (string)SettingsManager.GetValue(SettingsManager.TypeCode.SERVICE_URI, TypeCode.String));
                X509Certificate certificate = new X509Certificate(Convert.FromBase64String(new RemoteService(url).GetServerCertificate()));
                Console.WriteLine("server certificate " + certificate.Subject + " from " + url);
                account = args[0] == "secure" ? (Account)new SecureSocketRemoteAccount(url, certificate)
                    : args.Length > 4 ? new DomainCredentialsRemoteAccount(url, certificate, args[2], args[3], args[4])
                    : new DomainCredentialsRemoteAccount(url, certificate);
            }
            AccountCollection accounts = AccountCollectionCreator.Create();
            accounts.Add(account);
            accounts.Default = account;
            accounts.Serialize();
            Console.WriteLine("added " + account.GetType().Name + " '" + account.Name + "' at " + account.Location + "; " + accounts.Count + " accounts");
            return 0;
        }

        /// <summary>KtmAccountList — loads the accounts file (moving an old one from the roaming folder) and lists it.</summary>
        public static int KtmAccountList(string[] args)
        {
            AccountCollection accounts = AccountCollectionCreator.Create1();
            Console.WriteLine(accounts.Count + " accounts");
            foreach (Account a in accounts)
                Console.WriteLine((a == accounts.Default ? "* " : "  ") + a.GetType().Name + " '" + a.Name + "' at " + (a.Location == null ? "(none)" : a.Location.ToString()));
            return 0;
        }

        /// <summary>
        /// KtmAccount archive|autoarchive|restore|roaming|list|delete UUID — the Archiver engine on
        /// the accounts file's default account (archive, restore and roaming show a progress window: xvfb-run).
        /// </summary>
        public static int KtmAccount(string[] args)
        {
            try
            {
                Archiver archiver = new Archiver(AccountCollectionCreator.Create());
                switch (args[0])
                {
                    case "archive": Console.WriteLine("archived: " + archiver.Archive()); break;
                    case "autoarchive": archiver.AutoArchive(); break;
                    case "restore": archiver.Restore(); break;
                    case "roaming": archiver.RoamingRestore(); break;
                    case "delete":
                        foreach (MigrationPackageGenerator.MigrationPackage p in archiver.Archives)
                            if (string.Compare(p.MigratingKey.UUID.ToString(), args[1], true) == 0)
                            {
                                archiver.Delete(p);
                                Console.WriteLine("deleted package " + p.PackageID);
                                break;
                            }
                        break;
                }
                foreach (MigrationPackageGenerator.MigrationPackage p in new Archiver(AccountCollectionCreator.Create()).Archives)
                    Console.WriteLine("archived key " + p.MigratingKey.UUID + " '" + p.MigratingKey.FriendlyName + "' (package " + p.PackageID + ")");
                return 0;
            }
            catch (Exception e)
            {
                Console.WriteLine(e.GetType().Name + ": " + e.Message);
                return 1;
            }
        }

        /// <summary>KtmSetting CODE [VALUE] — one setting (value, default, mutable, user setting); with VALUE writes it (yes/no through its BooleanSetting).</summary>
        public static int KtmSetting(string[] args)
        {
            SettingsManager.TypeCode code = (SettingsManager.TypeCode)Enum.Parse(typeof(SettingsManager.TypeCode), args[0], true);
            if (args.Length > 1)
            {
                BooleanSetting b = new SettingsManager().GetConfigurableSettings()[code] as BooleanSetting;
                if (b != null) b.setting = args[1] == "yes"; else SettingsManager.SetValue(code, args[1]);
                Console.WriteLine(code + " set to " + args[1]);
            }
            Console.WriteLine(code + " = " + SettingsManager.GetValue(code, TypeCode.String) + " (default " + SettingsManager.GetDefaultValue(code) + ", " +
                (SettingsManager.IsMutable(code) ? "mutable" : "not mutable") + ", " + (SettingsManager.IsUserSetting(code) ? "user setting" : "not a user setting") + ")");
            return 0;
        }

        /// <summary>
        /// KtmClientCertificate [ISSUER] — the client's SSL certificate from the user's store
        /// (Client.CertThumb, else Client.CertIssuer, of the machine config that the installer lays
        /// down; with ISSUER this command lays it down naming that issuer).
        /// </summary>
        public static int KtmClientCertificate(string[] args)
        {
            if (args.Length > 0)
            {
                string config = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Wave Systems Corp", "Config", "Examples.exe.config");
                Directory.CreateDirectory(Path.GetDirectoryName(config));
                File.WriteAllText(config, "<configuration><appSettings><add key=\"Client.CertIssuer\" value=\"" + System.Security.SecurityElement.Escape(args[0]) + "\" /></appSettings></configuration>");
            }
            try
            {
                X509Certificate2 c = (X509Certificate2)SettingsManager.GetSSLCertificate();
                Console.WriteLine("client certificate " + c.Subject + ", thumbprint " + c.Thumbprint);
                return 0;
            }
            catch (Exception e)
            {
                Console.WriteLine(e.GetType().Name + ": " + e.Message);
                return 1;
            }
        }
    }
}
