// Stand-in for the drive-encryption service's WMI provider (root\CIMV2\Security\BelnoDex:
// Wave_FDEDiskDrive): the disks in $SECURITY_STUBS_HOME/wmi/Wave_FDEDiskDrive.xml, e.g.
//   <disks><disk DeviceID="0" DriveLayout="C:" Initialized="true">
//     <attribute name="PrebootVersion">4.0.0.600</attribute></disk></disks>
// Without that file the provider is not installed: its namespace is unknown.
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Xml.Linq;

namespace Wmi
{
    [WmiClass(@"root\CIMV2\Security\BelnoDex", "Wave_FDEDiskDrive")]
    class Wave_FDEDiskDrive : WmiClass
    {
        const uint WBEM_E_NOT_FOUND = 0x80041002;

        static XElement[] Disks()
        {
            XElement[] disks = DataFile("Wave_FDEDiskDrive.xml");
            if (disks == null) throw new ManagementException(ManagementStatus.InvalidNamespace, @"root\CIMV2\Security\BelnoDex");
            return disks;
        }

        public override IEnumerable<IDictionary<string, object>> Instances()
        {
            return Disks().Select(d => (IDictionary<string, object>)new Dictionary<string, object>
            {
                { "DeviceID", (string)d.Attribute("DeviceID") },
                { "DriveLayout", (string)d.Attribute("DriveLayout") },
                { "Initialized", (bool?)d.Attribute("Initialized") ?? false },
            });
        }

        protected override IDictionary<string, string[]> Methods => new Dictionary<string, string[]>
        {
            { "GetStringAttribute", new[] { "attributeName" } },
        };

        /// <summary>GetStringAttribute: the disk's named attribute; a missing one gives WBEM_E_NOT_FOUND.</summary>
        protected override IDictionary<string, object> Run(IDictionary<string, object> instance, string method, IDictionary<string, object> inParams)
        {
            XElement attribute = Disks().Where(d => (string)d.Attribute("DeviceID") == (string)instance["DeviceID"])
                .SelectMany(d => d.Elements("attribute")).FirstOrDefault(a => (string)a.Attribute("name") == (string)inParams["attributeName"]);
            return new Dictionary<string, object>
            {
                { "ReturnValue", attribute == null ? WBEM_E_NOT_FOUND : 0u }, { "attribute", attribute?.Value },
            };
        }
    }
}
