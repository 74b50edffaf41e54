// Stand-in for the TPM key migration-manager COM server (interop namespace MigrationManager), as
// 006 calls it: the trusted keys of the TPM key store (SecurityStubs.KeyStore), migration tickets
// (a public key the owner allowed keys to migrate to), export of a migratable key as a migration
// package (its private key encrypted with a random key, that key encrypted to the ticket's public
// key) and import of a package under a parent key (the random key decrypted with the parent's
// private key).
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml;
using SecurityStubs;

namespace MigrationManager
{
    public enum MIGRATION_KEY_TYPE { BACKUP = 1, MIGRATE = 2 }

    /// <summary>Both name sets of the type library's versions.</summary>
    public enum STORAGE_TYPE
    {
        STORAGE_UNKNOWN = 0, STORAGE_SYSTEM = 1, STORAGE_USER = 2,
        TK_STORAGE_TYPE_NONE = 0, TK_STORAGE_TYPE_MACHINE = 1, TK_STORAGE_TYPE_USER = 2,
    }

    /// <summary>TPM key usages (TPM_KEY_USAGE), under both name sets of the type library's versions.</summary>
    public enum TK_KEY_USAGE
    {
        TK_KU_SIGNING = 0x10, TK_KU_STORAGE = 0x11, TK_KU_IDENTITY = 0x12, TK_KU_BINDING = 0x14, TK_KU_LEGACY = 0x15, TK_KU_ENCRYPT_SIGN = 0x16,
        TK_KEY_USAGE_SIGN = 0x10, TK_KEY_USAGE_CRYPTO = 0x11, TK_KEY_USAGE_IDENTITY = 0x12, TK_KEY_USAGE_KEY_EXCHANGE = 0x14,
        TK_KEY_USAGE_EPHEMERAL = 0x15, TK_KEY_USAGE_ENC__SIGN = 0x16,
    }

    public interface ITrustedKey
    {
        string UUID { get; }
        string ParentUuid { get; }
        bool IsMigratable { get; }
        string FriendlyName { get; }
        TK_KEY_USAGE KeyUsage { get; }
        string Certificate { get; }
        string B64ASN1EncodedPublicKey { get; }
    }

    public interface ITrustedKeyEnum { ITrustedKey Next(); }
    public interface ITrustedKeyCollection { int Count { get; } ITrustedKeyEnum Enum(); }
    public interface IMigrationTicket { string PublicKey { get; } }
    public interface IMigrationTicket2 { string DelegationID { get; } }
    public interface IMigrationTicketEnum { CMigrationTicket Next(); }
    public interface IMigrationTicketCollection { int Count { get; } IMigrationTicketEnum Enum(); void Remove(CMigrationTicket ticket); }
    public interface IMigrationPackage { string XmlBlob { get; } }
    public interface IMigrationPackage2 { string get_XmlBlob2(string masterPassword, bool promptToUnlockVault, string fingerPrintData, out string warning); }
    public interface IMonitorThread { void StartKeyFileMonitorThread(); }

    public interface IManager
    {
        string OwnerPassword { get; set; }
        ITrustedKeyCollection GetTrustedKeyCollection();
        IMigrationTicketCollection GetMigrationTicketCollection();
        void SetMigrationKeyWithURL(MIGRATION_KEY_TYPE type, string publicKey, string url);
        void SetMigrationTicket(CMigrationTicket ticket);
        IMigrationPackage ExportMigrationPackage2(ITrustedKey key, string label, int flags);
        void ImportMigrationPackage(ITrustedKey parent, CMigrationPackage package);
        string ExportPubKey(string b64Certificate);
    }

    public interface IManager2 { ITrustedKeyCollection GetTrustedKeyCollection2(); }

    public interface IManager3
    {
        void SetOwnerPassword1(string ownerPassword);
        void ImportMigrationPackage2(ITrustedKey parent, CMigrationPackage package, string masterPassword, bool promptToUnlockVault, string fingerPrintData, out string message);
    }

    public interface CManager : IManager { }

    public class CTrustedKey : ITrustedKey
    {
        internal readonly TpmKey key;
        internal CTrustedKey(TpmKey key) { this.key = key; }
        public string UUID => key.Uuid;
        public string ParentUuid => key.Parent ?? "";
        public bool IsMigratable => key.Migratable;
        public string FriendlyName => key.FriendlyName;
        public TK_KEY_USAGE KeyUsage => (TK_KEY_USAGE)key.Usage;
        public string Certificate => string.IsNullOrEmpty(key.Certificate) ? null : key.Certificate;

        /// <summary>Loading the key needs an owned TPM that is not locked out.</summary>
        public string B64ASN1EncodedPublicKey
        {
            get
            {
                CManagerClass.CheckTpm();
                using (RSACryptoServiceProvider rsa = key.Rsa())
                    return Convert.ToBase64String(rsa.ExportCspBlob(false));
            }
        }
    }

    public class CMigrationTicket : IMigrationTicket, IMigrationTicket2
    {
        internal readonly TicketRecord record;
        internal CMigrationTicket(TicketRecord record) { this.record = record; }
        public string PublicKey => record.PublicKey;
        public string DelegationID => record.DelegationId ?? "";
    }

    /// <summary>A migration package to import (filled by the caller) or an exported one.</summary>
    public class CMigrationPackage : IMigrationPackage, IMigrationPackage2
    {
        public string Blob { get; set; }
        public string Random { get; set; }
        public string FriendlyName { get; set; }
        public string ApplicationData { get; set; }
        public string KeyAttributes { get; set; }
        public string Certificate { get; set; }
        public string UUID { get; set; }
        public STORAGE_TYPE StorageType { get; set; }
        internal string ParentUuid, Label;

        /// <summary>The package in the migration-package XML format.</summary>
        public string XmlBlob
        {
            get
            {
                StringWriter text = new StringWriter();
                using (XmlWriter w = XmlWriter.Create(text))
                {
                    w.WriteStartElement("MigrationPackage", "http://ktm.vendor.example/schemas/MigrationPackage");
                    w.WriteElementString("version", "1");
                    w.WriteElementString("packageDescription", Label);
                    w.WriteStartElement("key");
                    w.WriteAttributeString("storageType", StorageType == STORAGE_TYPE.STORAGE_SYSTEM ? "System" : "User");
                    w.WriteStartElement("keyName");
                    w.WriteElementString("friendlyName", FriendlyName);
                    w.WriteElementString("UUID", UUID);
                    w.WriteElementString("parentUUID", ParentUuid);
                    w.WriteElementString("description", Label);
                    w.WriteEndElement();
                    w.WriteElementString("keyAttributes", KeyAttributes);
                    w.WriteElementString("migrationBlob", Blob);
                    w.WriteElementString("encryptedXorKey", Random);
                    if (Certificate != null)
                        w.WriteElementString("certificate", Certificate);
                    w.WriteEndElement();
                    w.WriteEndElement();
                }
                return text.ToString();
            }
        }

        public string get_XmlBlob2(string masterPassword, bool promptToUnlockVault, string fingerPrintData, out string warning)
        {
            warning = "";
            return XmlBlob;
        }
    }

    public class CMigrationPackageClass : CMigrationPackage { }

    /// <summary>A request for a package addressed to an identity key: a random value and that value encrypted to the parent.</summary>
    public class CMigrationPackageRequest
    {
        public void CreateMigrationPackageRequest(ITrustedKey identityKey, ITrustedKey parent, out string random, out string encryptedRandom)
        {
            byte[] r = new byte[20];
            new RNGCryptoServiceProvider().GetBytes(r);
            random = Convert.ToBase64String(r);
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
            {
                rsa.ImportCspBlob(Convert.FromBase64String(parent.B64ASN1EncodedPublicKey));
                encryptedRandom = Convert.ToBase64String(rsa.Encrypt(r, true));
            }
        }
    }

    public class CMigrationPackageRequestClass : CMigrationPackageRequest { }

    class TrustedKeyCollection : ITrustedKeyCollection, ITrustedKeyEnum
    {
        readonly List<TpmKey> keys;
        int next;
        public TrustedKeyCollection(List<TpmKey> keys) { this.keys = keys; }
        public int Count => keys.Count;
        public ITrustedKeyEnum Enum() => new TrustedKeyCollection(keys);
        public ITrustedKey Next() => next < keys.Count ? new CTrustedKey(keys[next++]) : null;
    }

    class TicketCollection : IMigrationTicketCollection, IMigrationTicketEnum
    {
        readonly List<TicketRecord> tickets;
        int next;
        public TicketCollection(List<TicketRecord> tickets) { this.tickets = tickets; }
        public int Count => tickets.Count;
        public IMigrationTicketEnum Enum() => new TicketCollection(tickets);
        public CMigrationTicket Next() => next < tickets.Count ? new CMigrationTicket(tickets[next++]) : null;

        public void Remove(CMigrationTicket ticket)
        {
            KeyStore store = KeyStore.Load();
            store.Tickets.RemoveAll(t => t.PublicKey == ticket.PublicKey);
            store.Save();
            tickets.RemoveAll(t => t.PublicKey == ticket.PublicKey);
        }
    }

    public class CManagerClass : CManager, IManager2, IManager3, IMonitorThread
    {
        public const int E_NO_MIGRATION_TICKET = unchecked((int)0x80040301);
        public const int E_KEYSTORE_IMPL_UNREGISTERED = unchecked((int)0x8004030B);
        public const int E_KEY_EXISTS = unchecked((int)0x8004030C);
        public const int E_NOT_MIGRATABLE = unchecked((int)0x8004030E);
        public const int E_PLATFORM_NOT_INITIALIZED = unchecked((int)0x800405F4);
        public const int E_INVALID_PASSWORD = unchecked((int)0x80070056);
        public const int NTE_BAD_DATA = unchecked((int)0x80090005);

        CMigrationTicket ticket;

        /// <summary>Null: the owner would be asked when a command needs the owner (no prompt here).</summary>
        public string OwnerPassword { get; set; }

        /// <summary>The password given by SetOwnerPassword1, kept apart from OwnerPassword, which callers clear.</summary>
        string ownerPassword1;

        /// <summary>The key file is read at every call, so there is nothing to watch.</summary>
        public void StartKeyFileMonitorThread() { }

        internal static void CheckTpm()
        {
            TpmState tpm = TpmState.Load();
            if (tpm.LockedOut) throw TpmState.Error(TpmState.TPM_E_DEFEND_LOCK_RUNNING);
            if (!tpm.Present || !tpm.Enabled || !tpm.Owned)
                throw new COMException("The TPM platform is not initialized", E_PLATFORM_NOT_INITIALIZED);
        }

        /// <summary>A given owner password must be the owner's; a wrong one counts toward the lock-out.</summary>
        void CheckOwner()
        {
            string password = OwnerPassword ?? ownerPassword1;
            if (password == null) return;
            TpmState.Update(s =>
            {
                try { s.CheckOwnerAuth(TpmState.AuthOf(password)); }
                catch (COMException e) when (e.ErrorCode == TpmState.TPM_E_AUTHFAIL)
                {
                    throw new COMException("Wrong TPM owner password", E_INVALID_PASSWORD);
                }
            });
        }

        public ITrustedKeyCollection GetTrustedKeyCollection()
        {
            if (TpmState.Load().LockedOut) throw TpmState.Error(TpmState.TPM_E_DEFEND_LOCK_RUNNING);
            return new TrustedKeyCollection(KeyStore.Load().Keys);
        }

        public ITrustedKeyCollection GetTrustedKeyCollection2() => GetTrustedKeyCollection();

        public IMigrationTicketCollection GetMigrationTicketCollection() => new TicketCollection(KeyStore.Load().Tickets);

        /// <summary>The owner allows keys to migrate to this public key: a new ticket.</summary>
        public void SetMigrationKeyWithURL(MIGRATION_KEY_TYPE type, string publicKey, string url)
        {
            CheckTpm();
            CheckOwner();
            KeyStore store = KeyStore.Load();
            store.Tickets.RemoveAll(t => t.PublicKey == publicKey);
            store.Tickets.Add(new TicketRecord { PublicKey = publicKey, Url = url, Type = (int)type, DelegationId = "" });
            store.Save();
        }

        public void SetMigrationTicket(CMigrationTicket ticket) { this.ticket = ticket; }

        /// <summary>
        /// The ticket's public key is Base64 of an RSA modulus (exponent 65537) or an RSA public key blob.
        /// </summary>
        static RSACryptoServiceProvider PublicKeyOf(string publicKey)
        {
            RSACryptoServiceProvider rsa = new RSACryptoServiceProvider();
            byte[] bytes = Convert.FromBase64String(publicKey);
            if (bytes.Length > 0 && bytes[0] == 0x06)
                rsa.ImportCspBlob(bytes);
            else
                rsa.ImportParameters(new RSAParameters { Modulus = bytes, Exponent = new byte[] { 1, 0, 1 } });
            return rsa;
        }

        public IMigrationPackage ExportMigrationPackage2(ITrustedKey key, string label, int flags)
        {
            CheckTpm();
            if (ticket == null) throw new COMException("No migration ticket set", E_NO_MIGRATION_TICKET);
            TpmKey k = KeyStore.Load().Find(key.UUID);
            if (k == null) throw new COMException("No key " + key.UUID, unchecked((int)0x80090016));
            if (!k.Migratable) throw new COMException("Key " + k.Uuid + " is not migratable", E_NOT_MIGRATABLE);

            using (Aes aes = Aes.Create())
            using (RSACryptoServiceProvider target = PublicKeyOf(ticket.PublicKey))
            {
                byte[] secret = Convert.FromBase64String(k.Key);
                byte[] blob = aes.CreateEncryptor().TransformFinalBlock(secret, 0, secret.Length);
                byte[] xorKey = new byte[aes.Key.Length + aes.IV.Length];
                aes.Key.CopyTo(xorKey, 0);
                aes.IV.CopyTo(xorKey, aes.Key.Length);
                return new CMigrationPackage
                {
                    UUID = k.Uuid, ParentUuid = k.Parent, FriendlyName = k.FriendlyName, Label = label, Certificate = key.Certificate,
                    StorageType = (STORAGE_TYPE)k.Storage,
                    KeyAttributes = Convert.ToBase64String(Encoding.UTF8.GetBytes(k.Usage + ";" + (k.Migratable ? 1 : 0))),
                    Blob = Convert.ToBase64String(blob),
                    Random = Convert.ToBase64String(target.Encrypt(xorKey, true)),
                };
            }
        }

        public void ImportMigrationPackage(ITrustedKey parent, CMigrationPackage package)
        {
            string message;
            ImportMigrationPackage2(parent, package, null, false, null, out message);
        }

        public void SetOwnerPassword1(string ownerPassword) { ownerPassword1 = ownerPassword; }

        public void ImportMigrationPackage2(ITrustedKey parent, CMigrationPackage package, string masterPassword, bool promptToUnlockVault, string fingerPrintData, out string message)
        {
            message = "";
            if (parent == null) throw new COMException("No parent key to import under", E_KEYSTORE_IMPL_UNREGISTERED);
            CheckTpm();
            CheckOwner();
            KeyStore store = KeyStore.Load();
            TpmKey p = store.Find(parent.UUID);
            if (store.Find(package.UUID) != null)
                throw new COMException("Key " + package.UUID + " exists", E_KEY_EXISTS);

            byte[] secret;
            try
            {
                byte[] xorKey;
                using (RSACryptoServiceProvider rsa = p.Rsa())
                    xorKey = rsa.Decrypt(Convert.FromBase64String(package.Random), true);
                using (Aes aes = Aes.Create())
                {
                    aes.Key = xorKey.Take(32);
                    aes.IV = xorKey.Skip(32);
                    byte[] blob = Convert.FromBase64String(package.Blob);
                    secret = aes.CreateDecryptor().TransformFinalBlock(blob, 0, blob.Length);
                }
            }
            catch (CryptographicException e)
            {
                throw new COMException("The package is not for this parent key: " + e.Message, NTE_BAD_DATA);
            }
            string[] attributes = Encoding.UTF8.GetString(Convert.FromBase64String(package.KeyAttributes)).Split(';');
            store.Keys.Add(new TpmKey
            {
                Uuid = package.UUID.ToUpperInvariant(), Parent = p.Uuid, FriendlyName = package.FriendlyName,
                Usage = int.Parse(attributes[0]), Migratable = attributes[1] == "1",
                Storage = package.StorageType == STORAGE_TYPE.STORAGE_SYSTEM ? 1 : 2,
                Certificate = package.Certificate, Key = Convert.ToBase64String(secret),
            });
            store.Save();
        }

        /// <summary>The public key of a certificate, as a ticket names it: Base64 of its RSA modulus.</summary>
        public string ExportPubKey(string b64Certificate)
        {
            X509Certificate2 cert = new X509Certificate2(Convert.FromBase64String(b64Certificate));
            return Convert.ToBase64String(((RSA)cert.PublicKey.Key).ExportParameters(false).Modulus);
        }
    }

    static class Bytes
    {
        public static byte[] Take(this byte[] b, int n) { byte[] r = new byte[n]; Array.Copy(b, r, n); return r; }
        public static byte[] Skip(this byte[] b, int n) { byte[] r = new byte[b.Length - n]; Array.Copy(b, n, r, 0, r.Length); return r; }
    }
}
