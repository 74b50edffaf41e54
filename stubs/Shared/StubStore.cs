// Shared by the device-security stand-ins (compiled into each of them): their state files under
// $SECURITY_STUBS_HOME (default ~/.security-stubs) and the password sealing their archives use.
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Serialization;

namespace SecurityStubs
{
    static class StubStore
    {
        public static string Home
        {
            get
            {
                string home = Environment.GetEnvironmentVariable("SECURITY_STUBS_HOME");
                return string.IsNullOrEmpty(home) ? Path.Combine(Environment.GetEnvironmentVariable("HOME") ?? ".", ".security-stubs") : home;
            }
        }

        public static string PathOf(string name) => Path.Combine(Home, name);

        /// <summary>The state kept in $SECURITY_STUBS_HOME/NAME, a fresh one when the file is absent.</summary>
        public static T Load<T>(string name) where T : new()
        {
            string path = PathOf(name);
            if (!File.Exists(path)) return new T();
            using (Stream s = File.OpenRead(path))
                return (T)new XmlSerializer(typeof(T)).Deserialize(s);
        }

        public static void Save<T>(string name, T state)
        {
            string path = PathOf(name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (Stream s = File.Create(path))
                new XmlSerializer(typeof(T)).Serialize(s, state);
        }

        /// <summary>Runs a change on the stored state and saves it, also when the change throws.</summary>
        public static R Update<T, R>(string name, Func<T, R> change) where T : new()
        {
            T state = Load<T>(name);
            try { return change(state); }
            finally { Save(name, state); }
        }

        public static string Hash(string password)
        {
            using (SHA256 sha = SHA256.Create())
                return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(password ?? "")));
        }

        /// <summary>AES over the data with a key derived from the password; a MAC lets Unseal see a wrong password.</summary>
        public static byte[] Seal(byte[] data, string password)
        {
            byte[] salt = new byte[16];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) rng.GetBytes(salt);
            using (Aes aes = Aes.Create())
            using (var kdf = new Rfc2898DeriveBytes(password ?? "", salt, 10000))
            {
                aes.Key = kdf.GetBytes(32);
                aes.IV = kdf.GetBytes(16);
                byte[] macKey = kdf.GetBytes(32);
                byte[] cipher = aes.CreateEncryptor().TransformFinalBlock(data, 0, data.Length);
                using (var mac = new HMACSHA256(macKey))
                {
                    byte[] tag = mac.ComputeHash(cipher);
                    var ms = new MemoryStream();
                    ms.Write(salt, 0, 16); ms.Write(tag, 0, 32); ms.Write(cipher, 0, cipher.Length);
                    return ms.ToArray();
                }
            }
        }

        /// <summary>The sealed data, or null when the password is wrong or the data is damaged.</summary>
        public static byte[] Unseal(byte[] sealedData, string password)
        {
            if (sealedData == null || sealedData.Length < 48) return null;
            byte[] salt = new byte[16], tag = new byte[32], cipher = new byte[sealedData.Length - 48];
            Array.Copy(sealedData, 0, salt, 0, 16);
            Array.Copy(sealedData, 16, tag, 0, 32);
            Array.Copy(sealedData, 48, cipher, 0, cipher.Length);
            using (Aes aes = Aes.Create())
            using (var kdf = new Rfc2898DeriveBytes(password ?? "", salt, 10000))
            {
                aes.Key = kdf.GetBytes(32);
                aes.IV = kdf.GetBytes(16);
                using (var mac = new HMACSHA256(kdf.GetBytes(32)))
                    if (Convert.ToBase64String(mac.ComputeHash(cipher)) != Convert.ToBase64String(tag)) return null;
                return aes.CreateDecryptor().TransformFinalBlock(cipher, 0, cipher.Length);
            }
        }

        public static byte[] ToXml<T>(T value)
        {
            var ms = new MemoryStream();
            new XmlSerializer(typeof(T)).Serialize(ms, value);
            return ms.ToArray();
        }

        public static T FromXml<T>(byte[] xml)
        {
            return (T)new XmlSerializer(typeof(T)).Deserialize(new MemoryStream(xml));
        }
    }
}
