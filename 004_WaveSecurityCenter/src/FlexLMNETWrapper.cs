/*
 * Loads the FlexLMNET assembly by name at run time, creates its FlexLMNETWrapper type, and stores
 * the property and method handles it needs. Each public member then forwards its call through
 * reflection on that instance. The constructor throws if the assembly or type cannot be loaded. A
 * member name the type lacks leaves its handle null, and calls through that handle then fail.
 * Exceptions thrown inside a target method arrive wrapped in TargetInvocationException, and the
 * casts to bool or long require the target to return exactly those types.
 */
using System;
using System.Reflection;
namespace Wave.SecurityCenter
{
    public class FlexLMNETWrapper
    {
        #region Private Variables
        private object obj;
        Assembly asm;
        private PropertyInfo _isInitialized;
        private PropertyInfo _ProductName;
        private MethodInfo _LM_LicenseFlow;
        private MethodInfo _LM_MapErrToString;
        private MethodInfo _LM_InstallDemoLicense;
        private MethodInfo _LM_LicenseIsExist;
        private Type type;
        #endregion

        #region Public Properties
        public bool isInitialized
        {
            get
            {
                return (bool)_isInitialized.GetValue(obj, null);
            }
        }

        public string ProductName
        {
            set
            {
                _ProductName.SetValue(obj, value, null);
            }
        }

        #endregion

        #region Public Methods
        public FlexLMNETWrapper()
        {
            asm = Assembly.Load("FlexLMNET, Version=1.0.0.*, Culture=neutral");
            type = asm.GetType("FlexLMNET.FlexLMNETWrapper");
            obj = Activator.CreateInstance(type);
            _isInitialized = type.GetProperty("isInitialized");
            _ProductName = type.GetProperty("ProductName");
            _LM_LicenseFlow = type.GetMethod("LM_LicenseFlow");
            _LM_MapErrToString = type.GetMethod("LM_MapErrToString");
            _LM_InstallDemoLicense = type.GetMethod("LM_InstallDemoLicense");
            _LM_LicenseIsExist = type.GetMethod("LM_LicenseIsExist");
        }


        public long LM_LicenseFlow(string regFeatureName, string regPath, string GTLURL)
        {
            object[] oArgs = new object[3];
            oArgs[0] = regFeatureName;
            oArgs[1] = regPath;
            oArgs[2] = GTLURL;
            // The arguments are passed in order as feature name, registry path and server URL; the
            // result is unboxed to long.
            return (long)_LM_LicenseFlow.Invoke(obj, oArgs);
        }

        /// <summary>
        /// Reflection writes out-parameter values back into the argument array, so oArgs[1] holds
        /// the message after Invoke; if it is not a string, the empty string is returned.
        /// </summary>
        public void LM_MapErrToString(long rc, out string errString)
        {
            string sDummy = "";
            object[] oArgs = new object[2];
            oArgs[0] = rc;
            oArgs[1] = sDummy;
            _LM_MapErrToString.Invoke(obj, oArgs);
            errString = oArgs[1] as string ?? sDummy;
        }

        public long LM_InstallDemoLicense(string regFeatureName, string regPath)
        {
            object[] oArgs = new object[2];
            oArgs[0] = regFeatureName;
            oArgs[1] = regPath;
            return (long)_LM_InstallDemoLicense.Invoke(obj, oArgs);
        }

        #endregion

    }
}
