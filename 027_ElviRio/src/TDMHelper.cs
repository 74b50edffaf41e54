/*
 * Offers one shared instance that reports whether the TDM user-interface plug-in says its primary
 * setup is done. It does this by creating the plug-in object and calling its method through late
 * binding.
 */
using System;
using System.Reflection;
using System.Diagnostics;

namespace ElviRio
{
    /// <summary>
    /// Encapsulate all interface to TDM
    /// This class is singleton object
    /// </summary>
    public sealed class TDMHelper
    {
        static readonly TDMHelper _instance = new TDMHelper();
        public static TDMHelper Instance
        {
            get
            {
                return _instance;
            }
        }

        private TDMHelper()
        {
        }

        public bool TdmInitialized()
        {
            bool bRet = false;
            try
            {
                // If the object cannot be created, lacks the interface, or the call throws, the
                // answer stays false.
                object obj = COMCreateObject("TdmUserInterface.CPluginInfo");
                if (obj != null && obj.GetType().GetInterface("IPbmPluginHelper") != null)
                {
                    Type myType = obj.GetType();
                    object result = myType.InvokeMember("IsPrimaryInitialized", BindingFlags.InvokeMethod, null, obj, null);
                    bRet = (bool)result;
                }
            }
            catch (System.Exception oEx)
            {
                System.Diagnostics.Trace.WriteLine(oEx.Message + oEx.StackTrace);
            }
            return bRet;
        }
        private object COMCreateObject(string sProgID)
        {
            object oRet = null;
            // The type is looked up by name in the TdmUserInterface assembly first, and by COM
            // ProgID only when that finds nothing.
            System.Type type = System.Type.GetType(sProgID + ", TdmUserInterface") ?? System.Type.GetTypeFromProgID(sProgID);
            if (type != null)
                oRet = System.Activator.CreateInstance(type);
            return oRet;
        }
    }
}
