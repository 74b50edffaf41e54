/*
 * Exposes TPM physical-presence operations to COM callers through the Win32_Tpm WMI class. Each
 * method opens the class, walks its instances and checks PhysicalPresenceVersionInfo before
 * acting. An instance reporting "Not Supported", no instances or any exception yields false or
 * ERROR_NOT_SUPPORTED. No state is kept between calls, so each call queries WMI afresh.
 */
using System;
using System.Management;
using System.Runtime.InteropServices;

namespace acpi_vista
{
// COM interface declaration
    [Guid("593F1B56-9576-43c1-BA24-2AA673BF1C13")]
    public interface IcommandTPM
    {
        /// <summary>
        /// Returns the WMI method's return value for the given request code, or
        /// ERROR_NOT_SUPPORTED.
        /// </summary>
        long commandTPMRequest(int command);
        long GetLastCommandResult(out long command, out long result);
        bool isTPMAvailable();
    }    

// COM interface-implementation
	[Guid("CF685DD4-194F-4efb-AC9C-0040E20677F6")]
    public class commandTPM : IcommandTPM
    {
        /// <summary>
        /// Returned whenever no instance supports physical presence or the WMI query throws.
        /// </summary>
        const long ERROR_NOT_SUPPORTED = 0x32;

        public bool isTPMAvailable()
        {
            try
            {
                ManagementClass wmiData;
                wmiData = new ManagementClass(@"root\Cimv2\Security\MicrosoftTpm:Win32_Tpm");
                if (wmiData != null)
                {
                    // Only the first instance is examined, because both branches return.
                    foreach (ManagementObject objMO in wmiData.GetInstances())
                    {
                        string strVersion = (string)objMO["PhysicalPresenceVersionInfo"];
                        if (strVersion != "Not Supported")
                        {
                            return true;
                        }
                        else
                        {
                            return false;
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            // Reached when the class has no instances or any WMI call throws.
            return false;
        }

        public long GetLastCommandResult(out long command, out long result)
        {
            long returnCode = ERROR_NOT_SUPPORTED;
            // Outputs start at zero so callers see 0 when nothing is read.
            command = 0;
            result = 0;

            // Try to get the result of the last commandfrom WMI
            try
            {
                ManagementClass wmiData;
                wmiData = new ManagementClass(@"root\Cimv2\Security\MicrosoftTpm:Win32_Tpm");
                if (wmiData != null)
                {
                    // The loop does not stop early, so with several instances the last one decides
                    // returnCode.
                    foreach (ManagementObject objMO in wmiData.GetInstances())
                    {
                        string strVersion = (string)objMO["PhysicalPresenceVersionInfo"];
                        if (strVersion != "Not Supported")
                        {
                            // Get the opff & result of last defined operation
                            ManagementBaseObject outParams = objMO.InvokeMethod("GetPhysicalPresenceResponse", null, null);

                            // check results
                            returnCode = Convert.ToUInt32(outParams["ReturnValue"]);
                            // The values are converted to UInt32 and widened to long, so they are
                            // never negative.
                            command = Convert.ToUInt32(outParams["Request"]);
                            result = Convert.ToUInt32(outParams["Response"]);
                        }
                        else
                        {
                            returnCode = ERROR_NOT_SUPPORTED;
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            // If InvokeMethod or a conversion throws, the default code and any outputs assigned so
            // far are returned.
            return returnCode;
        }

        public long commandTPMRequest(int command)
        {
            long returnCode = ERROR_NOT_SUPPORTED;

            // Try to request the TPM to do an operation from WMI
            try
            {
                ManagementClass wmiData;
                wmiData = new ManagementClass(@"root\Cimv2\Security\MicrosoftTpm:Win32_Tpm");
                if (wmiData != null)
                {
                    foreach (ManagementObject objMO in wmiData.GetInstances())
                    {
                        string strVersion = (string)objMO["PhysicalPresenceVersionInfo"];
                        // The command becomes the single element of the argument array that
                        // InvokeMethod passes to the WMI method.
                        object[] wmiParam = new object[] { command };
                        if (strVersion != "Not Supported")
                        {
                            // Issue the requested command
                            object outParams = objMO.InvokeMethod("SetPhysicalPresenceRequest", wmiParam);
                            // With an argument array, InvokeMethod returns the WMI method's return
                            // value, which is converted to Int32 here.
                            returnCode = Convert.ToInt32(outParams);
                        }
                        else
                        {
                            returnCode = ERROR_NOT_SUPPORTED;
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            return returnCode;
        }
    }
}
