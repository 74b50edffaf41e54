// Stand-in for WMI's Win32_ComputerSystem (root\cimv2): this machine, its domain and its current user.
using System;
using System.Collections.Generic;

namespace Wmi
{
    [WmiClass(@"root\cimv2", "Win32_ComputerSystem")]
    class Win32_ComputerSystem : WmiClass
    {
        /// <summary>The machine's domain (the host's NIS/DNS domain name; "(none)" or empty = none).</summary>
        static string DomainName => System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties().DomainName ?? "";
        static bool PartOfDomain => DomainName.Length > 0 && DomainName != "(none)";

        public override IEnumerable<IDictionary<string, object>> Instances()
        {
            yield return new Dictionary<string, object>
            {
                { "Name", Environment.MachineName }, { "UserName", Environment.MachineName + "\\" + Environment.UserName },
                { "PartOfDomain", PartOfDomain }, { "Domain", PartOfDomain ? DomainName : "WORKGROUP" },
            };
        }
    }
}
