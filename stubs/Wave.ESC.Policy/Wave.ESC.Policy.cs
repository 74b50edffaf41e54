// Stand-in for the product's user-policy library (namespace Wave.ESC.Policy): the logon
// credentials policy (required and optional credential bits) and the secure-login setting, kept in
// $SECURITY_STUBS_HOME/escpolicy.xml, and the local-administrator check.
using System;
using System.IO;
using System.Linq;
using SecurityStubs;

namespace Wave.ESC.Policy
{
    public class UserPolicyState
    {
        public const string File = "escpolicy.xml";
        public int RequiredCreds = 1;
        public int OptionalCreds;
        public bool LogonEnabled;
        public bool LogonModifiable = true;
        public int SecureLogin;
        public bool SecureLoginModifiable = true;
    }

    public class UserPolicy
    {
        static UserPolicyState State => StubStore.Load<UserPolicyState>(UserPolicyState.File);

        public int isLogonModifiable() => State.LogonModifiable ? 1 : 0;
        public int IsLogonEnabled() => State.LogonEnabled ? 1 : 0;
        public int GetRequiredCreds(bool effective) => State.RequiredCreds;
        public int GetOptionalCreds(bool effective) => State.OptionalCreds;
        public int getRequiredCreds() => State.RequiredCreds;
        public int getOptionalCreds() => State.OptionalCreds;
        public int isSecureLoginModifiable() => State.SecureLoginModifiable ? 1 : 0;
        public int isSecureLoginSet() => State.SecureLogin;

        /// <summary>Sets the logon credentials policy; refused when it is not modifiable.</summary>
        public void setCreds(int required, int optional)
        {
            StubStore.Update<UserPolicyState, int>(UserPolicyState.File, s =>
            {
                if (!s.LogonModifiable) throw new UnauthorizedAccessException("The logon policy is not modifiable");
                s.RequiredCreds = required;
                s.OptionalCreds = optional;
                s.LogonEnabled = true;
                return 0;
            });
        }

        /// <summary>0 when set, 1 when the setting is not modifiable.</summary>
        public int SetSecureLogin(int set) => StubStore.Update<UserPolicyState, int>(UserPolicyState.File, s =>
        {
            if (!s.SecureLoginModifiable) return 1;
            s.SecureLogin = set != 0 ? 1 : 0;
            return 0;
        });
    }

    public class CheckServices
    {
        /// <summary>True when the user is this machine's administrator: root, or a member of the sudo, wheel or admin group.</summary>
        public bool IsLocalAdmin()
        {
            string user = Environment.UserName;
            return user == "root" || File.ReadAllLines("/etc/group").Select(l => l.Split(':'))
                .Any(f => f.Length > 3 && (f[0] == "sudo" || f[0] == "wheel" || f[0] == "admin") && f[3].Split(',').Contains(user));
        }
    }
}
