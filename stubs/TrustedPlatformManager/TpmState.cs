// Stand-in for the TPM chip itself: the state of one TPM, shared by the TPM manager and TPM
// utility stand-ins and by the WMI stand-in's Win32_Tpm, kept in $SECURITY_STUBS_HOME/tpm.xml.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Serialization;

namespace SecurityStubs
{
    /// <summary>The stand-ins' state folder: $SECURITY_STUBS_HOME, default ~/.security-stubs (read at each use).</summary>
    public static class StubsHome
    {
        public static string Path
        {
            get
            {
                string home = Environment.GetEnvironmentVariable("SECURITY_STUBS_HOME");
                return string.IsNullOrEmpty(home) ? System.IO.Path.Combine(Environment.GetEnvironmentVariable("HOME") ?? ".", ".security-stubs") : home;
            }
        }
    }

    public class TpmDelegation
    {
        public string Id, Delegatee, Delegator, StorageTime;
    }

    /// <summary>
    /// One TPM. A fresh state is a present, enabled, activated, unowned TPM. The owner credential
    /// is kept as the owner auth that Win32_Tpm.ConvertToOwnerAuth makes of a password.
    /// </summary>
    public class TpmState
    {
        public const int TPM_E_AUTHFAIL = unchecked((int)0x80280001);
        public const int TPM_E_DEACTIVATED = unchecked((int)0x80280006);
        public const int TPM_E_DISABLED = unchecked((int)0x80280007);
        public const int TPM_E_NOSRK = unchecked((int)0x80280012);
        public const int TPM_E_OWNER_SET = unchecked((int)0x80280014);
        public const int TPM_E_DEFEND_LOCK_RUNNING = unchecked((int)0x80280803);

        public bool Present = true;
        public bool Enabled = true;
        public bool Activated = true;
        public bool Owned;
        public string OwnerAuth;
        public bool OwnedByOs;
        public bool AutoProvisioning = true;
        public bool OwnerClearDisabled;
        public int FailedAuthCount;
        public int LockoutThreshold = 5;
        public bool LockedOut;
        public bool FipsMode;
        public string TpmVendor = "Stand-in TPM", TpmVersion = "1.2.3.19";
        public string TssVendor = "Stand-in TSS", TssVersion = "1.2";
        public string PhysicalPresenceVersionInfo = "1.2";
        public int PendingRequest;
        public int LastRequest, LastResponse;
        public List<string> ArchiveAuths = new List<string>();
        public bool DelegationStore;
        public List<TpmDelegation> Delegations = new List<TpmDelegation>();

        public static string FilePath => Path.Combine(StubsHome.Path, "tpm.xml");

        public static TpmState Load()
        {
            string path = FilePath;
            if (!File.Exists(path))
                return new TpmState();
            using (Stream s = File.OpenRead(path))
                return (TpmState)new XmlSerializer(typeof(TpmState)).Deserialize(s);
        }

        public void Save()
        {
            string path = FilePath;
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (Stream s = File.Create(path))
                new XmlSerializer(typeof(TpmState)).Serialize(s, this);
        }

        /// <summary>Runs a change on the stored state and saves it, also when the change throws.</summary>
        public static void Update(Action<TpmState> change)
        {
            TpmState state = Load();
            try { change(state); }
            finally { state.Save(); }
        }

        /// <summary>The owner auth of a password: Base64 of SHA-1 over its UTF-16LE bytes.</summary>
        public static string AuthOf(string password)
        {
            using (SHA1 sha = SHA1.Create())
                return Convert.ToBase64String(sha.ComputeHash(Encoding.Unicode.GetBytes(password ?? "")));
        }

        public static COMException Error(int hr) => new COMException("TPM error 0x" + hr.ToString("X8"), hr);

        /// <summary>The TPM must be on and active for owner commands.</summary>
        public void CheckUsable()
        {
            if (!Present || !Enabled) throw Error(TPM_E_DISABLED);
            if (!Activated) throw Error(TPM_E_DEACTIVATED);
        }

        /// <summary>
        /// Checks an owner auth; a wrong one counts toward the lock-out. While locked out only the
        /// lock-out reset may try one.
        /// </summary>
        public void CheckOwnerAuth(string auth, bool resettingLockOut = false)
        {
            CheckUsable();
            if (LockedOut && !resettingLockOut) throw Error(TPM_E_DEFEND_LOCK_RUNNING);
            if (!Owned) throw Error(TPM_E_NOSRK);
            if (auth != OwnerAuth)
            {
                if (++FailedAuthCount >= LockoutThreshold) LockedOut = true;
                throw Error(TPM_E_AUTHFAIL);
            }
            FailedAuthCount = 0;
            LockedOut = false;
        }

        public void TakeOwnership(string auth)
        {
            CheckUsable();
            if (Owned) throw Error(TPM_E_OWNER_SET);
            Owned = true;
            OwnerAuth = auth;
            OwnedByOs = false;
        }

        public void Clear()
        {
            Owned = OwnedByOs = false;
            OwnerAuth = null;
            FailedAuthCount = 0;
            LockedOut = false;
            ArchiveAuths.Clear();
            Delegations.Clear();
        }

        /// <summary>
        /// What the firmware does at the next start: carries out the pending physical-presence
        /// request (PPI 1.2 operation codes) and records it with its response (0 = done).
        /// </summary>
        public void Boot()
        {
            int op = PendingRequest;
            if (op == 0) return;
            if (op == 5 || op == 14 || op == 21) { Clear(); Enabled = Activated = false; }
            if (op == 1 || op == 6 || op == 10 || op == 21) Enabled = true;
            if (op == 3 || op == 6 || op == 10 || op == 21) Activated = true;
            if (op == 2 || op == 7 || op == 11) Enabled = false;
            if (op == 4 || op == 7 || op == 11) Activated = false;
            LastRequest = op;
            LastResponse = 0;
            PendingRequest = 0;
        }
    }
}
