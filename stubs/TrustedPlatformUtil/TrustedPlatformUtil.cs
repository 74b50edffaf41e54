// Stand-in for the TPM utility COM server (interop namespace TrustedPlatformUtil): the owner-auth
// lock-out of the TPM state in $SECURITY_STUBS_HOME/tpm.xml (SecurityStubs.TpmState).
using SecurityStubs;

namespace TrustedPlatformUtil
{
    public interface ITpmUtil
    {
        void IsAuthLockOut(ref bool bLockedOut);
        void ResetAuthLockOut(string ownerPassword);
    }

    public class TpmUtilClass : ITpmUtil
    {
        public void IsAuthLockOut(ref bool bLockedOut)
        {
            bLockedOut = TpmState.Load().LockedOut;
        }

        /// <summary>Clears the lock-out and the failure count; needs the owner password.</summary>
        public void ResetAuthLockOut(string ownerPassword)
        {
            TpmState.Update(s => s.CheckOwnerAuth(TpmState.AuthOf(ownerPassword), true));
        }
    }
}
