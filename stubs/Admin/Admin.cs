// Stand-in for the product's administration COM server (interop namespace Admin): the user's UPN,
// the Ctrl+Alt+Del logon policy and the administrator check. The UPN and the CAD policy are kept
// in $SECURITY_STUBS_HOME/admin.xml (a domain's CAD policy is written there as CadPolicy 2 or 3).
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using SecurityStubs;

namespace Admin
{
    public class AdminState
    {
        public const string File = "admin.xml";
        public string Upn;
        /// <summary>0 off, 1 on (set locally), 2 off by domain policy, 3 on by domain policy.</summary>
        public int CadPolicy;
    }

    public class CcommonClass
    {
        /// <summary>The user principal name; a local account has none (the call fails).</summary>
        public void GetUPN(out string upn)
        {
            upn = StubStore.Load<AdminState>(AdminState.File).Upn;
            if (string.IsNullOrEmpty(upn)) throw new COMException("The user has no user principal name", unchecked((int)0x80070534));
        }

        public int GetCADPolicy() => StubStore.Load<AdminState>(AdminState.File).CadPolicy;

        /// <summary>Sets the local policy; a domain policy (2, 3) stays as it is.</summary>
        public void SetCADPolicy(int policy)
        {
            StubStore.Update<AdminState, int>(AdminState.File, s =>
            {
                if (s.CadPolicy == 2 || s.CadPolicy == 3) throw new COMException("CAD is set by domain policy", unchecked((int)0x80070005));
                return s.CadPolicy = policy != 0 ? 1 : 0;
            });
        }

        /// <summary>1 when the user is this machine's administrator: root, or a member of the sudo, wheel or admin group.</summary>
        public int isAdministrator(int flags)
        {
            string user = Environment.UserName;
            if (user == "root") return 1;
            return File.ReadAllLines("/etc/group").Select(l => l.Split(':'))
                .Any(f => f.Length > 3 && (f[0] == "sudo" || f[0] == "wheel" || f[0] == "admin") && f[3].Split(',').Contains(user)) ? 1 : 0;
        }
    }
}
