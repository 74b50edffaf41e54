using System;
using System.Management;

namespace ROOT.RSOP.COMPUTER.RSOP
{
    /// <summary>
    /// Strongly typed view of one instance of the WMI class root\RSOP\Computer:RSOP_SecuritySettingNumeric
    /// (a numeric security setting of the resultant policy, e.g. MinimumPasswordLength).
    /// </summary>
    public class SecuritySettingNumeric
    {
        private readonly ManagementObject instance;

        /// <summary>The instance with the key values; throws ManagementException when there is none.</summary>
        public SecuritySettingNumeric(string keyNameVal, int precedenceVal)
        {
            ManagementObjectSearcher searcher = new ManagementObjectSearcher(@"root\RSOP\Computer",
                "SELECT * FROM RSOP_SecuritySettingNumeric WHERE KeyName = '" + keyNameVal + "' AND precedence = " + precedenceVal);
            foreach (ManagementObject o in searcher.Get())
            {
                instance = o;
                break;
            }
            if (instance == null)
                throw new InvalidOperationException("No RSOP_SecuritySettingNumeric instance " + keyNameVal);
        }

        public string KeyName { get { return (string)instance["KeyName"]; } }

        public int Precedence { get { return Convert.ToInt32(instance["precedence"]); } }

        public uint Setting { get { return Convert.ToUInt32(instance["Setting"]); } }
    }
}
