/*
 * Queries a WMI namespace for Wave_FDEDiskDrive instances, finds the one whose DriveLayout
 * mentions the system drive letter, and turns that drive's state into a process exit code. Upgrade
 * drives the flow: it enumerates the drives and, for the matching initialized drive, calls
 * UpgradeablePrebootVersion. That method reads the PrebootVersion string attribute through
 * GetStringAttribute and hands it to SupportedPrebootVersion for a numeric comparison. The
 * enumeration and every InvokeMethod call carry the same named-value context built by
 * CreateLocalContext. Log output appears only when the verbose flag given to the constructor is
 * set.
 */
using System;
using System.Management;

namespace TdmUpgradeCheck
{
    class WmiHelper
    {
        const int LOCAL_CALLCONTEXT = 0;
        const Int64 Tdm_4_0_0_512 = (Int64)4 * 65536 * 65536 * 65536 + 512;

        private bool m_verbose;
        public WmiHelper(bool verbose)
        {
            m_verbose = verbose;
        }

        private void Log(string format, params object[] values)
        {
            // With verbose off, logged exceptions print nothing, so failures are silent by
            // default.
            if (m_verbose)
            {
                Console.WriteLine(format, values);
            }
        }

        private void LogException(string context, System.Exception e)
        {
            Log("Caught Exception in {0}: {1}", context, e.ToString());
        }

        private InvokeMethodOptions CreateLocalContextOption()
        {
            InvokeMethodOptions options = new InvokeMethodOptions();
            options.Context = CreateLocalContext();
            return options;
        }

        /// <summary>
        /// Builds a fresh collection on each call, holding CALL_CONTEXT set to 0, for both queries
        /// and method invocations.
        /// </summary>
        private ManagementNamedValueCollection CreateLocalContext()
        {
            ManagementNamedValueCollection localContext = new ManagementNamedValueCollection();
            localContext.Add("CALL_CONTEXT", LOCAL_CALLCONTEXT);
            return localContext;
        }

        /// <summary>
        /// Returns false only when the call succeeds and the attribute differs from the literal
        /// "00000409". A nonzero ReturnValue or any exception yields true.
        /// </summary>
        private bool EnglishKeyboardLayout(ManagementObject oReturn)
        {
            try
            {
                ManagementBaseObject methodParameters = oReturn.GetMethodParameters("GetStringAttribute");
                methodParameters["attributeName"] = "AdminKeyboardLayout";
                InvokeMethodOptions invokeMethodOptions = CreateLocalContextOption();
                ManagementBaseObject methodOut = oReturn.InvokeMethod("GetStringAttribute",
                                                                      methodParameters,
                                                                      invokeMethodOptions);
                // Unboxes ReturnValue as uint; only 0 lets the attribute value be read, and any
                // other code keeps the default of true.
                uint returnCode = (uint)methodOut["ReturnValue"];
                bool isEnglishLayout = true;
                if (0 == returnCode)
                {
                    isEnglishLayout = ((string)methodOut["attribute"] == "00000409");
                }
                return isEnglishLayout;
            }
            catch (System.Exception e)
            {
                LogException("EnglishKeyboardLayout", e);
            }
            return true; // Padding with true just to be safe.
        }
 
        /// <summary>
        /// A null input, a part count other than four, or a part that Convert.ToUInt32 rejects (and
        /// so throws) all give false.
        /// </summary>
        private bool SupportedPrebootVersion(string version)
        {
            try
            {
                if (version == null)
                {
                    return false;
                }
                Int64 tdmint = 0;
                char[] splitter = {'.'};
                string[] pieces = version.Split(splitter);
                if (null == pieces || pieces.Length != 4)
                {
                    return false;
                }
                for (int i = 0; i < 4; i++)
                {
                    tdmint *= 65536;
                    tdmint += Convert.ToUInt32(pieces[i]);
                }
                return (tdmint >= Tdm_4_0_0_512);
            }
            catch (System.Exception e)
            {
                LogException("SupportedPrebootVersion", e);
            }
            return false;
        }

        /// <summary>
        /// Returns false only when the provider answers with ReturnValue 0 and a PrebootVersion
        /// that SupportedPrebootVersion rejects. A failed call or an exception returns true, so
        /// Upgrade treats the drive as current.
        /// </summary>
        private bool UpgradeablePrebootVersion(ManagementObject oReturn)
        {
            try
            {
                ManagementBaseObject methodParameters = oReturn.GetMethodParameters("GetStringAttribute");
                methodParameters["attributeName"] = "PrebootVersion";
                InvokeMethodOptions invokeMethodOptions = CreateLocalContextOption();
                ManagementBaseObject methodOut = oReturn.InvokeMethod("GetStringAttribute",
                                                                      methodParameters,
                                                                      invokeMethodOptions);
                uint returnCode = (uint)methodOut["ReturnValue"];
                bool supportedVersion = true;
                if (0 == returnCode)
                {
                    supportedVersion = SupportedPrebootVersion((string)methodOut["attribute"]);
                }
                return supportedVersion;
            }
            catch (System.Exception e)
            {
                LogException("UpgradeablePrebootVersion", e);
            }
            return true; // Padding with true, just to be safe.
        }

        /// <summary>
        /// Returns 1 when the system drive's record is initialized and its preboot version is
        /// rejected, or when an exception other than a missing namespace or class occurs. Every
        /// other path, including no matching drive, returns 0.
        /// </summary>
        public int Upgrade()
        {
            try
            {
                // Create a namespace and query
                ManagementScope scope =  new ManagementScope(@"root\CIMV2\Security\BelnoDex");
                ObjectQuery query =  new ObjectQuery("select * from Wave_FDEDiskDrive");
                // Query options with a timeout and the local call context
                EnumerationOptions options = new EnumerationOptions();
                options.Timeout = TimeSpan.FromSeconds(500);
                options.Context = CreateLocalContext();
                // Execute the query
                ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, query, options);
                ManagementObjectCollection queryCollection = searcher.Get();

                string systemDrive = System.Environment.GetEnvironmentVariable("SystemDrive");
                // Reduces a value such as "C:" to "C" so the bare letter can be searched for
                // inside DriveLayout. Values of any other length are used unchanged.
                if (systemDrive.Length == 2)
                {
                    systemDrive = systemDrive.Remove(1).ToUpper();
                }

                // And iterate over the results
                foreach (ManagementObject oReturn in queryCollection)
                {
                    string drivelayout = (string)oReturn["DriveLayout"];
                    if (string.IsNullOrEmpty(drivelayout))
                    {
                        Log("No Drive Layout");
                        continue;
                    }
                    Log("DriveLayout: " + drivelayout);
                    // Contains is a case-sensitive substring test, and the first drive that
                    // matches decides the result, ending the loop.
                    if (drivelayout.Contains(systemDrive))
                    {
                        // An uninitialized system drive returns 0 without its version being read.
                        if (!(bool)oReturn["Initialized"])
                        {
                            return 0;
                        }
                        if (!UpgradeablePrebootVersion(oReturn))
                        {
                            return 1;
                        }
                        return 0;
                    }
                }
            }
            catch (System.Exception e)
            {
                // A missing namespace or class is read as the provider being absent, which counts
                // as nothing to do rather than as a failure.
                if (e is ManagementException)
                {
                    ManagementException ex = e as ManagementException;
                    switch (ex.ErrorCode)
                    {
                    case ManagementStatus.InvalidNamespace: // Fall through
                    case ManagementStatus.InvalidClass:
                        Log("ManagementException ErrorCode: {0}. TDM WMI Provider is (probably) not installed.", ex.ErrorCode);
                        return 0;
                    }
                }

                LogException("Upgrade", e);
                return 1;
            }
            return 0;
        }
    }
}
