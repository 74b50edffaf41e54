// Stand-in for the key-transfer-manager COM server (interop namespace KeyTransferManager): creates
// a key archive file, an XML file holding the archive's restoration key pair (public modulus in
// clear, private key as EncryptedKeyBlob under a key derived from the archive password), and
// names the current archive (URI). 006's Service keeps the archived packages as Entry elements of
// that file and opens the restoration key with OpenArchiveKey.
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Xml;

namespace KeyTransferManager
{
    public interface CKeyTransferer
    {
        string PUBKEYMODULUS { get; }
        string URI { get; set; }
        void Create(string uri, string keyUri, string password);
        void Create2(string uri, string keyUri, string archivePassword, bool separateKey);
    }

    public class CKeyTransfererClass : CKeyTransferer
    {
        /// <summary>The archive password does not open the archive's restoration key.</summary>
        public const int E_WRONG_ARCHIVE_PASSWORD = unchecked((int)0x80040200);
        public const int E_NO_ARCHIVE = unchecked((int)0x8004020D);

        public string URI { get; set; }

        /// <summary>Base64 of the restoration key's modulus of the current archive.</summary>
        public string PUBKEYMODULUS
        {
            get { return Load(URI).DocumentElement["PublicKeyModulus"].InnerText; }
        }

        public void Create(string uri, string keyUri, string password)
        {
            Create2(uri, keyUri, password, false);
        }

        /// <summary>A new archive with a new restoration key; the key is kept in the archive itself.</summary>
        public void Create2(string uri, string keyUri, string archivePassword, bool separateKey)
        {
            XmlDocument doc = new XmlDocument();
            XmlElement root = doc.CreateElement("KeyArchive");
            doc.AppendChild(root);
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(1024))
            using (Aes aes = Aes.Create())
            {
                byte[] secret = rsa.ExportCspBlob(true);
                byte[] salt = new byte[16];
                new RNGCryptoServiceProvider().GetBytes(salt);
                aes.Key = new Rfc2898DeriveBytes(archivePassword ?? "", salt, 1000).GetBytes(32);
                XmlElement modulus = doc.CreateElement("PublicKeyModulus");
                modulus.InnerText = Convert.ToBase64String(rsa.ExportParameters(false).Modulus);
                root.AppendChild(modulus);
                XmlElement blob = doc.CreateElement("EncryptedKeyBlob");
                blob.SetAttribute("Salt", Convert.ToBase64String(salt));
                blob.SetAttribute("IV", Convert.ToBase64String(aes.IV));
                blob.SetAttribute("Check", Convert.ToBase64String(SHA256.Create().ComputeHash(secret)));
                blob.InnerText = Convert.ToBase64String(aes.CreateEncryptor().TransformFinalBlock(secret, 0, secret.Length));
                root.AppendChild(blob);
            }
            using (Stream s = File.Create(uri))
                doc.Save(s);
            URI = uri;
        }

        static XmlDocument Load(string path)
        {
            if (path == null || !File.Exists(path))
                throw new COMException("No key archive at " + path, E_NO_ARCHIVE);
            XmlDocument doc = new XmlDocument();
            using (Stream s = File.OpenRead(path))
                doc.Load(s);
            return doc;
        }

        /// <summary>The restoration key of the archive at path, opened with the archive password.</summary>
        public static RSACryptoServiceProvider OpenArchiveKey(string path, string archivePassword)
        {
            XmlElement blob = Load(path).DocumentElement["EncryptedKeyBlob"];
            byte[] secret = null;
            try
            {
                using (Aes aes = Aes.Create())
                {
                    aes.Key = new Rfc2898DeriveBytes(archivePassword ?? "", Convert.FromBase64String(blob.GetAttribute("Salt")), 1000).GetBytes(32);
                    aes.IV = Convert.FromBase64String(blob.GetAttribute("IV"));
                    byte[] data = Convert.FromBase64String(blob.InnerText);
                    secret = aes.CreateDecryptor().TransformFinalBlock(data, 0, data.Length);
                }
            }
            catch (CryptographicException)
            {
            }
            if (secret == null || !SHA256.Create().ComputeHash(secret).SequenceEqual(Convert.FromBase64String(blob.GetAttribute("Check"))))
                throw new COMException("Wrong archive password", E_WRONG_ARCHIVE_PASSWORD);
            RSACryptoServiceProvider rsa = new RSACryptoServiceProvider();
            rsa.ImportCspBlob(secret);
            return rsa;
        }
    }
}
