/*
 * Declares the COM contract that ComPasswordVault implements for the password vault.
 */
using System;
using System.Runtime.InteropServices;

namespace EldaNia
{
    #region ComPasswordVault Interface

    /// <summary>
    /// The interface which exposes the PasswordVault functionality to be used in 
    /// the client UI.
    /// These classes internally call the managed wrapper classes.
    /// </summary>
    [Guid("B159334F-A16A-43ed-AECC-6C4C7DFCE164")]
    public interface IPasswordVault
    {
        #region Public Methods

        /// <summary>
        /// Member order sets the vtable layout that compiled COM clients see, so appending new
        /// members at the end leaves existing slots in place.
        /// </summary>
        void LockVault();

        int GetAuthType();

        bool IsAuthEnabled();

        bool IsPwdVaultEnabled();

        bool IsPwdVaultWritable();

        bool IsTimeoutWritable();

        int CreateMasterPassword(string MasterPassword);

        int ChangeMasterPassword(string oldPassword, string newPassword);

        bool IsMasterPasswordSet();

        /// <summary>
        /// This is the two-result form of the presence check. IsVaultPresent below returns the same
        /// information as one int.
        /// </summary>
        bool IsPasswordVaultPresent(ref bool bPromptForDelete);

        int DeleteVault();

        int VerifyMasterPassword(string MasterPassword);

        String GetPasswordInVault(string PasswordId);

        int UpdatePasswordInVault(string PasswordId, string newPassword);

        bool IsPVEnabledForClientUI();

        /// <summary>
        /// Returns the mask that ComPasswordVault builds: 1 for a present vault, 2 for the prompt
        /// flag, 3 for both and 0 for neither.
        /// </summary>
        int IsVaultPresent();

        bool EnablePwdVault(int nEnable);

        bool SetAuthType(int nAuthType);

        bool SetTimeout(int nTime);

        int GetTimeout();

        #endregion
    }
    #endregion
}
