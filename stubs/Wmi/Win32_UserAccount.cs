// Stand-in for WMI's Win32_UserAccount (root\cimv2): the local accounts of this machine, read
// from $SECURITY_STUBS_HOME/passwd when present, else /etc/passwd (root and uids 1000-65533).
using System;
using System.Collections.Generic;
using System.IO;

namespace Wmi
{
    [WmiClass(@"root\cimv2", "Win32_UserAccount")]
    class Win32_UserAccount : WmiClass
    {
        public override IEnumerable<IDictionary<string, object>> Instances()
        {
            string passwd = Path.Combine(Home, "passwd");
            foreach (string line in File.ReadAllLines(File.Exists(passwd) ? passwd : "/etc/passwd"))
            {
                string[] f = line.Split(':');
                int uid;
                if (f.Length < 3 || !int.TryParse(f[2], out uid) || !(uid == 0 || (uid >= 1000 && uid < 65534))) continue;
                yield return new Dictionary<string, object>
                {
                    { "Name", f[0] }, { "Domain", Environment.MachineName }, { "LocalAccount", true },
                };
            }
        }
    }
}
