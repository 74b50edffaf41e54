// Stand-in for the drive-encryption plugin's COM object (ProgID TdmUserInterface.CPluginInfo) that
// 027 creates and asks late-bound, through its IPbmPluginHelper interface, whether the system drive
// is set up: IsPrimaryInitialized is true when the trusted drive holding %SystemDrive% is
// initialised in the drive service's state ($SECURITY_STUBS_HOME/tdm.xml, read through the
// TdmServiceLib stand-in).
using System;
using System.Linq;
using TdmServiceLib;

namespace TdmUserInterface
{
    public interface IPbmPluginHelper
    {
        bool IsPrimaryInitialized();
    }

    public class CPluginInfo : IPbmPluginHelper
    {
        public bool IsPrimaryInitialized()
        {
            string systemDrive = Environment.GetEnvironmentVariable("SystemDrive");
            ITrustedDriveCollection drives = new TrustedDriveManagerClass().TrustedDriveCollection;
            for (int i = 0; i < drives.Count; i++)
            {
                ITrustedDrive drive = drives[i];
                if (drive.DriveLetters.Any(l => string.Equals(l, systemDrive, StringComparison.OrdinalIgnoreCase)))
                    return drive.IsInitialized;
            }
            return false;
        }
    }
}
