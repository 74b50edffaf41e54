/*
 * Gives this program access to a licensing object in an assembly that is loaded by name at run
 * time through reflection, so nothing here references that assembly at compile time. The
 * constructor loads the assembly, creates one instance of the wrapped type and caches handles to
 * its members. Every public member then forwards to that single instance through a cached handle,
 * so construction must succeed before any member is used.
 */
using System;
using System.Windows.Forms;
using System.Reflection;
using Wave.UserInterface.Controls;

namespace Wave.SecurityCenter
{
	public class FlexLMNETWrapper
	{
        private object obj;
        private Assembly asm;
        private PropertyInfo _isInitialized;
        private PropertyInfo _ProductName;

        private MethodInfo _LM_LicenseFlow;
        private MethodInfo _LM_MapErrToString;
        private MethodInfo _LM_InstallDemoLicense;
        private MethodInfo _LM_LicenseIsExist;
        private Type type = null;        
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
        public FlexLMNETWrapper()
        {
            // A load or creation failure throws out of the constructor. GetProperty and GetMethod
            // return null for a missing member, and the matching wrapper then throws
            // NullReferenceException when it is first called.
            asm = Assembly.Load("FlexLMNET, Version=1.0.0.*, Culture=neutral");
            type = asm.GetType("FlexLMNET.FlexLMNETWrapper");
            obj = System.Activator.CreateInstance(type);
            _isInitialized = type.GetProperty("isInitialized");
            _ProductName = type.GetProperty("ProductName");
            _LM_LicenseFlow = type.GetMethod("LM_LicenseFlow");
            _LM_MapErrToString = type.GetMethod("LM_MapErrToString");
            _LM_InstallDemoLicense = type.GetMethod("LM_InstallDemoLicense");
            _LM_LicenseIsExist = type.GetMethod("LM_LicenseIsExist");
        }        
        public long LM_LicenseFlow(string regFeatureName, string regPath, string GTLURL)
        {
            object[] param = new object[] { regFeatureName, regPath, GTLURL };
            // The unboxing cast needs the target to return exactly Int64; an Int32 result would
            // throw InvalidCastException.
            return (long)_LM_LicenseFlow.Invoke(obj, param);
        }       
        public void LM_MapErrToString( long rc,out string errString)
        {
            string errStr="";
            object[] param = new object[] {rc,errStr};
            // Invoke copies out and ref results back into the argument array, so the string is
            // read from slot 1 of param after the call, not from errStr.
            _LM_MapErrToString.Invoke(obj,param);
            errString = (string)param[1];
        }
        
        public long LM_InstallDemoLicense(string regFeatureName, string regPath)
        {
            // Call LM_InstallDemoLicense 
            object[] param = new object[] { regFeatureName, regPath };
            return (long)_LM_InstallDemoLicense.Invoke(obj, param);
        }
        
    }
}
