// Stand-in for the TPM's key store behind the migration-manager COM server (the TSS persistent
// storage): the trusted keys and the migration tickets, kept in $SECURITY_STUBS_HOME/tpmkeys.xml.
// Each key is one line there (all attributes), which the CSP stand-in (stubs/native/advapi32.c)
// reads to find a key container's keys.
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Xml.Serialization;

namespace SecurityStubs
{
    public class TpmKey
    {
        /// <summary>UUIDs are kept in upper case, as the TSS reports them.</summary>
        [XmlAttribute] public string Uuid, Parent, FriendlyName;
        [XmlAttribute] public bool Migratable;
        [XmlAttribute] public int Usage, Storage;
        /// <summary>The CSP key container holding the key and its key spec (1 exchange, 2 signature).</summary>
        [XmlAttribute] public string Container;
        [XmlAttribute] public int KeySpec;
        /// <summary>Base64 DER certificate of the key, if any; Base64 RSA private key blob.</summary>
        [XmlAttribute] public string Certificate, Key;

        public RSACryptoServiceProvider Rsa()
        {
            RSACryptoServiceProvider rsa = new RSACryptoServiceProvider();
            rsa.ImportCspBlob(Convert.FromBase64String(Key));
            return rsa;
        }
    }

    public class TicketRecord
    {
        [XmlAttribute] public string PublicKey, Url, DelegationId;
        [XmlAttribute] public int Type;
    }

    [XmlRoot("TpmKeys")]
    public class KeyStore
    {
        public List<TpmKey> Keys = new List<TpmKey>();
        public List<TicketRecord> Tickets = new List<TicketRecord>();

        public static string FilePath
        {
            get
            {
                string home = Environment.GetEnvironmentVariable("SECURITY_STUBS_HOME");
                if (string.IsNullOrEmpty(home))
                    home = Path.Combine(Environment.GetEnvironmentVariable("HOME") ?? ".", ".security-stubs");
                return Path.Combine(home, "tpmkeys.xml");
            }
        }

        public static KeyStore Load()
        {
            if (!File.Exists(FilePath))
                return new KeyStore();
            using (Stream s = File.OpenRead(FilePath))
                return (KeyStore)new XmlSerializer(typeof(KeyStore)).Deserialize(s);
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            using (Stream s = File.Create(FilePath))
                new XmlSerializer(typeof(KeyStore)).Serialize(s, this);
        }

        public TpmKey Find(string uuid)
        {
            return Keys.Find(k => string.Equals(k.Uuid, uuid, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Creates a key in the TPM (what an application does through the CSP or the TSS): a new
        /// RSA key pair under the given parent.
        /// </summary>
        public static TpmKey CreateKey(string uuid, string parent, string friendlyName, bool migratable, int usage, int storage, string container, int keySpec)
        {
            KeyStore store = Load();
            if (store.Find(uuid) != null)
                throw new InvalidOperationException("key " + uuid + " exists");
            TpmKey key = new TpmKey
            {
                Uuid = uuid.ToUpperInvariant(), Parent = parent?.ToUpperInvariant(), FriendlyName = friendlyName,
                Migratable = migratable, Usage = usage, Storage = storage, Container = container, KeySpec = keySpec
            };
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(1024))
                key.Key = Convert.ToBase64String(rsa.ExportCspBlob(true));
            store.Keys.Add(key);
            store.Save();
            return key;
        }
    }
}
