// Stand-in for WMI's Win32_PnPEntity (root\cimv2): the plug-and-play devices listed in
// $SECURITY_STUBS_HOME/wmi/Win32_PnPEntity.xml, e.g.
//   <devices><device Name="USB Fingerprint Reader" Description="USB Fingerprint Reader" Status="OK"
//     ClassGuid="{53D29EF7-377C-4D14-864B-EB3A85769359}" DeviceID="USB\VID_..." PNPDeviceID="USB\VID_..."
//     Manufacturer="..." /></devices>
// Without the file no device is attached.
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Wmi
{
    [WmiClass(@"root\cimv2", "Win32_PnPEntity")]
    class Win32_PnPEntity : WmiClass
    {
        static readonly string[] Properties = { "Name", "Description", "Status", "ClassGuid", "DeviceID", "PNPDeviceID", "Manufacturer" };

        public override IEnumerable<IDictionary<string, object>> Instances()
        {
            return (DataFile("Win32_PnPEntity.xml") ?? new XElement[0])
                .Select(d => (IDictionary<string, object>)Properties.ToDictionary(p => p, p => (object)(string)d.Attribute(p))).ToList();
        }
    }
}
