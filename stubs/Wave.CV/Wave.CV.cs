// Stand-in for the device vault's management library (namespace Wave.CV): firmware version and
// free memory of the chip in $SECURITY_STUBS_HOME/controlvault.xml (ControlVaultLib.ControlVaultState).
using ControlVaultLib;

namespace Wave.CV
{
    public struct CV_Memory_Info
    {
        public int lPctRemainingNonVolatile;
        public int lPctRemainingVolatile;
    }

    public class ManagementClass
    {
        public bool FirmwareVersion(out int major, out int protocol, out int build, out int release, out int revision)
        {
            ControlVaultState s = ControlVaultState.Load();
            int[] f = s.Firmware;
            major = f[0]; protocol = f[1]; build = f[2]; release = f[3]; revision = f[4];
            return s.Present;
        }

        /// <summary>Each stored user takes an equal share of the chip's non-volatile memory.</summary>
        public bool GetSpace(out CV_Memory_Info info)
        {
            ControlVaultState s = ControlVaultState.Load();
            info.lPctRemainingNonVolatile = System.Math.Max(0, 100 - 100 * s.Users.Count / s.Capacity);
            info.lPctRemainingVolatile = 0;
            return s.Present;
        }

        public bool IsCompatibleFWInstalled() => ControlVaultState.Load().CompatibleFirmware;
    }
}
