// Stand-in for the self-encrypting-drive service's COM server (interop namespace TdmServiceLib):
// the trusted drives of this machine, kept in $SECURITY_STUBS_HOME/tdm.xml, e.g.
//   <TdmState><Drives><TrustedDriveInfo DeviceId="0" /></Drives></TdmState>
// (a full drive: examples/data/016_tdm.xml). Each drive has its identity, its state (initialised,
// security enabled, locked, remotely managed), typed properties, its admin and users (SID, password
// hash, smart-card enrolments), the recovery methods its management server set up, and the
// lock-out counter. Failures are COMExceptions with the service's HRESULTs.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Serialization;
using SecurityStubs;

namespace TdmServiceLib
{
    public class DriveProperty
    {
        [XmlAttribute] public string Name;
        /// <summary>bool, int or string: the boxed type Properties[Name] returns.</summary>
        [XmlAttribute] public string Type = "bool";
        [XmlAttribute] public bool Settable;
        [XmlText] public string Value;

        public object Typed
        {
            get
            {
                switch (Type)
                {
                    case "bool": return bool.Parse(Value);
                    case "int": return int.Parse(Value, CultureInfo.InvariantCulture);
                    default: return Value ?? "";
                }
            }
        }
    }

    public class DriveUser
    {
        [XmlAttribute] public string Domain, Name, Sid, PasswordHash, PrincipalName, Challenge;
        [XmlAttribute] public bool IsAdmin, ResetRequired;
        /// <summary>1 password, 2 smart-card PIN.</summary>
        [XmlAttribute] public int PinType = 1;
        /// <summary>Hashes (hex) of the smart-card certificates enrolled for the user.</summary>
        [XmlElement("Pki")] public List<string> PkiHashes = new List<string>();

        public bool Is(string domain, string name)
        {
            return string.Equals(Domain, domain, StringComparison.OrdinalIgnoreCase) && string.Equals(Name, name, StringComparison.OrdinalIgnoreCase);
        }
    }

    public class RecoveryInfo
    {
        /// <summary>Super2 (challenge/response; Secret is the key the management server keeps) or Legacy (static password; Secret is its hash).</summary>
        [XmlAttribute] public string Kind, Secret;
    }

    public class TrustedDriveInfo
    {
        [XmlAttribute] public string DeviceId;
        [XmlAttribute] public string SerialNumber = "", ModelNumber = "", MediaKey, LastBackupTime, LastUser, PrebootUpdated;
        [XmlAttribute] public bool IsInitialized, IsSecurityEnabled, IsLocked, IsRemotelyManaged;
        [XmlAttribute] public int MaxUsers = 4, MaxAttempts = 5, FailedAttempts;
        [XmlElement("Letter")] public List<string> Letters = new List<string>();
        [XmlElement("Property")] public List<DriveProperty> Properties = new List<DriveProperty>();
        [XmlElement("User")] public List<DriveUser> Users = new List<DriveUser>();
        [XmlElement("Recovery")] public List<RecoveryInfo> Recovery = new List<RecoveryInfo>();

        public DriveProperty Property(string name)
        {
            return Properties.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        public void SetProperty(string name, string type, object value)
        {
            DriveProperty p = Property(name);
            if (p == null) Properties.Add(p = new DriveProperty { Name = name, Type = type });
            p.Value = Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        public DriveUser User(string domain, string name) => Users.FirstOrDefault(u => u.Is(domain, name));
    }

    public class TdmState
    {
        public const string File = "tdm.xml";
        public List<TrustedDriveInfo> Drives = new List<TrustedDriveInfo>();

        /// <summary>
        /// What a power-off does to the drives (the example plays it): each drive with security
        /// enabled locks, and the failed-attempt counters start again.
        /// </summary>
        public static void PowerCycle()
        {
            StubStore.Update<TdmState, bool>(File, s =>
            {
                foreach (TrustedDriveInfo d in s.Drives)
                {
                    d.IsLocked = d.IsSecurityEnabled;
                    d.FailedAttempts = 0;
                }
                return true;
            });
        }
    }

    /// <summary>The service's HRESULTs (the first five are those the callers test; the others are this stand-in's own).</summary>
    public static class TdmError
    {
        public const int LockedOut = unchecked((int)0x80040506);
        public const int UnknownUser = unchecked((int)0x8004050B);
        public const int InvalidPassword = unchecked((int)0x8004050C);
        public const int MaxUsers = unchecked((int)0x80040511);
        public const int InjectMbrFailed = unchecked((int)0x80040513);
        public const int NotInitialized = unchecked((int)0x80040501);
        public const int AlreadyInitialized = unchecked((int)0x80040502);
        public const int NotAdmin = unchecked((int)0x80040503);
        public const int NotSettable = unchecked((int)0x80040507);
        public const int NoChallenge = unchecked((int)0x80040508);
        public const int UserExists = unchecked((int)0x80040510);
        public const int InvalidArg = unchecked((int)0x80070057);

        public static COMException Of(int hr, string what) => new COMException(what, hr);
    }

    // ---- credentials (the credential library's objects implement these) ----

    public interface IAuthenticationFactorCollection
    {
        int Count { get; }
        object this[int index] { get; }
    }

    public interface IDriveUserCredential
    {
        string DomainName { get; }
        string UserName { get; }
        IAuthenticationFactorCollection AuthenticationFactors { get; }
    }

    public interface IPasswordAuthenticationFactor
    {
        string Password { get; set; }
    }

    public interface IRecoveryAuthenticationFactor
    {
        string Response { get; set; }
    }

    // ---- users ----

    public interface IPropertyCollection
    {
        object this[string name] { get; }
    }

    public interface IDriveUserInfo
    {
        string UserName { get; }
        string DomainName { get; }
        string UserSid { get; }
        IPropertyCollection Properties { get; }
    }

    public interface IDriveUserInfo2 : IDriveUserInfo
    {
        bool get_PkiEnrolled(byte[] certHash);
        int PinType { get; }
    }

    public interface IDriveUserCollection
    {
        int Count { get; }
        IDriveUserInfo this[int index] { get; }
    }

    class PropertyCollection : IPropertyCollection
    {
        readonly Func<string, object> get;
        public PropertyCollection(Func<string, object> get) { this.get = get; }
        public object this[string name] => get(name);
    }

    class DriveUserInfoClass : IDriveUserInfo2
    {
        readonly DriveUser user;
        readonly bool lastLogged;

        public DriveUserInfoClass(TrustedDriveInfo drive, DriveUser user)
        {
            this.user = user;
            DriveProperty clu = drive.Property("CacheLastUser");
            lastLogged = clu != null && (bool)clu.Typed && drive.LastUser == user.Domain + "\\" + user.Name;
        }

        public string UserName => user.Name;
        public string DomainName => user.Domain;
        public string UserSid => user.Sid;
        public int PinType => user.PinType;

        public IPropertyCollection Properties => new PropertyCollection(name =>
        {
            switch (name)
            {
                case "principalName": return user.PrincipalName ?? user.Name + "@" + user.Domain;
                case "isLastLoggedUser": return lastLogged;
                default: throw TdmError.Of(TdmError.InvalidArg, "no user property " + name);
            }
        });

        public bool get_PkiEnrolled(byte[] certHash)
        {
            string hex = BitConverter.ToString(certHash ?? new byte[0]).Replace("-", "");
            return user.PkiHashes.Any(h => string.Equals(h, hex, StringComparison.OrdinalIgnoreCase));
        }
    }

    class DriveUserCollectionClass : IDriveUserCollection
    {
        readonly List<IDriveUserInfo> users;
        public DriveUserCollectionClass(TrustedDriveInfo d) { users = d.Users.Select(u => (IDriveUserInfo)new DriveUserInfoClass(d, u)).ToList(); }
        public int Count => users.Count;
        public IDriveUserInfo this[int index] => users[index];
    }

    // ---- initialisation options ----

    public interface IInitializationOptions
    {
        void Initialize(short initFlags, bool s3, bool extendedUserAccounts, short albe, short recoveryKeyLength);
    }

    public interface InitializationOptions : IInitializationOptions
    {
    }

    public class InitializationOptionsClass : InitializationOptions
    {
        internal bool S3, ExtendedUserAccounts;
        internal short Albe, RecoveryKeyLength;

        public void Initialize(short initFlags, bool s3, bool extendedUserAccounts, short albe, short recoveryKeyLength)
        {
            S3 = s3;
            ExtendedUserAccounts = extendedUserAccounts;
            Albe = albe;
            RecoveryKeyLength = recoveryKeyLength;
        }
    }

    // ---- recovery ----

    public interface IRecoveryMethodCollection
    {
        int Count { get; }
        object this[int index] { get; }
    }

    public interface ISuper2RecoveryMethod
    {
        string RequestChallenge(IDriveUserCredential credential);
    }

    public interface ILegacyRecoveryMethod
    {
        void UnlockDrive(string password);
    }

    class RecoveryMethodCollectionClass : IRecoveryMethodCollection
    {
        readonly List<object> methods;
        public RecoveryMethodCollectionClass(List<object> methods) { this.methods = methods; }
        public int Count => methods.Count;
        public object this[int index] => methods[index];
    }

    /// <summary>
    /// Challenge/response recovery: the challenge is four banks of four random base-32 characters,
    /// each with its Luhn check character; the management server answers with the banks of an
    /// HMAC of the challenge under the drive's escrowed key (<see cref="ServerResponse"/>).
    /// </summary>
    public class Super2RecoveryMethodClass : ISuper2RecoveryMethod
    {
        const string Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";
        readonly string deviceId;

        internal Super2RecoveryMethodClass(string deviceId) { this.deviceId = deviceId; }

        public string RequestChallenge(IDriveUserCredential credential)
        {
            byte[] random = new byte[16];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) rng.GetBytes(random);
            string challenge = Banks(random);
            TrustedDriveClass.Change(deviceId, d =>
            {
                DriveUser u = d.User(credential.DomainName, credential.UserName);
                if (u == null) throw TdmError.Of(TdmError.UnknownUser, credential.DomainName + "\\" + credential.UserName);
                u.Challenge = challenge;
            });
            return challenge;
        }

        /// <summary>The management server's answer to a challenge for this drive (the example's helpdesk plays it).</summary>
        public static string ServerResponse(string deviceId, string challenge)
        {
            TrustedDriveInfo d = TrustedDriveClass.Find(StubStore.Load<TdmState>(TdmState.File), deviceId);
            RecoveryInfo key = d.Recovery.FirstOrDefault(r => r.Kind == "Super2");
            if (key == null) throw TdmError.Of(TdmError.InvalidArg, "no challenge/response recovery on " + deviceId);
            return Response(key.Secret, challenge);
        }

        internal static string Response(string secret, string challenge)
        {
            using (var mac = new HMACSHA256(Encoding.UTF8.GetBytes(secret)))
                return Banks(mac.ComputeHash(Encoding.ASCII.GetBytes(challenge.Replace("-", "").ToUpperInvariant())));
        }

        static string Banks(byte[] bytes)
        {
            var banks = new List<string>();
            for (int b = 0; b < 4; b++)
            {
                string bank = "";
                for (int i = 0; i < 4; i++) bank += Alphabet[bytes[b * 4 + i] % 32];
                banks.Add(bank + WCL.WclSuper2Wrapper.Base32Luhn(bank));
            }
            return string.Join("-", banks);
        }
    }

    class LegacyRecoveryMethodClass : ILegacyRecoveryMethod
    {
        readonly string deviceId;
        public LegacyRecoveryMethodClass(string deviceId) { this.deviceId = deviceId; }

        public void UnlockDrive(string password)
        {
            TrustedDriveClass.Change(deviceId, d =>
            {
                if (d.FailedAttempts >= d.MaxAttempts) throw TdmError.Of(TdmError.LockedOut, "locked out");
                if (StubStore.Hash(password) != d.Recovery.First(r => r.Kind == "Legacy").Secret)
                {
                    d.FailedAttempts++;
                    throw TdmError.Of(TdmError.InvalidPassword, "wrong recovery password");
                }
                d.FailedAttempts = 0;
                d.IsLocked = false;
            });
        }
    }

    // ---- the drives ----

    public interface ITrustedDrive
    {
        string DeviceId { get; }
        string SerialNumber { get; }
        string ModelNumber { get; }
        string[] DriveLetters { get; }
        bool IsInitialized { get; }
        bool IsSecurityEnabled { get; }
        bool IsLocked { get; }
        bool IsRemotelyManaged { get; }
        IPropertyCollection Properties { get; }
        bool IsPropertySettable(string name);
        IDriveUserInfo DriveAdmin { get; }
        IDriveUserCollection DriveUsers { get; }
        object RecoveryMethod { get; }
        void Validate(IDriveUserCredential credential);
        void Initialize(IDriveUserCredential admin, InitializationOptions options);
        void Uninitialize(IDriveUserCredential admin);
        void CryptoErase(IDriveUserCredential admin);
        void EnableSecurity(IDriveUserCredential admin);
        void DisableSecurity(IDriveUserCredential admin);
        void SetProperty(IDriveUserCredential admin, string name, object value);
        void SetLastBackupTime(IDriveUserCredential admin);
        void AddUser(IDriveUserCredential admin, IDriveUserCredential user, bool resetRequired, object reserved);
        void DeleteUser(IDriveUserCredential admin, IDriveUserCredential user);
        void ResetCredentials(IDriveUserCredential admin, IDriveUserCredential user, bool resetRequired, object reserved);
        void ChangeCredentials(IDriveUserCredential user, IAuthenticationFactorCollection newFactors);
        void ChangeAdminAccount(IDriveUserCredential oldAdmin, IDriveUserCredential newAdmin);
        void UnlockDrive(IDriveUserCredential user);
        void UpdatePreboot(IDriveUserCredential user, string reserved);
    }

    class TrustedDriveClass : ITrustedDrive
    {
        readonly string deviceId;
        public TrustedDriveClass(string deviceId) { this.deviceId = deviceId; }

        internal static TrustedDriveInfo Find(TdmState s, string deviceId)
        {
            TrustedDriveInfo d = s.Drives.FirstOrDefault(x => x.DeviceId == deviceId);
            if (d == null) throw TdmError.Of(TdmError.InvalidArg, "no trusted drive " + deviceId);
            return d;
        }

        internal static void Change(string deviceId, Action<TrustedDriveInfo> change)
        {
            StubStore.Update<TdmState, bool>(TdmState.File, s => { change(Find(s, deviceId)); return true; });
        }

        TrustedDriveInfo Info => Find(StubStore.Load<TdmState>(TdmState.File), deviceId);

        static string PasswordOf(IDriveUserCredential c) => Factor<IPasswordAuthenticationFactor>(c.AuthenticationFactors)?.Password;

        static T Factor<T>(IAuthenticationFactorCollection factors) where T : class
        {
            for (int i = 0; factors != null && i < factors.Count; i++)
                if (factors[i] is T f) return f;
            return null;
        }

        static void NeedInitialized(TrustedDriveInfo d)
        {
            if (!d.IsInitialized) throw TdmError.Of(TdmError.NotInitialized, d.DeviceId + " is not initialized");
        }

        /// <summary>
        /// Checks a credential (password, or the response to the user's last challenge); too many
        /// failures lock the drive out until the next power cycle.
        /// </summary>
        static DriveUser Authenticate(TrustedDriveInfo d, IDriveUserCredential c, bool admin)
        {
            if (d.FailedAttempts >= d.MaxAttempts) throw TdmError.Of(TdmError.LockedOut, "locked out");
            DriveUser u = d.User(c.DomainName, c.UserName);
            if (u == null) throw TdmError.Of(TdmError.UnknownUser, c.DomainName + "\\" + c.UserName);
            IRecoveryAuthenticationFactor recovery = Factor<IRecoveryAuthenticationFactor>(c.AuthenticationFactors);
            RecoveryInfo key = d.Recovery.FirstOrDefault(r => r.Kind == "Super2");
            bool ok = recovery != null
                ? u.Challenge != null && key != null && string.Equals(recovery.Response.Replace("-", ""),
                    Super2RecoveryMethodClass.Response(key.Secret, u.Challenge).Replace("-", ""), StringComparison.OrdinalIgnoreCase)
                : u.PasswordHash == StubStore.Hash(PasswordOf(c));
            if (!ok)
            {
                d.FailedAttempts++;
                throw TdmError.Of(recovery != null && u.Challenge == null ? TdmError.NoChallenge : TdmError.InvalidPassword, "wrong credential for " + u.Domain + "\\" + u.Name);
            }
            d.FailedAttempts = 0;
            if (recovery != null) u.Challenge = null;
            if (admin && !u.IsAdmin) throw TdmError.Of(TdmError.NotAdmin, u.Domain + "\\" + u.Name + " is not the drive admin");
            return u;
        }

        static DriveUser NewUser(IDriveUserCredential c, bool admin)
        {
            return new DriveUser
            {
                Domain = c.DomainName, Name = c.UserName, Sid = Accounts.Sid(c.DomainName, c.UserName),
                PasswordHash = StubStore.Hash(PasswordOf(c)), IsAdmin = admin,
            };
        }

        public string DeviceId => deviceId;
        public string SerialNumber => Info.SerialNumber;
        public string ModelNumber => Info.ModelNumber;
        public string[] DriveLetters => Info.Letters.ToArray();
        public bool IsInitialized => Info.IsInitialized;
        public bool IsSecurityEnabled => Info.IsSecurityEnabled;
        public bool IsLocked => Info.IsLocked;
        public bool IsRemotelyManaged => Info.IsRemotelyManaged;

        public IPropertyCollection Properties => new PropertyCollection(name =>
        {
            DriveProperty p = Info.Property(name);
            if (p == null) throw TdmError.Of(TdmError.InvalidArg, "no drive property " + name);
            return p.Typed;
        });

        public bool IsPropertySettable(string name) => Info.Property(name)?.Settable == true;

        public IDriveUserInfo DriveAdmin
        {
            get
            {
                TrustedDriveInfo d = Info;
                NeedInitialized(d);
                return new DriveUserInfoClass(d, d.Users.First(u => u.IsAdmin));
            }
        }

        public IDriveUserCollection DriveUsers => new DriveUserCollectionClass(Info);

        public object RecoveryMethod
        {
            get
            {
                TrustedDriveInfo d = Info;
                if (d.Recovery.Count == 0) return null;
                return new RecoveryMethodCollectionClass(d.Recovery.Select(r => r.Kind == "Super2"
                    ? (object)new Super2RecoveryMethodClass(deviceId) : new LegacyRecoveryMethodClass(deviceId)).ToList());
            }
        }

        public void Validate(IDriveUserCredential credential) => Change(deviceId, d => { NeedInitialized(d); Authenticate(d, credential, false); });

        public void Initialize(IDriveUserCredential admin, InitializationOptions options)
        {
            var o = (InitializationOptionsClass)options;
            Change(deviceId, d =>
            {
                if (d.IsInitialized) throw TdmError.Of(TdmError.AlreadyInitialized, deviceId + " is already initialized");
                if (string.IsNullOrEmpty(PasswordOf(admin))) throw TdmError.Of(TdmError.InvalidPassword, "no password");
                d.Users.Clear();
                d.Users.Add(NewUser(admin, true));
                d.MediaKey = NewKey();
                d.SetProperty("S3Enabled", "bool", o.S3);
                d.SetProperty("ExtendedUserAccounts", "bool", o.ExtendedUserAccounts);
                d.SetProperty("ALBE", "int", o.Albe);
                d.SetProperty("RecoveryKeyLength", "int", o.RecoveryKeyLength);
                d.IsInitialized = true;
            });
        }

        static string NewKey()
        {
            byte[] key = new byte[32];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) rng.GetBytes(key);
            return Convert.ToBase64String(key);
        }

        static void Reset(TrustedDriveInfo d)
        {
            d.Users.Clear();
            d.IsInitialized = d.IsSecurityEnabled = d.IsLocked = false;
            d.LastUser = null;
        }

        public void Uninitialize(IDriveUserCredential admin) => Change(deviceId, d => { NeedInitialized(d); Authenticate(d, admin, true); Reset(d); });

        /// <summary>A new media key: what the drive held can no longer be read; the drive is back to its factory state.</summary>
        public void CryptoErase(IDriveUserCredential admin) => Change(deviceId, d => { NeedInitialized(d); Authenticate(d, admin, true); Reset(d); d.MediaKey = NewKey(); });

        public void EnableSecurity(IDriveUserCredential admin) => Change(deviceId, d => { NeedInitialized(d); Authenticate(d, admin, true); d.IsSecurityEnabled = true; });

        public void DisableSecurity(IDriveUserCredential admin) => Change(deviceId, d => { NeedInitialized(d); Authenticate(d, admin, true); d.IsSecurityEnabled = d.IsLocked = false; });

        public void SetProperty(IDriveUserCredential admin, string name, object value)
        {
            Change(deviceId, d =>
            {
                NeedInitialized(d);
                Authenticate(d, admin, true);
                DriveProperty p = d.Property(name);
                if (p == null || !p.Settable) throw TdmError.Of(TdmError.NotSettable, name + " is not settable");
                if (!(p.Type == "bool" ? value is bool : p.Type == "int" ? value is int : value is string))
                    throw TdmError.Of(TdmError.InvalidArg, name + " takes a " + p.Type);
                p.Value = Convert.ToString(value, CultureInfo.InvariantCulture);
            });
        }

        public void SetLastBackupTime(IDriveUserCredential admin) => Change(deviceId, d => { NeedInitialized(d); Authenticate(d, admin, true); d.LastBackupTime = DateTime.UtcNow.ToString("s"); });

        public void AddUser(IDriveUserCredential admin, IDriveUserCredential user, bool resetRequired, object reserved)
        {
            Change(deviceId, d =>
            {
                NeedInitialized(d);
                Authenticate(d, admin, true);
                if (d.User(user.DomainName, user.UserName) != null) throw TdmError.Of(TdmError.UserExists, user.DomainName + "\\" + user.UserName);
                if (d.Users.Count >= d.MaxUsers) throw TdmError.Of(TdmError.MaxUsers, "the drive holds " + d.MaxUsers + " users");
                DriveUser u = NewUser(user, false);
                u.ResetRequired = resetRequired;
                d.Users.Add(u);
            });
        }

        static DriveUser Existing(TrustedDriveInfo d, IDriveUserCredential user)
        {
            DriveUser u = d.User(user.DomainName, user.UserName);
            if (u == null) throw TdmError.Of(TdmError.UnknownUser, user.DomainName + "\\" + user.UserName);
            return u;
        }

        public void DeleteUser(IDriveUserCredential admin, IDriveUserCredential user)
        {
            Change(deviceId, d =>
            {
                NeedInitialized(d);
                Authenticate(d, admin, true);
                DriveUser u = Existing(d, user);
                if (u.IsAdmin) throw TdmError.Of(TdmError.InvalidArg, "the drive admin cannot be deleted");
                d.Users.Remove(u);
            });
        }

        public void ResetCredentials(IDriveUserCredential admin, IDriveUserCredential user, bool resetRequired, object reserved)
        {
            Change(deviceId, d =>
            {
                NeedInitialized(d);
                Authenticate(d, admin, true);
                DriveUser u = Existing(d, user);
                u.PasswordHash = StubStore.Hash(PasswordOf(user));
                u.ResetRequired = resetRequired;
            });
        }

        public void ChangeCredentials(IDriveUserCredential user, IAuthenticationFactorCollection newFactors)
        {
            string password = Factor<IPasswordAuthenticationFactor>(newFactors)?.Password;
            Change(deviceId, d =>
            {
                NeedInitialized(d);
                DriveUser u = Authenticate(d, user, false);
                if (string.IsNullOrEmpty(password)) throw TdmError.Of(TdmError.InvalidPassword, "no new password");
                u.PasswordHash = StubStore.Hash(password);
                u.ResetRequired = false;
            });
        }

        public void ChangeAdminAccount(IDriveUserCredential oldAdmin, IDriveUserCredential newAdmin)
        {
            Change(deviceId, d =>
            {
                NeedInitialized(d);
                DriveUser old = Authenticate(d, oldAdmin, true);
                d.Users.RemoveAll(u => !u.IsAdmin && u.Is(newAdmin.DomainName, newAdmin.UserName));
                d.Users[d.Users.IndexOf(old)] = NewUser(newAdmin, true);
            });
        }

        public void UnlockDrive(IDriveUserCredential user)
        {
            Change(deviceId, d =>
            {
                NeedInitialized(d);
                DriveUser u = Authenticate(d, user, false);
                d.IsLocked = false;
                d.LastUser = u.Domain + "\\" + u.Name;
            });
        }

        /// <summary>Writes the pre-boot image into the drive's shadow MBR, which only a drive with security enabled shows.</summary>
        public void UpdatePreboot(IDriveUserCredential user, string reserved)
        {
            Change(deviceId, d =>
            {
                NeedInitialized(d);
                Authenticate(d, user, false);
                if (!d.IsSecurityEnabled) throw TdmError.Of(TdmError.InjectMbrFailed, "no shadow MBR on " + deviceId);
                d.PrebootUpdated = DateTime.UtcNow.ToString("s");
            });
        }
    }

    public interface ITrustedDriveCollection
    {
        int Count { get; }
        ITrustedDrive this[object index] { get; }
    }

    public interface ITrustedDriveManager
    {
        ITrustedDriveCollection TrustedDriveCollection { get; }
        object get_Service(string name);
    }

    public interface TrustedDriveManager : ITrustedDriveManager
    {
    }

    class TrustedDriveCollectionClass : ITrustedDriveCollection
    {
        readonly List<TrustedDriveInfo> drives;
        public TrustedDriveCollectionClass(List<TrustedDriveInfo> drives) { this.drives = drives; }
        public int Count => drives.Count;

        /// <summary>By position or by device id.</summary>
        public ITrustedDrive this[object index]
        {
            get
            {
                if (index is int i)
                {
                    if (i < 0 || i >= drives.Count) throw TdmError.Of(TdmError.InvalidArg, "no trusted drive at " + i);
                    return new TrustedDriveClass(drives[i].DeviceId);
                }
                return new TrustedDriveClass(TrustedDriveClass.Find(new TdmState { Drives = drives }, (string)index).DeviceId);
            }
        }
    }

    public class TrustedDriveManagerClass : TrustedDriveManager
    {
        public ITrustedDriveCollection TrustedDriveCollection => new TrustedDriveCollectionClass(StubStore.Load<TdmState>(TdmState.File).Drives);

        public object get_Service(string name)
        {
            switch (name)
            {
                case "AccountService": return new AccountServiceClass();
                case "ActiveAgent": return new ActiveAgentClass();
                case "SmartCardEnrollmentService": return new SmartCardEnrollmentServiceClass();
                default: throw TdmError.Of(TdmError.InvalidArg, "no service " + name);
            }
        }
    }

    // ---- services ----

    public interface IAccountService
    {
        bool CheckPasswordComplexity(string domain, string password, bool s3);
        bool IsPlatformAdmin(string domain, string user);
    }

    public interface IActiveAgent
    {
    }

    public interface ISmartCardEnrollmentService
    {
        void EnrollSmartCardUser(string cardReaderName, string cspName, string containerName, string userName, string domainName,
            string upnName, string certSerialNumber, string certHashString, string issuerId, string pin, string drivePassword);
    }

    class ActiveAgentClass : IActiveAgent
    {
    }

    /// <summary>The accounts of this machine: $SECURITY_STUBS_HOME/passwd and group when present, else /etc/passwd and /etc/group.</summary>
    static class Accounts
    {
        static string[][] Read(string name)
        {
            string own = StubStore.PathOf(name);
            string path = File.Exists(own) ? own : "/etc/" + name;
            return File.Exists(path) ? File.ReadAllLines(path).Select(l => l.Split(':')).ToArray() : new string[0][];
        }

        static bool Local(string domain) => domain == "." || string.Equals(domain, Environment.MachineName, StringComparison.OrdinalIgnoreCase);

        /// <summary>A local account that is root or in the sudo, wheel or admin group.</summary>
        public static bool IsAdmin(string domain, string user)
        {
            if (!Local(domain)) return false;
            string[] account = Read("passwd").FirstOrDefault(f => f.Length > 3 && f[0] == user);
            if (account == null) return false;
            return account[2] == "0" || Read("group").Any(g => g.Length > 3 && (g[0] == "sudo" || g[0] == "wheel" || g[0] == "admin")
                && (g[3].Split(',').Contains(user) || g[2] == account[3]));
        }

        /// <summary>The account's SID: the domain's identifier and a relative id, both from hashes of the names.</summary>
        public static string Sid(string domain, string user)
        {
            using (SHA256 sha = SHA256.Create())
            {
                byte[] d = sha.ComputeHash(Encoding.UTF8.GetBytes((domain ?? "").ToUpperInvariant()));
                byte[] u = sha.ComputeHash(Encoding.UTF8.GetBytes(((domain ?? "") + "\\" + user).ToUpperInvariant()));
                return string.Format("S-1-5-21-{0}-{1}-{2}-{3}", BitConverter.ToUInt32(d, 0), BitConverter.ToUInt32(d, 4),
                    BitConverter.ToUInt32(d, 8), 1000 + BitConverter.ToUInt32(u, 0) % 1000000);
            }
        }
    }

    class AccountServiceClass : IAccountService
    {
        /// <summary>
        /// The drive password's rules: printable ASCII (typed at pre-boot), at least 8 characters
        /// from three of upper case, lower case, digits and others; at most 32 characters with S3
        /// (resume from sleep unlocks through the ATA password), else 64.
        /// </summary>
        public bool CheckPasswordComplexity(string domain, string password, bool s3)
        {
            if (password == null || password.Length < 8 || password.Length > (s3 ? 32 : 64)) return false;
            if (password.Any(c => c < 0x20 || c > 0x7e)) return false;
            int kinds = (password.Any(char.IsUpper) ? 1 : 0) + (password.Any(char.IsLower) ? 1 : 0)
                + (password.Any(char.IsDigit) ? 1 : 0) + (password.Any(c => !char.IsLetterOrDigit(c)) ? 1 : 0);
            return kinds >= 3;
        }

        public bool IsPlatformAdmin(string domain, string user) => Accounts.IsAdmin(domain, user);
    }

    /// <summary>Enrols a smart-card certificate for the user on each initialised drive that has the user, after checking the user's drive password.</summary>
    class SmartCardEnrollmentServiceClass : ISmartCardEnrollmentService
    {
        public void EnrollSmartCardUser(string cardReaderName, string cspName, string containerName, string userName, string domainName,
            string upnName, string certSerialNumber, string certHashString, string issuerId, string pin, string drivePassword)
        {
            int enrolled = StubStore.Update<TdmState, int>(TdmState.File, s =>
            {
                int n = 0;
                foreach (TrustedDriveInfo d in s.Drives.Where(x => x.IsInitialized && x.User(domainName, userName) != null))
                {
                    DriveUser u = d.User(domainName, userName);
                    if (d.FailedAttempts >= d.MaxAttempts) throw TdmError.Of(TdmError.LockedOut, "locked out");
                    if (u.PasswordHash != StubStore.Hash(drivePassword))
                    {
                        d.FailedAttempts++;
                        throw TdmError.Of(TdmError.InvalidPassword, "wrong drive password for " + domainName + "\\" + userName);
                    }
                    string hash = certHashString.Replace(" ", "").ToUpperInvariant();
                    if (!u.PkiHashes.Contains(hash)) u.PkiHashes.Add(hash);
                    u.PrincipalName = upnName;
                    u.PinType = 2;
                    n++;
                }
                return n;
            });
            if (enrolled == 0) throw TdmError.Of(TdmError.UnknownUser, domainName + "\\" + userName + " is on no drive");
        }
    }
}
