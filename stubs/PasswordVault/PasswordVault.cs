// Stand-in for the password vault's secure store (the vault service behind 027's PasswordVaultMgr):
// one vault per user in $SECURITY_STUBS_HOME/passwordvault/USER.xml. The stored passwords are
// sealed with a vault key, the vault key with the master password; an unlocked vault keeps the key
// until it is locked or its timeout (minutes, 0 = none) has passed.
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Serialization;
using SecurityStubs;

namespace PasswordVault
{
    public class VaultEntry
    {
        [XmlAttribute] public string Id;
        [XmlAttribute] public string Sealed;
    }

    public class VaultStore
    {
        public bool Enabled = true;
        public int AuthType = 1;
        public int Timeout;
        public int FailedAttempts;
        public string SealedKey;
        public string SessionKey;
        public DateTime UnlockedAt;
        public List<VaultEntry> Entries = new List<VaultEntry>();

        public const int MaxFailedAttempts = 5;

        static string Name => Path.Combine("passwordvault", Environment.UserName + ".xml");

        public static bool Exists => File.Exists(StubStore.PathOf(Name));
        public static VaultStore Load() => StubStore.Load<VaultStore>(Name);
        public void Save() => StubStore.Save(Name, this);
        public static void Delete() => File.Delete(StubStore.PathOf(Name));

        public bool HasMaster => SealedKey != null;

        /// <summary>Too many wrong master passwords: the vault can only be deleted.</summary>
        public bool Blocked => FailedAttempts >= MaxFailedAttempts;

        public bool Unlocked => SessionKey != null && (Timeout <= 0 || DateTime.UtcNow < UnlockedAt.AddMinutes(Timeout));

        public void CreateMaster(string master)
        {
            byte[] key = new byte[32];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) rng.GetBytes(key);
            SealedKey = Convert.ToBase64String(StubStore.Seal(key, master));
            Entries.Clear();
            Open(key);
        }

        /// <summary>Opens the vault with the master password; a wrong one counts toward the block.</summary>
        public bool Unlock(string master)
        {
            byte[] key = Blocked || !HasMaster ? null : StubStore.Unseal(Convert.FromBase64String(SealedKey), master);
            if (key == null) { FailedAttempts++; return false; }
            Open(key);
            return true;
        }

        void Open(byte[] key)
        {
            FailedAttempts = 0;
            SessionKey = Convert.ToBase64String(key);
            UnlockedAt = DateTime.UtcNow;
        }

        public bool ChangeMaster(string oldMaster, string newMaster)
        {
            if (!Unlock(oldMaster)) return false;
            SealedKey = Convert.ToBase64String(StubStore.Seal(Convert.FromBase64String(SessionKey), newMaster));
            return true;
        }

        public void Lock() => SessionKey = null;

        /// <summary>The stored password, or null when the vault is locked or has no such entry.</summary>
        public string Get(string id)
        {
            VaultEntry e = Entries.Find(x => x.Id == id);
            if (e == null || !Unlocked) return null;
            byte[] plain = StubStore.Unseal(Convert.FromBase64String(e.Sealed), SessionKey);
            return plain == null ? null : Encoding.UTF8.GetString(plain);
        }

        public bool Set(string id, string password)
        {
            if (!Unlocked) return false;
            Entries.RemoveAll(x => x.Id == id);
            Entries.Add(new VaultEntry { Id = id, Sealed = Convert.ToBase64String(StubStore.Seal(Encoding.UTF8.GetBytes(password ?? ""), SessionKey)) });
            return true;
        }
    }
}
