/*
 * Holds Account objects plus one chosen default account, and saves the whole collection as SOAP
 * XML to accounts.xml in a folder under the per-user local application data path. Serialize writes
 * a .tmp file first and only then moves or replaces it over the real file, so a failed write
 * leaves the previous file in place.
 */
using System.Collections;
using System.Runtime.Serialization.Formatters.Soap;
using System.Runtime.Serialization;
using System;
using System.IO;

namespace Wave.KTM
{
	[Serializable]
	public class AccountCollection : CollectionBase
	{
		private Account selected;

		public AccountCollection()
		{
			// Construct an empty AccountCollection
		}

		public void Serialize()
		{
			IFormatter f = new SoapFormatter();
			try
			{
                string myAppDir = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\Wave Systems Corp\Key Transfer Manager";

				string newfilepath = myAppDir + @"\accounts.xml";

				string tmpfilepath = newfilepath + ".tmp";

				Stream s = new FileStream(tmpfilepath, FileMode.Create, FileAccess.Write, FileShare.None);
				
                SoapFormatter x = f as SoapFormatter;
                x.AssemblyFormat = System.Runtime.Serialization.Formatters.FormatterAssemblyStyle.Simple;

				try
				{
					f.Serialize(s,this);
				}
				finally
				{
					s.Close();
				}

				// File.Replace needs an existing target, so the first save uses File.Move instead.
				if (File.Exists(newfilepath))
					File.Replace(tmpfilepath, newfilepath, null);
				else
					File.Move(tmpfilepath, newfilepath);
			}
			catch (Exception)
			{
				throw;
			}
		}

		public Account this[int index]
		{
			get { return (Account) List[index]; }
			set { List[index] = value; }
		}

		public void Add(Account account)
		{
			List.Add(account);
		}

		public Account Default
		{
			set { this.selected = value; }
			get { return this.selected; }
		}
	}
}
