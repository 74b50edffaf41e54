using System;
using System.Text;
using System.Windows.Forms;
using System.Security;
using System.Security.Cryptography;

/// Other Utils functions

namespace Wave.CredentialsEnrollmentWizard {
    /// <summary>
    /// Summary description for Utils.
    /// </summary>
    class Utils
    {

        /// Generates a hash from a given pPhrase. This method is used by the front-end when
        /// the user wants to enter a password
        ///
        /// This hash can be used on Enroll User and Verify pPhrase
        public static byte[] CreateKeyByte_16(string passphrase)
        {
            // SHA-1 over the UTF-16LE bytes gives 20 bytes, and the first 16 are kept. The same
            // passphrase always yields the same key, so enroll and verify agree. A null passphrase
            // throws in GetBytes.
            SHA1 hash = new SHA1CryptoServiceProvider();
            byte[] resultHash;
            byte[] preBuffer_16;

            preBuffer_16 = new byte[16];
            resultHash = hash.ComputeHash(System.Text.Encoding.Unicode.GetBytes(passphrase));

            for (int index = 0; index < 16; index++)
            {
                preBuffer_16[index] = resultHash[index];
            }
            return preBuffer_16;
        }

        /// <summary>
        /// Verify if a passphrase is NULL
        /// </summary>
        /// <param name="passphrase"></param>
        /// <returns></returns>
        public static bool CheckNoNullVals(string passphrase)
        {
            // Checks the derived 16-byte key, not the characters of the string. Returns false if
            // any key byte is zero.
            byte[] keyByte = CreateKeyByte_16(passphrase);

            foreach (byte keyVal in keyByte)
            {
                if (keyVal == 0)
                {
                    return false;
                }
            }
            return true;
        }

        public static bool CheckNoNullVals(byte[] passphrase)
        {
            foreach (byte keyVal in passphrase)
            {
                if (keyVal == 0)
                {
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// Create a 16 byte passphrase key 
        /// </summary>
        /// <returns></returns>
        public static byte[] GenPPhraseKeyByte_16()
        {
            SHA1 sha1 = new SHA1CryptoServiceProvider();
            RandomNumberGenerator rng = new RNGCryptoServiceProvider();
            byte[] outputHash_16 = new byte[16];
            byte[] inputHash_32 = new byte[32];
            byte[] resultHash;
            int i;

            // Redraws until no key byte is zero, the same rule CheckNoNullVals applies.
            do
            {
                rng.GetBytes(inputHash_32);
                resultHash = sha1.ComputeHash(inputHash_32);

                for (i = 0; i < 16; i++)
                {
                    outputHash_16[i] = resultHash[i];
                }
            } while (!CheckNoNullVals(outputHash_16));
            return outputHash_16;
        }

        public static string GenPPhraseString()
        {
            string genPhrase = null;

            // Regenerates until the key derived from the string contains no zero byte.
            do
            {
                genPhrase = RandomString(20);
            } while (!CheckNoNullVals(genPhrase));

            return genPhrase;
        }

        /// <summary>
        /// Random string generator
        /// </summary>
        /// <param name="size"></param>
        /// <returns></returns>
        private static string RandomString(int size)
        {
            StringBuilder builder = new StringBuilder();
            RandomNumberGenerator random = new RNGCryptoServiceProvider();
            byte[] buffer = new byte[1];
            char ch;
            for (int i = 0; i < size; i++)
            {
                do
                {
                    random.GetBytes(buffer);
                } while (buffer[0] >= 234);
                ch = Convert.ToChar(65 + buffer[0] % 26);
                builder.Append(ch);
            }
            return builder.ToString();
        }


    }
}
