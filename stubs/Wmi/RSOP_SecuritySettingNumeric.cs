// Stand-in for WMI's resultant-policy class RSOP_SecuritySettingNumeric (root\RSOP\Computer): the
// numeric settings of this machine's password policy, $SECURITY_STUBS_HOME/passwordpolicy (lines
// NAME=NUMBER, e.g. MinimumPasswordLength=8), each as the winning GPO's setting (precedence 1).
using System.Collections.Generic;
using System.IO;

namespace Wmi
{
    [WmiClass(@"root\RSOP\Computer", "RSOP_SecuritySettingNumeric")]
    class RSOP_SecuritySettingNumeric : WmiClass
    {
        public override IEnumerable<IDictionary<string, object>> Instances()
        {
            string path = Path.Combine(Home, "passwordpolicy");
            if (!File.Exists(path)) yield break;
            foreach (string line in File.ReadAllLines(path))
            {
                string[] kv = line.Split('=');
                uint value;
                if (kv.Length == 2 && uint.TryParse(kv[1].Trim(), out value))
                    yield return new Dictionary<string, object> { { "KeyName", kv[0].Trim() }, { "precedence", 1 }, { "Setting", value } };
            }
        }
    }
}
