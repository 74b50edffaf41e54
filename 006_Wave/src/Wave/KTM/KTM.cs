using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Globalization;

namespace Wave.KTM
{
    public struct TcgErrorCodes
    {
        public const int E_KEY_NOT_FOUND = (-10050);		// The key was not found.
        public const int E_BAD_PARAMETER = (-10051);		// A parameter passed to TPM was invalid.
        public const int E_KEY_EXISTS = (-10052);			// The application tried to create a key which already exists.
        public const int E_KEY_NOT_LOADED = (-10053);		// The application tried to access a non-existant key handle.
        public const int E_UNSPECIFIED = (-10054);			// A high level error condition in the SW stack has occurred.
        public const int E_CANCEL = (-10055);				// The user has cancelled a current operation.
        public const int E_NOT_IMPLEMENTED = (-10056);		// The user attempted to perform an unimplemented operation.
        public const int E_AUTH_FAIL = (-10057);			// Authorization to perform an operation has failed.
        public const int E_TPM_INVALID_STATE = (-10058);		// The operation requested can not be performed in the curent TPM state.

        public static bool IsTcgErrorCode(int ErrorCode)
        {
            switch (ErrorCode)
            {
                case TcgErrorCodes.E_TPM_INVALID_STATE:
                case TcgErrorCodes.E_AUTH_FAIL:
                case TcgErrorCodes.E_NOT_IMPLEMENTED:
                case TcgErrorCodes.E_CANCEL:
                case TcgErrorCodes.E_UNSPECIFIED:
                case TcgErrorCodes.E_KEY_NOT_LOADED:
                case TcgErrorCodes.E_KEY_EXISTS:
                case TcgErrorCodes.E_BAD_PARAMETER:
                case TcgErrorCodes.E_KEY_NOT_FOUND:
                    return true;
                default:
                    return false;
            }
        }
        public static bool LastErrorToTcgErrorCode(int lastError, out System.Runtime.InteropServices.COMException e)
        {
            if (lastError == int.Parse(0x80090009u.ToString("x"), System.Globalization.NumberStyles.HexNumber))
            {
                e = new System.Runtime.InteropServices.COMException("E_BAD_PARAMETER",
                                                                    TcgErrorCodes.E_BAD_PARAMETER);
                return true;
            }

            if (lastError == int.Parse(0x80090016u.ToString("x"), System.Globalization.NumberStyles.HexNumber) ||
                lastError == int.Parse(0x80090001u.ToString("x"), System.Globalization.NumberStyles.HexNumber))
            {
                e = new System.Runtime.InteropServices.COMException("E_KEY_NOT_FOUND",
                                                                                TcgErrorCodes.E_KEY_NOT_FOUND);
                return true;
            }

            if (lastError == int.Parse(0x8009000Fu.ToString("x"), System.Globalization.NumberStyles.HexNumber))
            {
                e = new System.Runtime.InteropServices.COMException("E_KEY_EXISTS",
                                                                                TcgErrorCodes.E_KEY_EXISTS);
                return true;
            }
            e = null;
            return false;
        }
    }

    /// <summary>
    /// The ISimpleArchiverEx interface.
    /// </summary>
    [Guid("39D2DB04-575C-4317-A1FD-97CF5ACFB6B9")]
    public interface ISimpleArchiverEx
    {
        /// <summary>
        /// Write vault to a file location.
        /// </summary>
        /// <param name="Location">The TPM null key blob location. The file name has .blob extension.</param>
        /// <param name="TPMOwnerPassword">The TPM owner password.</param>
        /// <param name="MasterPassword">The vault master password.</param>
        /// <param name="ArchivePassword">The recovery password.</param>
        /// <param name="PromptToUnlockVault"> 
        /// false means the TPMOwnerPassword is required for the vault to 
        /// be archived.</param>
        /// <returns>The GUID of the archive. </returns>
        string ArchiveTPM(string Location, string TPMOwnerPassword, string MasterPassword, string ArchivePassword, bool PromptToUnlockVault);

        /// <summary>
        /// Restore vault from a file location.
        /// </summary>
        /// <param name="Location">The TPM null key blob location.</param>
        /// <param name="TPMOwnerPassword">The TPM owner password.</param>
        /// <param name="MasterPassword">The vault master password.</param>
        /// <param name="ArchivePassword">The recovery password.</param>
        /// <param name="PromptToUnlockVault">
        /// false means the TPMOwnerPassword is required for the vault to 
        /// be archived.</param>
        string RestoreTPM(string Location, string TPMOwnerPassword, string MasterPassword, string ArchivePassword, bool PromptToUnlockVault);

        /// <summary>
        /// Archives the TPM without requiring a password by allowing the user 
        /// to specify the fingerprint text.
        /// </summary>
        /// <param name="Location">The location to place the migration blob files</param>
        /// <param name="TPMOwnerPassword">The TPM owner password</param>
        /// <param name="MasterPassword">The vault master password</param>
        /// <param name="ArchivePassword">The archive password</param>
        /// <param name="FingerPrintData">
        /// Supports a null string, a string with zero length and non-zero length.
        /// If the string has non zero length its content is used for authentication.    
        /// If the value is a null pointer of the string has zero length the authentication 
        /// depends on the TPM owner password for a valid migration ticket.
        /// </param>
        /// <returns>A GUID corresponding to the archive creation. If NULL or all '0' are returned
        /// then the archive failed.  All other values are presumed to be valid GUIDs.
        /// </returns>
        string ArchiveTPM2(string Location, string TPMOwnerPassword, string MasterPassword, string ArchivePassword, string FingerPrintData);

        /// <summary>
        /// Restores a previous archived TPM by requiring the fingerprint data along with the 
        /// TPM owner password, archive password, etc..
        /// </summary>
        /// <param name="Location">The location of the migration blob files</param>
        /// <param name="TPMOwnerPassword">The TPM owner password</param>
        /// <param name="MasterPassword">The vault master password</param>
        /// <param name="ArchivePassword">The archive password</param>
        /// <param name="FingerPrintData">
        /// Supports a null string, a string with zero length and non-zero length.
        /// If the value is a null pointer, then fingerprint data is not required to 
        /// restore the archive.
        /// If the string has zero length but not a null pointer, 
        /// then a fingerprint prompt is presented to the user to get the fingerprint.
        /// Finally, if the string has a non-zero length, the the input string is 
        /// used for synthizing a Migration Authorization Blob (MigAuthBlob) for TPM
        /// archive restoration.
        /// </param>
        /// <returns>
        /// The GUID of the machine archive. 
        /// </returns>
        string RestoreTPM2(string Location, string TPMOwnerPassword, string MasterPassword, string ArchivePassword, string FingerPrintData);

        /// <summary>
        /// Checks whether the migration ticket blob exists.
        /// </summary>
        /// <param name="Location">The location of the migration ticket</param>
        /// <returns> true - migration ticket exists </returns>
        bool TPMMigrationTicketExists(string Location);

        /// <summary>
        /// Checks whether at least one migratable key exists in the TPM.
        /// This is useful to determine whether the department has implemented KTM 
        /// such that keys are created and stored in TPM as migratable keys.
        /// </summary>
        /// <returns> true if one or more migratable keys are found else false</returns>
        bool TPMMigratableKeyExists();

        /// <summary>
        /// Archives the specified TPM key as a label on the smart card.
        /// </summary>
        /// <param name="ContainerName">The TPM key to archive specified as a KSP-style input ("\\.\Containername")</param>
        /// <param name="MachineKeySet">1 if it is a machine key, 0 if it is a session key</param>
        /// <param name="Location">The label on the smart card to archive the key to.</param>
        /// <param name="TPMOwnerPassword">The TPM Owner Password</param>
        /// <param name="ArchivePassword">The password to protect the archive's master password</param>
        int ArchiveTPMKeys(string ContainerName, int MachineKeySet, string Location, string TPMOwnerPassword, string ArchivePassword);
    }

    #region private structs

    unsafe internal struct KEY_AUTH_POLICY
    {
        internal int secretMode;
        internal int ulSecretLength;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 20, ArraySubType = UnmanagedType.U8)]
        internal byte[] rgbSecret;
    };

    unsafe internal struct KEY_PARAMS
    {
        internal int ulVersion;
        internal IntPtr pszParentKey;
        internal int keyUsage;
        internal int keyFlags;
        internal int encScheme;
        internal int sigScheme;
        internal int keyLength;
        internal int storageType;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16, ArraySubType = UnmanagedType.U8)]
        internal byte[] rgbParentKeyUuid;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16, ArraySubType = UnmanagedType.U8)]
        internal byte[] rgbKeyUuid;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 20, ArraySubType = UnmanagedType.U8)]
        internal byte[] rgbDigestAtCreation;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 20, ArraySubType = UnmanagedType.U8)]
        internal byte[] rgbDigestAtRelease;
        internal KEY_AUTH_POLICY keyUsageAuth;
        internal KEY_AUTH_POLICY keyMigrationAuth;
        internal KEY_AUTH_POLICY parentKeyUsageAuth;
        internal int ulPcrCount;
        internal IntPtr pPcrSelection;
        internal int ulKeyParmsLen;
        internal IntPtr rgbKeyParms;
    };

    unsafe internal struct PCR_INFO
    {
        internal int ulPcrIndex;
        internal int rgbPcrValue;
    };

    unsafe internal struct RSA_KEY_PARAMS
    {
        internal KEY_PARAMS keyParams;
        internal int hKey;
        internal uint hParentKey;
    };

    #endregion

    public struct TcgDefines
    {
        public const int SUCCESS = 0;
    } 

}

namespace Wave.KTM.ktm2 
{
    [System.CodeDom.Compiler.GeneratedCode("System.Web.Services", "2.0.50727.1433")]
    public delegate void GetServerCertificateCompletedEventHandler(object sender, GetServerCertificateCompletedEventArgs e);
}
