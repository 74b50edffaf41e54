/*
 * Defines a fixed set of error causes, each pinned to an explicit integer from 0 to 32 with no
 * gaps or repeats.
 */
namespace Helper
{
    /// <summary>
    /// Because NoError is 0, an unassigned or zeroed SEDErrorCause reads as NoError, and casting an
    /// int outside 0–32 compiles but matches no named member.
    /// </summary>
    public enum SEDErrorCause
    {
        NoError                     = 0,
        Unknown                     = 1,
        NotWinUser                  = 2,
        NotAdmin                    = 3,
        NotLoggedIn                 = 4,
        PwdMismatch                 = 5,
        PwdComplexity               = 6,
        /// <summary>
        /// COMException, SecurityException and CryptographicException only share names with .NET
        /// exception types and carry no exception object.
        /// </summary>
        COMException                = 7,
        SecurityException           = 8,
        Exception                   = 9,
        UserExists                  = 10,
        PathDoesNotExist            = 11,
        BackupFailed                = 12,
        BackupTimeStampFailed       = 13,
        ATASecurityEnabled          = 14,
        WrongSmartcardCount         = 15,
        UnknownSmartcard            = 16,
        CryptographicException      = 17,
        UnrecognizedRecoveryMethod  = 18,
        ChallengeGenerationFailed   = 19,
        InjectMBRFailed             = 20,
        CredentialsAlreadyEnrolled  = 21,
        ProvisioningDisabled        = 22,
        Csp                         = 23,
        Upn                         = 24,
        UpnMapping                  = 25,
        UpnMismatch                 = 26,
        Auth                        = 27,
        AuthUnknown                 = 28,
        CertExpired                 = 29,
        CertNotYetValid             = 30,
        Chuid                       = 31,
        /// <summary>
        /// The numbers are explicit, so a member added after this one at 33 leaves every existing
        /// value unchanged.
        /// </summary>
        InvalidPIN                  = 32
    };
}
