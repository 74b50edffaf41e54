// Stand-in for the device vault's archive library (namespace Wave.ArchiveInterface): lists and
// deletes the users of the chip in $SECURITY_STUBS_HOME/controlvault.xml (ControlVaultLib.ControlVaultState).
// Results: 0 done, 1 no device, 2 wrong admin password, 3 no such user.
using System;
using ControlVaultLib;

namespace Wave.ArchiveInterface
{
    public class CVArchiveClass
    {
        public int DeleteAllUsers(string adminPassword, string systemPassword, out bool requiresReboot)
        {
            requiresReboot = false;
            return ControlVaultState.Update(s =>
            {
                if (!s.Present) return 1;
                if (!s.CheckAdmin(adminPassword)) return 2;
                s.Users.Clear();
                return 0;
            });
        }

        public void ListUsers(out string[] users, out int count)
        {
            users = ControlVaultState.Load().Users.ToArray();
            count = users.Length;
        }

        public int DeleteUser(string upn, string systemPassword) => ControlVaultState.Update(s =>
        {
            if (!s.Present) return 1;
            return s.Users.RemoveAll(u => string.Equals(u, upn, StringComparison.OrdinalIgnoreCase)) > 0 ? 0 : 3;
        });
    }
}
