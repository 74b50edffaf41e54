// Stand-in for the fingerprint sensor's COM library BraneFen (coclass CVTApiWrapper): the sensor's
// enrolment store. Users are kept by domain and name with their enabled flag and 16-byte passphrase
// key in $SECURITY_STUBS_HOME/branefen/users; an open transaction is the sensor's own state (it
// outlives the object that began it) and is kept as a pending copy in .../transaction until it is
// committed or aborted. No fingerprint reader exists here: verification compares the passphrase key
// only. The file .../absent marks the sensor as missing: creating the object then fails.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace BraneFen
{
    public enum EnrollStatus
    {
        ENROLL_STATUS_SUCCESS = 0,
        ENROLL_STATUS_USER_EXISTS = 1,
        ENROLL_STATUS_INVALID_KEY = 2,
        ENROLL_STATUS_FAILED = 3,
        ENROLL_STATUS_UNSET = 5
    }

    public interface IVTApiWrapper
    {
        bool EnrollUser(int flags, string user, string domain, byte[] key, ref int status);
        bool DeleteUser(int flags, string user, string domain);
        bool IsUserEnabled(string user, string domain);
        bool VerifyPassphrase(string user, string domain, byte[] key, ref bool matchedFP);
        bool GetPassphrase(string user, string domain, ref Array key);
        bool ReplacePassphrase(int flags, string user, string domain, byte[] key);
        int BeginTransaction();
        int CommitTransaction();
        int AbortTransaction();
    }

    [ComImport, Guid("6B1E2C7A-3D52-4F0E-9A61-0C8D5E2B7F41"), CoClass(typeof(CVTApiWrapperClass))]
    public interface CVTApiWrapper : IVTApiWrapper
    {
    }

    public class CVTApiWrapperClass : CVTApiWrapper, IVTApiWrapper
    {
        private const int S_OK = 0, E_FAIL = unchecked((int)0x80004005);

        private class User
        {
            public bool Enabled;
            public byte[] Key;
        }

        public CVTApiWrapperClass()
        {
            if (File.Exists(Path.Combine(Dir, "absent")))
                throw new COMException("The fingerprint sensor is not present.", unchecked((int)0x80040154));
        }

        private static string Dir
        {
            get
            {
                string home = Environment.GetEnvironmentVariable("SECURITY_STUBS_HOME");
                if (string.IsNullOrEmpty(home))
                    home = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".security-stubs");
                string dir = Path.Combine(home, "branefen");
                Directory.CreateDirectory(dir);
                return dir;
            }
        }

        private static string StoreFile => Path.Combine(Dir, "users");
        private static string TransactionFile => Path.Combine(Dir, "transaction");

        // Reads and writes go to the open transaction's copy when there is one.
        private static string CurrentFile => File.Exists(TransactionFile) ? TransactionFile : StoreFile;

        private static string Id(string user, string domain) => domain + "\\" + user;

        private static Dictionary<string, User> Load()
        {
            var users = new Dictionary<string, User>();
            if (!File.Exists(CurrentFile))
                return users;
            foreach (string line in File.ReadAllLines(CurrentFile))
            {
                string[] f = line.Split('\t');
                if (f.Length == 3)
                    users[f[0]] = new User { Enabled = f[1] == "1", Key = Convert.FromBase64String(f[2]) };
            }
            return users;
        }

        private static void Save(Dictionary<string, User> users)
        {
            File.WriteAllLines(CurrentFile, users.Select(u => u.Key + "\t" + (u.Value.Enabled ? "1" : "0") + "\t" + Convert.ToBase64String(u.Value.Key)));
        }

        private static bool ValidKey(byte[] key) => key != null && key.Length == 16 && !key.Contains((byte)0);

        public bool EnrollUser(int flags, string user, string domain, byte[] key, ref int status)
        {
            var users = Load();
            if (users.ContainsKey(Id(user, domain)))
                status = (int)EnrollStatus.ENROLL_STATUS_USER_EXISTS;
            else if (!ValidKey(key))
                status = (int)EnrollStatus.ENROLL_STATUS_INVALID_KEY;
            else
            {
                users[Id(user, domain)] = new User { Enabled = true, Key = (byte[])key.Clone() };
                Save(users);
                status = (int)EnrollStatus.ENROLL_STATUS_SUCCESS;
            }
            return status == (int)EnrollStatus.ENROLL_STATUS_SUCCESS;
        }

        public bool DeleteUser(int flags, string user, string domain)
        {
            var users = Load();
            if (!users.Remove(Id(user, domain)))
                return false;
            Save(users);
            return true;
        }

        public bool IsUserEnabled(string user, string domain)
        {
            return Load().TryGetValue(Id(user, domain), out User u) && u.Enabled;
        }

        public bool VerifyPassphrase(string user, string domain, byte[] key, ref bool matchedFP)
        {
            matchedFP = false;
            return Load().TryGetValue(Id(user, domain), out User u) && u.Enabled && key != null && u.Key.SequenceEqual(key);
        }

        public bool GetPassphrase(string user, string domain, ref Array key)
        {
            if (!Load().TryGetValue(Id(user, domain), out User u) || !u.Enabled)
                return false;
            key = (byte[])u.Key.Clone();
            return true;
        }

        public bool ReplacePassphrase(int flags, string user, string domain, byte[] key)
        {
            var users = Load();
            if (!users.TryGetValue(Id(user, domain), out User u) || !ValidKey(key))
                return false;
            u.Key = (byte[])key.Clone();
            Save(users);
            return true;
        }

        public int BeginTransaction()
        {
            if (File.Exists(TransactionFile))
                return E_FAIL;
            if (File.Exists(StoreFile))
                File.Copy(StoreFile, TransactionFile);
            else
                File.WriteAllText(TransactionFile, "");
            return S_OK;
        }

        public int CommitTransaction()
        {
            if (!File.Exists(TransactionFile))
                return E_FAIL;
            File.Copy(TransactionFile, StoreFile, true);
            File.Delete(TransactionFile);
            return S_OK;
        }

        public int AbortTransaction()
        {
            if (!File.Exists(TransactionFile))
                return E_FAIL;
            File.Delete(TransactionFile);
            return S_OK;
        }
    }
}
