using System.Collections.Generic;

namespace Helper
{
    /// <summary>What TrustedDrive reports of one self-encrypting drive.</summary>
    public class DriveInfo
    {
        public bool IsBootDrive;
        public string m_deviceId;
        public string[] DriveLetters;
        public bool IsSSOEnabled;
        public string SerialNumber;
        public bool IsInitialized;
        public bool RemotelyManaged;
        public bool IsWps;
        public bool IsLocked;
        public bool isS3;
        public bool isSecurityEnabled;
        public bool isRlu;
        public bool isUsernameTabbing;
        public string driveModelNumber;
        public string driveFirmwareVersion;
        public string driveSecurityFirmwareVersion;
        public string driveLayout;
        public bool disableLocalTDMManagement;
        public string AdminUser;
        public string AdminDomain;
        public string AdminSID;
        public List<string> driveUserDomainList = new List<string>();
        public List<string> driveUserNameList = new List<string>();
        public List<string> driveUserSidList = new List<string>();
    }
}
