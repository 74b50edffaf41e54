namespace DataFilesUpdate
{
	using System;
	using System.Xml;
	using System.IO;
	using System.Collections;
	using System.Security;
	using System.Management;
	using System.Runtime.InteropServices;

	class Program
	{
		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		[STAThread]
		static void Main(string[] args)
		{
			// Everything happens inside ReadXMLFileAndExecuteCommands, including writing the log
			// file, and the command-line arguments are never read.
			FileList flist = new FileList();

			flist.ReadXMLFileAndExecuteCommands();
		}
	}
}

namespace DataFilesUpdate
{
	using System;
	using System.Xml;
	using System.IO;
	using System.Collections;
	using System.Security;
	using System.Management;
	using System.Runtime.InteropServices;

	/// <summary>
	/// Holds the path fragments, the parsed entry types and the state gathered before any entry
	/// runs; the static collections are shared by every method below.
	/// </summary>
	public class FileList 
	{	
		/// <summary>
		/// Placed between a special folder path and the rest of an entry's path; the backslashes at
		/// both ends let plain concatenation produce a full path.
		/// </summary>
		public static string WAVE = "\\Fabrikam Labs\\";
		/// <summary>
		/// Token that per-user paths carry in place of the current user's name, later swapped for
		/// each local account name in ExecuteNode.
		/// </summary>
		public static string USER = "%username%";
		public static string OLD_D_AND_S = ":\\$WINDOWS.~Q\\Data\\Documents and Settings";
		/// <summary>
		/// Prefixed with a bare drive letter such as "C" to give the profile root "C:\\Users\\".
		/// </summary>
		public static string USERS  = ":\\Users\\";
		public static string PASSWORD_VAULT = "Passwords.xml";

		/// <summary>
		/// MIGRATION_SRC_DIR already ends with the vault file name and is appended to a profile's
		/// full path, while MIGRATION_DST_DIR is a folder to which PASSWORD_VAULT is appended.
		/// </summary>
		public static string MIGRATION_DST_DIR = "\\AppData\\Local\\Fabrikam Labs\\Secure Storage Manager\\";
		public static string MIGRATION_SRC_DIR = "\\AppData\\Roaming\\Fabrikam Labs\\Secure Storage Manager\\Passwords.xml";
		
		
		/// <summary>
		/// Each plain key is the first path segment an entry's source or destination may begin
		/// with; the predefined table built by SetConversion maps the key to a special folder.
		/// </summary>
		public static string ApplicationData		 = "ApplicationData";
		public static string ApplicationData_		 = "Documents and Settings\\%username%\\Application Data\\Fabrikam Labs\\";
		
		public static string CommonApplicationData	 = "CommonApplicationData";
		public static string CommonApplicationData_  = "Documents and Settings\\All Users\\Application Data\\Fabrikam Labs\\";
		
		
		public static string LocalApplicationData	 = "LocalApplicationData";
		public static string LocalApplicationData_	 = "Documents and Settings\\%username%\\Local Settings\\Application Data\\Fabrikam Labs\\";
		
		public static string ProgramFiles			 = "ProgramFiles";
		public static string ProgramFiles_			 = "Program Files\\Fabrikam Labs\\";
		
		/// <summary>
		/// The key text is "System", so entries name this folder as "System\\...", not by the field
		/// name.
		/// </summary>
		public static string WindowsSystem			 = "System";
		public static string WindowsSystem_			 = "Windows\\system32\\";

		/// <summary>
		/// xmlFileName is relative and so depends on the current directory; the constructor turns
		/// logFileName into a full path under the common application data folder.
		/// </summary>
		private static string xmlFileName = "DataFilesUpdate.xml";
		private static string logFileName = "DataFilesUpdate.txt";

			/// <summary>
			/// One resolved copy operation as a pair of full paths, built by AddItems and consumed
			/// by ExecuteCommands.
			/// </summary>
			public struct Item  
			{
				public string Source;
				public string Destination;
			
				public Item (string src ) 
				{ 
					Source = src;
					Destination = String.Empty;
				}
			
				public Item (string src, string dst) 
				{ 
					Source = src;
					Destination = dst;
				}
			}

		
			public struct Command  
			{
				public string FileName;
				public string Source;
				public string Destination;
				public string Cmd;
				public string Attributes;
				public string OS;
			
				/// <summary>
				/// Sets every field to the empty string, not null, so that ParseNode's empty-string
				/// checks catch child elements that were left out.
				/// </summary>
				public void Clear() 
				{ 
					FileName = String.Empty; 
					Source   = String.Empty; 
					Destination = String.Empty; 
					Cmd  = String.Empty; 
					Attributes = String.Empty; 
					OS = String.Empty; 
				}
			}

		
		/// <summary>
		/// Platform id of the NT family, tested in IsWindowVista.
		/// </summary>
		public const int VER_PLATFORM_WIN32_NT = 2;
		

			/// <summary>
			/// Layout handed to GetVersionEx; szCSDVersion is marshalled as an inline 128-character
			/// buffer, and dwOSVersionInfoSize must hold the marshalled size before the call.
			/// </summary>
			public struct OSVERSIONINFO
			{
				public int dwOSVersionInfoSize;
				public int dwMajorVersion;
				public int dwMinorVersion;
				public int dwBuildNumber;
				public int dwPlatformId;
			
				[MarshalAs(UnmanagedType.ByValTStr, SizeConst=128)]
				public string szCSDVersion;
			}
			
		[DllImport("kernel32.Dll", EntryPoint="GetVersionEx")]
		public static extern short GetVersionEx(ref OSVERSIONINFO o);

		private XmlDocument doc;
		private string          sys_drive;
		private string          current_user;
		/// <summary>
		/// Created in the constructor and filled before the entry loop; src_migrated_vaults and
		/// dst_migrated_vaults are parallel lists whose entries at the same index form one copy
		/// pair.
		/// </summary>
		static ArrayList        local_users;
		static ArrayList        src_migrated_vaults;
		static ArrayList        dst_migrated_vaults;
		static ArrayList        logMessages;
		static Hashtable        conversions;
		static Hashtable        predefined;
		string                  localDomainName;
		

		public FileList() 
		{
			doc   = new XmlDocument();

			sys_drive = Environment.GetFolderPath(Environment.SpecialFolder.System);
			logFileName = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + WAVE + logFileName;

			// The root of the system folder becomes sys_drive, so "C:\\Windows\\system32" yields
			// "C:\\"; an empty system path falls back to the root of the current directory.
			DirectoryInfo d = new DirectoryInfo(sys_drive.Length > 0 ? sys_drive : Path.GetPathRoot(Environment.CurrentDirectory));
			DirectoryInfo root = d.Root;
			sys_drive = root.Name;

			local_users = new ArrayList();
			src_migrated_vaults = new ArrayList();
			dst_migrated_vaults = new ArrayList();
			logMessages         = new ArrayList();
			
			conversions = new Hashtable();
			predefined = new Hashtable();
		}

		
		public void ReadXMLFileAndExecuteCommands()
		{
			try
			{
				XmlTextReader xtr = new XmlTextReader(xmlFileName);
				// A null resolver keeps the reader from fetching any external resource the
				// document refers to.
				xtr.XmlResolver = null;
				doc.Load(xtr);
				xtr.Close();
				
				XmlNodeList nodeList = doc.GetElementsByTagName("file");

				// Accounts must be collected first, since the vault scan and ExecuteNode both read
				// local_users and current_user.
				GetLocalAccounts(ref local_users, ref current_user, ref localDomainName);
				GetMigratedPVs_1(ref src_migrated_vaults, ref dst_migrated_vaults, ref local_users);

				SetConversion(ref conversions, ref predefined);

				FileList.Command cmd = new FileList.Command();
				// The OS is checked once for the whole run.
				bool os_is_vista = IsWindowVista();

				for (int i = 0; i < nodeList.Count; i++) 
				{
					cmd.Clear();
					if (ParseNode(nodeList.Item(i), ref cmd))
					{
						// The OS tag must be exactly "Vista" or "XP", case included; an entry with
						// any other tag is skipped with no log line.
						if (os_is_vista && (cmd.OS == "Vista"))
						{
							ExecuteNode(cmd);
						}
						else if (!os_is_vista && (cmd.OS == "XP"))
						{
							ExecuteNode(cmd);
						}
						cmd.Clear();
					}
				}
			}
			catch (Exception e)
			{
				// Any exception thrown in the try, from the account query or from a command as
				// well as from loading the file, ends the run here with this message.
				this.AddLogMessage(string.Format("Failed to read source XML file : {0}", xmlFileName));
				this.AddLogMessage(string.Format("  {0}", e.Message));
				this.AddLogMessage(string.Format("{0}", "program aborted."));
			}
			finally
			{
				// Runs even after an abort, so whatever was logged up to that point is still
				// written.
				this.WriteLogFile();
			}
		}

		
		/// <summary>
		/// Creates the log folder when it is missing; CreateText replaces an existing log, so the
		/// file holds only this run's lines, and any failure is swallowed because nothing remains
		/// to log it to.
		/// </summary>
		private void WriteLogFile()
		{
			try
			{
				FileInfo fi = new FileInfo(logFileName);

				
				if (!fi.Exists)
				{
					DirectoryInfo di = fi.Directory;

					if (!di.Exists)
					{
						di.Create();
					}
				}
				
				StreamWriter sw = fi.CreateText();
				
				for (int j = 0; j < logMessages.Count; j++)
				{
					sw.WriteLine(logMessages[j].ToString());
				}
				sw.Close();
			}
			catch (Exception)
			{
			}
		}
		

		private void AddLogMessage(string message)
		{
			logMessages.Add(message);
		}

	
		/// <summary>
		/// Hashtable.Add throws on a duplicate key, so each table can be filled only once; the keys
		/// must match the prefixes ExecuteNode tests.
		/// </summary>
		private void SetConversion(ref Hashtable conversion, ref Hashtable predefined)
		{
			conversion.Add(FileList.ApplicationData,		FileList.ApplicationData_);
			conversion.Add(FileList.CommonApplicationData,	FileList.CommonApplicationData_);
			conversion.Add(FileList.LocalApplicationData,	FileList.LocalApplicationData_);
			conversion.Add(FileList.ProgramFiles,			FileList.ProgramFiles_);
			conversion.Add(FileList.WindowsSystem,			FileList.WindowsSystem_);
			
			predefined.Add(FileList.ApplicationData,		Environment.SpecialFolder.ApplicationData);
			predefined.Add(FileList.CommonApplicationData,	Environment.SpecialFolder.CommonApplicationData);
			predefined.Add(FileList.LocalApplicationData,	Environment.SpecialFolder.LocalApplicationData);
			predefined.Add(FileList.ProgramFiles,			Environment.SpecialFolder.ProgramFiles);
			predefined.Add(FileList.WindowsSystem,			Environment.SpecialFolder.System);
		}
		
		/// <summary>
		/// Looks for a roaming vault file in every profile folder and records a pair that copies it
		/// into the same profile's local folder.
		/// </summary>
		private void GetMigratedPVs_1(ref ArrayList src_migration_list, ref ArrayList dst_migration_list, ref ArrayList users_names)
		{
			ArrayList paswd_vaults = new ArrayList();

			string dirname;
			
			// The drive letter is the text before the colon, so "C:\\Windows\\system32" gives "C"
			// and a profile root of "C:\\Users\\".
			string[] elements = Environment.SystemDirectory.Split(":".ToCharArray());
			
			dirname = elements[0] + FileList.USERS;

			try
			{
				DirectoryInfo di = new DirectoryInfo(dirname);

				if (di.Exists) 
				{
					DirectoryInfo[] udirs = di.GetDirectories();
					
					for (int i = 0; i < udirs.Length; i++) 
					{
						string pv = udirs[i].FullName  + MIGRATION_SRC_DIR;

						try
						{
							FileInfo fi = new FileInfo(pv);
							if (fi.Exists)
							{
								paswd_vaults.Add(udirs[i].Name);
								
								string vault_dir = dirname + udirs[i].Name + FileList.MIGRATION_DST_DIR + PASSWORD_VAULT;

								// Destination and source are added together so that the two lists
								// stay index-aligned.
								dst_migration_list.Add(vault_dir);
								src_migration_list.Add(pv);
							}
						}
						catch (Exception e)
						{
							// A failure for one profile is logged and the scan moves on to the
							// next.
							this.AddLogMessage(string.Format("Exception thrown accessing  {0} - {1}", pv, e.Message));
						}
					}
					
					if (paswd_vaults.Count > 0)
					{
						this.AddLogMessage("Migrated password vaults found for users : ");
						
						int j = 1;

						foreach (string user in paswd_vaults)
						{
							this.AddLogMessage(string.Format(" {0}. user = {1}", j++, user));
						}
					}
				}
			}
			catch (Exception e)
			{
				this.AddLogMessage(string.Format("GetMigratedPVs_1() - exception thrown - {0}", e.Message));
			}
	
		}

		/// <summary>
		/// Gathers account names from the backup folder, then records vault pairs only for profiles
		/// whose name prefix matches one of them, removing those names from users_names.
		/// </summary>
		private void GetMigratedPVs(ref ArrayList src_migration_list, ref ArrayList dst_migration_list, ref ArrayList users_names)
		{
			Hashtable domain_users = new Hashtable();

			ArrayList paswd_vaults = new ArrayList();

			string dirname = Environment.SystemDirectory;
			string dirname2;
			
			string[] elements = dirname.Split(":".ToCharArray());

			dirname = elements[0] + FileList.OLD_D_AND_S;
			dirname2 = elements[0] + FileList.USERS;

			try
			{
				DirectoryInfo di = new DirectoryInfo(dirname);

				if (di.Exists)
				{
					DirectoryInfo[] udirs = di.GetDirectories();

					for (int i = 0; i < udirs.Length; i++)
					{
						// A name such as "user1.DOM" is keyed by "user1"; names ending with the
						// local domain are skipped, and a later folder with the same key replaces
						// the earlier value.
						int index = udirs[i].Name.IndexOf('.');

						if (index != -1) 
						{
							string user = udirs[i].Name.Substring(0, index);

							if (!udirs[i].Name.EndsWith(this.localDomainName))
							{
								if (domain_users[user] == null)
								{
									domain_users.Add(user, udirs[i].Name);
								}
								else
								{
									// remove and add

									domain_users.Remove(user);
									domain_users.Add(user, udirs[i].Name);
								}
							}
						}
						else if ((udirs[i].Name != "LocalService") &&
							(udirs[i].Name != "NetworkService") &&
							(udirs[i].Name != "All Users") &&
							(udirs[i].Name != "Default User"))
						{
							string user = udirs[i].Name;
							
							if (domain_users[user] == null)
							{
								domain_users.Add(user, udirs[i].Name);
							}
						}
					}
				}

				if (domain_users.Count > 0)
				{
					this.AddLogMessage("Possible domain users found in backup \"WINDOWS$.~Q\" directory :");
					
					int j = 1;

					foreach (string acc_name in domain_users.Keys)
					{
						this.AddLogMessage(string.Format(" {0}. user = {1}", j++, domain_users[acc_name]));
					}
				}

				di = new DirectoryInfo(dirname2);
				if (di.Exists)
				{
					DirectoryInfo[] udirs = di.GetDirectories();

					for (int i = 0; i < udirs.Length; i++) 
					{
						int index = udirs[i].Name.IndexOf('.');

						// Only dotted profile names whose prefix was found in the backup folder
						// and that hold a roaming vault produce a pair.
						if (index != -1) 
						{
							string user = udirs[i].Name.Substring(0, index);

							string fn = dirname2 + udirs[i].Name + FileList.MIGRATION_SRC_DIR;

							FileInfo fi = new FileInfo(fn);

							if (fi.Exists)
							{
								if (domain_users[user] != null)
								{
									string dst = dirname2 + udirs[i].Name + FileList.MIGRATION_DST_DIR + '\\' + PASSWORD_VAULT;

									dst_migration_list.Add(dst);
									src_migration_list.Add(fn);

									// domain user is not local for this machine
									users_names.Remove(udirs[i].Name);
									
									paswd_vaults.Add(udirs[i].Name);
								}
							}
						}
					}

					if (paswd_vaults.Count > 0)
					{
						this.AddLogMessage("Migrated password vaults found for domain users : ");
						
						int j = 1;

						foreach (string user in paswd_vaults)
						{
							this.AddLogMessage(string.Format(" {0}. user = {1}", j++, user));
						}
					}
				}
			}
			catch (Exception e)
			{
				this.AddLogMessage(string.Format("GetMigratedPVs() - exception thrown - {0}", e.Message));
			}
	
		}
		
		/// <summary>
		/// Fills users with the names from the local-account query, and sets localDomainName to the
		/// Domain of the last account enumerated.
		/// </summary>
		private void GetLocalAccounts(ref ArrayList users, ref string current_user, ref string DomainName)
		{
			string QueryS = "Select * from Win32_UserAccount Where LocalAccount = True";
			
			ManagementObjectSearcher mq1 = new ManagementObjectSearcher(new SelectQuery(QueryS));
			
			this.AddLogMessage("Local users list :");
			int j = 1;

			// Each account is logged as it is read, so the log starts with the header and then the
			// numbered names.
			foreach (ManagementObject user in mq1.Get())
			{
				this.AddLogMessage(string.Format("   {0}. {1}", j++, user.GetPropertyValue("Name").ToString()));
				users.Add(user.GetPropertyValue("Name").ToString());
				localDomainName = user.GetPropertyValue("Domain").ToString();
			}


			QueryS = "Select * from Win32_ComputerSystem";
			
			ManagementObjectSearcher mq2 = new ManagementObjectSearcher(new SelectQuery(QueryS));
			current_user = String.Empty;

			foreach (ManagementObject user in mq2.Get())
			{
				user.GetPropertyValue("Name").ToString();
				// UserName is null when no user is signed in, and current_user then stays empty.
				if (user.GetPropertyValue("UserName") == null)
				{
					continue;
				}
				string uname = user.GetPropertyValue("UserName").ToString();
				string[] elements = uname.Split("\\/".ToCharArray());
				current_user = elements[1];
				this.AddLogMessage(string.Format("   Current user : {0}", current_user));
			}
			
			// When no local accounts were returned, the signed-in user is logged at index 1, just
			// after the header, and becomes the only account.
			if ((users.Count == 0) && (current_user.Length != 0))
			{
				logMessages.Insert(1, string.Format("   {0}. {1}", j++, current_user));
				users.Add(current_user);
			}
		}

		/// <summary>
		/// Returns true only for a complete "move" entry; the file name comes from the element's
		/// first attribute, whatever that attribute is called.
		/// </summary>
		bool ParseNode(XmlNode FileEntryNode, ref Command cmd)
		{	
			
			// An element with no attributes gives a null item here, and the resulting exception
			// ends the whole run in the caller's catch.
			cmd.FileName = FileEntryNode.Attributes.Item(0).InnerText;
			
			for (int cnode = 0; cnode < FileEntryNode.ChildNodes.Count; cnode++)
			{
				XmlNode node = FileEntryNode.ChildNodes.Item(cnode);
				// Child names are matched after trimming and lowercasing, unknown children are
				// ignored, and a repeated child overwrites the earlier value.
				string itemName = node.Name.Trim().ToLower();

				if (itemName == "op")
				{
					cmd.Cmd = node.InnerText;
				}
				else if (itemName == "source")
				{
					cmd.Source = node.InnerText;
				}
				else if (itemName == "destination")
				{
					cmd.Destination = node.InnerText;
				}
				else if (itemName == "attribute")
				{
					cmd.Attributes = node.InnerText;
				}
				else if (itemName == "os")
				{
					cmd.OS = node.InnerText;
				}
			}

			if (cmd.FileName    != string.Empty &&
				cmd.Source      != string.Empty &&
				cmd.Destination != string.Empty && 
				cmd.Cmd         == "move")
			{
				return true;
			}

			// Every rejected entry is logged, including complete entries with another op.
			this.AddLogMessage(string.Format("Failed to parse  XML node : {0}", cmd.FileName));

			return false;
		}

		/// <summary>
		/// Turns an entry's symbolic source and destination into full paths, falling back to the
		/// raw text plus FileName whenever resolution throws.
		/// </summary>
		private void GetSourceAndDestination(Command cmd, ref string src, ref string dst)
		{
			string file;
			
			try 
			{
				string[] elements = cmd.Source.Split("\\/".ToCharArray());
				
				// The first segment is the folder key and the rest is kept with its leading
				// separator, so Source "ProgramFiles" with FileName "a.dat" gives the Program
				// Files path, then WAVE, then "a.dat".
				file = cmd.Source.Substring(elements[0].Length) + cmd.FileName;
			
				// An unknown key returns null, unboxing it throws, and the catch below falls back
				// to the raw path.
				Environment.SpecialFolder sf = (Environment.SpecialFolder)predefined[elements[0]];

				src = Environment.GetFolderPath(sf) + WAVE + file;

				// in case of application data, update the user id 
				int index = src.IndexOf(this.current_user, 0);
				if (index > 0)
				{
					int end = src.IndexOf(Path.DirectorySeparatorChar, index);
					string literal = src.Substring(index, (end - index));
					src = src.Replace(literal, this.current_user);
				}
			} 
			catch (Exception e) 
			{
				this.AddLogMessage(string.Format("Failed to determine predefined source folder {0}", cmd.Source));
				this.AddLogMessage(string.Format("  {0}", e.Message));
				src = cmd.Source + cmd.FileName;
			}

			try 
			{
				string[] elements = cmd.Destination.Split("\\/".ToCharArray());
				
				file = cmd.Destination.Substring(elements[0].Length) + cmd.FileName;
			
				Environment.SpecialFolder sf = (Environment.SpecialFolder)predefined[elements[0]];

				dst = Environment.GetFolderPath(sf) + WAVE + file;

				// in case of application data, update the user id 
				int index = dst.IndexOf(this.current_user, 0);
				if (index > 0)
				{
					int end = dst.IndexOf(Path.DirectorySeparatorChar, index);
					string literal = dst.Substring(index, (end - index));
					dst = dst.Replace(literal, this.current_user);
				}
			} 
			catch (Exception e) 
			{
				this.AddLogMessage(string.Format("Failed to determine predefined destination folder {0}", cmd.Destination));
				this.AddLogMessage(string.Format("  {0}", e.Message));
				// On failure, the destination falls back to the raw Destination with FileName
				// appended, like the source fallback.
				dst = cmd.Destination + cmd.FileName;
			}
		}
		
		
		/// <summary>
		/// Builds the copy pairs for one entry and runs them; entries that resolve to no pairs do
		/// nothing.
		/// </summary>
		private void ExecuteNode(Command cmd)
		{
			ArrayList items = new ArrayList();

			string from = null;
			string to = null;

			// Prefixes are tested in this order, and the first and last branches do the same
			// single resolution.
			if (cmd.Source.IndexOf(FileList.ProgramFiles) == 0 || 
				cmd.Source.IndexOf(FileList.CommonApplicationData) == 0 ||
				cmd.Source.IndexOf(FileList.WindowsSystem) == 0)
			{
				GetSourceAndDestination(cmd, ref from, ref to);
				
				AddItems(ref items, from, to);
			}
			else if (cmd.Source.IndexOf(FileList.LocalApplicationData) == 0 ||
					 cmd.Source.IndexOf(FileList.ApplicationData) == 0)
			{
				GetSourceAndDestination(cmd, ref from, ref to);
				
				string new_src;
				string new_dst;

				// The current user's name becomes the token, and the token is then replaced by
				// each local account, giving one pair per account; with no current user and no
				// token present, each account adds the same pair.
				new_src = (this.current_user.Length != 0) ? from.Replace(this.current_user, FileList.USER) : from;
				new_dst = (this.current_user.Length != 0) ? to.Replace(this.current_user, FileList.USER) : to;

				for (int i = 0; i < local_users.Count; i++)
				{
					AddItems(ref items, new_src.Replace(FileList.USER, local_users[i].ToString()), new_dst.Replace(FileList.USER, local_users[i].ToString()));
				}

				// Migrated vault pairs are added only when FileName is exactly "Passwords.xml".
				if (cmd.FileName == "Passwords.xml")
				{
					for (int i = 0; i < src_migrated_vaults.Count; i++)
					{
						AddItems(ref items, src_migrated_vaults[i].ToString(), dst_migrated_vaults[i].ToString());
					}
				}
				
			}
			else // do local and common c:
			{
				GetSourceAndDestination(cmd, ref from, ref to);
				
				AddItems(ref items, from, to);
			}
			
			if (items.Count != 0)
			{
				ExecuteCommands(items);
			}
		}

		
		/// <summary>
		/// Adds one pair, or one pair per file matching a "*." pattern in the source's folder.
		/// </summary>
		private void AddItems(ref ArrayList items, string source, string destination)
		{
			int index = source.IndexOf("*.");

			if (index == -1)
			{
				// store just one
				items.Add(new Item(source, destination));
				return;
			}
				
			// For source "C:\\X\\*.log" and destination "D:\\Y\\*.log", a match "a.log" yields
			// "C:\\X\\a.log" and "D:\\Y\\a.log"; a source without "*." is taken as a literal file
			// name.
			string dirname = source.Substring(0, index);
			string pattern = source.Substring(index);
				
			string s;
			string d;
				
			DirectoryInfo di = new DirectoryInfo(dirname);

			if (di.Exists)
			{
				FileInfo[] fs = di.GetFiles(pattern);

				for (int i = 0; i < fs.Length; i++)
				{
					s = source.Replace(pattern, fs[i].Name);
					d = destination.Replace(pattern, fs[i].Name);

					items.Add(new Item(s, d));

				}
			}
			else
			{
				// A missing folder is logged, while an existing folder with no matches adds
				// nothing and logs nothing.
				this.AddLogMessage(string.Format("Failed to find files {0}", pattern));
				this.AddLogMessage(string.Format("   directory {0} not found.", dirname));
			}
		}

		private void ExecuteCommands(ArrayList items)
		{
			// overwrite existing, copy to fresh directory

			for (int i = 0; i < items.Count; i++)
			{
				// Each item has its own try, so one failed copy does not stop the rest.
				try 
				{ 
					FileList.Item item = (FileList.Item)items[i];

					FileInfo   fsrc = new FileInfo(item.Source);
					FileInfo   fdest = new FileInfo(item.Destination);

					this.AddLogMessage(string.Format("Moving file : {0}", fsrc.Name));
					this.AddLogMessage(string.Format("   from {0}", fsrc.DirectoryName));
					this.AddLogMessage(string.Format("   to   {0}.", fdest.DirectoryName));

					// If the source and destination are the same path, the copy below would
					// copy the file onto itself.
					if (fdest.FullName.CompareTo(fsrc.FullName) == 0) //  if source and destination are the same file then skip!
					{
						this.AddLogMessage(string.Format("   Skipped the operation as {0} and {1} reference the same file.", fsrc.Name, fdest.Name));
						this.AddLogMessage(string.Format("\t\tsource      : {0}", fsrc.FullName));
						this.AddLogMessage(string.Format("\t\tdestination : {0}", fdest.FullName));
						continue; 
					}

					// A missing source is logged and skipped before any folder is created.
					if (!fsrc.Exists) // if source file does not exist then skip.
					{
						this.AddLogMessage(string.Format("   {0} not found.", fsrc.Name));
						continue; 
					}
						
					DirectoryInfo ddir = fdest.Directory;

					if (!ddir.Exists) // create destination directory
					{
						this.AddLogMessage("   creating destination directory :");
						this.AddLogMessage(string.Format("     {0}", ddir.FullName));
							
						try 
						{ 
							// Creates any missing parent folders as well; on failure only this
							// item is skipped.
							ddir.Create();
						}
						catch (Exception e)
						{
							this.AddLogMessage("   failed to create destination directory.");
							this.AddLogMessage(string.Format("     {0}", e.Message));
							this.AddLogMessage("     proceeding to the next command.");
							continue;
						}
					}
					else // the copy below overwrites the destination file if it already exists
					{
						if (fdest.Exists)
						{
							// The old file is not deleted first, so a failed copy leaves it in place.
							this.AddLogMessage("   replacing the old file in destination direcory :");
							this.AddLogMessage(string.Format("     {0}", fdest.FullName));
						}
					}
						
					// finally copy from source to destination

					fsrc.CopyTo(fdest.FullName, true);

					this.AddLogMessage(string.Format("   OK! {0} copied to the target directory.", fsrc.Name));
				}
				catch (Exception e) 
				{
					this.AddLogMessage("Failed to copy file : ");
					this.AddLogMessage(string.Format("   {0}", e.Message));
				}
			}
		}
		
		/// <summary>
		/// True only for NT platform version 6.0; every other version returns false, so entries
		/// tagged "XP" run there.
		/// </summary>
		public bool IsWindowVista()
		{
			bool retVal = false;

			OSVERSIONINFO osvi;
			osvi = new OSVERSIONINFO();
			osvi.dwOSVersionInfoSize = Marshal.SizeOf(typeof(OSVERSIONINFO));
			// The return value is not checked; if the call fails, the fields stay zero and the
			// method returns false.
			GetVersionEx(ref osvi);
				
			if (osvi.dwPlatformId == VER_PLATFORM_WIN32_NT && osvi.dwMajorVersion == 6 && osvi.dwMinorVersion == 0) 
			{
				retVal = true;
			}

			return retVal;
		}
	}
}
