/*
 * Forwards password vault operations from COM clients to one ElviRio.PasswordVaultMgr object.
 * Nearly every member is a pass-through. IsVaultPresent is the exception: it folds the wrapper's
 * two-part presence answer into a single int, so COM callers need no ref parameter.
 */
using System;

using System.Runtime.InteropServices;

namespace EldaNia
{
    #region ComPasswordVault Class

    /// <summary>
    /// The COM class which exposes the PasswordVault functionality to be used in 
    /// the client UI.
    /// These classes internally call the managed wrapper classes.
    /// </summary>
    [
        Guid("A38BD01D-4874-4c7e-8B93-E4A7E889224A"),
        ClassInterface(ClassInterfaceType.None)
    ]
    public class ComPasswordVault : IPasswordVault
    {
        #region Public Methods

        /// <summary>
        /// Assigned from PasswordVaultMgr.Instance at construction, and used by all members below.
        /// </summary>
        private ElviRio.PasswordVaultMgr m_Instance = ElviRio.PasswordVaultMgr.Instance;


        public void LockVault()
        {
            m_Instance.LockVault();

        }

        public int GetAuthType()
        {
            return m_Instance.GetAuthType();
        }

        public bool IsAuthEnabled()
        {
            return m_Instance.IsAuthEnabled();
        }

        public bool IsPwdVaultEnabled()
        {
            return m_Instance.IsPwdVaultEnabled();
        }

        public bool IsPwdVaultWritable()
        {
            return m_Instance.IsPwdVaultWritable();
        }

        public bool IsTimeoutWritable()
        {
            return m_Instance.IsTimeoutWritable();
        }

        public int CreateMasterPassword(string MasterPassword)
        {
            return m_Instance.CreateMasterPassword(MasterPassword);
        }

        public int ChangeMasterPassword(string oldPassword, string newPassword)
        {
            return m_Instance.ChangeMasterPassword(oldPassword, newPassword);
        }

        public bool IsMasterPasswordSet()
        {
            return m_Instance.IsMasterPasswordSet();
        }

        /// <summary>
        /// Makes the same wrapper call as IsVaultPresent, but returns the second answer through a
        /// ref bool instead of packing it into an int.
        /// </summary>
        public bool IsPasswordVaultPresent(ref bool bPromptForDelete)
        {
            return m_Instance.IsPasswordVaultPresent(ref bPromptForDelete);
        }

        public int DeleteVault()
        {
            return m_Instance.DeleteVault();
        }

        public int VerifyMasterPassword(string MasterPassword)
        {
            return m_Instance.VerifyMasterPassword(MasterPassword);
        }

        public String GetPasswordInVault(string PasswordId)
        {
            return m_Instance.GetPasswordInVault(PasswordId);
        }

        public int UpdatePasswordInVault(string PasswordId, string newPassword)
        {

            return m_Instance.UpdatePasswordInVault(PasswordId, newPassword);
        }

        public bool IsPVEnabledForClientUI()
        {

            return m_Instance.IsPVEnabledForClientUI();
        }

        public int IsVaultPresent()
        {
            // Starts as false, so if the wrapper leaves the ref argument unassigned, bit 1 of the
            // result stays clear.
            bool promptForDelete = false;
            bool vaultPresent = m_Instance.IsPasswordVaultPresent(ref promptForDelete);

            // The result is a two-bit mask: 1 means the vault is present and 2 means
            // promptForDelete came back true. For example, a present vault with the prompt flag
            // gives 1 + 2 = 3, the flag alone gives 2, and neither gives 0.
            int retVal = 0;

            if (promptForDelete)
                retVal += 2;
            if (vaultPresent)
                retVal += 1;

            return retVal;
        }

        /// <summary>
        /// EnablePwdVault, SetAuthType and SetTimeout take raw ints, and this layer neither
        /// range-checks nor maps them before the wrapper receives them.
        /// </summary>
        public bool EnablePwdVault(int nEnable)
        {
            return m_Instance.EnablePwdVault(nEnable);
        }

        public bool SetAuthType(int nAuthType)
        {
            return m_Instance.SetAuthType(nAuthType);
        }

        public bool SetTimeout(int nTime)
        {
            return m_Instance.SetTimeout(nTime);
        }

        public int GetTimeout()
        {
            return m_Instance.GetTimeout();
        }

        #endregion
    }
    #endregion
}
