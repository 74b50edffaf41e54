// Stand-in for the device vault (security chip) admin COM server (interop namespace ControlVaultLib)
// and for the chip itself: ControlVaultState, kept in $SECURITY_STUBS_HOME/controlvault.xml, is
// shared with the Wave.CV, Wave.ArchiveInterface and Interop.PrebootCVBackup stand-ins.
using System;
using System.Collections.Generic;
using SecurityStubs;

namespace ControlVaultLib
{
    public class ControlVaultState
    {
        public const string File = "controlvault.xml";
        public bool Present = true;
        public bool ResetCapable = true;
        public string AdminPasswordHash;
        public bool AdminAuthControlled;
        public int FailedAttempts;
        public int LockoutThreshold = 5;
        public bool Locked;
        public int[] Firmware = { 2, 1, 4, 6, 0 };
        public bool CompatibleFirmware = true;
        public int Capacity = 20;
        /// <summary>The users (UPNs) with credentials in the vault.</summary>
        public List<string> Users = new List<string>();

        public static ControlVaultState Load() => StubStore.Load<ControlVaultState>(File);
        public static R Update<R>(Func<ControlVaultState, R> change) => StubStore.Update(File, change);

        /// <summary>Checks the admin password (any, when none is set); wrong ones count toward the lock.</summary>
        public bool CheckAdmin(string password)
        {
            if (!Present || Locked) return false;
            if (AdminPasswordHash == null || StubStore.Hash(password) == AdminPasswordHash) { FailedAttempts = 0; return true; }
            if (++FailedAttempts >= LockoutThreshold) Locked = true;
            return false;
        }
    }

    public class AdminControlClass
    {
        public bool IsDeviceAvailable() { ControlVaultState s = ControlVaultState.Load(); return s.Present && !s.Locked; }
        public bool Exists() => ControlVaultState.Load().Present;
        public bool IsPasswordSet() => ControlVaultState.Load().AdminPasswordHash != null;
        public bool IsResetCapable() => ControlVaultState.Load().ResetCapable;
        public bool CredentialsEnrolled() => ControlVaultState.Load().Users.Count > 0;
        public bool IsDeviceLocked() => ControlVaultState.Load().Locked;
        public bool ControlAdminAuth() => ControlVaultState.Load().AdminAuthControlled;

        public bool VerifyPassword(string password) =>
            ControlVaultState.Update(s => s.AdminPasswordHash != null && s.CheckAdmin(password));

        public bool CreateAdminPassword(string password, string confirm) => ControlVaultState.Update(s =>
        {
            if (!s.Present || s.AdminPasswordHash != null || string.IsNullOrEmpty(password) || password != confirm) return false;
            s.AdminPasswordHash = StubStore.Hash(password);
            s.AdminAuthControlled = true;
            return true;
        });

        public bool ChangeAdminPassword(string oldPassword, string newPassword) => ControlVaultState.Update(s =>
        {
            if (s.AdminPasswordHash == null || string.IsNullOrEmpty(newPassword) || !s.CheckAdmin(oldPassword)) return false;
            s.AdminPasswordHash = StubStore.Hash(newPassword);
            return true;
        });

        /// <summary>Removes the admin password (and the lock) on a chip that can be reset.</summary>
        public bool ResetAdminAuth() => ControlVaultState.Update(s =>
        {
            if (!s.Present || !s.ResetCapable) return false;
            s.AdminPasswordHash = null;
            s.AdminAuthControlled = false;
            s.Locked = false;
            s.FailedAttempts = 0;
            return true;
        });

        /// <summary>Deletes every user's credentials, or only the current user's.</summary>
        public bool ClearCredentials(bool all) => ControlVaultState.Update(s =>
        {
            if (!s.Present || s.Locked) return false;
            if (all) s.Users.Clear();
            else s.Users.RemoveAll(u => u.StartsWith(Environment.UserName + "@", StringComparison.OrdinalIgnoreCase));
            return true;
        });
    }
}
