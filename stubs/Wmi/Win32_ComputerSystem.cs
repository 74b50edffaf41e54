// Stand-in for WMI's Win32_ComputerSystem (root\cimv2): this machine and its current user.
using System;
using System.Collections.Generic;

namespace Wmi
{
    [WmiClass(@"root\cimv2", "Win32_ComputerSystem")]
    class Win32_ComputerSystem : WmiClass
    {
        public override IEnumerable<IDictionary<string, object>> Instances()
        {
            yield return new Dictionary<string, object>
            {
                { "Name", Environment.MachineName }, { "UserName", Environment.MachineName + "\\" + Environment.UserName },
            };
        }
    }
}
