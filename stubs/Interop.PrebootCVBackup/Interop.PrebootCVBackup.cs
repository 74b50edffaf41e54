// Stand-in for the device vault's user backup COM server (interop namespace Interop.PrebootCVBackup):
// backs a vault user up to a file sealed with the migration password, and restores it into the
// chip in $SECURITY_STUBS_HOME/controlvault.xml (ControlVaultLib.ControlVaultState).
// Results: 0 done, 1 no device, 2 wrong admin password, 3 no such user, 4 file error, 5 wrong migration password.
using System;
using System.IO;
using System.Text;
using ControlVaultLib;
using SecurityStubs;

namespace Interop.PrebootCVBackup
{
    public class CVBackupClass
    {
        public uint BackupUser(string upn, string cvAdminAuth, string biosSystemPassword, string migrationAuth,
            byte[] extra, int extraLength, string location, bool silent)
        {
            return ControlVaultState.Update(s =>
            {
                if (!s.Present) return 1u;
                if (!s.CheckAdmin(cvAdminAuth)) return 2u;
                string user = s.Users.Find(u => string.Equals(u, upn, StringComparison.OrdinalIgnoreCase));
                if (user == null) return 3u;
                try { File.WriteAllBytes(location, StubStore.Seal(Encoding.UTF8.GetBytes(user), migrationAuth)); }
                catch (Exception) { return 4u; }
                return 0u;
            });
        }

        public uint RestoreUser(string upn, string cvAdminAuth, string biosSystemPassword, string migrationAuth, string location, bool silent)
        {
            return ControlVaultState.Update(s =>
            {
                if (!s.Present) return 1u;
                if (!s.CheckAdmin(cvAdminAuth)) return 2u;
                byte[] data;
                try { data = StubStore.Unseal(File.ReadAllBytes(location), migrationAuth); }
                catch (Exception) { return 4u; }
                if (data == null) return 5u;
                string user = Encoding.UTF8.GetString(data);
                if (!string.Equals(user, upn, StringComparison.OrdinalIgnoreCase)) return 3u;
                if (!s.Users.Contains(user)) s.Users.Add(user);
                return 0u;
            });
        }
    }
}
