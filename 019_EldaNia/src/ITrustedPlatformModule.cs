/*
 * Declares the COM contract that ComTrustedPlatformModule implements for TPM state and operations.
 */
using System;

using System.Runtime.InteropServices;


namespace EldaNia
{
    #region ComTrustedPlatformModule Interface

    /// <summary>
    /// The interface which exposes the TrustedPlatformModule functionality to be used in 
    /// the client UI.
    /// These classes internally call the managed wrapper classes.
    /// </summary>
    [Guid("2307D73E-8AE4-4bd1-BC41-CA8F7CAFD518")]
    public interface ITrustedPlatformModule
    {
        #region Constants

        #endregion

        #region Public Methods

        /// <summary>
        /// Each get-only property becomes a get accessor slot. These eleven properties occupy the
        /// first slots, in this order, ahead of the methods.
        /// </summary>
        bool IsTpmOwned
        {
            get;
        }

        bool IsTpmEnabled
        {
            get;
        }

        bool IsTpmActivated
        {
            get;
        }

        /// <summary>
        /// The lowercase first letter is kept as declared, and the implementing property must use
        /// exactly the same name.
        /// </summary>
        bool isTpmAvailable
        {
            get;
        }

        bool IsTPMAvailableForBackup
        {
            get;
        }


        /// <summary>
        /// ComTrustedPlatformModule answers this from the wrapper's IsTpmFIPS, whose capitalization
        /// differs.
        /// </summary>
        bool IsTPMFIPS
        {
            get;
        }

        String TpmVendor
        {
            get;
        }
        String TpmVersion
        {
            get;
        }
        String TssVendor
        {
            get;
        }
        String TssVersion
        {
            get;
        }
        uint MinTPMPasswordLength
        {
            get;
        }

        /// <summary>
        /// The three-string and four-string overloads of ArchiveTPM and RestoreTPM each get their
        /// own slot, in the order listed.
        /// </summary>
        bool ArchiveTPM(String TPMOwnerPassword, String Location, String ArchivePassword);
        bool RestoreTPM(String TPMOwnerPassword, String Location, String ArchivePassword);

        bool ArchiveTPM(String TPMOwnerPassword, String MasterPassword, String Location, String ArchivePassword);
        bool RestoreTPM(String TPMOwnerPassword, String MasterPassword, String Location, String ArchivePassword);

        bool TakeOwnership(String OwnerPassword);

        bool ChangeOwnership(String OldPassword, String NewPassword);

        bool VerifyOwnerPassword(String OwnerPassword);

        void UnlockTPM(String OwnerPassword);

        /// <summary>
        /// Clear returns an int, and the three state calls that follow return a long. All four
        /// report UserActionRequired through an out parameter typed by the wrapper's nested type.
        /// </summary>
        int Clear(String OwnerPassword, out ElviRio.TrustedPlatformModule.UserActionRequired ActionRequired);

        long EnableTPM(out ElviRio.TrustedPlatformModule.UserActionRequired ActionRequired);

        long DeactivateTPM(out ElviRio.TrustedPlatformModule.UserActionRequired ActionRequired);

        long DisableTPM(out ElviRio.TrustedPlatformModule.UserActionRequired ActionRequired);

        bool IsTPMEnableCapable();

        /// <summary>
        /// Returns a long plus two out longs, one for the last command and one for its result.
        /// </summary>
        long GetLastCommandResult(out long command, out long result);

        int IsTpmLocked(ref bool bLockedOut);

        bool IsTPMLocallyManaged();
        
        bool IsTPMEnabledForClientUI();

        bool TPMMigratableKeyExists();

        bool CheckPasswordComplexity(String password);

        #endregion
    }

    #endregion
}
