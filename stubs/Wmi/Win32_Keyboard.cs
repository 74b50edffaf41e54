// Stand-in for WMI's Win32_Keyboard (root\cimv2): one keyboard whose Layout is the keyboard layout
// id of the current culture (e.g. "00000407" for de-DE); none without a culture (C locale).
using System.Collections.Generic;
using System.Globalization;

namespace Wmi
{
    [WmiClass(@"root\cimv2", "Win32_Keyboard")]
    class Win32_Keyboard : WmiClass
    {
        public override IEnumerable<IDictionary<string, object>> Instances()
        {
            CultureInfo culture = CultureInfo.CurrentCulture;
            yield return new Dictionary<string, object>
            {
                { "DeviceID", "KEYBOARD0" },
                { "Layout", culture.Equals(CultureInfo.InvariantCulture) ? null : culture.KeyboardLayoutId.ToString("X8") },
            };
        }
    }
}
