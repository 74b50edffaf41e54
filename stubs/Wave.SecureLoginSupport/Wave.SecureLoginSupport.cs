// Stand-in for the secure-login support COM server (namespace Wave.SecureLoginSupport): the
// single-sign-on (auto logon) policy, kept in $SECURITY_STUBS_HOME/sso.xml, and the login manager.
using SecurityStubs;

namespace Wave.SecureLoginSupport
{
    public class SsoState
    {
        public const string File = "sso.xml";
        public bool Enabled;
        public bool Modifiable = true;
    }

    public class CAutoLogonPolicyClass
    {
        public void GetSSOPolicy(ref bool enabled, ref bool modifiable)
        {
            SsoState s = StubStore.Load<SsoState>(SsoState.File);
            enabled = s.Enabled;
            modifiable = s.Modifiable;
        }

        /// <summary>Changes the policy unless it is locked (not modifiable).</summary>
        public void SetSSOPolicy(bool enable)
        {
            StubStore.Update<SsoState, int>(SsoState.File, s =>
            {
                if (!s.Modifiable) throw new System.UnauthorizedAccessException("The SSO policy is not modifiable");
                s.Enabled = enable;
                return 0;
            });
        }
    }

    public class LoginManagerClass
    {
    }
}
