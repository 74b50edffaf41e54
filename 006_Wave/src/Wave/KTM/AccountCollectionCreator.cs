/*
 * Loads the shared AccountCollection once and caches it in a static field, so later Create calls
 * return the same object until Create1 clears the cache. Before loading, a legacy accounts.xml in
 * the roaming application data folder is moved into the local folder. A missing file gives a new
 * empty collection. Other read errors lead to stripping assembly names from the file and one
 * retry, which falls back to an empty collection if it also fails.
 */
using System.Runtime.Serialization.Formatters.Soap;
using System.Runtime.Serialization;
using System;
using System.IO;

namespace Wave.KTM
{
	public class AccountCollectionCreator
	{
		private static AccountCollection accounts ;

        /// <summary>
        /// This erases the account collectino before creating it. This is here for a very special
        /// use on old archives. Normally, calling Create will be the desired behavior
        /// </summary>
        /// <returns></returns>
        public static AccountCollection Create1()
        {
            // Clearing the cache forces the next Create to read the file from disk again.
            accounts = null;
            return Create();
        }

		public static AccountCollection Create()
		{
			if( accounts != null )
			{
				return accounts ;
			}

            Stream s = null;
            IFormatter f = null;

            string myAppDir = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\Wave Systems Corp\Key Transfer Manager";
            if (!System.IO.Directory.Exists(myAppDir))
            {
                System.IO.Directory.CreateDirectory(myAppDir);
            }

            string newfilepath = myAppDir + @"\accounts.xml";
            string oldFilePath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\accounts.xml";
            // add this to stage users to new directory, keep old option for upgrade.
            if (File.Exists(oldFilePath))
            {
                try
                {
                    
                    // A file already in the new folder wins, and the old file is deleted once this
                    // step succeeds.
                    if (!File.Exists(newfilepath))
                    {
                        File.Copy(oldFilePath, newfilepath);
                    }
                    File.Delete(oldFilePath);
                }
                catch(Exception e)
                {
                    throw e;
                }
            }

			try
			{
                f = new SoapFormatter();

                SoapFormatter x = f as SoapFormatter;
                // The simple assembly style lets the file load even if the recorded assembly does
                // not match exactly. Serialize writes with the same style.
                x.AssemblyFormat = System.Runtime.Serialization.Formatters.FormatterAssemblyStyle.Simple;

                s = new FileStream(newfilepath, FileMode.Open, FileAccess.Read, FileShare.None);
                accounts = (AccountCollection)f.Deserialize(s);
				s.Close();
				bool modifiedCredentials = false;
				// Any stored encrypted password is cleared, then the collection is saved and read
				// back, so the file on disk no longer holds it.
				foreach (Account a in accounts)
				{
					DomainCredentialsRemoteAccount rcredAccount = a as DomainCredentialsRemoteAccount;
					if (rcredAccount != null && rcredAccount.encrypted_password != null)
					{
						rcredAccount.encrypted_password = null;
						modifiedCredentials = true;
					}
				}
				if (modifiedCredentials)
				{
					// the domain password was written in earlier version, lets save it in new format
					accounts.Serialize();
					s = new FileStream(newfilepath, FileMode.Open, FileAccess.Read, FileShare.None);
					accounts = (AccountCollection)f.Deserialize(s);
					s.Close();
				}

			} 
			catch (System.IO.FileNotFoundException)			
			{
				// thrown when there is no stored savepoint collection. Create a new one
                if (s != null)
                {
                    s.Close();
                }
				
				accounts = new AccountCollection();
			}
			catch(Exception)
			{
				// thrown if there CLR detects that some of the soap objects have incompatible assembly versioning stuff.
				// remove the assembly tags and load again
                if (s != null)
                {
                    s.Close();
                }

                // Any other deserialization error leads here, and the file is rewritten in place
                // before a second attempt.
                RemoveAssemblyVersionInfo(newfilepath);

				try
				{
					s = new FileStream(newfilepath, FileMode.Open, FileAccess.Read, FileShare.None);
					accounts = (AccountCollection)f.Deserialize(s);
                    s.Close();
				}
				catch (Exception)
				{
                    if (s != null)
                    {
                        s.Close();
                    }
					
					accounts = new AccountCollection();
				}
			}

			return accounts;
		}

		/// <summary>
		/// Reads the file byte by byte, drops the bytes that follow each run matching the counted
		/// signature up to a stop byte, and writes the result back over the same file.
		/// </summary>
		private static void RemoveAssemblyVersionInfo(String path)
		{
			Stream s1 = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
			long length = s1.Seek(0, SeekOrigin.End);
			byte[] buffer = new byte [length];
			int chr;
			int track = -1;
			String signature = "ArchiverLibrary";

			s1.Seek(0, SeekOrigin.Begin);

			// The buffer is prefilled because the whole original length is written back. The tail
			// left after dropped bytes gets this filler instead of old content, and the file is
			// not shortened.
			for (int i = 0; i < length; i++)
			{
				buffer[i] = 32;
			}

			int pos = 0;

			while ((chr = s1.ReadByte()) != -1)
			{
				switch (chr) 
				{
					// This value restarts the counter at 1, every other listed value adds one, and
					// any unlisted byte resets it to -1. The counter therefore measures the length
					// of the current run of listed bytes, not their order.
					case 65 :
						track = 1 ;
						break ;

					case 114 :
						track++;
						break;

					case 99 :
						track++;
						break;

					case 104 :
						track++;
						break;

					case 105 :
						track++;
						break;

					case 118 :
						track++;
						break;

					case 101 :
						track++;
						break;

					case 76 :
						track++;
						break;

					case 98 :
						track++;
						break;

					case 97 :
						track++;
						break;

					case 121 :
						track++;
						break;

					case 37 :
						track++;
						break;

					default :
						track =  -1;
						break;
				}

				// The signature length is 15, so the run must reach 16 and end on byte 37. The
				// bytes after it are then skipped through byte 34, which is itself kept, because
				// the write below stores the byte that stopped the loop.
				if (track == (signature.Length + 1)  && chr == 37)
				{
					while ((chr = s1.ReadByte()) != -1)
					{
						if (chr == 34)
						{
							break;
						}
					}
				}
					
				buffer[pos++] = (byte) chr;
					
			}
			s1.Seek(0, SeekOrigin.Begin);
			s1.Write(buffer, 0, (int)length);
			s1.Close();
		}
	}
}
