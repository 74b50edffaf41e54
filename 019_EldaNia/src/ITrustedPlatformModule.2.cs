/*
 * Declares the contract for a Trusted Platform Module service: read-only status and version
 * properties, owner-password operations, archiving and restoring, and state changes. State changes
 * report through an out UserActionRequired value alongside a numeric result.
 */
using System;
using System.Runtime.InteropServices;
using ElviRio.TrustedPlatformModule;

namespace EldaNia
{


    /// <summary>
    /// The Guid gives the interface a fixed identity for COM interop, so changing it would break
    /// callers bound to that identifier.
    /// </summary>
    [Guid("2307D73E-8AE4-4bd1-BC41-CA8F7CAFD518")]
    public interface ITrustedPlatformModule
    {

        bool IsTpmOwned { get; }
        bool IsTpmEnabled { get; }
        bool IsTpmActivated { get; }
        bool isTpmAvailable { get; }
        bool IsTPMAvailableForBackup { get; }
        bool IsTPMFIPS { get; }
        String TpmVendor { get; }
        String TpmVersion { get; }
        String TssVendor { get; }
        String TssVersion { get; }
        UInt32 MinTPMPasswordLength { get; }

        Boolean ArchiveTPM(String TPMOwnerPassword, String Location, String ArchivePassword);
        Boolean RestoreTPM(String TPMOwnerPassword, String Location, String ArchivePassword);
        /// <summary>
        /// These overloads add a MasterPassword before Location; the three-argument forms above
        /// lack it.
        /// </summary>
        Boolean ArchiveTPM(String TPMOwnerPassword, String MasterPassword, String Location, String ArchivePassword);
        Boolean RestoreTPM(String TPMOwnerPassword, String MasterPassword, String Location, String ArchivePassword);

        Boolean TakeOwnership(String OwnerPassword);
        Boolean ChangeOwnership(String OldPassword, String NewPassword);
        Boolean VerifyOwnerPassword(String OwnerPassword);

        void UnlockTPM(String OwnerPassword);

        /// <summary>
        /// Clear alone needs the owner password.
        /// </summary>
        int Clear(string OwnerPassword, out UserActionRequired ActionRequired);

        Int64 EnableTPM(out UserActionRequired ActionRequired);

        Int64 DeactivateTPM(out UserActionRequired ActionRequired);

        Int64 DisableTPM(out UserActionRequired ActionRequired);

        Boolean IsTPMEnableCapable();

        /// <summary>
        /// Callers get the last command and its result only through the out parameters.
        /// </summary>
        Int64 GetLastCommandResult(out Int64 command, out Int64 result);

        /// <summary>
        /// The lock state comes back through bLockedOut, while the int return is a separate result.
        /// </summary>
        int IsTpmLocked(ref Boolean bLockedOut);

        Boolean IsTPMLocallyManaged();

        bool IsTPMEnabledForClientUI();

        bool TPMMigratableKeyExists();

        bool CheckPasswordComplexity(String password);

    }


}
