/*
 * Backs up a machine's migratable trusted keys to an archive service as migration packages, and
 * restores them from it. The class keeps four views in step: sorted UUID strings for local and
 * archived keys, the local key objects (all keys and the archivable subset), and the archived
 * package objects. Each public operation first refreshes these through UpdateLocalKeyList and
 * UpdateRemoteKeyList, then uploads through UploadKey or installs through RestoreKey and
 * InstallPackage. A static lock serializes operations across all instances, and a static timer
 * callback sends scheduled runs to AutoArchive of the instance initialized last.
 */
using System;
using System.Globalization;
using System.Threading;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using System.Runtime.Serialization.Formatters;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Runtime.InteropServices;
using System.Resources;
using Microsoft.Win32;
using System.Security.Principal;
using System.Security.AccessControl;
using Microsoft.Win32.SafeHandles;
using System.Windows.Forms;
using MigrationManager;
using KeyTransferManager;
using System.Security.Cryptography.X509Certificates;
using System.Security.Permissions;
using Wave.Configuration;
using TrustedPlatformManager;




namespace Wave.KTM
{
    /// <summary>
    /// Exposed to COM under a fixed class GUID with no generated class interface, so COM callers
    /// reach it only through ISimpleArchiver.
    /// </summary>
    [Guid("09ED73CD-F6B2-4936-96C6-1C141AD5738B")]
    [ClassInterface(ClassInterfaceType.None)]
    public class Archiver : ISimpleArchiver
    {
        /// <summary>
        /// Leaves every list, the service and the resource manager null; the object becomes usable
        /// only once the Account setter runs Init.
        /// </summary>
        public Archiver()
        {
        }

        /// <summary>
        /// Declared as int because it is compared directly with COMException.ErrorCode in UploadKey
        /// and RestoreKeys.
        /// </summary>
        public const int E_PWDVAULT_USER_CANCELLED = -2147188735;
        /// <summary>
        /// These three are uint and are compared with the int results of DeleteMP, UploadMP and
        /// DownloadMP through unchecked((int)...) casts, which read the same 32 bits as a negative
        /// int.
        /// </summary>
        public const uint E_NOT_ENOUGH_PIVELEGE = 0x80900007;
        public const uint E_INVALID_MP = 0x80900006;
        public const uint E_NOT_FOUND_MP = 0x80900008;

        /// <summary>
        /// Parent window for the message boxes in DownloadPackageAIK and InstallPackage; set
        /// through Owner and may stay null.
        /// </summary>
        System.Windows.Forms.IWin32Window ownerWindow;

        /// <summary>
        /// Set only by Reconfig; ticket matching in the upload paths reads account.PubKey instead.
        /// </summary>
        String service_pubkey;
        String service_uri;

        /// <summary>
        /// Sorted UUID strings: localKeys holds each local key as the manager reports it, and
        /// remoteKeys holds archived key UUIDs upper-cased. Both are searched with a
        /// case-insensitive BinarySearch, which gives right answers only while the list is sorted.
        /// </summary>
        ArrayList localKeys;
        ArrayList remoteKeys;
        /// <summary>
        /// Archived packages in the order the service returned them, refilled together with
        /// remoteKeys but never sorted, so positions do not line up with remoteKeys; lookups scan
        /// it by UUID.
        /// </summary>
        ArrayList archives;

        /// <summary>
        /// m_LocalMigratableKeys is the subset that passes UpdateLocalKeyList's archive filter and
        /// the only list UploadKey exports from; m_AllLocalKeys holds every local key and is used
        /// to find parents, existing keys and certificate owners.
        /// </summary>
        private List<MigrationManager.CTrustedKey> m_LocalMigratableKeys;
        private List<MigrationManager.CTrustedKey> m_AllLocalKeys;

        /// <summary>
        /// Keys with this UUID, or whose parent has it, never enter m_LocalMigratableKeys, so they
        /// are never archived.
        /// </summary>
        static public String usrUUID = "00000000-0000-0000-0000-000000000007";

        /// <summary>
        /// Static, so every Archiver in the process shares one lock: an archive, restore or sync on
        /// one instance blocks the others, and IsLocked probes this same object.
        /// </summary>
        static private object synchronizeVariable = "locking variable";
        /// <summary>
        /// Guards the static callback so that doArchive never runs it while Init is replacing it.
        /// </summary>
        static private object syncCallback = new object();

        /// <summary>
        /// Receives progress and result text. Init installs a DefaultStatusHandler, so a handler
        /// set through StatusHandler before Init, or before the Account setter, is overwritten.
        /// </summary>
        IStatusHandler sHandler;
        private Service service;
        private IAccount account;
        private CManager mm;
        private ResourceManager LocRM;
        /// <summary>
        /// Passed to InstallPackage as its interactive flag during bulk restores; when true, an
        /// existing local key with the same UUID makes the user confirm before it is deleted.
        /// </summary>
        bool interactive_delete = false;

        /// <summary>
        /// Shared by all instances; each Init points it at its own archiveCallback, so doArchive
        /// always drives the most recently initialized Archiver.
        /// </summary>
        static private TimerCallback callback = null;

        public String uri
        {
            get
            {
                // Returns the location exactly as the account gave it; getServiceURI returns the
                // form without the file scheme.
                return service_uri;
            }
        }

        public ArrayList Archives
        {
            // Replacing the list changes what UpdateRemoteKeyList clears and refills and what
            // every UUID lookup over archives scans.
            set { archives = value; }
            get { return archives; }
        }

        public static bool IsWindowsVista()
        {
            // True for NT platforms with a major version above 5: version 6.1 gives true and 5.1
            // gives false.
            return Environment.OSVersion.Platform == PlatformID.Win32NT
                && Environment.OSVersion.Version.Major > 5;
        }

        public static String GetVaultKeyUUID()
        {
            String key_id = null;
            String user_folder = String.Empty;

            // The password file sits under the local application data folder on major version 6
            // and later, and under the roaming one before that.
            if (IsWindowsVista())
            {
                user_folder = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            }
            else
            {
                user_folder = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            }

            user_folder += @"\Wave Systems Corp\Secure Storage Manager\Passwords.xml";
            // A missing file yields null, which IsCurrentUserVaultKey treats as no match and
            // IsOtherVaultKey treats as another user's key.
            if (!File.Exists(user_folder))
            {
                // Possible that hardened mode not initialized for user yet.
                return null;
            }
            bool bRead = false;
            XmlReader r = null;
            try
            {
                r = new XmlTextReader(user_folder);
                // Moves to the root element and steps past it, then walks nodes in document order
                // to the first one named KeyUUID and returns its text; a KeyUUID element at any
                // depth counts.
                r.MoveToContent();
                r.Read();
                while (!r.EOF)
                {
                    if (r.Name == "KeyUUID")
                    {
                        bRead = true;
                        key_id = r.ReadElementString("KeyUUID");
                        break;
                    }
                    r.Read();
                }
                r.Close();

            }
            catch
            {
                r.Close();
                return null;
            }
            // With no KeyUUID element the result is null, the same as for a missing or unreadable
            // file.
            if (!bRead)
            {
                return null;
            }
            return key_id;
        }

        public static bool IsCurrentUserVaultKey(String uuid)
        {
            //Check if key GUID is a root GUID like, in which case do the next check...
            //Check if in <USER>\..\Passwords.xml there is a key's GUID
            if (uuid.StartsWith("00000000-0000-0000"))
            {
                // Only UUIDs with the all-zero prefix are checked, and the file is read again on
                // every call. Example: if the file's KeyUUID equals the given UUID apart from
                // letter case, the ignore-case compare returns 0 and the result is true.
                String key_id = Archiver.GetVaultKeyUUID();
                if (key_id == null)
                {
                    return false;
                }
                if (String.Compare(key_id, uuid, true) == 0)
                {
                    // This is current user's vault key
                    return true;
                }
            }
            return false;
        }

        public static bool IsOtherVaultKey(String uuid)
        {
            //Check if key GUID is a root GUID like, in which case do the next check...
            //Check if in <USER>\..\Passwords.xml there is a key's GUID
            if (uuid.StartsWith("00000000-0000-0000"))
            {
                // Any prefixed UUID that is not this user's recorded vault key counts as
                // another's, including when the file or its KeyUUID is missing; a UUID without the
                // prefix never does. UpdateLocalKeyList calls this for each local key, so the file
                // is read once per prefixed key.
                String key_id = Archiver.GetVaultKeyUUID();
                if (key_id == null)
                {
                    return true;
                }
                if (String.Compare(key_id, uuid, true) == 0)
                {
                    // This is current user's vault key
                    return false;
                }
                return true;
            }
            return false;
        }

        public void Init(IAccount account)
        {
            // Builds everything the operations rely on: the manager, empty lists, a default status
            // handler, the service, the location, the UI culture and the resource manager. It then
            // loads the archive list and claims the static callback. Running it again discards
            // every earlier list.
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
                    // A remote account is tried first; any failure there is swallowed and leaves
                    // service null, so creation falls through to the local-account path below.
                    RemoteAccount ra = account as RemoteAccount;
                    if (ra != null)
                    {
                        service = sf.CreateService(ra);
                    }
                }
                catch (Exception)
                {
                    // It might be that service is local but creds applied from settings
                }
                if (service == null)
                {
                    // When account is not a LocalAccount the cast yields null, and that null is
                    // what CreateService receives.
                    LocalAccount la = account as LocalAccount;
                    service = sf.CreateService(la);
                }
            }
            catch (COMException e)
            {
                // COM failures from service creation surface as a plain Exception that carries the
                // Error text; other exceptions pass through.
                String err = new Error(e).ToString();
                throw new Exception(err);
            }
            catch (Exception e)
            {
                throw e;
            }
            service_uri = account.Location.ToString();

            // The UI culture is rebuilt from the name of the current formatting culture, so LocRM
            // strings follow the regional setting. Culture is per thread, so each operation
            // repeats this on its own thread.
            System.Threading.Thread.CurrentThread.CurrentUICulture = new CultureInfo(CultureInfo.CurrentCulture.Name);
            LocRM = new ResourceManager("Wave.KTM.Resource1", this.GetType().Assembly);

            // Loads archives and remoteKeys so that IsNeeded and the restore paths have a sorted
            // remote list from the start; a service failure here makes Init, and so the
            // constructor, throw.
            UpdateRemoteKeyList();

            lock (syncCallback)
            {
                callback = new TimerCallback(archiveCallback);
            }
        }

        public String getServiceURI()
        {
            String tpath = "file:///";
            String servURI = this.service_uri.Replace(tpath, "");
            tpath = "file:";
            servURI = servURI.Replace(tpath, "");
            return servURI;
        }

        public Archiver(Account account)
        {
            // A null account fails at construction with ArchiverNotConfiguredException instead of
            // failing later in Init.
            if (account == null)
            {
                throw new ArchiverNotConfiguredException();
            }
            Init(account);
        }

        /// <summary>
        /// Uses the collection's Default account, so a null Default ends in
        /// ArchiverNotConfiguredException.
        /// </summary>
        public Archiver(AccountCollection accounts)
            : this(accounts.Default)
        {
        }

        public IAccount Account
        {
            set
            {
                // Each assignment runs a full Init, which reconnects to the service and resets the
                // lists, the status handler and the static callback.
                account = value;
                Init(account);
            }
        }

        public System.Windows.Forms.IWin32Window Owner
        {
            set
            {
                ownerWindow = value;
            }
        }

        public static void doArchive(object state)
        {
            // Static entry point shaped as a TimerCallback. It does nothing until some instance
            // has run Init; otherwise it runs AutoArchive of the latest instance while holding
            // syncCallback, so a second call waits for the first to finish.
            lock (syncCallback)
            {
                if (callback != null)
                {
                    callback(state);
                }
            }
        }
        private void archiveCallback(Object state)
        {
            // This runs on whichever thread called doArchive, so the UI culture is set again on
            // that thread before AutoArchive loads status strings.
            Thread.CurrentThread.CurrentUICulture = new CultureInfo(CultureInfo.CurrentCulture.Name);
            AutoArchive();
        }

        public IStatusHandler StatusHandler
        {
            set
            {
                sHandler = value;
            }

            get
            {
                return sHandler;
            }
        }

        public bool InteractiveDelete
        {
            get
            {
                return interactive_delete;
            }
            set
            {
                interactive_delete = value;
            }
        }

        public void Restore()
        {
            lock (synchronizeVariable)
            {
                // Holds the operation lock for the whole restore. The wrapper is closed in
                // finally, which matters because RestoreKeys throws for every outcome except all
                // attempted keys succeeding.
                m_pbw = new ProgressBarFormWrapper(ProgressBarFormWrapper.OperationType.Restoring, getServiceURI(), 1);

                m_pbw.Open();
                try
                {
                    Thread.CurrentThread.CurrentUICulture = new CultureInfo(CultureInfo.CurrentCulture.Name);
                    sHandler.SetStatus(LocRM.GetString("resstrGetKeyList"));
                    UpdateRemoteKeyList();
                    UpdateLocalKeyList();
                    // With RestoreAll true every archived key is installed again, even one already
                    // present, so existing keys go through InstallPackage's replace handling.
                    RestoreKeys(remoteKeys, localKeys, true);
                }
                catch (Exception)
                {
                    throw;
                }
                finally
                {
                    m_pbw.Close();
                }
            }
        }

        public void RoamingRestore()
        {
            lock (synchronizeVariable)
            {
                m_pbw = new ProgressBarFormWrapper(ProgressBarFormWrapper.OperationType.Restoring, getServiceURI(), 1);

                m_pbw.Open();
                try
                {
                    Thread.CurrentThread.CurrentUICulture = new CultureInfo(CultureInfo.CurrentCulture.Name);
                    sHandler.SetStatus(LocRM.GetString("resstrGetKeyList"));
                    UpdateRemoteKeyList();
                    UpdateLocalKeyList();
                    // With RestoreAll false only archived UUIDs missing from the sorted localKeys
                    // are installed.
                    RestoreKeys(remoteKeys, localKeys, false);
                }
                catch (Exception)
                {
                    throw;
                }
                finally
                {
                    m_pbw.Close();
                }
            }
        }

        public void Synchronize()
        {
            lock (synchronizeVariable)
            {
                Thread.CurrentThread.CurrentUICulture = new CultureInfo(CultureInfo.CurrentCulture.Name);
                sHandler.SetStatus(LocRM.GetString("resstrGetKeyList"));
                // Order: upload the archivable keys, install archived keys missing here, then
                // reload the remote list from the service. RestoreKeys throws when there was
                // nothing to restore, and in that case the final reload is skipped.
                UpdateRemoteKeyList();
                UpdateLocalKeyList();
                UploadKeys(localKeys, remoteKeys);
                RestoreKeys(remoteKeys, localKeys, false);
                UpdateRemoteKeyList();
            }
        }

        public void Reconfig(AccountCollection accounts)
        {
            // Switches to the collection's Default account without rebuilding the lists or the
            // callback, so Init must already have run. Unlike Init, it creates the service
            // straight from the account with no fallback.
            Account act = accounts.Default;
            ServiceFactory sf = new ServiceFactory();

            service = sf.CreateService(act);
            account = act;
            service_pubkey = act.PubKey;
            service_uri = act.Location.ToString();
            UpdateRemoteKeyList();
        }

        public void Delete(Guid id)
        {
            // The DeleteMP result is ignored here and the cached lists are not reloaded.
            service.DeleteMP(id.ToString());
        }

        public void Delete(MigrationPackageGenerator.MigrationPackage m)
        {
            // A non-negative result counts as success and reloads the cached lists, which replaces
            // the contents of archives; DeleteRemotePackage depends on stopping its scan right
            // after this call.
            int rv = service.DeleteMP(m.PackageID.ToString());

            if (rv >= 0)
            {
                UpdateRemoteKeyList();
            }
            else
            {
                String err;
                // Known result codes map to specific messages; any other negative value gets the
                // generic delete-failure message.
                if (rv == unchecked((int)E_NOT_ENOUGH_PIVELEGE))
                {
                    err = LocRM.GetString("resstrOpAccessDenied");
                }
                else if (rv == unchecked((int)E_INVALID_MP))
                {
                    err = LocRM.GetString("resstrInvalidMigrationPackage");
                }
                else if (rv == unchecked((int)E_NOT_FOUND_MP))
                {
                    err = LocRM.GetString("resstrMigrationPackageNotFound");
                }
                else
                {
                    err = LocRM.GetString("resstrErrDelKey");
                }
                throw new Exception(err);
            }
        }

        /// <summary>
        /// Set by UpdateLocalKeyList when some archivable local key has no UUID in remoteKeys as
        /// last loaded. IsNeeded does not reload the remote list, so the answer is only as current
        /// as the last remote refresh.
        /// </summary>
        bool m_neededArchive = false;
        public bool IsNeeded()
        {
            try
            {
                // Any failure while refreshing is ignored, and the flag keeps whatever value the
                // refresh had reached.
                lock (synchronizeVariable)
                {
                    UpdateLocalKeyList();
                }
            }
            catch (Exception)
            {
            }
            return m_neededArchive;
        }

        /// <summary>
        /// Starts true. UpdateLocalKeyList clears it when it meets an archivable local key, and
        /// nothing in the class sets it back to true.
        /// </summary>
        bool m_emptyArchive = true;
        public bool IsEmpty()
        {
            try
            {
                lock (synchronizeVariable)
                {
                    UpdateLocalKeyList();
                }
            }
            catch (COMException e)
            {
                // A COMException escapes UpdateLocalKeyList only from GetTrustedKeyCollection,
                // which runs outside its try. This one code becomes the localized TPM-locked
                // message; every other failure is ignored.
                if (e.ErrorCode == -2144860157)
                {
                    throw new Exception(LocRM.GetString("resstrTpmLocked"));
                }
            }
            catch (Exception)
            {
            }
            return m_emptyArchive;
        }

        public void Archive(Guid uuid)
        {
            throw new Exception(LocRM.GetString("resstrNotYetImpl"));
        }

        public bool Archive(String uuid, String label)
        {
            bool uploaded;
            lock (synchronizeVariable)
            {
                // The local list is refreshed first because UploadKey looks the UUID up only in
                // m_LocalMigratableKeys. The wrapper is disposed as soon as the upload ends,
                // before the remote list is reloaded.
                using (ProgressBarFormWrapper doneOperation = new ProgressBarFormWrapper(ProgressBarFormWrapper.OperationType.Archiving, getServiceURI(), 1))
                {
                    doneOperation.Open();
                    UpdateLocalKeyList();
                    uploaded = UploadKey(uuid, label);
                }
                // Reloads archives from the service so that it holds the new package and no longer
                // holds the replaced one.
                UpdateRemoteKeyList();
            }
            return uploaded;
        }

        /// <summary>
        /// Archives the local migratable key with this UUID under its label; false when there is
        /// no such key.
        /// </summary>
        public bool ArchiveKey(String uuid)
        {
            // Entering the same lock again inside Archive works because Monitor locks are
            // reentrant on the owning thread. The short-circuit && skips Archive when no
            // archivable key matches, so an unknown UUID returns false without uploading.
            lock (synchronizeVariable)
            {
                UpdateLocalKeyList();
                CTrustedKey key = m_LocalMigratableKeys.Find(delegate(CTrustedKey x) { return String.Compare(x.UUID, uuid, true) == 0; });
                return key != null && Archive(key.UUID, MakeLabel(key));
            }
        }

        public void Archive(CTrustedKey key)
        {
            throw new Exception(LocRM.GetString("resstrNotYetImpl"));
        }

               private bool UpdateRemoteKeyList()
               {
                   // Rebuilds both remote views from scratch; if QueryMPList throws after this
                   // point, both stay empty.
                   remoteKeys.Clear();
                   archives.Clear();
                   
                   MigrationPackageGenerator.MigrationPackageCollection packages;
                   service.QueryMPList(100, out packages);
                   foreach (MigrationPackageGenerator.MigrationPackage p in packages)
                   {

                       MigrationPackageGenerator.KeyDescriptor KeyDesc = p.MigratingKey;
                       String u = KeyDesc.UUID.ToString();
                       // UUIDs are upper-cased so that remoteKeys has a single letter case. Local
                       // UUIDs keep their case, which is why every search across the two lists
                       // uses a CaseInsensitiveComparer.
                       remoteKeys.Add(u.ToUpper());
                       archives.Add(p);
                   }
                   // Sorting lets UpdateLocalKeyList, AutoUploadKeys and RestoreKeys use
                   // BinarySearch on remoteKeys; archives keeps its original order.
                   remoteKeys.Sort();
                   return true;
               }

        // NOTE: UpdateLocalKeyList and the RemoteKeyList  must use the same kind of strings
        private bool UpdateLocalKeyList()
        {
            // Fetched outside the try, so a failure to get the collection reaches the caller. A
            // failure during enumeration is swallowed instead, leaving the lists partly filled and
            // localKeys unsorted.
            ITrustedKeyCollection keycoll = mm.GetTrustedKeyCollection();
            try
            {
                m_LocalMigratableKeys.Clear();
                m_AllLocalKeys.Clear();
                localKeys.Clear();
                // Reset on each refresh; m_emptyArchive is not reset here.
                m_neededArchive = false;
                ITrustedKeyEnum keys = keycoll.Enum();
                int max = keycoll.Count;
                CaseInsensitiveComparer comparer = new CaseInsensitiveComparer();
                // Takes exactly Count items from the enumerator instead of reading until it runs
                // out.
                for (int i = 0; i < max; i++)
                {
                    ITrustedKey export = keys.Next();
                    String id = export.UUID;
                    localKeys.Add(id);
                    m_AllLocalKeys.Add(export as CTrustedKey);

                    // Archivable means: migratable, not the usrUUID key, not a child of it, and
                    // not another user's vault key. Example: a migratable key whose ParentUuid
                    // equals usrUUID in any letter case is listed in localKeys and m_AllLocalKeys
                    // but left out of m_LocalMigratableKeys.
                    if (export.IsMigratable && String.Compare(id, usrUUID, true) != 0 && String.Compare(export.ParentUuid, usrUUID, true) != 0 && !IsOtherVaultKey(id))
                    {
                        m_LocalMigratableKeys.Add(export as CTrustedKey);
                        m_emptyArchive = false;
                        // After the first missing key is found, the remaining searches are
                        // skipped. The search needs remoteKeys sorted, which is how
                        // UpdateRemoteKeyList leaves it.
                        if (!m_neededArchive)
                        {
                            if (remoteKeys.BinarySearch(id, comparer) < 0)
                            {
                                m_neededArchive = true;
                            }
                        }
                    }
                }
                // Sorted for the case-insensitive BinarySearch in RestoreKeys.
                localKeys.Sort();
            }
            catch (Exception)
            {
            }

            // Always returns true; callers see enumeration problems only as shorter lists.
            return true;
        }

        private bool UploadKey(String uuid, String label)
        {
            // Find returns null when uuid is not among the filtered keys, and nothing is uploaded.
            CTrustedKey export = m_LocalMigratableKeys.Find(delegate(CTrustedKey x) { return String.Compare(x.UUID, uuid, true) == 0; });
            if (export == null)
            {
                return false;
            }
            // Repeats the archive filter, this time comparing with usrUUID through case-sensitive
            // CompareTo. A key that fails it returns false without contacting the manager.
            if (export.IsMigratable && export.UUID.CompareTo(usrUUID) != 0 && export.ParentUuid.CompareTo(Archiver.usrUUID) != 0 && !(Archiver.IsOtherVaultKey(export.UUID)))
            {
                // Chooses the migration ticket whose public key string equals the account's and
                // makes it current on the manager before exporting. The no-ticket exception is
                // thrown outside the try below, so it reaches callers unwrapped.
                IMigrationTicketCollection tc = mm.GetMigrationTicketCollection();
                IMigrationTicketEnum te = tc.Enum();

                bool found_ticket = false;
                for (int i = 0; i < tc.Count; i++)
                {
                    CMigrationTicket ct = te.Next();
                    String publickey = ct.PublicKey;
                    if (account.PubKey.Equals(publickey))
                    {
                        mm.SetMigrationTicket(ct);
                        found_ticket = true;
                        break;
                    }
                }
                if (!found_ticket)
                {
                    throw new Exception(LocRM.GetString("resstrNoMigTicket"));
                }

                try
                {
                    String msg = LocRM.GetString("resstrArchivingKeyBubbleMsg") + label;

                    sHandler.SetStatus(msg);

                    // The export package is regenerated from the key in m_LocalMigratableKeys,
                    // matched by UUID ignoring case. If the uuid is not in that list,
                    // Find returns null.
                    CTrustedKey temp = m_LocalMigratableKeys.Find(delegate(CTrustedKey x) { return String.Compare(x.UUID, uuid, true) == 0; });
                    // Exports the key under the given label, with 0 as the third argument; the
                    // package's XML text is what UploadMP sends.
                    IMigrationPackage export_package = mm.ExportMigrationPackage2(temp, label, 0);
                    String blob = export_package.XmlBlob;
                    int blob_len = blob.Length;

                    // A positive result is treated as user cancellation, a negative one as failure
                    // and zero as success. The one-second pauses follow the upload and the delete
                    // of the old package.
                    int rv = service.UploadMP(blob);
                    Thread.Sleep(1000);
                    if (rv > 0)
                    {
                        // Caught by the first handler below and rethrown as a plain Exception
                        // whose message is the resstrPswdCancelled text, which UploadKeys matches
                        // to stop its loop.
                        throw new ArchiveCancelledException();
                    }
                    else if (rv < 0)
                    {
                        String err;
                        if (rv == unchecked((int)E_NOT_ENOUGH_PIVELEGE))
                        {
                            err = LocRM.GetString("resstrOpAccessDenied");
                        }
                        else if (rv == unchecked((int)E_INVALID_MP))
                        {
                            err = LocRM.GetString("resstrInvalidMigrationPackage");
                        }
                        else if (rv == unchecked((int)E_NOT_FOUND_MP))
                        {
                            err = LocRM.GetString("resstrMigrationPackageNotFound");
                        }
                        else
                        {
                            err = LocRM.GetString("resstrErrUploadingKey");
                        }
                        // The general handler below catches this, so the caller sees
                        // resstrErrArchiveKey followed by the specific text; an unmatched negative
                        // code, for example, gives resstrErrArchiveKey then resstrErrUploadingKey.
                        throw new Exception(err);
                    }
                    else
                    {
                        // Appended without sorting. When DeleteRemotePackage finds an archive for
                        // this UUID and the delete succeeds, remoteKeys is reloaded from the
                        // service and this entry is replaced by the fresh list.
                        remoteKeys.Add(uuid);
                        // Any existing archive for this UUID is deleted only once the new package
                        // is uploaded, so a failed upload leaves the old archive in place.
                        DeleteRemotePackage(uuid);
                        Thread.Sleep(1000);
                    }
                }
                catch (ArchiveCancelledException)
                {
                    throw new Exception(LocRM.GetString("resstrPswdCancelled"));
                }
                catch (COMException e)
                {
                    String ret;
                    // Two COM codes map to the exact messages UploadKeys compares against to leave
                    // its loop; all other codes get the resstrErrArchiveKey prefix.
                    if (e.ErrorCode == E_PWDVAULT_USER_CANCELLED)
                    {
                        ret = LocRM.GetString("resstrPswdCancelled");
                    }
                    else if (e.ErrorCode == -2147220979)
                    {
                        ret = LocRM.GetString("resstrErrKTMAccessArchiveLoc");
                    }
                    else
                    {
                        ret = LocRM.GetString("resstrErrArchiveKey") + new Error(e).ToString();
                    }
                    throw new Exception(ret);
                }
                catch (Exception e)
                {
                    // Wraps every other failure with the resstrErrArchiveKey prefix, including a
                    // failed delete of the old package.
                    String ret = LocRM.GetString("resstrErrArchiveKey") + e.Message;
                    throw new Exception(ret);
                }
                return true;
            }
            // Reached only when the repeated filter rejects the key.
            return false;
        }

        private bool CheckIfRemotePackageHasCert(String uuid)
        {
            bool found = false;
            // Looks only at the first package whose key UUID matches ignoring case, and stops
            // there. The result is true only if that package lists at least one certificate hash;
            // it is false when no package matches.
            foreach (MigrationPackageGenerator.MigrationPackage p in archives)
            {

                MigrationPackageGenerator.KeyDescriptor KeyDesc = p.MigratingKey;
                String u = KeyDesc.UUID.ToString();
                if (String.Compare(uuid, u, true) == 0)
                {
                    ArrayList certs = p.GetCertHashes();
                    if (certs.Count > 0)
                    {
                        found = true;
                    }
                    break;
                }
            }
            return found;
        }

        private bool IsVaultCacheEnabled()
        {
            SimplePolicyManager policyManager = new SimplePolicyManager();
            bool cachingEnabled = false;

            try
            {
                // Any failure reading the policy value, such as a missing value or one that is not
                // a bool, gives false.
                cachingEnabled = (bool)policyManager.GetValue("Embassy Security Center", "Enable Password Caching");
            }
            catch
            {
                cachingEnabled = false;
            }
            return cachingEnabled;
        }

        private bool IsRemotePackageEncrypted(String uuid)
        {
            // UUIDs with the all-zero prefix report false without a scan; otherwise the first
            // matching package decides, and no match gives false.
            if (uuid.StartsWith("00000000-0000-0000"))
            {
                return false;
            }
            foreach (MigrationPackageGenerator.MigrationPackage p in archives)
            {

                MigrationPackageGenerator.KeyDescriptor KeyDesc = p.MigratingKey;
                String u = KeyDesc.UUID.ToString();
                if (String.Compare(uuid, u, true) == 0)
                {
                    return p.IsKeyEncrypted;
                }
            }
            return false;
        }

        private void DeleteRemotePackage(String uuid)
        {
            foreach (MigrationPackageGenerator.MigrationPackage p in archives)
            {
                MigrationPackageGenerator.KeyDescriptor KeyDesc = p.MigratingKey;
                String u = KeyDesc.UUID.ToString();
                if (String.Compare(uuid, u, true) == 0)
                {
                    // A successful Delete reloads archives, so the enumeration must end here;
                    // going on would step through an ArrayList changed during foreach and throw
                    // InvalidOperationException. Only the first package with a matching UUID is
                    // deleted.
                    Delete(p);
                    break;
                }
            }
        }

        private String MakeLabel(ITrustedKey export)
        {
            String label;
            // Builds FriendlyName followed by a usage phrase in parentheses: a storage key named
            // Mail gives Mail, then an opening parenthesis, the storage word, a space, the key
            // word and a closing parenthesis. The words come from LocRM, so one key yields
            // different labels under different UI cultures. The clash checks compare these labels
            // with archived descriptions.
            label = export.FriendlyName + " (";
            switch (export.KeyUsage)
            {
                case TK_KEY_USAGE.TK_KU_STORAGE:
                    label = label + LocRM.GetString("resstrStorage") + " " + LocRM.GetString("resstrKey") + ")";
                    break;
                case TK_KEY_USAGE.TK_KU_BINDING:
                    label = label + LocRM.GetString("resstrBinding") + " " + LocRM.GetString("resstrKey") + ")";
                    break;
                case TK_KEY_USAGE.TK_KU_SIGNING:
                    label = label + LocRM.GetString("resstrSigning") + " " + LocRM.GetString("resstrKey") + ")";
                    break;
                case TK_KEY_USAGE.TK_KU_ENCRYPT_SIGN:
                    label = label + LocRM.GetString("resstrBinding") + "/" + LocRM.GetString("resstrSigning") + " " + LocRM.GetString("resstrKey") + ")";
                    break;
                case TK_KEY_USAGE.TK_KU_LEGACY:
                    label = label + LocRM.GetString("resstrEphemeral") + " " + LocRM.GetString("resstrKey") + ")";
                    break;
                case TK_KEY_USAGE.TK_KU_IDENTITY:
                    label = label + LocRM.GetString("resstrIdentity") + " " + LocRM.GetString("resstrKey") + ")";
                    break;
                default:
                    label = label + LocRM.GetString("resstrKey") + ")";
                    break;
            }
            return label;
        }

        private bool UploadKeys(ArrayList localKeyList, ArrayList remote)
        {
            // With no archivable keys the method only reports resstrNoKeysToArchive and does not
            // throw.
            if (m_LocalMigratableKeys.Count > 0)
            {
                // Same ticket selection as UploadKey, done once before the loop so that a missing
                // ticket stops the batch before any upload.
                IMigrationTicketCollection tc = mm.GetMigrationTicketCollection();
                IMigrationTicketEnum te = tc.Enum();

                bool found_ticket = false;
                for (int i = 0; i < tc.Count; i++)
                {
                    CMigrationTicket ct = te.Next();
                    String publickey = ct.PublicKey;
                    if (account.PubKey.Equals(publickey))
                    {
                        mm.SetMigrationTicket(ct);
                        found_ticket = true;
                        break;
                    }
                }
                if (!found_ticket)
                {
                    throw new Exception(LocRM.GetString("resstrNoMigTicket"));
                }


                // Refuses the whole batch when an archivable key has the same friendly name and
                // label as an archived package that belongs to another UUID. Example: local key X
                // named Mail and an archive of key Y carrying Mail's storage-key label stop the
                // upload with resstrErrKeyExists and that label in quotes. Both loops break at
                // once, so lbl keeps the clashing label.
                bool alreadyExists = false;
                String lbl = String.Empty;
                foreach (CTrustedKey tk in m_LocalMigratableKeys)
                {
                    foreach (MigrationPackageGenerator.MigrationPackage p in archives)
                    {
                        MigrationPackageGenerator.KeyDescriptor KeyDesc = p.MigratingKey;
                        lbl = MakeLabel(tk);

                        if (tk.FriendlyName == KeyDesc.FriendlyName && lbl == KeyDesc.Description)
                        {
                            // The local UUID is compared with the archived UUID ignoring case.
                            if (String.Compare(tk.UUID, KeyDesc.UUID.ToString(), true) != 0)
                            {
                                alreadyExists = true;
                                break;
                            }
                        }
                    }
                    if (alreadyExists == true)
                    {
                        break;
                    }
                }
                if (alreadyExists == true)
                {
                    // Raised as a COMException with a fixed error code and the message, not as a
                    // plain Exception.
                    throw new COMException(LocRM.GetString("resstrErrKeyExists") + " '" + lbl + "'", -2147220723);
                }

                int successful = 0;
                int errors = 0;
                bool bCancelled = false;
                bool bAccessDenied = false;
                

                // The count is fixed before the loop, and each key waits one second before its
                // upload.
                for(int j=0, count = m_LocalMigratableKeys.Count; j < count; ++j)
                { //foreach keys in local store
                    bool bSleep = true;
                    if (bSleep)
                    {
                        bSleep = false;
                        Thread.Sleep(1000);
                    }

                    String label = MakeLabel(m_LocalMigratableKeys[j]);
                    try
                    {
                        // When UploadKey returns false, the key is counted as neither a success
                        // nor an error.
                        if (UploadKey(m_LocalMigratableKeys[j].UUID, label))
                        {
                            remote.Add(m_LocalMigratableKeys[j].UUID);
                            successful++;
                        }
                    }
                    catch (Exception e)
                    {
                        errors++;
                        // Matching on message text ties this loop to the exact strings UploadKey
                        // throws. Cancellation or access denied stops the batch; any other failure
                        // is counted and the loop goes on.
                        if (e.Message == LocRM.GetString("resstrPswdCancelled"))
                        {
                            bCancelled = true;
                            break;
                        }
                        if (e.Message == LocRM.GetString("resstrErrKTMAccessArchiveLoc"))
                        {
                            bAccessDenied = true;
                            break;
                        }
                    }
                    // m_pbw is whatever wrapper the last operation stored; it advances once for
                    // each key that did not break the loop.
                    if (m_pbw != null)
                    {
                        m_pbw.NextKey();
                    }
                }
                    // Example: with three keys, two uploaded and one failed, the success line with
                    // 2 and the failure line with 1 are joined by a line break. Zero successes
                    // with zero errors also produce the mixed message.
                    if (bCancelled)
                    {
                        sHandler.SetStatus(LocRM.GetString("resstrPswdCancelled"));
                    }
                    else if (bAccessDenied)
                    {
                        sHandler.SetStatus(LocRM.GetString("resstrErrKTMAccessArchiveLoc"));
                    }
                    else if (successful > 0 && errors == 0)
                    {
                        sHandler.SetStatus(LocRM.GetString("resstrSucArchived") + successful + " " + LocRM.GetString("resstrKeys"));
                    }
                    else
                    {
                        String good = LocRM.GetString("resstrSucArchived") + successful + " " + LocRM.GetString("resstrKeys") + "\r\n";
                        String bad = LocRM.GetString("resstrFailToArchive") + errors + " " + LocRM.GetString("resstrKeys");
                        sHandler.SetStatus(good + bad);
                    }
                    // Sorted again because uploads were appended at the end, and later
                    // BinarySearch calls need the list in order.
                    remote.Sort();
                }
            else
            {
                sHandler.SetStatus(LocRM.GetString("resstrNoKeysToArchive"));
            }
            return true;
        }

        private bool AutoUploadKeys(ArrayList localKeyList, ArrayList remote)
        {
            // Picks the keys to send: keys with no archive, plus archived keys that now carry a
            // certificate while their archived package lists no certificate hash. Example:
            // unarchived A is sent; archived B with no local certificate is skipped; archived C
            // without hashes but with a local certificate is sent again, and UploadKey then
            // deletes the first archived package with C's UUID.
            ArrayList newKeys = new ArrayList();

            CaseInsensitiveComparer comparer = new CaseInsensitiveComparer();
            foreach (MigrationManager.CTrustedKey tk in m_LocalMigratableKeys)
            {
                // remote must be sorted for this case-insensitive BinarySearch.
                int t = remote.BinarySearch(tk.UUID, comparer);
                if (t >= 0)
                {
                    String cert = tk.Certificate;
                    if (cert != null)
                    {
                        bool found = CheckIfRemotePackageHasCert(tk.UUID);
                        if (!found)
                        {
                            newKeys.Add(tk.UUID);
                        }
                    }
                }
                else
                {
                    newKeys.Add(tk.UUID);
                }
            }
            if (newKeys.Count > 0)
            {
                IMigrationTicketCollection tc = mm.GetMigrationTicketCollection();
                IMigrationTicketEnum te = tc.Enum();

                bool found_ticket = false;
                for (int i = 0; i < tc.Count; i++)
                {
                    CMigrationTicket ct = te.Next();
                    String publickey = ct.PublicKey;
                    if (account.PubKey.Equals(publickey))
                    {
                        mm.SetMigrationTicket(ct);
                        found_ticket = true;
                        break;
                    }
                }
                // Same ticket lookup as UploadKeys, run only when there is something to send.
                if (!found_ticket)
                {
                    throw new Exception(LocRM.GetString("resstrNoMigTicket"));
                }

                // Same label clash check as UploadKeys, but it fails with a plain Exception made
                // of resstrErrUploadMigPkg and the label.
                bool alreadyExists = false;
                String lbl = String.Empty;
                foreach (String key in newKeys)
                {
                    foreach (MigrationPackageGenerator.MigrationPackage p in archives)
                    {
                        MigrationPackageGenerator.KeyDescriptor KeyDesc = p.MigratingKey;
                        // An exact, case-sensitive match is enough because every entry in newKeys
                        // was copied from a key in this same list.
                        CTrustedKey temp = m_LocalMigratableKeys.Find(delegate(CTrustedKey tk) { return tk.UUID == key; });
                        lbl = MakeLabel(temp);
                        if (temp.FriendlyName == KeyDesc.FriendlyName && lbl == KeyDesc.Description)
                        {
                            if (String.Compare(key, KeyDesc.UUID.ToString(), true) != 0)
                            {
                                alreadyExists = true;
                                break;
                            }
                        }
                    }
                    if (alreadyExists == true)
                    {
                        break;
                    }
                }
                if (alreadyExists == true)
                {
                    throw new Exception(LocRM.GetString("resstrErrUploadMigPkg") + " " + lbl);
                }

                int successful = 0;
                foreach (String key in newKeys)
                {
                    CTrustedKey temp = m_LocalMigratableKeys.Find(delegate(CTrustedKey tk) { return tk.UUID == key; });
                    String label = MakeLabel(temp);
                    try
                    {
                        // Any failure is rethrown at once, so later keys are not tried and the
                        // status line and sort below are skipped.
                        if (UploadKey(key, label))
                        {
                            remote.Add(key);
                            successful++;
                        }
                    }
                    catch (Exception)
                    {
                        throw;
                    }
                }

                sHandler.SetStatus(LocRM.GetString("resstrSucArchived") + successful + " " + LocRM.GetString("resstrKeys"));
                remote.Sort();
            }
            else
            {
                sHandler.SetStatus(LocRM.GetString("resstrNoKeysToArchive"));
            }
            return true;
        }

        private String DownloadPackage(Service service, MigrationPackageGenerator.MigrationPackage package, CTrustedKey parent)
        {
            String key = null;

            // The service receives the parent key's base64 public key along with the package ID.
            // Reading that key can fail with COM codes that map to specific library exceptions;
            // any other code becomes ArchiverLibraryUnknownException.
            try
            {
                key = parent.B64ASN1EncodedPublicKey;
            }
            catch (COMException e)
            {
                if (e.ErrorCode == -2147219980)
                {
                    throw new ArchiverLibraryPlatformNotInitializedException();
                                }
                else if (e.ErrorCode == -2144860157)
                {
                    throw new ArchiverLibraryDefendLockRunningException();
                }
                else
                {
                    throw new ArchiverLibraryUnknownException();
                }
            }

            String packageXml;
            int rv;
            try
            {
                // COM failures from the download split three ways: one code becomes
                // ArchiveCancelledException, which RestoreKeys turns into
                // resstrErrKeyWasNotRestored; another is rethrown unchanged; the rest get
                // resstrErrDownloadKey plus the Error text.
                rv = service.DownloadMP(package.PackageID.ToString(), key, out packageXml);
            }
            catch (COMException e)
            {
                if (e.ErrorCode == -2147220989)
                {
                    throw new ArchiveCancelledException();
                }
                else if (e.ErrorCode == -2147220992)
                {
                    throw e;
                }
                else
                {
                    throw new Exception(LocRM.GetString("resstrErrDownloadKey") + " " + new Error(e).ToString());
                }
            }
            catch (Exception e)
            {
                throw e;
            }
            // Negative results map to the same messages as the upload and delete paths; zero or
            // positive results return the XML.
            if (rv < 0)
            {
                String err;
                if (rv == unchecked((int)E_NOT_ENOUGH_PIVELEGE))
                {
                    err = LocRM.GetString("resstrOpAccessDenied");
                }
                else if (rv == unchecked((int)E_INVALID_MP))
                {
                    err = LocRM.GetString("resstrInvalidMigrationPackage");
                }
                else if (rv == unchecked((int)E_NOT_FOUND_MP))
                {
                    err = LocRM.GetString("resstrMigrationPackageNotFound");
                }
                else
                {
                    err = LocRM.GetString("resstrErrDownloadKey");
                }
                    throw new Exception(err);
                                }
                return packageXml;
            }

        private String DownloadPackageAIK(Service service, MigrationPackageGenerator.MigrationPackage package, CTrustedKey parent)
        {
            ITrustedKey pk = null;

            CMigrationPackageRequest mpr = new CMigrationPackageRequest();
            String request_blob;
            String request_file1;
            // Identity-key mode needs two things: the current user's personal store must hold a
            // certificate from a fixed issuer name that passes validation (validOnly is true), and
            // a local key must carry that same certificate.
            X509Store CAcerts = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            CAcerts.Open(OpenFlags.ReadOnly);

            if (CAcerts.Certificates.Count == 0)
            {
                throw new Exception(LocRM.GetString("resstrNoIdCred"));
            }
            X509Certificate2Collection cert_collection = CAcerts.Certificates.Find(X509FindType.FindByIssuerName, "ArbiTrust Enterprise CA", true);
            if (cert_collection.Count == 0)
            {
                throw new Exception(LocRM.GetString("resstrNoIdCred"));
            }
            X509Certificate2 inCert2 = cert_collection[0];

            // FindAIK matches by thumbprint against the certificates of all local keys. With no
            // match, a message box is shown, using right-to-left reading for right-to-left UI
            // cultures, and then an exception is thrown.
            pk = FindAIK(inCert2);

            if (pk == null)
            {
                int iRtl = CultureInfo.CurrentUICulture.TextInfo.IsRightToLeft ? (int)MessageBoxOptions.RtlReading : 0;
                MessageBox.Show(ownerWindow, LocRM.GetString("resstrNoKeyInTPM"), "", MessageBoxButtons.OK, MessageBoxIcon.None, MessageBoxDefaultButton.Button1, (MessageBoxOptions)iRtl);
                throw new Exception(LocRM.GetString("resstrNoKeyForCert"));
            }

            // The store is searched a second time for the certificate actually sent, which is
            // exported as DER and base64 encoded; its key is then looked up again.
            String parent_public_key = parent.B64ASN1EncodedPublicKey;
            X509Certificate2Collection id_certs = CAcerts.Certificates;
            X509Certificate2Collection collection = id_certs.Find(X509FindType.FindByIssuerName, "ArbiTrust Enterprise CA", true);

            if (collection.Count == 0)
            {
                throw new Exception(LocRM.GetString("resstrNoIdCred"));
            }
            X509Certificate2 x509 = collection[0];

            String b64cert1;
            Byte[] der1 = x509.Export(X509ContentType.Cert);
            b64cert1 = Convert.ToBase64String(der1);

            pk = FindAIK(x509);
            if (pk == null)
            {
                int iRtl = CultureInfo.CurrentUICulture.TextInfo.IsRightToLeft ? (int)MessageBoxOptions.RtlReading : 0;
                MessageBox.Show(ownerWindow, LocRM.GetString("resstrNoKeyInTPM"), "", MessageBoxButtons.OK, MessageBoxIcon.None, MessageBoxDefaultButton.Button1, (MessageBoxOptions)iRtl);
                throw new Exception(LocRM.GetString("resstrNoKeyForCert"));
            }


            // The request is built from the identity key and the parent key. The service then gets
            // the certificate, the request blob and file, and the parent's public key, with null
            // as the remaining argument.
            mpr.CreateMigrationPackageRequest(pk, parent, out request_blob, out request_file1);
            String packageXml;

            try
            {
                service.DownloadMP(package.PackageID.ToString(), b64cert1, request_blob, request_file1, parent_public_key, null, out packageXml);
            }
            catch (COMException)
            {
                throw;
            }
            catch (Exception)
            {
                throw;
            }
            return packageXml;
        }

        private bool InstallPackage(MigrationPackageGenerator.MigrationPackage package, bool Interactive)
        {
            // The parent is looked up among all local keys ignoring case. When it is absent a
            // fixed default UUID is tried instead, and if that key is absent too, parent is null.
            MigrationPackageGenerator.KeyDescriptor KeyDesc = package.MigratingKey;
            String parent_uuid = KeyDesc.ParentUUID.ToString();
            CMigrationPackage mp = new CMigrationPackage();

            // The import is done by a manager obtained here and held in a local that hides the mm
            // field.
            CManager mm = MigrationManagerFactory.GetManager();

            try
            {
                CTrustedKey parent = m_AllLocalKeys.Find(delegate(CTrustedKey tk) { return String.Compare(tk.UUID, parent_uuid, true) == 0; });
                if (Object.Equals(parent, null))
                {
                    parent = m_AllLocalKeys.Find(delegate(CTrustedKey tk) { return String.Compare(tk.UUID, "00000000-0000-0000-0000-000000000001", true) == 0; });
                }

                String s = "";
                bool use_id = false;
                try
                {
                    // Identity-key mode comes from a setting; any failure reading it, such as a
                    // missing or non-bool value, leaves the mode off.
                    use_id = (bool)SettingsManager.GetValue(SettingsManager.TypeCode.APP_USEIDENITYKEY, TypeCode.Boolean);
                }
                catch
                {
                }

                if (use_id)
                {
                    s = DownloadPackageAIK(service, package, parent);
                }
                else
                {
                    s = DownloadPackage(service, package, parent);
                }

                StringReader tr = new StringReader(s);
                XmlTextReader trdr = new XmlTextReader(tr);
                // A null XmlResolver stops the reader from fetching external DTDs or entities that
                // the downloaded XML refers to.
                trdr.XmlResolver = null;
                MigrationPackageGenerator.MigrationPackageReader mpr = new MigrationPackageGenerator.MigrationPackageReader(trdr, false);

                mpr.Read();
                // Copies the parsed fields into the package object the manager imports; the XOR
                // key arrives as bytes and is base64 encoded here.
                mp.Blob = mpr.MigrationBlobB64;
                mp.Random = Convert.ToBase64String(mpr.EncryptedXorKey);
                mp.FriendlyName = mpr.MigratingKey.FriendlyName;
                mp.ApplicationData = mpr.ApplicationDataB64;
                mp.KeyAttributes = mpr.KeyAttributesB64;
                ArrayList tmp_cert = mpr.GetCertificates();
                // Only the first certificate is carried over, and a failure converting it leaves
                // Certificate unset without stopping the install.
                if (tmp_cert.Count > 0)
                {
                    try
                    {
                        X509Certificate cert = tmp_cert[0] as X509Certificate;
                        mp.Certificate = Convert.ToBase64String(cert.GetRawCertData());
                    }
                    catch
                    {
                    }
                }
                mp.UUID = mpr.MigratingKey.UUID.ToString();

                // System and User map to their storage types; any other text becomes
                // STORAGE_UNKNOWN.
                switch (mpr.StorageType)
                {
                    case "System":
                        mp.StorageType = STORAGE_TYPE.STORAGE_SYSTEM;
                        break;
                    case "User":
                        mp.StorageType = STORAGE_TYPE.STORAGE_USER;
                        break;
                    default:
                        mp.StorageType = STORAGE_TYPE.STORAGE_UNKNOWN;
                        break;
                }

                try
                {

                    mm.ImportMigrationPackage(parent, mp);
                }
                catch (COMException e)
                {
                    // Import failures are split by COM code: two become library exceptions that
                    // RestoreKeys reports specifically, one becomes a password message, and one
                    // leads to the replace path below. All others are rethrown.
                    if (e.ErrorCode == -2147220725)
                    {
                        throw new ArchiverLibraryPlatformNotInitializedException();
                    }
                    else if (e.ErrorCode == -2147220723)
                    {
                        throw new ArchiverLibraryTrustedKeyExistedException();
                    }
                    else if (e.ErrorCode == -2147024810)
                    {
                        // TPM owner password needed
                        throw new Exception(LocRM.GetString("resstrInvTPMOwnerPswd1"));
                    }
                    else if (e.ErrorCode == -2147220724)
                    {
                        // Replace path: when a local key with the package's UUID exists it is
                        // deleted and the import is retried once; when none exists the import is
                        // simply retried.
                        CTrustedKey td = m_AllLocalKeys.Find(delegate(CTrustedKey tk) { return String.Compare(tk.UUID, mp.UUID, true) == 0; });
                        if (!Object.Equals(td, null))
                        {
                            if (Interactive)
                            {
                                int iRtl = CultureInfo.CurrentUICulture.TextInfo.IsRightToLeft ? (int)MessageBoxOptions.RtlReading : 0;
                                // Answering No aborts with resstrCantOverwriteKey; answering Yes
                                // deletes the key and retries.
                                DialogResult md = MessageBox.Show(ownerWindow, LocRM.GetString("resstrOverwriteKeyQuestion"), LocRM.GetString("resstrWarning"), MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button1, (MessageBoxOptions)iRtl);
                                if (md == DialogResult.No)
                                {
                                    throw new Exception(LocRM.GetString("resstrCantOverwriteKey"));
                                }
                                else if (md == DialogResult.Yes)
                                {
                                    bool repeatFlag = false;
                                    // Repeats the delete until it succeeds or fails with one of
                                    // the two codes that end the loop; any other COM error reports
                                    // resstrInvalidKeyPassword through SetError and tries again.
                                    do
                                    {
                                        repeatFlag = false;
                                        try
                                        {

                                            CryptoManagerLib.ICryptoMgr Crypto;
                                            Crypto = new CryptoManagerLib.CryptoMgrClass();
                                            Crypto.DeleteKey(td.UUID.ToString());
                                            sHandler.SetStatus("");

                                        }
                                        catch (COMException ex)
                                        {
                                            if (ex.ErrorCode == -2147220736)
                                            {
                                                throw;
                                            }
                                            else if (ex.ErrorCode == -2147221418)
                                            {

                                                throw new Exception(LocRM.GetString("resstrOpAccessDenied1"));
                                            }
                                            else
                                            {
                                                sHandler.SetError(LocRM.GetString("resstrInvalidKeyPassword"));
                                                repeatFlag = true;
                                            }
                                        }
                                    } while (repeatFlag);
                                }

                            }
                            else
                            {
                                // Without interaction the key is deleted without asking, and any
                                // COM error ends the install.
                                try
                                {
                                    CryptoManagerLib.ICryptoMgr Crypto;
                                    Crypto = new CryptoManagerLib.CryptoMgrClass();
                                    Crypto.DeleteKey(td.UUID.ToString());
                                }
                                catch (COMException)
                                {
                                    throw;
                                }
                            }
                        }
                        try
                        {
                            // A failure of this second import propagates as is; there is no third
                            // attempt.
                            mm.ImportMigrationPackage(parent, mp);
                        }
                        catch (COMException)
                        {
                            throw;
                        }

                    }
                    else
                    {
                        throw;
                    }
                }
            }

            catch (Exception e)
            {
                throw e;
            }
            return true;
        }

        private ITrustedKey FindAIK(X509Certificate2 inCert2)
        {
            MigrationManagerFactory.GetManager();

            try
            {
                // Returns the first local key whose stored base64 certificate has the same
                // thumbprint as inCert2. Keys without a certificate are skipped, and a certificate
                // that cannot be decoded or imported throws to the caller.
                foreach (CTrustedKey tk in m_AllLocalKeys)
                {
                    X509Certificate2 local_cert = new X509Certificate2();

                    String cert = tk.Certificate;
                    if (cert != null)
                    {

                        Byte[] cert_blob = Convert.FromBase64String(cert);
                        local_cert.Import(cert_blob);
                        if (local_cert.Thumbprint == inCert2.Thumbprint)
                        {
                            return tk;
                        }

                    }
                }
            }
            catch
            {
                throw;
            }
            return null;
        }


        private bool RestoreKeys(ArrayList remote, ArrayList local, bool RestoreAll)
        {
            ArrayList missing_keys = new ArrayList();
            CaseInsensitiveComparer comparer = new CaseInsensitiveComparer();
            int successful = 0;
            int errors = 0;
            int xkeyexists = 0;

            // remote holds upper-case UUIDs; with RestoreAll false, any of them that BinarySearch
            // finds in the sorted local list, ignoring case, is skipped.
            foreach (String key in remote)
            {
                int t;
                if (!RestoreAll)
                {
                    t = local.BinarySearch(key, comparer);
                    if (t >= 0)
                    {
                        continue;
                    }
                }
                try
                {
                    // Passing init as true makes RestoreKey skip its own local refresh, so
                    // m_AllLocalKeys stays as the caller loaded it for the whole batch. RestoreKey
                    // returns true whenever it does not throw.
                    if (RestoreKey(key, InteractiveDelete, true))
                    {
                        successful++;
                    }
                }
                catch (ArchiverLibraryTrustedKeyExistedException)
                {
                    // The status names the existing local key by its friendly name. These failures
                    // count both as errors and in xkeyexists, so the summary can tell when every
                    // failure was a key clash.
                    CTrustedKey exist_key = m_AllLocalKeys.Find(delegate(CTrustedKey tk) { return String.Compare(tk.UUID, key, true) == 0; });
                    string friendlyName = exist_key.FriendlyName;
                    sHandler.SetStatus(LocRM.GetString("resstrFailToRestore") + " " + LocRM.GetString("resstrKey") + " " + friendlyName + ": " + LocRM.GetString("resstrErrKeyExists"));
                    xkeyexists++;
                    errors++;
                    continue;
                }
                catch (ArchiveCancelledException)
                {
                    // Cancellation and a locked TPM abort the whole batch at once, each with its
                    // own message.
                    throw new Exception(LocRM.GetString("resstrErrKeyWasNotRestored"));
                }
                catch (ArchiverLibraryDefendLockRunningException)
                {
                    throw new Exception(LocRM.GetString("resstrTpmLocked"));
                }
                catch (COMException e)
                {
                    // Any COM error ends the batch after being counted; only user cancellation
                    // also writes a status line.
                    errors++;
                    if (e.ErrorCode == E_PWDVAULT_USER_CANCELLED)
                    { 
                        sHandler.SetStatus(LocRM.GetString("resstrPswdCancelled"));
                        break;
                    }
                    break;
                }
                catch (Exception e)
                {
                    // Other failures are reported per key and the batch continues; only the
                    // owner-password message is shown with its own text.
                    if (e.Message == LocRM.GetString("resstrInvTPMOwnerPswd1"))
                    {
                        sHandler.SetStatus(LocRM.GetString("resstrFailToRestore") + " " + key + " " + e.Message);
                    }
                    else
                    {
                        sHandler.SetStatus(LocRM.GetString("resstrFailToRestore") + " " + LocRM.GetString("resstrKey") + " " + key);
                    }
                    errors++;
                    continue;
                }

            }
            // Reloads the local list so that later searches and IsNeeded see the restored keys.
            UpdateLocalKeyList();
            // Returns normally only when at least one key was restored and none failed. Example:
            // RoamingRestore with two missing keys, one restored and one failed, sets the combined
            // status and throws it; two failures that are both key clashes throw the key-exists
            // message; nothing attempted throws resstrNoKeysToRestore.
            if (successful > 0 && errors == 0)
            {
                sHandler.SetStatus(LocRM.GetString("resstrRestored") + " " + successful + " " + LocRM.GetString("resstrKeys"));
            }
            else if (successful > 0 && errors > 0)
            {
                String good = LocRM.GetString("resstrRestored") + " " + successful + " " + LocRM.GetString("resstrKeys") + "\r\n";
                String bad = LocRM.GetString("resstrFailToRestore") + " " + errors + " " + LocRM.GetString("resstrKeys");
                sHandler.SetStatus(good + bad);
                throw new Exception(good + bad);
            }
            else if (successful == 0 && errors > 0)
            {
                if (xkeyexists != errors)
                {
                    throw new Exception(LocRM.GetString("resstrFailToRestore"));
                }
                String bad = LocRM.GetString("resstrFailToRestore") + ": " + LocRM.GetString("resstrErrKeyExists");
                throw new Exception(bad);
            }
            else
            {
                throw new Exception(LocRM.GetString("resstrNoKeysToRestore"));
            }
            return true;

        }

        private bool RestoreKey(String uuid, bool interactive, bool init)
        {

            try
            {
                // Callers that did not just refresh pass init as false, so that parents and
                // existing keys come from a current local list.
                if (!init)
                {
                    UpdateLocalKeyList();
                }
                // Installs the first package whose key UUID matches ignoring case; a UUID with no
                // package installs nothing but still returns true.
                foreach (MigrationPackageGenerator.MigrationPackage p in archives)
                {
                    MigrationPackageGenerator.KeyDescriptor KeyDesc = p.MigratingKey;
                    String u = KeyDesc.UUID.ToString();
                    if (String.Compare(uuid, u, true) == 0)
                    {
                        InstallPackage(p, interactive);
                        String bubb_msg = LocRM.GetString("resstrDownLoadKey");
                        sHandler.SetStatus(bubb_msg + KeyDesc.Description);
                        break;
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
            return true;
        }
        public bool RestoreKey(String uuid, bool Interactive)
        {
            bool r = false;
            try
            {
                // Interactive both opens a progress wrapper and lets InstallPackage ask before
                // replacing an existing key; the finally block closes the wrapper under the same
                // condition, so only a wrapper that was opened gets closed.
                if (Interactive)
                {
                    m_pbw = new ProgressBarFormWrapper(ProgressBarFormWrapper.OperationType.Restoring, getServiceURI(), 1);

                    m_pbw.Open();
                }
                r = RestoreKey(uuid, Interactive, false);
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                if (Interactive)
                {
                    m_pbw.Close();
                }
            }
            return r;
        }

        public int Archive()
        {
            String bubb_msg1;
            lock (synchronizeVariable)
            {
                bubb_msg1 = LocRM.GetString("resstrSearchNewKeys");
                // Same shape as Restore: lock, open a wrapper, refresh, upload every archivable
                // key, reload the remote list, and always close the wrapper. UploadKeys reports
                // most per-key failures through the status handler instead of throwing, and the
                // return value is always 0.
                m_pbw = new ProgressBarFormWrapper(ProgressBarFormWrapper.OperationType.Archiving, getServiceURI(), 1);

                m_pbw.Open();

                try
                {
                    sHandler.SetStatus(bubb_msg1);
                    UpdateLocalKeyList();
                    UploadKeys(localKeys, remoteKeys);
                    UpdateRemoteKeyList();
                }
                catch (Exception)
                {
                    throw;
                }
                finally
                {
                    m_pbw.Close();
                }
            }
            return 0;
        }
        public void AutoArchive()
        {
            String bubb_msg1;
            lock (synchronizeVariable)
            {

                // Runs without a progress wrapper. AutoUploadKeys rethrows on the first key that
                // fails, so a failure here skips the final remote reload.
                bubb_msg1 = LocRM.GetString("resstrSearchNewKeys");
                sHandler.SetStatus(bubb_msg1);
                UpdateLocalKeyList();
                AutoUploadKeys(localKeys, remoteKeys);
                UpdateRemoteKeyList();
            }
        }

        /// <summary>
        /// Holds the wrapper of the latest operation that opened one. Restore, RoamingRestore,
        /// Archive() and the interactive public RestoreKey replace it, and UploadKeys advances it.
        /// </summary>
        private ProgressBarFormWrapper m_pbw = null;
        public bool IsLocked()
        {
            // TryEnter returns at once without waiting. The lock is reentrant, so a thread that
            // already holds it gets it again and sees false; when another thread holds it, the
            // result is true.
            bool retVal = Monitor.TryEnter(synchronizeVariable);
            if (retVal)
            {
                Monitor.Exit(synchronizeVariable);
            }
            if (retVal)
            {
                return false;
            }
            return true;
        }

    }
}
