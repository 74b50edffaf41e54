/*
 * Backs up TPM trusted keys as migration packages on a remote or local storage service, and
 * restores them into the TPM. The constructor picks a service from the account and loads the list
 * of stored packages. Archive2 refreshes the local key list, then exports and uploads each
 * migratable key, deletes the older package with the same UUID, and reloads the remote list.
 * Restore2 reloads both lists, then downloads each stored package and imports it under a local
 * parent key. Both entry points hold one static lock and build an XML string of <warning> and
 * <result> elements, sending the same text to the status handler.
 */
using System;
using System.Collections;
using System.Xml;
using System.Xml.Xsl;
using System.IO;
using System.Globalization;
using System.Resources;
using System.Threading;
using System.Runtime.InteropServices;
using System.Reflection;
using System.Xml.XPath;
using System.Collections.Generic;

using MigrationManager;
using MigrationPackageGenerator;
using CryptoManagerLib;
using System.Runtime.InteropServices.ComTypes;
using System.Security.Cryptography.X509Certificates;

using System.Windows.Forms;

namespace Wave.KTM {
	#region interface IArchiverEx

	/// <summary>
	/// COM contract for outside callers. The class carries the same GUID and uses
	/// ClassInterfaceType.None, so COM clients reach the object only through these members.
	/// </summary>
	[ComVisible(true)]
	[Guid("6F27C296-CCA1-49c2-8BF6-6CAE3A0374FD")]
	public interface IArchiverEx {
		int Archive2(string masterPassword, bool promptToUnlockVault, string fingerPrintData, out string resMessage);
		string RestoreTPM(string Location, string TPMOwnerPassword, string MasterPassword, string ArchivePassword, bool PromptToUnlockVault);
		string RestoreTPM2(string Location, string TPMOwnerPassword, string MasterPassword, string ArchivePassword, string FingerPrintData);
		void Restore2(string TPMOwnerPassword, string masterPassword, bool promptToUnlockVault, string fingerPrintData, out string resMessage);
		bool TPMMigrationTicketExists(string Location);
		bool TPMMigratableKeyExists();
	}

	#endregion

	#region class ArchiverEx
	[ClassInterface(ClassInterfaceType.None)]
	[Guid("6F27C296-CCA1-49c2-8BF6-6CAE3A0374FD")]
	public class ArchiverEx : IArchiverEx {
		/// <summary>
		/// Compared with COMException.ErrorCode to detect that the user cancelled the password
		/// vault prompt. In both the upload and restore paths this stops the per-key loop.
		/// </summary>
		public const int E_PWDVAULT_USER_CANCELLED = -2147188735;

		/// <summary>
		/// These uint codes are compared with the int results of UploadMP, DownloadMP and DeleteMP
		/// through an unchecked cast. Each one maps a specific negative return to its own localized
		/// message.
		/// </summary>
		public const uint E_NOT_ENOUGH_PIVELEGE = 0x80900007;
		public const uint E_INVALID_MP= 0x80900006;
		public const uint E_NOT_FOUND_MP = 0x80900008;

		/// <summary>
		/// HRESULTs matched against COMException.ErrorCode. The unchecked cast turns the high-bit
		/// values into negative ints, so they compare equal with ErrorCode as the runtime reports
		/// it.
		/// </summary>
		private const int ERR_NOT_ENOUGH_PRIVILEGE = unchecked((int)0x80040200);
		private const int ERR_DOWNLOAD_CANCELLED = unchecked((int)0x80040203);
		private const int ERR_KTM_ACCESS_ARCHIVE_LOC = unchecked((int)0x8004020D);
		private const int ERR_KEYSTORE_IMPL_UNREGISTERED = unchecked((int)0x8004030B);
		private const int ERR_NOT_SET = unchecked((int)0x8004030C);
		private const int ERR_TRUSTED_KEY_EXISTED = unchecked((int)0x8004030D);
		private const int ERR_PLATFORM_NOT_INITIALIZED = unchecked((int)0x800405F4);
		private const int ERR_INVALID_PASSWORD = unchecked((int)0x80070056);
		private const int ERR_DEFEND_LOCK_RUNNING = unchecked((int)0x80280803);

		/// <summary>
		/// A key whose UUID or parent UUID equals this value is left out of m_LocalMigratableKeys
		/// and is never uploaded.
		/// </summary>
		public static string usrUUID = "00000000-0000-0000-0000-000000000007";
        /// <summary>
        /// Passed as the owner of the message boxes shown by DownloadPackageAIK.
        /// </summary>
        private System.Windows.Forms.IWin32Window ownerWindow;

		#region Member variables

		private string service_uri;
		/// <summary>
		/// UpdateLocalKeyList sorts this list after each refresh, which the BinarySearch in
		/// RestoreKeys2 depends on.
		/// </summary>
		private ArrayList localKeys;											// list of all keys installed in TPM (even not exportable keys )
		/// <summary>
		/// Holds upper-cased UUIDs kept sorted. UpdateLocalKeyList runs a case-insensitive
		/// BinarySearch over it, so each add must be followed by a Sort before the next search.
		/// </summary>
		private ArrayList remoteKeys;											// list of all keys present on the distributed storage	
		/// <summary>
		/// Holds MigrationPackage objects in query order, unsorted. Its positions do not line up
		/// with remoteKeys.
		/// </summary>
		private ArrayList archives;										// list of all archives (packages) present on storage 
		/// <summary>
		/// Filled by UpdateLocalKeyList with keys that are migratable, whose UUID and parent UUID
		/// are not usrUUID, and that Archiver.IsOtherVaultKey rejects.
		/// </summary>
		private List<CTrustedKey> m_LocalMigratableKeys;							// list of keys that will be archved
		/// <summary>
		/// Every key from the manager's collection, cast to CTrustedKey. Parent keys, AIK
		/// certificates and existing keys are looked up here by UUID.
		/// </summary>
		private List<CTrustedKey> m_AllLocalKeys;
		private IStatusHandler sHandler;

		private Service service;
		private IAccount account;
		/// <summary>
		/// The source of the trusted key and migration ticket collections, and the object that
		/// performs package export. Init assigns it. InstallPackage2 fetches its own manager
		/// instead.
		/// </summary>
		private CManager mm;				// Migration Manager				
		/// <summary>
		/// Many error paths throw an exception whose message is a string from here, and callers
		/// compare messages with the same lookup. Both sides must therefore resolve under the same
		/// UI culture.
		/// </summary>
		private ResourceManager LocRM;


		#endregion

		
		#region ISimpleArchiverEx imlementation

        public string ArchiveTPM(string Location, string TPMOwnerPassword, string MasterPassword, string ArchivePassword, bool PromptToUnlockVault)
        {
            return string.Empty;
        }

		public string ArchiveTPM2(string Location, string TPMOwnerPassword, string MasterPassword, string ArchivePassword, string FingerPrintData) {
            return string.Empty;
		}

		/// <summary>
		/// The static lock keeps an archive or restore from overlapping another, even across
		/// instances. The local list is refreshed first because UploadKeys2 reads
		/// m_LocalMigratableKeys and archives. The remote list is reloaded afterwards so it
		/// reflects uploads and deletions. The method returns S_OK whenever nothing is thrown;
		/// failures of individual keys appear only in resMessage.
		/// </summary>
		public int Archive2(string masterPassword, bool promptToUnlockVault, string fingerPrintData, out string resMessage)
		{
            lock (synchronizeVariable)
            {
                try
                {
                    resMessage = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<message>\n";
                    UpdateLocalKeyList();
                    // remoteKeys is passed as the remote list, so UUIDs uploaded here are added to
                    // the same list that UpdateRemoteKeyList later rebuilds.
                    UploadKeys2(localKeys, remoteKeys, masterPassword, promptToUnlockVault, fingerPrintData, ref resMessage);
                    UpdateRemoteKeyList();

                    resMessage += "\n</message>";
                }
                catch (Exception)
                {
                    throw;
                }
            }
			return Error.S_OK;
		}

        public string RestoreTPM(string Location, string TPMOwnerPassword, string MasterPassword, string ArchivePassword, bool PromptToUnlockVault)
        {
            return string.Empty;
        }

		public string RestoreTPM2(string Location, string TPMOwnerPassword, string MasterPassword, string ArchivePassword, string FingerPrintData) {
            return string.Empty;
		}

		/// <summary>
		/// The remote list is loaded before the local one because UpdateLocalKeyList compares
		/// migratable keys against remoteKeys. RestoreAll is true, so every stored package is
		/// attempted even when the key already exists locally. Conflicts then come back as
		/// ArchiverLibraryTrustedKeyExistedException. RestoreKeys2 throws on every outcome except
		/// full success, so the closing &lt;/message&gt; is added only when all keys were restored.
		/// </summary>
		public void Restore2(string TPMOwnerPassword, string masterPassword, bool promptToUnlockVault, string fingerPrintData, out string resMessage)
		{
            lock (synchronizeVariable)
            {
                resMessage = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<message>\n";

                try
                {
                    // Sets the UI culture from the regional culture name, so LocRM lookups on this
                    // thread follow the user's culture.
                    Thread.CurrentThread.CurrentUICulture = new CultureInfo(CultureInfo.CurrentCulture.Name);
                    sHandler.SetStatus(LocRM.GetString("resstrGetKeyList"));

                    UpdateRemoteKeyList();
                    UpdateLocalKeyList();

                    RestoreKeys2(remoteKeys, localKeys, true, TPMOwnerPassword, masterPassword, promptToUnlockVault, fingerPrintData, ref resMessage);
                    resMessage += "\n</message>";
                }
                catch (Exception)
                {
                    throw;
                }
            }
		}

		#endregion
		
		#region private RestoreKeys2 methods

		private static object syncCallback = new Object();

		/// <summary>
		/// Counts success, failure and keyExists per remote UUID, then writes one summary
		/// &lt;result&gt;. Only the case with success&gt;0 and failure==0 returns; every other
		/// outcome writes its message and throws. For example, three stored keys where two import
		/// and one already exists give success 2 and failure 1. That produces the two-line
		/// restored/failed text, which is also thrown.
		/// </summary>
		private bool RestoreKeys2(ArrayList remote, ArrayList local, bool RestoreAll, string TPMOwnerPassword, string masterPassword, bool promptToUnlockVault, string fingerPrintData, ref string resMessage)
		{
			int success = 0;
			int failure = 0;
			int keyExists = 0;
			int index;
			string warnMess;
			CaseInsensitiveComparer myComparer = new CaseInsensitiveComparer();

			foreach (string key in remote)
			{
				if (!RestoreAll)
				{
					// Used only when RestoreAll is false: keys already present locally are
					// skipped. BinarySearch needs local to be sorted, which UpdateLocalKeyList
					// does.
					index = local.BinarySearch(key, myComparer);
					if (index >= 0)
								continue;
				}

				try {
					// Reset for each key so one key's warnings are not repeated for the next.
					warnMess = String.Empty;
                    RestoreKey2(key, true, TPMOwnerPassword, masterPassword, promptToUnlockVault, fingerPrintData, ref warnMess);
                    if (warnMess.Length > 0)
                        resMessage = resMessage + "\t<warning>" + warnMess + "</warning>\n";

					success++;
				} catch(ArchiverLibraryTrustedKeyExistedException) {
					// The friendly name is found by a case-insensitive UUID match in
					// m_AllLocalKeys. The key counts in both keyExists and failure, so the summary
					// can tell whether every failure was a conflict.
					CTrustedKey existingKey = m_AllLocalKeys.Find(delegate(CTrustedKey tk) { return (String.Compare(tk.UUID, key, true) == 0); });
					
					string friendlyName = existingKey.FriendlyName;

					resMessage += "\t<result>"+LocRM.GetString("resstrFailToRestore")+" "+LocRM.GetString("resstrKey")+" "+friendlyName+": "+LocRM.GetString("resstrErrKeyExists")+"</result>";
					sHandler.SetStatus(LocRM.GetString("resstrFailToRestore")+" "+LocRM.GetString("resstrKey")+" "+friendlyName+": "+LocRM.GetString("resstrErrKeyExists"));
					keyExists++;
					failure++;
				} catch(ArchiveCancelledException) {
					resMessage += "\t<result>" + LocRM.GetString("resstrTpmLocked") + "</result>";
					throw new Exception(LocRM.GetString("resstrErrKeyWasNotRestored"));
				} catch (ArchiverLibraryDefendLockRunningException) {
					resMessage += "\t<result>" + LocRM.GetString("resstrTpmLocked") + "</result>";
					throw new Exception(LocRM.GetString("resstrTpmLocked"));
	            } catch (System.Runtime.InteropServices.COMException e) {
					// The failure is counted first. A vault cancel ends the loop with a message, a
					// privilege error is rethrown unchanged, and any other COM code silently ends
					// the loop. The summary below is then built from the counts so far.
					failure++;
	            	if( e.ErrorCode == ArchiverEx.E_PWDVAULT_USER_CANCELLED ) {
						resMessage += "\t<result>"+LocRM.GetString("resstrPswdCancelled")+"</result>";
	            		sHandler.SetStatus(LocRM.GetString("resstrPswdCancelled"));
						break;
					}
					else if( e.ErrorCode == ERR_NOT_ENOUGH_PRIVILEGE ) {
						throw;
					}
					else {
						break;
					}

				} catch(Exception e) {
					// InstallPackage2 throws exactly this localized text for ERR_INVALID_PASSWORD.
					// In that case the message is shown; other errors get the generic failure text
					// with the UUID.
					if (e.Message == LocRM.GetString("resstrInvTPMOwnerPswd1"))
					{
						resMessage = resMessage + "\t<result>" + LocRM.GetString("resstrFailToRestore") + " " + key + " " + e.Message + "</result>";
						sHandler.SetStatus(LocRM.GetString("resstrFailToRestore") + " " + key + " " + e.Message);
					}
					else	
					{
						resMessage = resMessage + "\t<result>" + LocRM.GetString("resstrFailToRestore") + " " + LocRM.GetString("resstrKey") + " " + key + "</result>";
						sHandler.SetStatus(LocRM.GetString("resstrFailToRestore") + " " + LocRM.GetString("resstrKey") + " " + key);
					}
					failure++;
				}
			}
			// Refreshed so localKeys and m_AllLocalKeys include the keys just imported.
			UpdateLocalKeyList();

			if(success>0 && failure==0) {
				resMessage += "\t<result>"+LocRM.GetString("resstrRestored")+" "+success+" "+LocRM.GetString("resstrKeys")+"</result>";
				sHandler.SetStatus(LocRM.GetString("resstrRestored")+" "+success+" "+LocRM.GetString("resstrKeys"));
			}
			else if(success>0 && failure>0) {
				string str1 = LocRM.GetString("resstrRestored")+" "+success+" "+LocRM.GetString("resstrKeys")+"\r\n";
				string str2 = LocRM.GetString("resstrFailToRestore")+" "+failure+" "+LocRM.GetString("resstrKeys");
				resMessage += "\t<result>"+str1+str2+"</result>";
				sHandler.SetStatus(str1+str2);
				throw new Exception(str1+str2);
			}
			else if(success==0 && failure>0) {
				// keyExists equal to failure means every failure was a conflict. For example, two
				// stored keys that both already exist give success 0, failure 2 and keyExists 2,
				// which selects the key-exists message.
				if(keyExists!=failure) {
					resMessage += "\t<result>"+LocRM.GetString("resstrFailToRestore")+"</result>";
					throw new Exception(LocRM.GetString("resstrFailToRestore"));
				}
				else {
					string str = LocRM.GetString("resstrFailToRestore")+": "+LocRM.GetString("resstrErrKeyExists");
					resMessage += "\t<result>"+str+"</result>";
					throw new Exception(str);
				}
			}
			else {
				// Reached with success 0 and failure 0, when the remote list is empty or every key
				// was skipped.
				resMessage += "\t<result>"+LocRM.GetString("resstrNoKeysToRestore")+"</result>";
				throw new Exception(LocRM.GetString("resstrNoKeysToRestore"));
			}
			return true;
		}

		/// <summary>
		/// Installs the first package in archives whose key UUID matches case-insensitively, then
		/// posts a status line with its description. If no package matches, it returns true without
		/// installing anything, and RestoreKeys2 counts that key as a success. Passing init as true
		/// skips the local refresh.
		/// </summary>
		private bool RestoreKey2(string uuid, bool init, string TPMOwnerPassword, string masterPassword, bool promptToUnlockVault, string fingerPrintData, ref string warnMess) {
			try {
				if(!init) {
					UpdateLocalKeyList();
				}

				foreach ( MigrationPackage package in archives ) {
					KeyDescriptor kd = package.MigratingKey;
	
					string ruuid = kd.UUID.ToString();
					
					if ( 0 == String.Compare( uuid, ruuid, true )) {
						InstallPackage2( package, TPMOwnerPassword, masterPassword, promptToUnlockVault, fingerPrintData, ref warnMess );
						string res1 = LocRM.GetString("resstrDownLoadKey");
						sHandler.SetStatus(res1+kd.Description);
						break;
					}
				}
			} catch(Exception) {
				throw;
	        }

			return true;
		}
	
		#endregion

		#region public members
		public bool TPMMigrationTicketExists(string Location) {
			return false;
		}

		public bool TPMMigratableKeyExists() {
			return false;
		}

		#endregion

		#region Init Methods
		/// <summary>
		/// A null account is rejected with ArchiverNotConfiguredException before any state is
		/// created.
		/// </summary>
		public ArchiverEx(Account account)	{
			if( account == null )
				throw new ArchiverNotConfiguredException();

			Init(account);
		}
		/// <summary>
		/// Creates fresh lists, so calling it again discards all cached state. A RemoteAccount is
		/// tried first, and any failure there is swallowed. A LocalAccount is used when no service
		/// resulted. The method ends with UpdateRemoteKeyList so archives is loaded before any
		/// archive or restore.
		/// </summary>
		public void Init(IAccount account) {
			this.account = account;
			mm = MigrationManagerFactory.GetManager();

			localKeys = new ArrayList();
			remoteKeys = new ArrayList();
			archives = new ArrayList();
			m_LocalMigratableKeys = new List<CTrustedKey>();
            m_AllLocalKeys = new List<CTrustedKey>();
			sHandler = new DefaultStatusHandler();

            ServiceFactory sf = new ServiceFactory();
            try
            {
                service = null;
                try
                {
                    RemoteAccount ra = account as RemoteAccount;
                    if (ra != null)
                    {
                        service = sf.CreateService(ra);
                    }
                }
                catch
                {
                }
                if (service == null)
                {
                    LocalAccount la = account as LocalAccount;
                    if (la != null)
                        service = sf.CreateService(la);
                }
            }
            catch (COMException e)
            {
                string errMess = (new Error(e)).ToString();
                throw new Exception(errMess);
            }
            catch(Exception e)
            {
                throw e;
            }
            service_uri = account.Location.ToString();
			Thread.CurrentThread.CurrentUICulture = new CultureInfo(CultureInfo.CurrentCulture.Name);
            // Localized strings come from the Wave.KTM.Resource1 resource in this assembly.
            LocRM = new ResourceManager("Wave.KTM.Resource1", GetType().Assembly);
			UpdateRemoteKeyList();
		}

		/// <summary>
		/// Rebuilds localKeys, m_AllLocalKeys, m_LocalMigratableKeys and m_neededArchive from the
		/// manager's collection. m_neededArchive becomes true when a migratable key's UUID has no
		/// case-insensitive match in remoteKeys, so remoteKeys must be loaded and sorted
		/// beforehand. An exception during enumeration is caught here, leaving the lists filled up
		/// to that key. The method returns true in every case.
		/// </summary>
		private bool UpdateLocalKeyList() {
			ITrustedKeyCollection keycoll = mm.GetTrustedKeyCollection ();

			try{
				// clear local key lists
				m_LocalMigratableKeys.Clear();
                m_AllLocalKeys.Clear();
				localKeys.Clear();
				m_neededArchive = false;

				ITrustedKeyEnum keys = keycoll.Enum();
				// Next is called exactly Count times, once per key.
				int count = keycoll.Count;

				// get keys and create/refresh a list of names for all local keys
				CaseInsensitiveComparer myComparer = new CaseInsensitiveComparer();
				for (int i = 0; i < count; i++ ) {					
					ITrustedKey tk = keys.Next();
					String s = tk.UUID;
					localKeys.Add ( s );
                    m_AllLocalKeys.Add(tk as CTrustedKey);
					// UUID comparisons with usrUUID are case-insensitive here.
					if ( tk.IsMigratable && String.Compare(s,usrUUID,true)!=0 && String.Compare(tk.ParentUuid,usrUUID,true)!=0 && !Archiver.IsOtherVaultKey(s)) {
						m_LocalMigratableKeys.Add ( tk as CTrustedKey );
						if(!m_neededArchive && remoteKeys.BinarySearch(s, myComparer)<0) {
							m_neededArchive = true;
						}
					}
				}
				localKeys.Sort();
			} catch(Exception) {
			}
			return true;
		}

		#endregion

		#region private UploadKeys2 methods

		/// <summary>
		/// First selects the ticket whose public key equals the account's PubKey and sets it on the
		/// manager; no match throws. It then checks each migratable key against stored packages. A
		/// clash is a package with the same friendly name and label but a different UUID. A clash
		/// aborts with ERR_TRUSTED_KEY_EXISTED before any upload. Otherwise each key is uploaded
		/// and counted.
		/// </summary>
		private bool UploadKeys2(ArrayList localKeyList, ArrayList remote, string masterPassword, bool promptToUnlockVault, string fingerPrintData, ref string resMessage) {
			// if we have migratable keys for upload - go & upload
			if(m_LocalMigratableKeys.Count>0) {
				IMigrationTicketCollection mti = mm.GetMigrationTicketCollection();

				// get ticket associated with the account
				IMigrationTicketEnum migrationTicketsEnum = mti.Enum();
				bool isExist = false;
				for (int i = 0; i < mti.Count; i++ ) {
					CMigrationTicket ticket = migrationTicketsEnum.Next();
					string pubKey = ticket.PublicKey;
					if (account.PubKey.Equals(pubKey)) {		
						mm.SetMigrationTicket(ticket);
						isExist = true;
						break;
					}
				}
				if(!isExist) {
					throw new Exception(LocRM.GetString("resstrNoMigTicket"));		
				}

                bool isEqualKeyNames = false;
                // Holds the label of the clashing key when the loops break, and is placed in the
                // error text.
                string equalName = string.Empty;

                foreach (CTrustedKey itk in m_LocalMigratableKeys)
                {
                    foreach (MigrationPackage package in archives)
                    {
                        KeyDescriptor kd = package.MigratingKey;
                        equalName = MakeLabel(itk);
                        if ((itk.FriendlyName == kd.FriendlyName) && equalName == kd.Description)
                        {
                            // The comparison is case-sensitive against the upper-cased package
                            // UUID. For example, local key "Mail" labelled "Mail (Signing Key)"
                            // matching a stored package with the same name and description but
                            // another UUID stops the archive.
                            if (itk.UUID != kd.UUID.ToString().ToUpper())
                            {
                                isEqualKeyNames = true;
                                break;
                            }
                        }
                    }
                    if (isEqualKeyNames)
                        break;
                }

                if (isEqualKeyNames)
                {
                    throw new COMException(LocRM.GetString("resstrErrKeyExists") + " '" + equalName + "'", ERR_TRUSTED_KEY_EXISTED);
                }

				int success=0;
				int failure=0;
				bool cancelled = false;
				bool archiveLocAccessible = true;

				foreach ( CTrustedKey export in m_LocalMigratableKeys ) {

					bool iter=true;
					if(iter){
						iter=false;
						// Pauses one second before each key is exported.
						Thread.Sleep(1000);
						}
					string label = MakeLabel(export);

                    try
                    {
                        string warnMess = String.Empty;
                        // Returns false when the key fails UploadKey2's migratable check. That key
                        // is then counted neither as success nor as failure.
                        if (UploadKey2(export.UUID, label, masterPassword, promptToUnlockVault, fingerPrintData, ref warnMess))
                        {
                            if (!String.IsNullOrEmpty(warnMess))
                                resMessage = resMessage + "\t<warning>" + warnMess + "</warning>\n";

                            remote.Add(export.UUID);
                            success++;
                        }
                    }
                    catch (Exception e)
                    {
                        // Every thrown error counts as a failure. The message is compared with
                        // localized strings: a password cancel or an inaccessible archive location
                        // stops the loop, and any other error moves on to the next key.
                        failure++;
                        if ( e.Message==LocRM.GetString("resstrPswdCancelled")) {
                            cancelled = true;
                            break;
                        }
                        if (e.Message == LocRM.GetString("resstrErrKTMAccessArchiveLoc"))
                        {
                            archiveLocAccessible = false;
                            break;
                        }
                    	
                    }
				}

                // Cancellation takes priority, then location access, then full success. Everything
                // else falls to the mixed summary, including success 0 and failure 0 when every
                // key returned false. That case reads as archived 0 and failed 0.
                if (cancelled)
                {
                    resMessage += "\t<result>" + LocRM.GetString("resstrPswdCancelled") + "</result>";
                    sHandler.SetStatus(LocRM.GetString("resstrPswdCancelled"));
                }
                else if (!archiveLocAccessible)
                {
                    resMessage += "\t<result>" + LocRM.GetString("resstrErrKTMAccessArchiveLoc") + "</result>";
                    sHandler.SetStatus(LocRM.GetString("resstrErrKTMAccessArchiveLoc"));
                }
                else if (success > 0 && failure == 0)
                {
                    resMessage += "\t<result>" + LocRM.GetString("resstrSucArchived") + success + " " + LocRM.GetString("resstrKeys") + "</result>";
                    sHandler.SetStatus(LocRM.GetString("resstrSucArchived") + success + " " + LocRM.GetString("resstrKeys"));
                }
                else
                {
                    string str1 = LocRM.GetString("resstrSucArchived") + success + " " + LocRM.GetString("resstrKeys") + "\r\n";
                    string str2 = LocRM.GetString("resstrFailToArchive") + failure + " " + LocRM.GetString("resstrKeys");
                    resMessage += "\t<result>" + str1 + str2 + "</result>";
                    sHandler.SetStatus(str1 + str2);
                }
				
				// Restores sorted order after the Add calls so later BinarySearch calls on this
				// list stay valid.
				remote.Sort();

			}
			else  {
				resMessage += "\t<result>"+LocRM.GetString("resstrNoKeysToArchive")+"</result>";
				sHandler.SetStatus(LocRM.GetString("resstrNoKeysToArchive"));
			}

			return true;
		}

		/// <summary>
		/// Replaces remoteKeys and archives with the packages returned by QueryMPList. UUIDs are
		/// upper-cased and sorted; archives keeps query order. Exceptions from the service
		/// propagate to the caller.
		/// </summary>
		private bool UpdateRemoteKeyList() {
			remoteKeys.Clear();
			archives.Clear();

			MigrationPackageCollection coll;
			service.QueryMPList( 100, out coll );
			foreach ( MigrationPackage package in coll ) {
				KeyDescriptor pkd = package.MigratingKey;
				string uuid = pkd.UUID.ToString();
				remoteKeys.Add(uuid.ToUpper());
				archives.Add(package);
			}
			remoteKeys.Sort();

			return true;
		}

		private string MakeLabel(ITrustedKey export) {
			// Builds the friendly name plus a localized usage in parentheses. For example, "Mail"
			// with TK_KEY_USAGE_SIGN becomes "Mail (" + Signing + " " + Key + ")". Usages not
			// listed get only the Key word. The label becomes the package description and drives
			// the clash check in UploadKeys2.
			string label = export.FriendlyName + " (";

			switch ( export.KeyUsage ) {
				case TK_KEY_USAGE.TK_KEY_USAGE_CRYPTO:
					label +=  LocRM.GetString("resstrStorage") + " " + LocRM.GetString("resstrKey") + ")";
					break;
				case TK_KEY_USAGE.TK_KEY_USAGE_KEY_EXCHANGE: 
					label +=  LocRM.GetString("resstrBinding") + " " + LocRM.GetString("resstrKey") + ")";
					break;
				case TK_KEY_USAGE.TK_KEY_USAGE_SIGN:
					label +=  LocRM.GetString("resstrSigning") + " " + LocRM.GetString("resstrKey") + ")" ;
					break;
				case TK_KEY_USAGE.TK_KEY_USAGE_ENC__SIGN:
					label += LocRM.GetString("resstrBinding")+"/"+LocRM.GetString("resstrSigning")+" "+LocRM.GetString("resstrKey")+")";
					break;
				case TK_KEY_USAGE.TK_KEY_USAGE_EPHEMERAL:
					label +=  LocRM.GetString("resstrEphemeral") + " " + LocRM.GetString("resstrKey") + ")";  
					break;
				case  TK_KEY_USAGE.TK_KEY_USAGE_IDENTITY:
					label +=  LocRM.GetString("resstrIdentity") + " " + LocRM.GetString("resstrKey") + ")";  
					break;
				default:
					label +=  LocRM.GetString("resstrKey") + ")";  
					break;
			}
			return label;
		}


		/// <summary>
		/// Finds the key by exact UUID and repeats the migratable filter, here with ordinal UUID
		/// comparisons. It then re-selects the account's ticket and exports a package labelled with
		/// label. The XML blob is produced with the master password, vault prompt and fingerprint,
		/// which fills warnMess. After a successful upload it deletes the older stored package for
		/// this UUID. Errors inside the try leave as plain exceptions with localized text, which
		/// UploadKeys2 matches.
		/// </summary>
		private bool UploadKey2(string uuid, string label, string masterPassword, bool promptToUnlockVault, string fingerPrintData, ref string warnMess) {
            CTrustedKey myKey;
            myKey = m_LocalMigratableKeys.Find(
                x => x.UUID == uuid);

			if ( myKey.IsMigratable && myKey.UUID.CompareTo(usrUUID) !=0 && myKey.ParentUuid.CompareTo(usrUUID) != 0
				&& !Archiver.IsOtherVaultKey(myKey.UUID))	{
                
                IMigrationTicketCollection mti = mm.GetMigrationTicketCollection ();

			    // get ticket associated with the account
			    IMigrationTicketEnum migrationTicketsEnum = mti.Enum();
			    bool isExist = false;
			    for (int i = 0, count = mti.Count; i < count; i++ ) {
				    CMigrationTicket ticket = migrationTicketsEnum.Next();
				    string pubKey = ticket.PublicKey;
				    if (account.PubKey.Equals(pubKey)) {		
					    mm.SetMigrationTicket(ticket);
					    isExist = true;
					    break;
				    }
			    }
			    if(!isExist) {
				    // This exception is thrown outside the try below, so it reaches UploadKeys2
				    // without the archive-error prefix.
				    throw new Exception(LocRM.GetString("resstrNoMigTicket"));		
			    }
				try {
                    string archiveKeyMessage = LocRM.GetString("resstrArchivingKeyBubbleMsg") + label;
					sHandler.SetStatus(archiveKeyMessage);
					CTrustedKey migratableKey = m_LocalMigratableKeys.Find(x => x.UUID == uuid);

                    //Export migration package
                    IMigrationPackage mp = mm.ExportMigrationPackage2(migratableKey, label, 0);
                    string packageXml = ((IMigrationPackage2)mp).get_XmlBlob2(masterPassword, promptToUnlockVault, fingerPrintData, out warnMess);

					int packagelen = packageXml.Length;

					int answer = service.UploadMP(packageXml);
					Thread.Sleep( 1000 );
					// A positive answer is treated as a cancel. It is caught below and rethrown as
					// the password-cancelled text, which UploadKeys2 recognises.
					if (answer>0)
						throw new ArchiveCancelledException();
					if (answer<0) {
						string err;
						if (answer==unchecked((int)E_NOT_ENOUGH_PIVELEGE))
							err = LocRM.GetString("resstrOpAccessDenied");
						else if(answer==unchecked((int)E_INVALID_MP))
							err = LocRM.GetString("resstrInvalidMigrationPackage");
						else if(answer==unchecked((int)E_NOT_FOUND_MP))
							err = LocRM.GetString("resstrMigrationPackageNotFound");
						else
							err = LocRM.GetString("resstrErrUploadingKey");
						throw new Exception(err);
					}
					remoteKeys.Add(uuid);

                    // delete old archive, once the new one is uploaded
                    DeleteRemotePackage(uuid);
					Thread.Sleep( 1000 );
				} catch(ArchiveCancelledException) {
					throw new Exception(LocRM.GetString("resstrPswdCancelled"));
				} catch(COMException e) {
					string errorMess;
					// A vault cancel and an inaccessible archive location get the bare localized
					// strings that UploadKeys2 compares against. Other COM codes get the generic
					// archive-error prefix plus the Error text.
					if(e.ErrorCode==ArchiverEx.E_PWDVAULT_USER_CANCELLED) {
						errorMess = LocRM.GetString("resstrPswdCancelled");
					} else if (e.ErrorCode == ERR_KTM_ACCESS_ARCHIVE_LOC) {
                        errorMess = LocRM.GetString("resstrErrKTMAccessArchiveLoc");
                    }
                    else {
						errorMess = LocRM.GetString("resstrErrArchiveKey");
						errorMess += (new Error(e)).ToString();
					}	
					throw new Exception(errorMess);
				} catch(Exception e) {
					// This also catches the exceptions thrown for negative answers above, so those
					// messages gain the archive-error prefix.
					string errorMess = LocRM.GetString("resstrErrArchiveKey")+e.Message;
					throw new Exception(errorMess);
				}

				return true;
			}
            return false;
		}

		#region Delete
		/// <summary>
		/// Deletes at most one package: the first whose key UUID matches case-insensitively. The
		/// loop breaks right after Delete, which rebuilds archives.
		/// </summary>
		private void DeleteRemotePackage(string uuid) {
			foreach ( MigrationPackage package in archives ) {
				KeyDescriptor kd = package.MigratingKey;
				string suuid = kd.UUID.ToString();
				if ( 0 == String.Compare( uuid, suuid, true )) {
					Delete(package);
					break;
				}
			}
		}

		/// <summary>
		/// A non-negative answer counts as success and reloads the remote list. A negative answer
		/// is mapped to a localized message and thrown without reloading.
		/// </summary>
		public void Delete(MigrationPackage m){
			int answer = service.DeleteMP(m.PackageID.ToString());
			if(answer>=0) {
				UpdateRemoteKeyList();
				return;
			}
            string err;
            if (answer == unchecked((int)E_NOT_ENOUGH_PIVELEGE))
                err = LocRM.GetString("resstrOpAccessDenied");
            else if (answer == unchecked((int)E_INVALID_MP))
                err = LocRM.GetString("resstrInvalidMigrationPackage");
            else if (answer == unchecked((int)E_NOT_FOUND_MP))
                err = LocRM.GetString("resstrMigrationPackageNotFound");
            else
                err = LocRM.GetString("resstrErrDelKey");
            throw new Exception(err);
		}
		#endregion

		#endregion
		
		#region private InstallPackage2 methods
		/// <summary>
		/// Finds the parent key by ParentUUID in m_AllLocalKeys, falling back to a fixed UUID. The
		/// package is downloaded through the AIK path or the plain path, depending on a setting.
		/// The XML is parsed and its fields copied into a CMigrationPackageClass, which is imported
		/// under the parent. COM errors are mapped to typed exceptions or messages that
		/// RestoreKeys2 handles. For ERR_NOT_SET, a local key with the same UUID is deleted and the
		/// import retried once.
		/// </summary>
		private bool InstallPackage2(MigrationPackage package, 
                                     string TPMOwnerPassword,
                                     string masterPassword, 
                                     bool promptToUnlockVault, 
                                     string fingerPrintData,
                                      ref string warnMess) {
			CMigrationPackageClass mp = new CMigrationPackageClass();
			KeyDescriptor kd = package.MigratingKey;
			string parent_uuid = kd.ParentUUID.ToString();

			// Fetches a manager here instead of reading the field.
			CManager mm = MigrationManagerFactory.GetManager();

			try {
                CTrustedKey parent;
                parent = m_AllLocalKeys.Find(
                    tk => String.Compare(tk.UUID, parent_uuid, true) == 0
                    );

                if (object.Equals(parent, null))
                {
                    //Если в массиве родительского ключа нет - значит его не искали, берем в качестве родительского CEK
                    parent = m_AllLocalKeys.Find(tk => (String.Compare(tk.UUID, "00000000-0000-0000-0000-000000000001", true) == 0));
	            }


				string package_xml = "";
				bool useIdentityKey = false;
                try
                {
                    // Any failure reading the setting leaves useIdentityKey false, which selects
                    // the plain download.
                    useIdentityKey = (bool)SettingsManager.GetValue(SettingsManager.TypeCode.APP_USEIDENITYKEY, TypeCode.Boolean);
                }
                catch { }
				if (useIdentityKey) {
					package_xml = DownloadPackageAIK ( service, package, parent );
				}
				else {
					package_xml = DownloadPackage ( service, package, parent );
				}

				StringReader srdr = new StringReader(package_xml);
				XmlTextReader xdr = new XmlTextReader(srdr);
				MigrationPackageReader mpackage = new MigrationPackageReader(xdr,false);

				// Read must run before the reader's properties are copied into mp.
				mpackage.Read();
				mp.Blob = mpackage.MigrationBlobB64;
				mp.Random = Convert.ToBase64String(mpackage.EncryptedXorKey);
				mp.FriendlyName = mpackage.MigratingKey.FriendlyName;
				mp.ApplicationData = mpackage.ApplicationDataB64;
				mp.KeyAttributes = mpackage.KeyAttributesB64;

				ArrayList certlist = mpackage.GetCertificates();
				// Only the first certificate is copied. Any error converting it is ignored, and
				// the package is imported without a certificate.
				if (certlist.Count > 0) {
					try {
						X509Certificate cert = certlist[0] as X509Certificate;					
						mp.Certificate = Convert.ToBase64String(cert.GetRawCertData());	
					} catch { }
				}
				mp.UUID = mpackage.MigratingKey.UUID.ToString();
				// The match is exact and case-sensitive: "System" maps to machine storage, "User"
				// maps to user storage, and any other value maps to none.
				if (mpackage.StorageType == "System")
					mp.StorageType = STORAGE_TYPE.TK_STORAGE_TYPE_MACHINE;
				else {
					if (mpackage.StorageType == "User")
						mp.StorageType = STORAGE_TYPE.TK_STORAGE_TYPE_USER;
					else
						mp.StorageType = STORAGE_TYPE.TK_STORAGE_TYPE_NONE;
				}

				string importMess = String.Empty;
				try {
                    // The owner password is set on the manager only when one was supplied.
                    if (!string.IsNullOrEmpty(TPMOwnerPassword))
                    {
                        ((IManager3)mm).SetOwnerPassword1(TPMOwnerPassword);
                    }
                    ((IManager3)mm).ImportMigrationPackage2(parent, mp, masterPassword, promptToUnlockVault, fingerPrintData, out importMess);
                    // Import messages are collected with a trailing newline; RestoreKeys2 wraps
                    // them in one <warning> element.
                    if (!string.IsNullOrEmpty(importMess))
                            warnMess = warnMess + importMess + "\n";
				} catch (System.Runtime.InteropServices.COMException ex) {
					// ERR_TRUSTED_KEY_EXISTED becomes the exception RestoreKeys2 counts as a
					// conflict. ERR_INVALID_PASSWORD becomes the exact text RestoreKeys2 compares.
					// Unlisted codes are rethrown.
					if (ex.ErrorCode == ERR_KEYSTORE_IMPL_UNREGISTERED) {
						throw new ArchiverLibraryPlatformNotInitializedException();
					} else if (ex.ErrorCode == ERR_TRUSTED_KEY_EXISTED) {
						throw new ArchiverLibraryTrustedKeyExistedException();
					} else if (ex.ErrorCode == ERR_INVALID_PASSWORD) {
                        throw new Exception(LocRM.GetString("resstrInvTPMOwnerPswd1"));
                    } else if ( ex.ErrorCode == ERR_NOT_SET ) {
                        // Looks up a local key with the package UUID, deletes it through CryptoMgr
                        // if present, then imports once more. A failure on the retry propagates
                        // unchanged.
                        CTrustedKey key;
                        key = m_AllLocalKeys.Find(
                            tk => String.Compare(tk.UUID, mp.UUID, true) == 0
                            );
                        
                        if ( !object.Equals( key, null)) {
                            try {
                                ICryptoMgr crypto = new CryptoMgrClass();
                                crypto.DeleteKey( key.UUID.ToString() );
					        } catch ( System.Runtime.InteropServices.COMException ) {
						        throw;
					        }
                        }
                        try
                        {
                            importMess = string.Empty;
                            ((IManager3)mm).ImportMigrationPackage2(parent, mp, masterPassword, promptToUnlockVault, fingerPrintData, out importMess);
                            if (!string.IsNullOrEmpty(importMess))
                                warnMess = warnMess + importMess + "\n";
                        }
                        catch (System.Runtime.InteropServices.COMException)
                        {
                            throw;
					    }
                    }
                    else {
						throw;
					}
				}

			} catch(Exception ex) {
				throw ex;
			}
			return true;
		}

		/// <summary>
		/// Reads the parent's public key, mapping COM failures to platform-not-initialized,
		/// defend-lock or unknown exceptions. It then requests the package by ID together with that
		/// key. A download cancel becomes ArchiveCancelledException, which aborts the whole
		/// restore. A privilege error is rethrown; other COM codes become a localized message. A
		/// negative answer is mapped through the same codes as upload and delete.
		/// </summary>
		private string DownloadPackage(Service service, MigrationPackage package, CTrustedKey parent) {

			string publicKey = null;
			try {
				publicKey = parent.B64ASN1EncodedPublicKey;
			} catch ( System.Runtime.InteropServices.COMException e ) {
				if ( e.ErrorCode == ERR_PLATFORM_NOT_INITIALIZED ) {
					throw new ArchiverLibraryPlatformNotInitializedException();
				} else if ( e.ErrorCode == ERR_DEFEND_LOCK_RUNNING) {
					throw new ArchiverLibraryDefendLockRunningException();
				}
				throw new ArchiverLibraryUnknownException();
			}

			string xmlMP;
			int answer;
            try
            {
                answer = service.DownloadMP(package.PackageID.ToString(), publicKey, out xmlMP);
            }
            catch (COMException e)
            {
				if ( e.ErrorCode == ERR_DOWNLOAD_CANCELLED ) {
                    throw new ArchiveCancelledException();
				}
				else if ( e.ErrorCode == ERR_NOT_ENOUGH_PRIVILEGE ) {
					throw e;
				}
				throw new Exception(LocRM.GetString("resstrErrDownloadKey")+" "+(new Error(e)).ToString());
            }
            catch (Exception ex)
            {
	            throw ex;
            }
            if (answer < 0)
            {
                string err;
                if (answer == unchecked((int)E_NOT_ENOUGH_PIVELEGE))
                    err = LocRM.GetString("resstrOpAccessDenied");
                else if (answer == unchecked((int)E_INVALID_MP))
                    err = LocRM.GetString("resstrInvalidMigrationPackage");
                else if (answer == unchecked((int)E_NOT_FOUND_MP))
                    err = LocRM.GetString("resstrMigrationPackageNotFound");
                else
                    err = LocRM.GetString("resstrErrDownloadKey");
                throw new Exception(err);
            }
			return xmlMP;
		}

		/// <summary>
		/// Opens the current user's personal certificate store and requires at least one
		/// certificate there. It then takes the first valid certificate from the named issuer and
		/// needs a local key carrying that same certificate. If none exists, it shows a message box
		/// and throws. The certificate is sent as base64 DER along with the random value and
		/// encrypted XOR key from the request, plus the parent's public key. The return value of
		/// DownloadMP is not inspected here.
		/// </summary>
		private string DownloadPackageAIK(Service service, MigrationPackage package, CTrustedKey parent ) {

			ITrustedKey AIK = null;
            
			CMigrationPackageRequest request = new CMigrationPackageRequestClass();
			string base64Random, base64EncryptedXorKey;

			X509Store aiks = new X509Store ( StoreName.My, StoreLocation.CurrentUser );
			aiks.Open(OpenFlags.ReadOnly);
			int count = aiks.Certificates.Count;

			if (count == 0)
				throw new Exception (LocRM.GetString("resstrNoIdCred"));


			X509Certificate2Collection col;
			// The validOnly argument is true, so certificates that fail validation are excluded
			// from the result.
			col = aiks.Certificates.Find(X509FindType.FindByIssuerName, "ArbiTrust Enterprise CA", true );
			if ( col.Count == 0 )
				throw new Exception (LocRM.GetString("resstrNoIdCred"));


			X509Certificate2 cert2 = col[0];

            AIK = FindAIK ( cert2 );

			if ( AIK == null ) {

                int alignFlags;
                // Adds right-to-left reading to the message box when the UI culture is
                // right-to-left.
                if (System.Globalization.CultureInfo.CurrentUICulture.TextInfo.IsRightToLeft == true)
                    alignFlags = (int)System.Windows.Forms.MessageBoxOptions.RtlReading;
                else
                    alignFlags = 0;
                MessageBox.Show(ownerWindow, LocRM.GetString("resstrNoKeyInTPM"),
                    "", MessageBoxButtons.OK, MessageBoxIcon.None, MessageBoxDefaultButton.Button1,
                    (MessageBoxOptions)alignFlags);
    
				throw new Exception( LocRM.GetString("resstrNoKeyForCert"));
			}

            string publicKey = parent.B64ASN1EncodedPublicKey;

			// Поиск сертификата
			X509Certificate2Collection certCollection = aiks.Certificates;
			X509Certificate2Collection caCerts = certCollection.Find ( X509FindType.FindByIssuerName, "ArbiTrust Enterprise CA", true );
			if ( caCerts.Count == 0 )
				throw new Exception (LocRM.GetString("resstrNoIdCred"));

			X509Certificate2 cert = caCerts[0];

			string certificate;
			// Exporting with X509ContentType.Cert yields the DER bytes, which are base64-encoded
			// for the request.
			byte[] raw = cert.Export(X509ContentType.Cert);
			certificate = Convert.ToBase64String(raw);
			


            AIK = FindAIK(cert);
			if (AIK == null)
            {
                int alignFlags;
                if (System.Globalization.CultureInfo.CurrentUICulture.TextInfo.IsRightToLeft == true)
                    alignFlags = (int)System.Windows.Forms.MessageBoxOptions.RtlReading;
                else
                    alignFlags = 0;
                MessageBox.Show(ownerWindow, LocRM.GetString("resstrNoKeyInTPM"),
                    "", MessageBoxButtons.OK, MessageBoxIcon.None, MessageBoxDefaultButton.Button1,
                    (MessageBoxOptions)alignFlags);

                throw new Exception(LocRM.GetString("resstrNoKeyForCert"));
            }

			// Подготовка пакета запроса
            request.CreateMigrationPackageRequest( AIK, parent, out base64Random, out base64EncryptedXorKey );

			string xmlMP;
            try
            {
				service.DownloadMP(package.PackageID.ToString(), certificate, base64Random, base64EncryptedXorKey, publicKey, null, out xmlMP );
             } catch ( System.Runtime.InteropServices.COMException ) {
                throw;
			} catch ( Exception ) {
				throw;
			}

			return xmlMP;
		}

		/// <summary>
		/// Scans m_AllLocalKeys for the first key whose stored base64 certificate has the same
		/// thumbprint as inCert2. Keys without a certificate are skipped. The result depends on
		/// m_AllLocalKeys being current, which Restore2 ensures. Decoding or import errors
		/// propagate, and null is returned when nothing matches.
		/// </summary>
		private ITrustedKey FindAIK ( X509Certificate2 inCert2) {
			ITrustedKey AIK = null;
			try {
				MigrationManagerFactory.GetManager();

                foreach (ITrustedKey localKey in m_AllLocalKeys)
                {
                    X509Certificate2 cert2 = new X509Certificate2();
                    string testAIKcert = localKey.Certificate;
                    if (testAIKcert == null)
                        continue;
					byte[] raw = Convert.FromBase64String(testAIKcert);
					cert2.Import (raw);
					if ( cert2.Thumbprint == inCert2.Thumbprint ) {
						AIK = localKey;
						break;
					}
				}
			} catch {
				throw;
			}
			return AIK;
		}

		#endregion

		#region empty methods
		public int ArchiveTPMKeys(string ContainerName, int MachineKeySet, string Location, string TPMOwnerPassword, string ArchivePassword) {
			return Error.S_OK;
		}
		#endregion
		
		#region private variables

		/// <summary>
		/// Set by UpdateLocalKeyList when any migratable local key has no stored package.
		/// </summary>
		bool m_neededArchive;

		#endregion

        /// <summary>
        /// Static, so one lock is shared by every instance for Archive2 and Restore2.
        /// </summary>
        private static object synchronizeVariable = "locking variable";
	}
	#endregion
}
