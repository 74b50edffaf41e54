using System;
using System.Globalization;
using System.Threading;
using System.ComponentModel;
using System.IO;
using System.Windows.Forms;
using System.Xml;
using System.Resources;
using System.Reflection;
using System.Runtime.InteropServices;
using KeyTransferManager;
using MigrationManager;
using TrustedPlatformManager;
using TrustedPlatformUtil;
using Microsoft.Win32;

namespace Wave.KTM
{
	/// <summary>
	/// COM-visible archiver that copies migratable chip keys to "&lt;user&gt;_keyarchive.xml" in a
	/// folder the user picks, and restores them. Every failure is surfaced as a COMException whose
	/// error code is one of the negative constants below or a passed-through chip code.
	/// </summary>
	[ClassInterface(ClassInterfaceType.None), 
	GuidAttribute("D794307C-53F6-4ba8-A738-3DE027E4DE46")]
	public class SimpleArchiver : ISimpleArchiver
	{   
		private const int WAVE_KTM_NO_ARCHIVE_FOUND = -1;
		private const int REQUEST_IS_CANCELLED = -2;
		private const int ERROR_ARCHIVING_KEYS = -3;
		private const int ERROR_RESTORING_KEYS = -4;
		private const int ERROR_ARCHIVING_KEYS_GENERIC = -5;
		private const int ERROR_RESTORING_KEYS_GENERIC = -6;
		private const int ERROR_NO_KEYS_ARCHIVABLE = -7;
		private const int ERROR_INCORRECT_TPMOWNER_PASSWORD = -8;
		private const int ERROR_INVALID_TPM_STATE = -9;
		private const int ERROR_FAILED_ACCOUNT_CREATION = -10;
		private const int ERROR_KEY_ALREADY_IN_ARCHIVE = -11;

		private const string usrUUID = "00000000-0000-0000-0000-000000000007";
		private string path;
		private CKeyTransferer ktm;
		ResourceManager LocRM;
		private string curusername;

		[System.Runtime.InteropServices.DllImport("Advapi32.dll", CharSet=System.Runtime.InteropServices.CharSet.Unicode, SetLastError=true)]
		static private extern bool GetUserNameW([MarshalAs(UnmanagedType.LPArray, ArraySubType=UnmanagedType.U1, SizeParamIndex=1), Out] byte[] lpBuffer,
			[MarshalAs(UnmanagedType.LPArray, ArraySubType=UnmanagedType.I4), Out] int[] nSize);

		/// <summary>
		/// Asks for the name into a 256-byte buffer, i.e. 128 UTF-16 characters; the buffer is
		/// decoded as UTF-16 and every NUL is stripped, so unused trailing bytes vanish. The return
		/// value of GetUserNameW is not checked.
		/// </summary>
		static public string GetCurrentUserName()
		{
			byte[] username = new byte[256];
			int[] size = new int[1]; size[0] = 256;
			GetUserNameW(username, size);

			string s = System.Text.Encoding.Unicode.GetString(username);
			s = s.Replace("\0", "");

			return s;
		}

		/// <summary>
		/// The UI culture is set from the current culture so resource strings and message box
		/// layout follow the user's regional setting.
		/// </summary>
		public SimpleArchiver()
		{
			ktm = new CKeyTransfererClass();
			System.Threading.Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo(System.Globalization.CultureInfo.CurrentCulture.Name);
			LocRM = new ResourceManager("Wave.KTM.Resource1",	Assembly.GetExecutingAssembly());
			curusername = GetCurrentUserName();

		}	//end public Archiver()

		/// <summary>
		/// The account is bound to the archive path chosen by Archive or Restore, so path must be
		/// set before this is called.
		/// </summary>
		private Account CreateTemporaryAccount()
		{
			//put this in because smart cards were bypassing the password
			//prompt because we create a new HKEY_CURRENT_USER to archive
			//the certificates... the account was different but archiver
			//would not complain
			string pubkeymodulus = ktm.PUBKEYMODULUS;

			LocalAccount account = new LocalAccount(new System.Uri(path),null,pubkeymodulus);
			return account;
			
		}	//end private Account CreateTemporaryAccount()


		/// <summary>
		/// Returns true when at least one migratable key exists whose own UUID and parent UUID both
		/// differ from usrUUID (compared case-insensitively) and that is not another vault's key.
		/// Any failure while enumerating also returns true, so the archive attempt goes ahead and
		/// the real error surfaces later.
		/// </summary>
		private bool CheckForMigKeys()
		{
			bool cmpflag = false;
			try
			{
				MigrationManager.CManager manager = MigrationManagerFactory.GetManager();
				MigrationManager.ITrustedKeyCollection keycollection = ((MigrationManager.IManager2)manager).GetTrustedKeyCollection2();
				MigrationManager.ITrustedKeyEnum keys = keycollection.Enum();
				if(keycollection.Count > 0)
				{
					MigrationManager.CTrustedKey key;
					for(int i=0;i<keycollection.Count;i++)
					{
						// Next() is called once per Count, so the enumerator and Count must agree;
						// the loop stops at the first qualifying key.
						if( (key = (CTrustedKey)keys.Next()).IsMigratable)
						{
							if(string.Compare(key.UUID, usrUUID, true) != 0 && 
								string.Compare(key.ParentUuid, usrUUID, true) != 0 &&
								!Archiver.IsOtherVaultKey(key.UUID))
							{
								cmpflag = true;
								break;
							}
						}
					}
				}	//end if(keycollection.Count)
			}
			catch(Exception) 
			{
				cmpflag = true;
			}	//end catch(Exception)

			return cmpflag;
		}	//end private bool CheckForMigKeys()

		/// <summary>
		/// Restore checks chip state first, then asks for a folder, converts an archive saved under
		/// the old name if needed, checks the file format and finally restores.
		/// </summary>
		public void Restore()
		{	

			TrustedPlatformManager.IPlatformManager ipm = new TrustedPlatformManager.CPlatformManagerClass();
			if(!ipm.Enabled || !ipm.Owned)
			{
				throw new COMException(LocRM.GetString("resstrInvalidPlatformState"), ERROR_INVALID_TPM_STATE);
			}
			bool lockedout = false;
			TrustedPlatformUtil.ITpmUtil tpmutil = new TrustedPlatformUtil.TpmUtilClass();
			tpmutil.IsAuthLockOut(ref lockedout);
			if(lockedout == true)
			{
				// Lockout is reported with the chip's own code rather than a local constant,
				// matching what Archive passes through.
				throw new COMException(LocRM.GetString("resstrTpmLocked"), unchecked((int)0x80280803));
			}
			FolderBrowserDialog browserDialog = new FolderBrowserDialog();
			browserDialog.Description = LocRM.GetString("resstrPlsSelectArchiveDir");
			if(browserDialog.ShowDialog() == DialogResult.Cancel)
			{
				throw new COMException(LocRM.GetString("resstrProcessCancelled"), REQUEST_IS_CANCELLED);
			}
			path = browserDialog.SelectedPath;
			path = path + "\\" + curusername + "_keyarchive.xml";
			
			string oldpath = browserDialog.SelectedPath + "\\keyarchive.xml";
			int i;
			// An archive under the old name is used only when the per-user file is missing, and
			// only after the user agrees to copy it; the old file is kept.
			if(!File.Exists(path) && File.Exists(oldpath))
			{
			//need to convert back:
				XmlTextReader xtr = new XmlTextReader(oldpath);
				xtr.DtdProcessing = DtdProcessing.Ignore;
				xtr.MoveToContent();
				xtr.Read();
				bool isnew = false;
				while(!xtr.EOF)
				{
					if(xtr.Name == "EncryptedKeyBlob")	//this is the new style key, so
					{
						isnew = true;
						break;
					}
					xtr.Read();
				}
				xtr.Close();
				// An old-name file without an EncryptedKeyBlob element cannot be converted, so the
				// user gets the format error before any copy prompt.
				if(!isnew)
				{
					throw new COMException(LocRM.GetString("resstr2fileformat"), ERROR_RESTORING_KEYS);
				}

				if((System.Globalization.CultureInfo.CurrentUICulture.TextInfo.IsRightToLeft) == true)
				{
					// This is the right-to-left reading flag for MessageBoxOptions, so the prompt
					// is mirrored for RTL UI cultures; 0 leaves default layout.
					i = (int)MessageBoxOptions.RtlReading;
				}
				else
				{
					i = 0;
				}

				DialogResult dlgres = System.Windows.Forms.MessageBox.Show(LocRM.GetString("resstrOldFormatFilename"),
					LocRM.GetString("resstrSecureWarningTitle"),
					System.Windows.Forms.MessageBoxButtons.YesNo, 
					MessageBoxIcon.Question,
					MessageBoxDefaultButton.Button1,
										(MessageBoxOptions) i
										);

				if(dlgres == DialogResult.Yes)
				{
					File.Copy(oldpath, path);
				}

			}	//end if(!File.Exists(path)) 

			// Covers a declined copy as well as a folder holding no archive at all.
			if(!File.Exists(path))
			{
				throw new COMException(LocRM.GetString("resstrNoArchive"), WAVE_KTM_NO_ARCHIVE_FOUND);
			}

			ktm.URI = path;

			//see if it's in standard archive format:
			XmlTextReader xtr2 = new XmlTextReader(path);
			xtr2.DtdProcessing = DtdProcessing.Ignore;
			xtr2.MoveToContent();
			xtr2.Read();

			bool isnewstyle = false;
			while(!xtr2.EOF)
			{
				if(xtr2.Name == "EncryptedKeyBlob")	//this is the new style key, so
				{
					isnewstyle = true;
					break;
				}
				xtr2.Read();
			}
			xtr2.Close();
			if(!isnewstyle)
			{
				throw new COMException(LocRM.GetString("resstr2fileformat"), ERROR_RESTORING_KEYS);
			}

			Archiver archiver = null;

			Account account = null;
			//try to create a temporary account for the KTM API
			try
			{
				account = CreateTemporaryAccount();
			}
			catch(Exception) 
			{
				throw new COMException(LocRM.GetString("resstrCantCreate"), ERROR_FAILED_ACCOUNT_CREATION);
			}

			try
			{
				archiver = new Archiver(account);
			}
			catch(Exception) 
			{
				throw new COMException(LocRM.GetString("resstrErrorRestoring"), ERROR_RESTORING_KEYS_GENERIC);
			}
			
			try
			{
				archiver.InteractiveDelete = false;
				archiver.Restore();
			}
			catch(COMException) 
			{
				throw new COMException(LocRM.GetString("resstrErrorRestoring"), ERROR_RESTORING_KEYS_GENERIC);
			}
			catch(Exception ex)
			{
				// A non-empty message from the archiver is passed to the caller as is; otherwise
				// the generic localized text is used.
				if(ex.Message.CompareTo("") != 0)
				{
					throw new COMException(ex.Message.ToString(), ERROR_RESTORING_KEYS);
				}
				else
				{
					throw new COMException(LocRM.GetString("resstrErrorRestoring"), ERROR_RESTORING_KEYS_GENERIC);
				}
			}

		}	//end public void Restore()
		
		/// <summary>
		/// Returns 0 on success; all failures throw. If the file was created during this call, it
		/// is deleted whenever the account or archiver cannot be set up.
		/// </summary>
		public int Archive()
		{	
			bool created = false;

			TrustedPlatformManager.IPlatformManager ipm = new TrustedPlatformManager.CPlatformManagerClass();
			if(!ipm.Enabled || !ipm.Owned)
			{
				throw new COMException(LocRM.GetString("resstrInvalidPlatformState"), ERROR_INVALID_TPM_STATE);
			}
			bool lockedout = false;
			TrustedPlatformUtil.ITpmUtil tpmutil = new TrustedPlatformUtil.TpmUtilClass();
			tpmutil.IsAuthLockOut(ref lockedout);
			if(lockedout == true)
			{
				throw new COMException(LocRM.GetString("resstrTpmLocked"), unchecked((int)0x80280803));
			}

			FolderBrowserDialog browserDialog = new FolderBrowserDialog();
			
			browserDialog.Description = LocRM.GetString("resstrPlsSelectStoreArchiveDir");

			//first check to see if there are any keys to archive.
			//should return an errorcode if this is not the case.
			//In Common.GUI.dll they check for migrateable keys only

			bool keysExist = CheckForMigKeys();

			// The key check runs before the folder prompt so the user is not asked for a folder
			// when nothing would be stored.
			if(!keysExist)
			{
				throw new COMException(LocRM.GetString("resstrNoKeysToArchive"), ERROR_NO_KEYS_ARCHIVABLE);
			}
			if(browserDialog.ShowDialog() == DialogResult.Cancel)
			{
				throw new COMException(LocRM.GetString("resstrProcessCancelled"), REQUEST_IS_CANCELLED);
			}
			path = browserDialog.SelectedPath;
			//Store to a file named after the current user 
			//so that there isn't a conflict when two different users
			//archive their keys without specifying which file.

			path = path + "\\" + curusername + "_keyarchive.xml";
			
			try
			{
				int i;
				//convert data if user utilized an old version (pre-v1.1):
					string oldpath = browserDialog.SelectedPath + "\\keyarchive.xml";
					if(!File.Exists(path) && File.Exists(oldpath))
					{
						if((System.Globalization.CultureInfo.CurrentUICulture.TextInfo.IsRightToLeft) == true)
						{
							i = (int)MessageBoxOptions.RtlReading;
						}
						else
						{
							i = 0;
						}

						DialogResult dlgres = System.Windows.Forms.MessageBox.Show(LocRM.GetString("resstrOldFormatFilename"),
							LocRM.GetString("resstrSecureWarningTitle"),
							System.Windows.Forms.MessageBoxButtons.YesNo, 
							MessageBoxIcon.Question,
							MessageBoxDefaultButton.Button1,
							(MessageBoxOptions) i
							);

						if(dlgres == DialogResult.Yes)
						{
							File.Copy(oldpath, path);
						}

					}	//end if(!File.Exists(path)) 

					// created records that this call made the file, so only a file made here is
					// deleted on a later failure and an existing archive is never removed.
					if(!File.Exists(path))
				{
					created = true;
					ktm.Create(path, null, "");
				}
				else
				{
					ktm.URI = path;
				}
			}
			catch(Exception) 
			{
				// Any file or copy failure in this block is reported as a cancellation.
				throw new COMException(LocRM.GetString("resstrProcessCancelled"), REQUEST_IS_CANCELLED);
			}

			Archiver archiver = null;
			 
			try
			{
				//try to create a temporary account for the KTM API
				Account account = CreateTemporaryAccount();
				archiver = new Archiver(account);
			}
			catch(COMException ex)
			{

				if(created)
				{
					File.Delete(path);
				}
				// Owner password, cancel and lockout codes from account or archiver setup each map
				// to their own result; any other COM code is a generic archiving error.
				if(ex.ErrorCode == unchecked((int)0x80070056)) //Bad Password
				{
					throw new COMException(LocRM.GetString("resstrerrorarchiving"), ERROR_INCORRECT_TPMOWNER_PASSWORD);
				}
				if(ex.ErrorCode == unchecked((int)0x80040300)) //operation cancelled
				{
					throw new COMException(LocRM.GetString("resstrProcessCancelled"), REQUEST_IS_CANCELLED);
				}
				if(ex.ErrorCode == unchecked((int)0x80280803)) //Tpm Locked
				{
					throw new COMException(LocRM.GetString("resstrTpmLocked"), ex.ErrorCode);
				}
				throw new COMException(LocRM.GetString("resstrerrorarchiving"), ERROR_ARCHIVING_KEYS_GENERIC);
			}
			catch(Exception) 
			{
				if(created)
				{
					File.Delete(path);
				}
				throw new COMException(LocRM.GetString("resstrProcessCancelled"), REQUEST_IS_CANCELLED);
			}

			//put this extra check to make sure if a smart card is involved and the above check 
			//didnt catch a case of there being no keys archived
			//we will simply delete the file and exit
			if(!keysExist)
			{
				if(created)
				{
					File.Delete(path);
				}
				throw new COMException(LocRM.GetString("resstrNoKeysToArchive"), ERROR_NO_KEYS_ARCHIVABLE);
			}
			
			try
			{
				archiver.Archive();
			}
			catch (COMException ex)
			{
				//if the key is already in the archive, report it with its own error code
				if(ex.ErrorCode == unchecked((int)0x8004030D))
				{
					throw new COMException(ex.Message, ERROR_KEY_ALREADY_IN_ARCHIVE);
				}
				else
				{
					throw new COMException(LocRM.GetString("resstrerrorarchiving"), ERROR_ARCHIVING_KEYS_GENERIC);
				}
			}
			catch(Exception ex2)
			{
				if(ex2.Message.CompareTo("") != 0)
				{
					throw new COMException(ex2.Message.ToString(), ERROR_ARCHIVING_KEYS);
				}
				else
				{
					throw new COMException(LocRM.GetString("resstrerrorarchiving"), ERROR_ARCHIVING_KEYS_GENERIC);
				}
			}

			return 0;
		}

		/// <summary>
		/// Setting this has no effect; the account used is always the one made from the chosen
		/// path.
		/// </summary>
		public IAccount Account
		{
			set
			{
			}
		}
	}
}
