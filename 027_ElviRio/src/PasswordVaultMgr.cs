using System;
using System.Diagnostics;
using Microsoft.Win32;
using PasswordVault;

namespace ElviRio
{
    /// <summary>
    /// The current user's password vault: the master password that opens it, the passwords stored
    /// in it by id, its lock, timeout, authentication type and the policies that keep it read-only.
    /// Results of the int methods: PV_OK, or one of the PV_E_ codes.
    /// </summary>
    public sealed class PasswordVaultMgr
    {
        public const int PV_OK = 0;
        public const int PV_E_WRONG_PASSWORD = 1;
        public const int PV_E_NO_VAULT = 2;
        public const int PV_E_ALREADY_SET = 3;
        public const int PV_E_LOCKED = 4;
        public const int PV_E_POLICY = 5;
        public const int PV_E_INVALID = 6;

        private const string PV_POLICY_REG_KEY = @"SOFTWARE\Policies\Wave Systems Corp\Password Vault";

        private static readonly PasswordVaultMgr _instance = new PasswordVaultMgr();

        public static PasswordVaultMgr Instance { get { return _instance; } }

        private PasswordVaultMgr()
        {
        }

        /// <summary>A DWORD policy of the vault; 0 when not set.</summary>
        private int GetPolicy(string name)
        {
            try
            {
                RegistryKey key = Registry.LocalMachine.OpenSubKey(PV_POLICY_REG_KEY);
                if (key != null)
                {
                    using (key)
                        return Convert.ToInt32(key.GetValue(name, 0));
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine(e.Message + e.StackTrace);
            }
            return 0;
        }

        public bool IsPwdVaultWritable() { return GetPolicy("DisablePasswordVaultChanges") == 0; }
        public bool IsTimeoutWritable() { return GetPolicy("DisableTimeoutChanges") == 0; }
        public bool IsPVEnabledForClientUI() { return GetPolicy("DisableClientUIForPasswordVault") == 0; }

        public bool IsPasswordVaultPresent(ref bool promptForDelete)
        {
            bool present = VaultStore.Exists;
            promptForDelete = present && VaultStore.Load().Blocked;
            return present;
        }

        public bool IsMasterPasswordSet() { return VaultStore.Exists && VaultStore.Load().HasMaster; }
        public bool IsPwdVaultEnabled() { return VaultStore.Load().Enabled; }
        public int GetAuthType() { return VaultStore.Load().AuthType; }
        public bool IsAuthEnabled() { return VaultStore.Load().AuthType != 0; }
        public int GetTimeout() { return VaultStore.Load().Timeout; }

        public int CreateMasterPassword(string MasterPassword)
        {
            if (string.IsNullOrEmpty(MasterPassword)) return PV_E_INVALID;
            if (!IsPwdVaultWritable()) return PV_E_POLICY;
            VaultStore store = VaultStore.Load();
            if (store.HasMaster) return PV_E_ALREADY_SET;
            store.CreateMaster(MasterPassword);
            store.Save();
            return PV_OK;
        }

        public int ChangeMasterPassword(string oldPassword, string newPassword)
        {
            if (string.IsNullOrEmpty(newPassword)) return PV_E_INVALID;
            if (!IsMasterPasswordSet()) return PV_E_NO_VAULT;
            VaultStore store = VaultStore.Load();
            bool changed = store.ChangeMaster(oldPassword, newPassword);
            store.Save();
            return changed ? PV_OK : (store.Blocked ? PV_E_LOCKED : PV_E_WRONG_PASSWORD);
        }

        /// <summary>A right master password also unlocks the vault.</summary>
        public int VerifyMasterPassword(string MasterPassword)
        {
            if (!IsMasterPasswordSet()) return PV_E_NO_VAULT;
            VaultStore store = VaultStore.Load();
            bool blocked = store.Blocked;
            bool ok = store.Unlock(MasterPassword);
            store.Save();
            return ok ? PV_OK : (blocked ? PV_E_LOCKED : PV_E_WRONG_PASSWORD);
        }

        public void LockVault()
        {
            if (!VaultStore.Exists) return;
            VaultStore store = VaultStore.Load();
            store.Lock();
            store.Save();
        }

        public int DeleteVault()
        {
            if (!VaultStore.Exists) return PV_E_NO_VAULT;
            VaultStore.Delete();
            return PV_OK;
        }

        /// <summary>The stored password; null when the vault is locked or has no such id.</summary>
        public string GetPasswordInVault(string PasswordId)
        {
            return IsMasterPasswordSet() ? VaultStore.Load().Get(PasswordId) : null;
        }

        public int UpdatePasswordInVault(string PasswordId, string newPassword)
        {
            if (!IsMasterPasswordSet()) return PV_E_NO_VAULT;
            if (!IsPwdVaultWritable()) return PV_E_POLICY;
            VaultStore store = VaultStore.Load();
            if (!store.Set(PasswordId, newPassword)) return PV_E_LOCKED;
            store.Save();
            return PV_OK;
        }

        public bool EnablePwdVault(int nEnable)
        {
            if (!IsPwdVaultWritable()) return false;
            VaultStore store = VaultStore.Load();
            store.Enabled = nEnable != 0;
            store.Save();
            return true;
        }

        public bool SetAuthType(int nAuthType)
        {
            if (!IsPwdVaultWritable()) return false;
            VaultStore store = VaultStore.Load();
            store.AuthType = nAuthType;
            store.Save();
            return true;
        }

        public bool SetTimeout(int nTime)
        {
            if (!IsTimeoutWritable() || nTime < 0) return false;
            VaultStore store = VaultStore.Load();
            store.Timeout = nTime;
            store.Save();
            return true;
        }
    }
}
