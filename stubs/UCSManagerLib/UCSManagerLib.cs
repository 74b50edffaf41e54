// Stand-in for the user credential store manager's COM server (interop namespace UCSManagerLib):
// archives the current user's credential store ($SECURITY_STUBS_HOME/ucs/USER.xml) and sensor
// templates (the fingerprint enrolment state, $SECURITY_STUBS_HOME/wizard.xml) under an archive
// password, as Base64, and restores them. Results: 0 done, else an HRESULT.
using System;
using System.IO;
using SecurityStubs;

namespace UCSManagerLib
{
    public class UCSManagerClass
    {
        const uint E_INVALIDARG = 0x80070057, E_ACCESSDENIED = 0x80070005, E_NOTFOUND = 0x80070490;

        static string StorePath => StubStore.PathOf(Path.Combine("ucs", Environment.UserName + ".xml"));
        static string ArchivedMark => StorePath + ".archived";

        /// <summary>True when the user's store exists and changed since it was last archived.</summary>
        public bool ShouldBackupUCSForCurrentUser() =>
            File.Exists(StorePath) && (!File.Exists(ArchivedMark) || File.GetLastWriteTimeUtc(ArchivedMark) < File.GetLastWriteTimeUtc(StorePath));

        static uint Archive(ulong handle, string password, string path, ref string data)
        {
            if (handle == 0) return E_INVALIDARG;
            if (!File.Exists(path)) return E_NOTFOUND;
            data = Convert.ToBase64String(StubStore.Seal(File.ReadAllBytes(path), password));
            return 0;
        }

        static uint Restore(ulong handle, string password, string path, string data)
        {
            if (handle == 0 || string.IsNullOrEmpty(data)) return E_INVALIDARG;
            byte[] content = StubStore.Unseal(Convert.FromBase64String(data), password);
            if (content == null) return E_ACCESSDENIED;
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, content);
            return 0;
        }

        public uint ArchiveUCSForCurrentUser(ulong credentialsHandle, string archivePassword, ref string archiveData)
        {
            uint rc = Archive(credentialsHandle, archivePassword, StorePath, ref archiveData);
            if (rc == 0) File.WriteAllText(ArchivedMark, DateTime.UtcNow.ToString("o"));
            return rc;
        }

        public uint RestoreUCSForCurrentUser(ulong credentialsHandle, string archivePassword, string archiveData) =>
            Restore(credentialsHandle, archivePassword, StorePath, archiveData);

        public uint BackupSensorTemplate(ulong credentialsHandle, string archivePassword, ref string archiveData) =>
            Archive(credentialsHandle, archivePassword, StubStore.PathOf("wizard.xml"), ref archiveData);

        public uint RestoreSensorTemplate(ulong credentialsHandle, string archivePassword, string archiveData) =>
            Restore(credentialsHandle, archivePassword, StubStore.PathOf("wizard.xml"), archiveData);
    }
}
