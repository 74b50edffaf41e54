/*
 * Exposes Trusted Platform Module state and operations to COM clients through
 * ITrustedPlatformModule by forwarding to one ElviRio.TrustedPlatformModule object. Read-only
 * properties report ownership, enablement, activation, availability, FIPS mode, vendor and version
 * strings, and the minimum password length. Methods take ownership, change or verify the owner
 * password, archive, restore, clear, enable, disable and deactivate. Every member returns the
 * wrapper's result unchanged. Clear and the enable, deactivate and disable calls also return a
 * UserActionRequired value through an out parameter.
 */
using System;

using System.Runtime.InteropServices;

namespace EldaNia
{
    #region ComTrustedPlatformModule Class

    /// <summary>
    /// The COM class which exposes the TrustedPlatformModule functionality to be used in 
    /// the client UI.
    /// These classes internally call the managed wrapper classes.
    /// </summary>
    [
        Guid("E38F8F1C-128A-4f61-9D0A-AC2AA0788B06"),
        ClassInterface(ClassInterfaceType.None)
    ]
    public class ComTrustedPlatformModule : ITrustedPlatformModule
    {
        #region Private Members
        /// <summary>
        /// Set from TrustedPlatformModule.Instance at construction, and every member reads through
        /// it.
        /// </summary>
        ElviRio.TrustedPlatformModule m_Instance = ElviRio.TrustedPlatformModule.Instance;
        #endregion

        #region Constants
        #endregion

        #region Public Methods

        public bool IsTpmOwned
        {
            get { return m_Instance.IsTpmOwned; }
        }

        public bool IsTpmEnabled
        {
            get { return m_Instance.IsTpmEnabled; }
        }

        public bool IsTpmActivated
        {
            get { return m_Instance.IsTpmActivated; }
        }

        /// <summary>
        /// The lowercase name is kept as it is so that it matches the member declared in
        /// ITrustedPlatformModule.
        /// </summary>
        public bool isTpmAvailable
        {
            get { return m_Instance.isTpmAvailable; }
        }

        public bool IsTPMAvailableForBackup
        {
            get { return m_Instance.IsTPMAvailableForBackup; }
        }

        /// <summary>
        /// Exposed to COM as IsTPMFIPS but reads the wrapper property IsTpmFIPS, so the
        /// capitalization differs between the two layers.
        /// </summary>
        public bool IsTPMFIPS
        {
            get { return m_Instance.IsTpmFIPS; }
        }

        public string TpmVendor
        {
            get { return m_Instance.TpmVendor; }
        }
        public string TpmVersion
        {
            get { return m_Instance.TpmVersion; }
        }
        public string TssVendor
        {
            get { return m_Instance.TssVendor; }
        }
        public string TssVersion
        {
            get { return m_Instance.TssVersion; }
        }
        /// <summary>
        /// The property is unsigned, so callers can never receive a negative minimum.
        /// </summary>
        public uint MinTPMPasswordLength
        {
            get { return m_Instance.MinTPMPasswordLength; }
        }
        /// <summary>
        /// ArchiveTPM and RestoreTPM each have a three-string form and a four-string form that adds
        /// MasterPassword. Each form goes to the wrapper overload with the same parameters.
        /// </summary>
        public bool ArchiveTPM(string TPMOwnerPassword, string Location, string ArchivePassword)
        {
            return m_Instance.ArchiveTPM(TPMOwnerPassword, Location, ArchivePassword);
        }
        public bool RestoreTPM(string TPMOwnerPassword, string Location, string ArchivePassword)
        {
            return m_Instance.RestoreTPM(TPMOwnerPassword, Location, ArchivePassword);
        }
        public bool ArchiveTPM(string TPMOwnerPassword, string MasterPassword, string Location, string ArchivePassword)
        {
            return m_Instance.ArchiveTPM(TPMOwnerPassword, MasterPassword, Location, ArchivePassword);
        }
        public bool RestoreTPM(string TPMOwnerPassword, string MasterPassword, string Location, string ArchivePassword)
        {
            return m_Instance.RestoreTPM(TPMOwnerPassword, MasterPassword, Location, ArchivePassword);
        }
        public bool TakeOwnership(string OwnerPassword)
        {
            return m_Instance.TakeOwnership(OwnerPassword);
        }
        public bool ChangeOwnership(string OldPassword, string NewPassword)
        {
            return m_Instance.ChangeOwnership(OldPassword, NewPassword);
        }
        public bool VerifyOwnerPassword(string OwnerPassword)
        {
            return m_Instance.VerifyOwnerPassword(OwnerPassword);
        }
        public void UnlockTPM(string OwnerPassword)
        {
            m_Instance.UnlockTPM(OwnerPassword);
        }
        /// <summary>
        /// Clear returns an int, while EnableTPM, DeactivateTPM and DisableTPM return a long. In
        /// all four, the wrapper sets the UserActionRequired out value.
        /// </summary>
        public int Clear(string OwnerPassword, out ElviRio.TrustedPlatformModule.UserActionRequired ActionRequired)
        {
            return m_Instance.Clear(OwnerPassword, out ActionRequired);
        }
        public long EnableTPM(out ElviRio.TrustedPlatformModule.UserActionRequired ActionRequired)
        {
            return m_Instance.EnableTPM(out ActionRequired);
        }
        public long DeactivateTPM(out ElviRio.TrustedPlatformModule.UserActionRequired ActionRequired)
        {
            return m_Instance.DeactivateTPM(out ActionRequired);
        }
        public long DisableTPM(out ElviRio.TrustedPlatformModule.UserActionRequired ActionRequired)
        {
            return m_Instance.DisableTPM(out ActionRequired);
        }

        public bool IsTPMEnableCapable()
        {
            return m_Instance.IsTPMEnableCapable();
        }

        /// <summary>
        /// Returns a long and also fills two out longs, command and result, all of which come from
        /// the wrapper.
        /// </summary>
        public long GetLastCommandResult(out long command, out long result)
        {
            return m_Instance.GetLastCommandResult(out command, out result);
        }

        /// <summary>
        /// The int is the wrapper's return value, and the lockout state comes back separately
        /// through the ref bLockedOut.
        /// </summary>
        public int IsTpmLocked(ref bool bLockedOut)
        {
            return m_Instance.IsTpmLocked(ref bLockedOut);
        }

        public bool IsTPMLocallyManaged()
        {
            return m_Instance.IsTPMLocallyManaged();
        }

        public bool IsTPMEnabledForClientUI()
        {
            return m_Instance.IsTPMEnabledForClientUI();
        }

        public bool TPMMigratableKeyExists()
        {
            return m_Instance.TPMMigratableKeyExists();
        }

        /// <summary>
        /// The complexity rules live in the wrapper, and this member only forwards the password and
        /// returns its bool verdict. MinTPMPasswordLength is a separate property and is not
        /// consulted here.
        /// </summary>
        public bool CheckPasswordComplexity(string password)
        {
            return m_Instance.CheckPasswordComplexity(password);
        }

        #endregion
    }

    #endregion
}
