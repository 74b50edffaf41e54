// Stand-in for the TPM platform-manager COM server (interop namespace TrustedPlatformManager,
// 008's Interop.TrustedPlatformManager.cs): the classes and members 006, 014 and 027 call,
// working on the TPM state in $SECURITY_STUBS_HOME/tpm.xml (SecurityStubs.TpmState).
using System.Runtime.InteropServices;
using SecurityStubs;

namespace TrustedPlatformManager
{
    public interface IPlatformManager
    {
        bool Enabled { get; }
        bool Owned { get; }
        bool Activated { get; }
    }

    [Guid("9ED7A942-19F2-4B4E-A591-5F76FE2DBCD4")]
    public class CPlatformManagerClass : IPlatformManager
    {
        public bool Enabled { get { TpmState s = TpmState.Load(); return s.Present && s.Enabled; } }
        public bool Owned { get { TpmState s = TpmState.Load(); return s.Present && s.Owned; } }
        public bool Activated { get { TpmState s = TpmState.Load(); return s.Present && s.Activated; } }
        public string TpmVendor => TpmState.Load().TpmVendor;
        public string TpmVersion => TpmState.Load().TpmVersion;
        public string TssVendor => TpmState.Load().TssVendor;
        public string TssVersion => TpmState.Load().TssVersion;
    }

    [Guid("03F81CBA-B1F4-436D-938F-40589EE00A2A")]
    public class CPlatformManagerExClass
    {
        public void TakeTpmOwnershipEx(string pwd)
        {
            TpmState.Update(s => s.TakeOwnership(TpmState.AuthOf(pwd)));
        }

        public void ChangeTpmOwnershipEx(string old_pwd, string new_pwd)
        {
            new CTrustedPlatformManagerW8Class().ChangeTPMOwnerAuth(old_pwd, false, new_pwd, false);
        }
    }

    [Guid("96FEC49D-C17D-47A5-B6AE-FC1678B1F303")]
    public class CPlatformManagerExExClass
    {
        public bool FIPSMode() => TpmState.Load().FipsMode;
    }

    public class CTrustedPlatformManagerW8Class
    {
        /// <summary>Each value is an owner auth when its flag is true, else a password.</summary>
        public void ChangeTPMOwnerAuth(string oldPwd, bool oldIsAuth, string newPwd, bool newIsAuth)
        {
            TpmState.Update(s =>
            {
                s.CheckOwnerAuth(oldIsAuth ? oldPwd : TpmState.AuthOf(oldPwd));
                string auth = newIsAuth ? newPwd : TpmState.AuthOf(newPwd);
                if (auth != s.OwnerAuth) s.OwnedByOs = false;
                s.OwnerAuth = auth;
            });
        }
    }

    public class CTPMOwnerPasswordClass
    {
        /// <summary>The owner password, or a password delegated for archiving, may archive.</summary>
        public void IsAuthorizedForArchiving(string archivePwd, out bool authorized, out bool isDelegated)
        {
            TpmState s = TpmState.Load();
            string auth = TpmState.AuthOf(archivePwd);
            isDelegated = s.ArchiveAuths.Contains(auth);
            authorized = isDelegated || (s.Owned && auth == s.OwnerAuth);
        }
    }

    public enum DELEGATION_STORE_ERRORS : int
    {
        DELEGATION_STORE_ERROR_NO_DELEGATION_STORE = -2147219456,
        DELEGATION_STORE_ERROR_INV_UUID = -2147219453,
    }

    [Guid("44A2CF3A-22A1-4827-9383-7F741586BDF1")]
    public class CDelegationStoreManagerClass
    {
        public void FindDelegation(string id, out string Delegatee, out string Delegator, out string storageTime)
        {
            TpmState s = TpmState.Load();
            if (!s.DelegationStore)
                throw new COMException("No delegation store", (int)DELEGATION_STORE_ERRORS.DELEGATION_STORE_ERROR_NO_DELEGATION_STORE);
            TpmDelegation d = s.Delegations.Find(x => x.Id == id);
            if (d == null)
                throw new COMException("No delegation " + id, (int)DELEGATION_STORE_ERRORS.DELEGATION_STORE_ERROR_INV_UUID);
            Delegatee = d.Delegatee;
            Delegator = d.Delegator;
            storageTime = d.StorageTime;
        }
    }
}
