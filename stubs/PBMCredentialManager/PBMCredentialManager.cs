// Stand-in for the pre-boot (BIOS) credential manager's COM server (interop namespace
// PBMCredentialManager): the BIOS passwords and their complexity rules, and the users enrolled for
// pre-boot logon with their fingerprints, smart cards and payload, kept in $SECURITY_STUBS_HOME/pbm.xml.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using SecurityStubs;

namespace PBMCredentialManager
{
    public enum BIOS_PASSWORD_TYPE
    {
        BIOS_PASSWORD_SYSTEM = 0,
        BIOS_PASSWORD_ADMINISTRATOR = 1,
        BIOS_PASSWORD_HARDDISK = 2,
    }

    /// <summary>A pre-boot user. AuthType: 0 none, 1 contactless card, 2 PIV contactless card, 3 fingerprint, 4 CAC/PIV card.</summary>
    public class PbmUser
    {
        public string Domain, Name;
        public int AuthType;
        public uint Fingers;
        public string CardId;
        public string MachineId, UserId;
        public byte[] Payload;
    }

    public class PbmState
    {
        public const string File = "pbm.xml";
        public bool BiosSupported = true;
        public bool Hidden;
        public string SystemPassword, AdminPassword;
        public bool CvCapable = true;
        public bool DrivePwdCapable;
        public int HidStatus = 2;
        public uint PbaSensors = 0x07;
        public int ComplexityResult = 0, SystemComplexity1 = 0x0408, SystemComplexity2 = 0, AdminComplexity1 = 0x0408, AdminComplexity2 = 0;
        public List<PbmUser> Users = new List<PbmUser>();

        public PbmUser Find(string user, string domain) =>
            Users.Find(u => string.Equals(u.Name, user, StringComparison.OrdinalIgnoreCase) && string.Equals(u.Domain, domain, StringComparison.OrdinalIgnoreCase));

        public PbmUser Get(string user, string domain)
        {
            PbmUser u = Find(user, domain);
            if (u == null) Users.Add(u = new PbmUser { Name = user, Domain = domain });
            return u;
        }

        /// <summary>An empty password only asks; a wrong one for a set system password is refused.</summary>
        public bool SystemPasswordRefused(string password) =>
            !string.IsNullOrEmpty(password) && !string.IsNullOrEmpty(SystemPassword) && password != SystemPassword;
    }

    public class CBiosPasswordsClass
    {
        public bool IsBIOSSupported() => StubStore.Load<PbmState>(PbmState.File).BiosSupported;
        public bool IsSystemPasswordSet() => !string.IsNullOrEmpty(StubStore.Load<PbmState>(PbmState.File).SystemPassword);

        public bool IsBIOSPasswordSet(BIOS_PASSWORD_TYPE type)
        {
            PbmState s = StubStore.Load<PbmState>(PbmState.File);
            return !string.IsNullOrEmpty(type == BIOS_PASSWORD_TYPE.BIOS_PASSWORD_ADMINISTRATOR ? s.AdminPassword : s.SystemPassword);
        }

        public bool VerifySystemPassword(string password)
        {
            PbmState s = StubStore.Load<PbmState>(PbmState.File);
            return !string.IsNullOrEmpty(s.SystemPassword) && password == s.SystemPassword;
        }

        public bool Hide() => StubStore.Load<PbmState>(PbmState.File).Hidden;

        /// <summary>The BIOS's packed rules for the system password; negative when the BIOS has none.</summary>
        public int SystemPasswordComplexityProperties(out int rules1, out int rules2)
        {
            PbmState s = StubStore.Load<PbmState>(PbmState.File);
            rules1 = s.SystemComplexity1; rules2 = s.SystemComplexity2;
            return s.BiosSupported ? s.ComplexityResult : -1;
        }

        public int AdminPasswordComplexityProperties(out int rules1, out int rules2)
        {
            PbmState s = StubStore.Load<PbmState>(PbmState.File);
            rules1 = s.AdminComplexity1; rules2 = s.AdminComplexity2;
            return s.BiosSupported ? s.ComplexityResult : -1;
        }
    }

    public class Ccredentials2Class
    {
        const int E_ACCESSDENIED = unchecked((int)0x80070005), E_NOTFOUND = unchecked((int)0x80070490);

        static R Update<R>(Func<PbmState, R> change) => StubStore.Update(PbmState.File, change);

        /// <summary>The user's pre-boot auth type (0 = not enrolled); negative when the BIOS has no pre-boot or the system password is wrong.</summary>
        public int IsUserEnrolled(string systemPassword, string user, string domain)
        {
            PbmState s = StubStore.Load<PbmState>(PbmState.File);
            if (!s.BiosSupported) return -2;
            if (s.SystemPasswordRefused(systemPassword)) return -1;
            PbmUser u = s.Find(user, domain);
            return u == null ? 0 : u.AuthType;
        }

        public void Close() { }

        public int ChangeSystemPassword(string adminPassword, string newPassword)
        {
            return Update(s =>
            {
                if (!s.BiosSupported) return 1;
                if (!string.IsNullOrEmpty(s.AdminPassword) && adminPassword != s.AdminPassword) return 5;
                s.SystemPassword = string.IsNullOrEmpty(newPassword) ? null : newPassword;
                return 0;
            });
        }

        public bool IsCvCapable() => StubStore.Load<PbmState>(PbmState.File).CvCapable;
        public int GetHIDStatus() => StubStore.Load<PbmState>(PbmState.File).HidStatus;
        public bool IsDrivePwdCapable() => StubStore.Load<PbmState>(PbmState.File).DrivePwdCapable;

        bool DeleteFinger(PbmState s, string user, string domain, string systemPassword, int finger)
        {
            PbmUser u = s.Find(user, domain);
            if (s.SystemPasswordRefused(systemPassword) || u == null || (u.Fingers & (1u << finger)) == 0) return false;
            u.Fingers &= ~(1u << finger);
            if (u.Fingers == 0 && u.AuthType == 3) s.Users.Remove(u);
            return true;
        }

        public bool DeleteFpHandle(string systemPassword, string user, string domain, int finger) =>
            Update(s => DeleteFinger(s, user, domain, systemPassword, finger));

        /// <summary>Deletes a finger of the user named by the payload's machine and user ids: 0 done, 1 not found.</summary>
        public int DeleteFP(string machineId, string userId, int finger, int flags) => Update(s =>
        {
            PbmUser u = s.Users.Find(x => x.MachineId == machineId && x.UserId == userId);
            return u != null && DeleteFinger(s, u.Name, u.Domain, null, finger) ? 0 : 1;
        });

        public int DeleteFingerprint(string user, string domain, string systemPassword, int sensor, int finger) =>
            Update(s => DeleteFinger(s, user, domain, systemPassword, finger) ? 0 : 1);

        public bool DeleteFPWBF(string user, string domain, string systemPassword, int sensor, int session, int unit) => Update(s =>
        {
            PbmUser u = s.Find(user, domain);
            if (s.SystemPasswordRefused(systemPassword) || u == null || u.Fingers == 0) return false;
            u.Fingers = 0;
            if (u.AuthType == 3) s.Users.Remove(u);
            return true;
        });

        public int DeleteWindowsUser(string user, string domain, string systemPassword) => Update(s =>
        {
            if (s.SystemPasswordRefused(systemPassword)) return E_ACCESSDENIED;
            return s.Users.Remove(s.Find(user, domain)) ? 0 : E_NOTFOUND;
        });

        int Enroll(string user, string domain, string systemPassword, int authType, int finger, string cardId) => Update(s =>
        {
            if (!s.BiosSupported) return 1;
            if (s.SystemPasswordRefused(systemPassword)) return E_ACCESSDENIED;
            PbmUser u = s.Get(user, domain);
            u.AuthType = authType;
            if (finger >= 0) u.Fingers |= 1u << finger;
            if (cardId != null) u.CardId = cardId;
            return 0;
        });

        /// <summary>Adds a finger; enroll = false adds it to a user already enrolled by fingerprint.</summary>
        public int EnrollWindowsUserForFp(string user, string domain, string windowsPassword, int fpHandle, int fpNumber, bool enroll)
        {
            if (!enroll && IsUserEnrolled("", user, domain) != 3) return E_NOTFOUND;
            return Enroll(user, domain, null, 3, fpNumber, null);
        }

        public int EnrollFingerprint(string user, string domain, string systemPassword, int sensor, int finger, int fpNumber, byte[] template, int templateLength) =>
            template == null || templateLength <= 0 ? 87 : Enroll(user, domain, systemPassword, 3, fpNumber, null);

        public int EnrollWindowsUserForPIVContactless(string domain, string user, string windowsPassword, string pin, byte[] cardId, string expiration) =>
            Enroll(user, domain, null, 2, -1, Convert.ToBase64String(cardId));

        public int EnrollWindowsUserForContactless(string domain, string user, string windowsPassword, string pin, byte[] cardId, int cardType) =>
            Enroll(user, domain, null, 1, -1, Convert.ToBase64String(cardId));

        public int EnrollWindowsUserForCACPIV(string domain, string user, string windowsPassword, byte[] pubkey, uint pubkeyExp, byte[] hash, int cardType, string expiration, int signatureAlg) =>
            Enroll(user, domain, null, 4, -1, Convert.ToBase64String(hash));

        /// <summary>The user's payload blob (1064 bytes): 0, or 1 when the user has none.</summary>
        public int GetPayloadInfo(string user, string domain, string machineId, string userId, out byte[] payload)
        {
            PbmUser u = StubStore.Load<PbmState>(PbmState.File).Find(user, domain);
            payload = new byte[1064];
            if (u == null || u.Payload == null) return 1;
            Array.Copy(u.Payload, payload, Math.Min(u.Payload.Length, payload.Length));
            return 0;
        }

        public void UpdatePayloadBlob(string machineId, string userId, string password, byte[] payload)
        {
            Update(s =>
            {
                PbmUser u = s.Users.Find(x => x.MachineId == machineId && x.UserId == userId)
                    ?? s.Get(Environment.UserName, Environment.UserDomainName);
                u.MachineId = machineId; u.UserId = userId; u.Payload = payload;
                return 0;
            });
        }

        public void UpdateWBFPayloadBlob(string user, string domain, string systemPassword, int sensor, int session, int unit, int finger)
        {
            int rc = Enroll(user, domain, systemPassword, 3, finger, null);
            if (rc != 0) throw new COMException("UpdateWBFPayloadBlob failed", rc);
        }

        public bool GetPrebootCapabilitiesEx(bool sensorCapable, int sensor, int session, int unit) =>
            sensorCapable && (StubStore.Load<PbmState>(PbmState.File).PbaSensors & (uint)sensor) != 0;

        public bool BackupCurrentUser(string user, string domain, string archivePassword, out byte[] data)
        {
            PbmUser u = StubStore.Load<PbmState>(PbmState.File).Find(user, domain);
            data = u == null ? null : StubStore.Seal(StubStore.ToXml(u), archivePassword);
            return u != null;
        }

        public bool RestoreCurrentUser(string user, string domain, string archivePassword, byte[] data)
        {
            byte[] xml = StubStore.Unseal(data, archivePassword);
            if (xml == null) return false;
            PbmUser restored = StubStore.FromXml<PbmUser>(xml);
            restored.Name = user; restored.Domain = domain;
            return Update(s => { s.Users.Remove(s.Find(user, domain)); s.Users.Add(restored); return true; });
        }
    }
}
