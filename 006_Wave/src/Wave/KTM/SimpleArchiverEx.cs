using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using System.IO;
using KeyTransferManager;
using MigrationManager;
using TrustedPlatformManager;
using TrustedPlatformUtil;
using Wave.KTM;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Wave.KTM
{
    /// <summary>
    /// Holds at most one provider context and one key handle. Each failing call records the Win32
    /// error in lastError before throwing.
    /// </summary>
    internal sealed class InternalCryptoServiceProvider : IDisposable
    {
        internal const Int32 TYPE = 1;
        internal const string NAME = "Wave TCG-Enabled Strong Authentication CSP";

        internal int lastError;

        internal IntPtr tcgCspHandle = IntPtr.Zero;
        internal IntPtr tcgCurKeyHandle = IntPtr.Zero;


        internal InternalCryptoServiceProvider()
        {
            lastError = 0;
        }

        #region Implement IDisposable

        public void Dispose() // Implement IDisposable
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        public void Dispose(bool disposing)
        {
            // The key handle is destroyed before the context it belongs to is released. Both
            // helpers zero their handle, so repeated Dispose calls do nothing.
            DestroyKey();
            ReleaseContext();
        }

        #endregion

        internal int LastError
        {
            get { return this.lastError; }
        }

        // throws an exception on error
        internal void AcquireContext()
        {
            AcquireContext(null, 0);
        }

        // throws an exception on error
        internal void AcquireContext(string keyContainerName, int dwFlags)
        {
            bool success;

            // A null container name is passed as a null pointer, which opens the provider's
            // default container.
            if (keyContainerName != null)
            {
                success = Win32CryptoApi.CryptAcquireContext(out tcgCspHandle, keyContainerName, NAME, TYPE, dwFlags);
            }
            else
            {
                success = Win32CryptoApi.CryptAcquireContext(out tcgCspHandle, IntPtr.Zero, NAME, TYPE, dwFlags);
            }
            if (!success)
            {
                // Read immediately after the failed call, before any other API call can overwrite
                // the thread's last error.
                lastError = Marshal.GetLastWin32Error();

                COMException comException;
                // Errors the TCG table recognizes are thrown as COMException with the mapped code.
                // Anything else becomes CryptographicException.
                if (TcgErrorCodes.LastErrorToTcgErrorCode(lastError, out comException))
                    throw comException;

                throw new System.Security.Cryptography.CryptographicException(lastError);
            }
        }

        // throws System.Runtime.InteropServices.COMException
        // throws System.Security.Cryptography.CryptographicException
        internal TcgKeyParameters GetProvParam(int dwFlags)
        {
            RSA_KEY_PARAMS rkp = new RSA_KEY_PARAMS();
            int dwParam = 0;

            if (Win32CryptoApi.CryptGetProvParam(tcgCspHandle, TcgKeyParameters.PP_TCG_KEYPARAM, IntPtr.Zero, out dwParam, dwFlags))
            {
                // The first call only reports how many bytes the provider wants to write. Refusing
                // anything larger than the managed struct keeps the second call from writing past
                // rkp.
                if (dwParam > Marshal.SizeOf(typeof(RSA_KEY_PARAMS)))
                {
                    throw new Exception("TCG key parameter structure is larger than expected");
                }

                if (!Win32CryptoApi.CryptGetProvParam(tcgCspHandle, TcgKeyParameters.PP_TCG_KEYPARAM, ref rkp, ref dwParam, dwFlags))
                {
                    lastError = Marshal.GetLastWin32Error();

                    COMException comException;
                    if (TcgErrorCodes.LastErrorToTcgErrorCode(lastError, out comException))
                        throw comException;
                    // else

                    throw new System.Security.Cryptography.CryptographicException(lastError);
                }

                return new TcgKeyParameters(rkp);
            }
            else
            {
                lastError = Marshal.GetLastWin32Error();

                COMException comException;
                if (TcgErrorCodes.LastErrorToTcgErrorCode(lastError, out comException))
                    throw comException;
                // else

                throw new System.Security.Cryptography.CryptographicException(lastError);
            }
        }

        // throws System.Runtime.InteropServices.COMException
        // throws System.Security.Cryptography.CryptographicException
        internal void SetProvParam(TcgKeyParameters tcgParams, int dwFlags)
        {
            RSA_KEY_PARAMS rkp = tcgParams.ProvParams;

            Marshal.SizeOf(typeof(RSA_KEY_PARAMS));

            if (!Win32CryptoApi.CryptSetProvParam(tcgCspHandle, TcgKeyParameters.PP_TCG_KEYPARAM, ref rkp, dwFlags))
            {
                lastError = Marshal.GetLastWin32Error();

                COMException comException;
                if (TcgErrorCodes.LastErrorToTcgErrorCode(lastError, out comException))
                    throw comException;
                // else

                throw new System.Security.Cryptography.CryptographicException(lastError);
            }
        }

        // throws an exception on error
        internal void GenKey()
        {
            // dwFlags: TCG_KEY_STORE_ALL=0x04000000
            GenKey(1, 0x04000000);
        }

        // throws an exception on error
        internal void GenKey(int algID, int dwFlags)
        {
            if (!Win32CryptoApi.CryptGenKey(tcgCspHandle, algID, dwFlags, out tcgCurKeyHandle))
            {
                lastError = Marshal.GetLastWin32Error();

                COMException comException;
                if (TcgErrorCodes.LastErrorToTcgErrorCode(lastError, out comException))
                    throw comException;
                // else

                throw new System.Security.Cryptography.CryptographicException(lastError);
            }
        }

        // does not throw an exception
        internal void DestroyKey()
        {
            if (tcgCurKeyHandle != IntPtr.Zero)
            {
                Win32CryptoApi.CryptDestroyKey(tcgCurKeyHandle);
                tcgCurKeyHandle = IntPtr.Zero;
            }
        }

        // does not throw an exception
        internal void ReleaseContext()
        {
            if (tcgCspHandle != IntPtr.Zero)
            {
                Win32CryptoApi.CryptReleaseContext(tcgCspHandle, 0);
                tcgCspHandle = IntPtr.Zero;
            }
        }

    }
}
namespace Wave.KTM
{
    /// <summary>
    /// Wraps the provider's RSA key parameters together with the key's UUID as a Guid.
    /// </summary>
    internal sealed class TcgKeyParameters
    {
        // defined in tcg-cryptoapi/CSP.h
        internal const int UUID_SIZE    = 16; 
	    internal const int DIGEST_SIZE  = 20;   // 20 Bytes, except TPM SHA-1
        internal const int PP_TCG_KEYPARAM = 0x00000101;
        internal const int KP_KEYUUID   =    0x00000102;

        // defined in /tcgcapi.h
    	internal const  int KEY_ES_NONE             =  0x00000001;
        internal const  int KEY_ES_RSA_PKCSV15      =  0x00000002;
        internal const  int KEY_ES_RSA_OAEP         =  0x00000003;

        internal const  int KEY_SS_NONE             =  0x00000001;
        internal const  int KEY_SS_RSA_PKCS1V15_SHA  = 0x00000002;
        internal const  int KEY_SS_RSA_PKCS1V15_DER =  0x00000003;

        internal const int KEY_STORE_USER =           0x00000001;
        internal const int KEY_STORE_SYSTEM =         0x00000002;

        // defined in struct.h
        internal RSA_KEY_PARAMS ProvParams;
        internal Guid uuid;


        #region CONSTRUCTOR

        internal TcgKeyParameters(RSA_KEY_PARAMS rkp)
        {
            // This copies the struct, but rgbKeyUuid is an array shared by both copies. The swap
            // below therefore also reorders the bytes seen through ProvParams.
            ProvParams = rkp;
            byte[] temp = new byte[1];

            // The UUID bytes arrive in field order, but Guid(byte[]) reads its first three fields
            // little-endian. Swapping bytes 0↔3, 1↔2, 4↔5 and 6↔7 makes ToString match the stored
            // UUID. Example: bytes 00 11 22 33 44 55 66 77 … give "00112233-4455-6677-…" instead
            // of "33221100-5544-7766-…".
            temp[0] = rkp.keyParams.rgbKeyUuid[3];
			rkp.keyParams.rgbKeyUuid[3] = rkp.keyParams.rgbKeyUuid[0];
			rkp.keyParams.rgbKeyUuid[0] = temp[0];

			temp[0] = rkp.keyParams.rgbKeyUuid[2];
			rkp.keyParams.rgbKeyUuid[2] = rkp.keyParams.rgbKeyUuid[1];
			rkp.keyParams.rgbKeyUuid[1] = temp[0];

			temp[0] = rkp.keyParams.rgbKeyUuid[4];
			rkp.keyParams.rgbKeyUuid[4] = rkp.keyParams.rgbKeyUuid[5];
			rkp.keyParams.rgbKeyUuid[5] = temp[0];

			temp[0] = rkp.keyParams.rgbKeyUuid[6];
			rkp.keyParams.rgbKeyUuid[6] = rkp.keyParams.rgbKeyUuid[7];
			rkp.keyParams.rgbKeyUuid[7] = temp[0];

            // Guid(byte[]) throws ArgumentException unless the array holds exactly 16 bytes.
            uuid = new Guid(rkp.keyParams.rgbKeyUuid);
        }

        /// <summary>
        /// Defaults for a new key: no migratable flag (see below) and user storage. Secret and
        /// digest arrays get their fixed sizes; all other fields are zero or null.
        /// </summary>
        internal TcgKeyParameters()
        {
            uuid = Guid.Empty;
            ProvParams = new RSA_KEY_PARAMS(); 
	        ProvParams.hKey = 0;
	        ProvParams.hParentKey = 0;
	        ProvParams.keyParams.ulVersion = 0;
	        ProvParams.keyParams.pszParentKey = (IntPtr)0;
            
	        ProvParams.keyParams.keyUsage =  0;
	        ProvParams.keyParams.keyFlags = 0; // We need CMK in 'NT Transparent Mode' to failed for default migration authorization so as to pop-up approval prompt window.
	                                        // Therefore the key flag must not be (_KEY_FLAG_MIGRATABLE), which will bypass migration authorization check
	        ProvParams.keyParams.encScheme = KEY_ES_NONE;
	        ProvParams.keyParams.sigScheme = KEY_SS_RSA_PKCS1V15_DER;
	        ProvParams.keyParams.keyLength = 0;
	        ProvParams.keyParams.storageType = KEY_STORE_USER;
	        ProvParams.keyParams.rgbParentKeyUuid = new Byte[UUID_SIZE];
	        ProvParams.keyParams.rgbKeyUuid = new Byte[UUID_SIZE];
	        ProvParams.keyParams.rgbDigestAtCreation = new Byte[DIGEST_SIZE];
	        ProvParams.keyParams.rgbDigestAtRelease = new Byte[DIGEST_SIZE];
	        ProvParams.keyParams.keyMigrationAuth.rgbSecret = new Byte[DIGEST_SIZE];
	        ProvParams.keyParams.keyMigrationAuth.secretMode = 0;
	        ProvParams.keyParams.keyMigrationAuth.ulSecretLength = 0;
	        ProvParams.keyParams.keyUsageAuth.rgbSecret = new Byte[DIGEST_SIZE];
	        ProvParams.keyParams.keyUsageAuth.secretMode = 0;
	        ProvParams.keyParams.keyUsageAuth.ulSecretLength = 0;
	        ProvParams.keyParams.parentKeyUsageAuth.rgbSecret = new Byte[DIGEST_SIZE];
	        ProvParams.keyParams.parentKeyUsageAuth.secretMode = 0;
	        ProvParams.keyParams.parentKeyUsageAuth.ulSecretLength = 0;
	        ProvParams.keyParams.ulPcrCount = 0;
	        ProvParams.keyParams.pPcrSelection = (IntPtr)0;
	        ProvParams.keyParams.ulKeyParmsLen = 0;
	        ProvParams.keyParams.rgbKeyParms = (IntPtr)0;


        }
        #endregion

        #region PROPERTIES

        internal Guid UUID
        {
            get { return uuid; }
        }

        #endregion

    }
}

namespace Wave.KTM
{
	/// <summary>
	/// Each public call reassigns path and ktm.URI, so calls on one instance share that state.
	/// </summary>
	[System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.None)]
    [Guid("C82996F9-297B-49c6-B9E5-594F3EAFCA66")]
	public class SimpleArchiverEx : ISimpleArchiverEx
	{
		#region Constants

		/// <summary>
		/// These values reach COM callers as the HRESULT of the thrown COMException.
		/// </summary>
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

		private const int ERROR_INCORRECT_ARCHIVE_PASSWORD = -12;

		private const int ERROR_NO_ARCHIVE_PASSWORD = -13;
		private const int ERROR_NO_TPMOWNER_PASSWORD = -14;


		private const string usrUUID = "00000000-0000-0000-0000-000000000007";

		#endregion

		#region Member Variables

		private string path;
		private KeyTransferManager.CKeyTransferer ktm;
		private System.Resources.ResourceManager LocRM;
		private string curusername;

		#endregion

        #region API functions

        [DllImport("Advapi32.dll" ,
                   SetLastError = true, 
                   EntryPoint = "GetUserNameW")]         
        private static extern bool GetUserNameW([MarshalAs(UnmanagedType.LPArray)] byte[] lpBuffer, 
                                                [MarshalAs(UnmanagedType.LPArray)]   int [] nSize);

        #endregion

        #region Methods

        public static string GetCurrentUserName()
        {
            byte[] buffer = new byte[256];
            int[] nSize = new int[1];
            nSize[0] = 256;

            GetUserNameW(buffer, nSize);
            // The fixed 256-byte buffer decodes to 128 characters. A 5-character name comes back
            // followed by 123 NULs, which are stripped before the name goes into archive file
            // names.
            string Lname = System.Text.Encoding.Unicode.GetString(buffer);
            Lname = Lname.Replace("\0", "");
            return Lname;
        }

        #endregion

        #region Simple Interface Support

        private InternalCryptoServiceProvider icsp; // Added following FxCop request.

        private TcgKeyParameters exchangeTcgKeyParams;
        private TcgKeyParameters signatureTcgKeyParams;

		public SimpleArchiverEx()
		{
            // First instantiating in constructor to comply with FxCop.
            icsp = new InternalCryptoServiceProvider();
            exchangeTcgKeyParams = new TcgKeyParameters();
            signatureTcgKeyParams = new TcgKeyParameters();
            
			path = string.Empty;
			ktm = new KeyTransferManager.CKeyTransfererClass();
			//Get the resource manager
			System.Threading.Thread.CurrentThread.CurrentUICulture
				= new System.Globalization.CultureInfo(System.Globalization.CultureInfo.CurrentCulture.Name);
			// The UI culture was just reset from the current culture, so LocRM returns strings for
			// the user's regional settings. This also changes the calling thread's UI culture.
			LocRM = new System.Resources.ResourceManager("Wave.KTM.Resource1", this.GetType().Assembly);

			// Read once here. Every archive path built later uses this value.
			curusername = GetCurrentUserName();
		}

		/// <summary>
		/// path must already be set, since it becomes the archive Uri. The archive methods assign
		/// it before calling this.
		/// </summary>
		private Account CreateTemporaryAccount(string archivepswd, string ownerpswd)
		{
			string modulus = ktm.PUBKEYMODULUS;//common within a machine
			LocalAccount localAccount = new LocalAccount(new Uri(path)
				, null
				, modulus
				, ownerpswd
				, archivepswd);
			return localAccount;
		}

		private Account CreateTemporaryRestoreAccount(string archivepswd)
		{
			LocalAccount localAccount = new LocalAccount(archivepswd,
				new Uri(path), null);
			return localAccount;
		}

		private bool CheckForMigKeys()
		{
			bool ret = false;
			try
			{
				IManager2 manager = (IManager2)MigrationManagerFactory.GetManager();
				ITrustedKeyCollection collection = manager.GetTrustedKeyCollection2();
				ITrustedKeyEnum reader = collection.Enum();

				if (collection.Count > 0)
				{
					CTrustedKey key;
					for (int i = 0; i < collection.Count; i++)
					{
						key = (CTrustedKey)reader.Next();
						// A key counts only if it is migratable, neither it nor its parent is the
						// usrUUID key (compared case-insensitively), and it is not another vault's
						// key. The first match ends the scan.
						if ((key.IsMigratable) &&
							(string.Compare(key.UUID, usrUUID, true) != 0) &&
							(string.Compare(key.ParentUuid, usrUUID, true) != 0) &&
							!Archiver.IsOtherVaultKey(key.UUID))
						{
							ret = true;
							break;
						}
					}
				}
			}
			catch (Exception)
			{
				// Any failure while enumerating counts as keys being present, so archiving goes on
				// instead of stopping with ERROR_NO_KEYS_ARCHIVABLE.
				ret = true;
			}
			return ret;
		}

		public string ArchiveTPM(string Location, string TPMOwnerPassword, string MasterPassword, string ArchivePassword, bool PromptToUnlockVault)
		{
			return ArchiveTPMSub(Location, TPMOwnerPassword, MasterPassword, ArchivePassword, PromptToUnlockVault, null);
		}
		public string ArchiveTPM2(string Location, string TPMOwnerPassword, string MasterPassword, string ArchivePassword, string FingerPrintData)
		{
			//we can assume prompt mode is false.
			return ArchiveTPMSub(Location, TPMOwnerPassword, MasterPassword, ArchivePassword, false, FingerPrintData);
		}


		private string ArchiveTPMSub(string Location, string TPMOwnerPassword, string MasterPassword, string ArchivePassword, bool PromptToUnlockVault, string FingerPrintData)
		{
			string ticket = string.Empty;
			// newfile is true only when this call created the archive. Only then is the file
			// deleted when account setup fails, so an existing or copied archive is kept.
			bool newfile = false;

			//Need to check a status of TPM platform owned/unowned.
			IPlatformManager trustedPlatform = new TrustedPlatformManager.CPlatformManagerClass();
			// Checks run in a fixed order: platform enabled and owned, then lockout, then
			// migratable keys. Each can fail before any archive file is touched.
			if (!trustedPlatform.Enabled || !trustedPlatform.Owned)
			{
				throw new COMException(LocRM.GetString("resstrInvalidPlatformState"), ERROR_INVALID_TPM_STATE);
			}
			//Need to check a state of DictionaryAttack Logic.
			bool AuthLockState = false;
			ITpmUtil tpmutil = new TpmUtilClass();
			tpmutil.IsAuthLockOut(ref AuthLockState);
			if (AuthLockState == true)
			{
				// Thrown with the raw lockout code, the same value passed through when account
				// creation reports lockout.
				throw new COMException(LocRM.GetString("resstrTpmLocked"), unchecked((int)0x80280803));
			}

			//Check for migration keys
			bool bKeysExist = CheckForMigKeys();
			if (!bKeysExist)
			{
				throw new COMException(LocRM.GetString("resstrNoKeysToArchive"), ERROR_NO_KEYS_ARCHIVABLE);
			}

			// Removes one trailing backslash, so "D:\Backup\" and "D:\Backup" both give
			// "D:\Backup\<user>_keyarchive.xml".
			if (Location.EndsWith("\\"))
			{
				int inLen = Location.Length - 1;
				Location = Location.Remove(inLen);
			}
			path = Location + "\\" + curusername + "_keyarchive.xml";

			// noarcpass defers the throw until after the try. The catch below would turn any
			// exception raised inside it into REQUEST_IS_CANCELLED.
			bool noarcpass = false;
			try
			{
				string commonfile = Location + "\\keyarchive.xml"; ;

				// A shared keyarchive.xml is copied to the per-user name only when the per-user
				// file is missing, and the copy never overwrites.
				if (!File.Exists(path) && File.Exists(commonfile))
				{
					File.Copy(commonfile, path, false);
				}
				if (!File.Exists(path))
				{
					//Let's see if a user has entered the archive password before proceeding.
					if (string.IsNullOrEmpty(ArchivePassword))
					{
						noarcpass = true;
					}
					else
					{
						newfile = true;
						ktm.Create2(path, path, ArchivePassword, false);
					}
				}
				else if (ktm.URI != path)
				{
					ktm.URI = path;
				}
			}
			catch (Exception)
			{
				throw new COMException(LocRM.GetString("resstrProcessCancelled"), REQUEST_IS_CANCELLED);
			}
			//If file doesn't exist and archive password is empty, it indicates a user selected a NEW directory for archival so we need to prompt for archive password here.
			if (noarcpass)
			{
				throw new COMException(LocRM.GetString("resstrInvalidArchivePassword"), ERROR_NO_ARCHIVE_PASSWORD);
			}

			ArchiverEx archiver = null;
			Account arcAccount;
			try
			{
				arcAccount = CreateTemporaryAccount(ArchivePassword, TPMOwnerPassword);
				archiver = new ArchiverEx(arcAccount);
			}
			catch (COMException e)
			{
				if (newfile)
				{
					File.Delete(path);
				}
				// Account errors map to fixed codes: wrong owner password, cancellation, lockout
				// passed through unchanged, and anything else as the generic archiving error.
				if (e.ErrorCode == unchecked((int)0x80070056))
				{
					throw new COMException(LocRM.GetString("resstrerrorarchiving"), ERROR_INCORRECT_TPMOWNER_PASSWORD);
				}
				else if (e.ErrorCode == unchecked((int)0x80040300))
				{
					throw new COMException(LocRM.GetString("resstrProcessCancelled"), REQUEST_IS_CANCELLED);
				}
				//TPM locked-out
				else if (e.ErrorCode == unchecked((int)0x80280803))
				{
					throw new COMException(LocRM.GetString("resstrTpmLocked"), e.ErrorCode);
				}

				else
				{
					throw new COMException(LocRM.GetString("resstrerrorarchiving"), ERROR_ARCHIVING_KEYS_GENERIC);
				}
			}
			catch (Exception)
			{
				if (newfile)
				{
					File.Delete(path);
				}
				throw new COMException(LocRM.GetString("resstrProcessCancelled"), REQUEST_IS_CANCELLED);
			}
			//Do the archive process now!
			if (!bKeysExist)
			{
				if (newfile)
				{
					File.Delete(path);
				}

				throw new COMException(LocRM.GetString("resstrNoKeysToArchive"), ERROR_NO_KEYS_ARCHIVABLE);
			}
			try
			{
				archiver.Archive2(MasterPassword, PromptToUnlockVault, FingerPrintData, out ticket);
			}
			catch (COMException comException)
			{
				// The already-archived case keeps the inner message. Other COM errors get the
				// localized generic text.
				if (comException.ErrorCode == unchecked((int)0x8004030D))
				{
					throw new COMException(comException.Message, ERROR_KEY_ALREADY_IN_ARCHIVE);
				}
				else
				{
					throw new COMException(LocRM.GetString("resstrerrorarchiving"), ERROR_ARCHIVING_KEYS_GENERIC);
				}
			}
			catch (Exception e)
			{
				// A non-empty message from a non-COM exception is forwarded with
				// ERROR_ARCHIVING_KEYS. An empty one is replaced by the localized text.
				if (e.Message.CompareTo(string.Empty) != 0)
					throw new COMException(e.Message.ToString(), ERROR_ARCHIVING_KEYS);
				else
					throw new COMException(LocRM.GetString("resstrerrorarchiving"), ERROR_ARCHIVING_KEYS_GENERIC);
			}
			return ticket;
		}

		public string RestoreTPM(string Location, string TPMOwnerPassword, string MasterPassword, string ArchivePassword, bool PromptToUnlockVault)
		{
			return RestoreTPMSub(Location, TPMOwnerPassword, MasterPassword, ArchivePassword, PromptToUnlockVault, null);
		}
		public string RestoreTPM2(string Location, string TPMOwnerPassword, string MasterPassword, string ArchivePassword, string FingerPrintData)
		{
			return RestoreTPMSub(Location, TPMOwnerPassword, MasterPassword, ArchivePassword, false, FingerPrintData);
		}

		private string RestoreTPMSub(string Location, string TPMOwnerPassword, string MasterPassword, string ArchivePassword, bool PromptToUnlockVault, string FingerPrintData)
		{
			string ticket = string.Empty;
			//Need to check a status of TPM platform owned/unowned.
			IPlatformManager trustedPlatform = new TrustedPlatformManager.CPlatformManagerClass();
			if (!trustedPlatform.Enabled || !trustedPlatform.Owned)
			{
				throw new COMException(LocRM.GetString("resstrInvalidPlatformState"), ERROR_INVALID_TPM_STATE);
			}
			//Need to check a state of DictionaryAttack Logic.
			bool AuthLockState = false;
			ITpmUtil tpmutil = new TpmUtilClass();
			tpmutil.IsAuthLockOut(ref AuthLockState);
			if (AuthLockState == true)
			{
				throw new COMException(LocRM.GetString("resstrTpmLocked"), unchecked((int)0x80280803));
			}

			path = Location + "\\" + curusername + "_keyarchive.xml";
			string commonfile = Location + "\\keyarchive.xml";
			// If the system archive is not found and the proposed archive is not found, we may just need to convert the old common archive to per-user archive
			if (!File.Exists(path) && File.Exists(commonfile))
			{
				//Need to check the file format before doing anything

				XmlTextReader reader = new XmlTextReader(commonfile);
				// With no resolver, external DTDs and entities referenced by the archive are not
				// fetched.
				reader.XmlResolver = null;
				reader.MoveToContent();
				reader.Read();
				bool enckeyfound = false;
				while (!reader.EOF)
				{
					if (reader.Name == "EncryptedKeyBlob")
					{
						enckeyfound = true;
						break;
					}
					reader.Read();
				}
				reader.Close();

				// Only a shared archive containing an EncryptedKeyBlob element is converted.
				// Otherwise nothing is copied and ERROR_RESTORING_KEYS is thrown.
				if (!enckeyfound)
				{
					throw new COMException(LocRM.GetString("resstr2fileformat"), ERROR_RESTORING_KEYS);
				}
				File.Copy(commonfile, path, false);
			}
			// If we still can't find the file return 
			if (!File.Exists(path))
			{
				throw new COMException(LocRM.GetString("resstrNoArchive"), WAVE_KTM_NO_ARCHIVE_FOUND);
			}

			else
			{
				ktm.URI = path;
			}

			// We are sure that at this point the archive file exists. Now Check for the archive contents
			XmlTextReader xmlreader = new XmlTextReader(path);
			xmlreader.XmlResolver = null;
			xmlreader.MoveToContent();
			xmlreader.Read();
			bool bIsXmlValidFormat = false;
			bool bIsArchivedKeyExist = false;
			// The whole file is scanned. EncryptedKeyBlob anywhere marks a valid format, and any
			// Entry element marks stored keys.
			while (!xmlreader.EOF)
			{
				if (xmlreader.Name == "EncryptedKeyBlob")
				{
					bIsXmlValidFormat = true;
				}
				//Check for existence of Archived Keys. Format <Entry KeyIdentifier="...">
				if (xmlreader.Name == "Entry")
				{
					bIsArchivedKeyExist = true;
				}
				xmlreader.Read();
			}
			xmlreader.Close();

			if (!bIsXmlValidFormat)
			{
				throw new COMException(LocRM.GetString("resstr2fileformat"), ERROR_RESTORING_KEYS);
			}
			if (!bIsArchivedKeyExist)// if archive count says zero we don't need to do restore
			{
				return ticket;
			}

			// Reached only when entries exist. An archive without entries returned above with an
			// empty ticket, even when no archive password was given.
			if (string.IsNullOrEmpty(ArchivePassword))
			{
				throw new COMException(LocRM.GetString("resstrInvalidArchivePassword"), ERROR_NO_ARCHIVE_PASSWORD);
			}
			ArchiverEx archiver = null;
			try
			{
				Account arcAccount = CreateTemporaryRestoreAccount(ArchivePassword);
				archiver = new ArchiverEx(arcAccount);
			}
			catch (COMException ex)
			{
				if (ex.ErrorCode == unchecked((int)0x80070056))
				{
					throw new COMException(LocRM.GetString("resstrErrorRestoring"), ERROR_INCORRECT_TPMOWNER_PASSWORD);
				}
				else if (ex.ErrorCode == unchecked((int)0x80040300))
				{
					throw new COMException(LocRM.GetString("resstrProcessCancelled"), REQUEST_IS_CANCELLED);
				}
				//TPM locked-out
				else if (ex.ErrorCode == unchecked((int)0x80280803))
				{
					throw new COMException(LocRM.GetString("resstrTpmLocked"), ex.ErrorCode);
				}
				else
				{
					throw new COMException(LocRM.GetString("resstrerrorarchiving"), ERROR_ARCHIVING_KEYS_GENERIC);
				}
			}
			catch (Exception)
			{
				throw new COMException(LocRM.GetString("resstrProcessCancelled"), REQUEST_IS_CANCELLED);
			}
			//Do the restore process now!
			try
			{
				archiver.Restore2(TPMOwnerPassword, MasterPassword, PromptToUnlockVault, FingerPrintData, out ticket);
			}
			catch (COMException comException)
			{
				// This code is reported as a wrong archive password. Any other COM error becomes
				// the generic restore error.
				if (comException.ErrorCode == unchecked((int)0x80040200))
				{
					throw new COMException(LocRM.GetString("resstrerrorarchiving"), ERROR_INCORRECT_ARCHIVE_PASSWORD);
				}
				else
				{
					throw new COMException(LocRM.GetString("resstrErrorRestoring"), ERROR_RESTORING_KEYS_GENERIC);
				}
			}
			catch (Exception e)
			{
				if (e.Message.CompareTo(string.Empty) != 0)
					throw new COMException(e.Message.ToString(), ERROR_RESTORING_KEYS);
				else
					throw new COMException(LocRM.GetString("resstrErrorRestoring"), ERROR_RESTORING_KEYS_GENERIC);
			}
			return ticket;
		}

		/// <summary>
		/// Sets path and ktm.URI, and converts a shared archive to the per-user name, as the
		/// archive calls do. Returns false without querying tickets when no archive exists. Any
		/// failure becomes REQUEST_IS_CANCELLED.
		/// </summary>
		public bool TPMMigrationTicketExists(string Location)
		{
			bool bMigTicketPresent = false;

			if (Location.EndsWith("\\"))
			{
				int inLen = Location.Length - 1;
				Location = Location.Remove(inLen);
			}
			path = Location + "\\" + curusername + "_keyarchive.xml";

			try
			{
				string commonfile = Location + "\\keyarchive.xml";

				if (!File.Exists(path) && File.Exists(commonfile))
				{
					File.Copy(commonfile, path, false);
				}
				if (File.Exists(path))
				{
					if (ktm.URI != path)
					{
						ktm.URI = path;
					}

					IManager manager = MigrationManagerFactory.GetManager();
					manager.OwnerPassword = null; //We should do this because it will be prompted if OwnerPassword is NULL.
					IMigrationTicketCollection collection = manager.GetMigrationTicketCollection();
					IMigrationTicketEnum reader = collection.Enum();
					for (int i = 0; i < collection.Count; i++)
					{
						IMigrationTicket ticket = reader.Next();
						// A ticket matches when its public key equals the archive's modulus. The
						// loop still reads every ticket.
						if (ticket.PublicKey == ktm.PUBKEYMODULUS)
						{
							bMigTicketPresent = true;
						}
					}
				}
			}
			catch (Exception)
			{
				throw new COMException(LocRM.GetString("resstrProcessCancelled"), REQUEST_IS_CANCELLED);
			}

			return bMigTicketPresent;
		}

		public bool TPMMigratableKeyExists()
		{
			return CheckForMigKeys();
		}

		/// <summary>
		/// Returns 1 when the key was archived, and every failure is thrown as a COMException.
		/// Unlike ArchiveTPMSub, it does not check for migratable keys first.
		/// </summary>
		public int ArchiveTPMKeysEx(string uuid, string Location, string TPMOwnerPassword, string ArchivePassword)
		{
			bool newfile = false;
			//Need to check a status of TPM platform owned/unowned.
			IPlatformManager trustedPlatform = new TrustedPlatformManager.CPlatformManagerClass();
			if (!trustedPlatform.Enabled || !trustedPlatform.Owned)
			{
				throw new COMException(LocRM.GetString("resstrInvalidPlatformState"), ERROR_INVALID_TPM_STATE);
			}
			//Need to check a state of DictionaryAttack Logic.
			bool AuthLockState = false;
			ITpmUtil tpmutil = new TpmUtilClass();
			tpmutil.IsAuthLockOut(ref AuthLockState);
			if (AuthLockState == true)
			{
				throw new COMException(LocRM.GetString("resstrTpmLocked"), unchecked((int)0x80280803));
			}

			if (Location.EndsWith("\\"))
			{
				int inLen = Location.Length - 1;
				Location = Location.Remove(inLen);
			}
			path = Location + "\\" + curusername + "_keyarchive.xml";

			bool noarcpass = false;
			try
			{
				string commonfile = Location + "\\keyarchive.xml"; ;

				if (!File.Exists(path) && File.Exists(commonfile))
				{
					File.Copy(commonfile, path, false);
				}
				if (!File.Exists(path))
				{
					//Let's see if a user has entered the archive password before proceeding.
					if (string.IsNullOrEmpty(ArchivePassword))
					{
						noarcpass = true;
					}
					else
					{
						newfile = true;
						ktm.Create2(path, path, ArchivePassword, false);
					}
				}
				else if (ktm.URI != path)
				{
					ktm.URI = path;
				}
			}
			catch (Exception)
			{
				throw new COMException(LocRM.GetString("resstrProcessCancelled"), REQUEST_IS_CANCELLED);
			}
			//If file doesn't exist and archive password is empty, it indicates a user selected a NEW directory for archival so we need to prompt for archive password here.
			if (noarcpass)
			{
				throw new COMException(LocRM.GetString("resstrInvalidArchivePassword"), ERROR_NO_ARCHIVE_PASSWORD);
			}

			Archiver archiver = null;
			try
			{
				Account arcAccount = CreateTemporaryAccount(ArchivePassword, TPMOwnerPassword);
				archiver = new Archiver(arcAccount);
			}
			catch (COMException e)
			{
				if (newfile)
				{
					File.Delete(path);
				}

				if (e.ErrorCode == unchecked((int)0x80070056))
				{
					throw new COMException(LocRM.GetString("resstrerrorarchiving"), ERROR_INCORRECT_TPMOWNER_PASSWORD);
				}
				else if (e.ErrorCode == unchecked((int)0x80040300))
				{
					throw new COMException(LocRM.GetString("resstrProcessCancelled"), REQUEST_IS_CANCELLED);
				}
				//TPM locked-out
				else if (e.ErrorCode == unchecked((int)0x80280803))
				{
					throw new COMException(LocRM.GetString("resstrTpmLocked"), e.ErrorCode);
				}
				else
				{
					throw new COMException(LocRM.GetString("resstrerrorarchiving"), ERROR_ARCHIVING_KEYS_GENERIC);
				}
			}
			catch (Exception)
			{
				if (newfile)
				{
					File.Delete(path);
				}

				throw new COMException(LocRM.GetString("resstrProcessCancelled"), REQUEST_IS_CANCELLED);
			}

			//Do the archive process now!
			try
			{

				bool bKeysExist = archiver.ArchiveKey(uuid);
				// Thrown inside the try, so the COMException handler below reports a false result
				// as the generic archiving error.
				if (!bKeysExist)
				{
					throw new COMException(LocRM.GetString("resstrerrorarchiving"), ERROR_ARCHIVING_KEYS_GENERIC);
				}
			}
			catch (COMException comException)
			{
				if (comException.ErrorCode == unchecked((int)0x8004030D))
				{
					throw new COMException(comException.Message, ERROR_KEY_ALREADY_IN_ARCHIVE);
				}
				else
				{
					throw new COMException(LocRM.GetString("resstrerrorarchiving"), ERROR_ARCHIVING_KEYS_GENERIC);
				}
			}
			catch (Exception e)
			{
				if (e.Message.CompareTo(string.Empty) != 0)
					throw new COMException(e.Message.ToString(), ERROR_ARCHIVING_KEYS);
				else
					throw new COMException(LocRM.GetString("resstrerrorarchiving"), ERROR_ARCHIVING_KEYS_GENERIC);
			}
			return 1;
		}

		public int ArchiveTPMKeys(string ContainerName, int MachineKeySet, string Location, string TPMOwnerPassword, string ArchivePassword)
		{
			int dwFlags = 0;
			// Counts the keys handed to ArchiveTPMKeysEx: 0, 1 or 2.
			int Archived = 0;

			if (MachineKeySet == 1)
				dwFlags |= 0x20; /*CRYPT_MACHINE_KEYSET*/


			// Acquired outside the try, so a failure here throws before either key is examined.
			icsp.AcquireContext(ContainerName, dwFlags);
			try
			{
				// The flag picks the key pair: 1 fills the exchange parameters, 2 the signature
				// ones.
				exchangeTcgKeyParams = icsp.GetProvParam(1);

				if ((exchangeTcgKeyParams.ProvParams.keyParams.keyFlags & 0x00000008) == 0x00000008) // _KEY_FLAG_MIGRATABLE
				{
					// Guid.ToString yields lowercase hex, so the UUID is uppercased before being
					// passed on.
					Archived += ArchiveTPMKeysEx(exchangeTcgKeyParams.UUID.ToString().ToUpper(), Location, TPMOwnerPassword, ArchivePassword);
				}
			}
			catch (COMException e)
			{
				// Error -10050 is tolerated, so the signature key is still tried. Any other COM
				// error releases the context and propagates.
				if (e.ErrorCode != TcgErrorCodes.E_KEY_NOT_FOUND)
				{
					icsp.ReleaseContext();
					throw e;
				}
			}

			catch
			{
			}

			try
			{
				signatureTcgKeyParams = icsp.GetProvParam(2);

				if ((signatureTcgKeyParams.ProvParams.keyParams.keyFlags & 0x00000008/*_KEY_FLAG_MIGRATABLE*/) == 0x00000008)
				{
					Archived += ArchiveTPMKeysEx(signatureTcgKeyParams.UUID.ToString().ToUpper(), Location, TPMOwnerPassword, ArchivePassword);
				}
			}
			catch (COMException e)
			{
				if (e.ErrorCode != TcgErrorCodes.E_KEY_NOT_FOUND)
				{
					icsp.ReleaseContext();
					throw e;
				}
			}

			catch { }

			// Reached once both lookups finished or their errors were absorbed; releases the
			// context acquired above.
			icsp.ReleaseContext();
			return Archived;
		}

		#endregion

	}
}
