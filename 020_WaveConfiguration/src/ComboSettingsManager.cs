using System;
using System.Text;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Permissions;
#if !CE
using Microsoft.Win32;
#endif

namespace Wave.Configuration
{
    /// <summary>
    /// A combination Setting Manager that get's its role-specific changable settings
    /// from a writable XML file while it's read only role-unspecific settings from
    /// a Windows Registry.
    /// It also maintains a reference to the install time default settings as
    /// stored in another XML file
    /// </summary>
    public class ComboSettingsManager : ISettingsManager
    {
        private const int LocalApplicationData = 28;
        private XmlSettingsManager appStartupConfigFile;
        private XmlSettingsManager appDataConfigFile;
        private RegistrySettingsManager sysPolReg, sysReg;
        private RegistrySettingsManager userPolReg, userReg;
        private PolicyManager.Scope _scope;

        private string appStartupConfigFilePath;
        private string appDataConfigFilePath;

        [DllImport("shell32.dll")]
        private static extern int SHGetFolderPath(IntPtr hwndOwner,
               int nFolder,
               IntPtr hToken,
               uint dwFlags,
               [Out] StringBuilder pszPath);

        [DllImport("advapi32.dll", SetLastError = true)]
        static extern int OpenThreadToken(IntPtr ThreadHandle,
                uint DesiredAccess,
                int OpenAsSelf,
                out IntPtr TokenHandle);

        [DllImport("advapi32.dll", SetLastError = true)]
        static extern int OpenProcessToken(IntPtr ProcessHandle,
                uint DesiredAccess,
                out IntPtr TokenHandle);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern IntPtr GetCurrentThread();

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern IntPtr GetCurrentProcess();

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern int CloseHandle(IntPtr handle);

        const int TOKEN_READ = 0x00020000 | (int)TOKEN_QUERY;
        const int TOKEN_IMPERSONATE = 0x4;
        const int ERROR_NO_TOKEN = 1008;
        const uint TOKEN_QUERY = 0x8;
        const int MAX_PATH = 260;

        public PolicyManager.Scope Scope
        {
            get
            {
                return _scope;
            }
        }

        /// <param name="companyName">A string identitying your Company or Author</param>
        /// <param name="appName">A string identifying the Application or Product</param>
        /// <param name="execName">A string denoting the Application or Product's executable name</param>
        
        public ComboSettingsManager(string companyName, string appName, string execName, PolicyManager.Scope scope)
        {
            /* composite company/application/executable name for registry */
            string companyAppName;
            companyAppName = companyName + @"\" + appName;

            IntPtr tokenHandle = IntPtr.Zero;
            IntPtr procHandle = IntPtr.Zero;

            OpenThreadToken(GetCurrentThread(), TOKEN_READ,
                            0, out tokenHandle);
            OpenProcessToken(GetCurrentProcess(), TOKEN_READ,
                             out procHandle);

            StringBuilder sb = new StringBuilder();
            sb.Capacity = MAX_PATH;
            
            if (tokenHandle != IntPtr.Zero) 
                SHGetFolderPath(IntPtr.Zero, LocalApplicationData,
                            tokenHandle, 0, sb);
            else
                SHGetFolderPath(IntPtr.Zero, LocalApplicationData,
                            procHandle, 0, sb);

            string folder = sb.ToString();
            CloseHandle(tokenHandle);
            tokenHandle = IntPtr.Zero;
            CloseHandle(procHandle);
            procHandle = IntPtr.Zero;

            appDataConfigFilePath = folder + @"\" + companyAppName +
                                              @"\" + execName + ".exe.config";

            appStartupConfigFilePath = Environment.GetFolderPath(
                Environment.SpecialFolder.CommonApplicationData) + @"\" + companyAppName +
                                              @"\" + execName + ".exe.config";

            _scope = scope;

            if ((scope == PolicyManager.Scope.MACHINE) || (scope == PolicyManager.Scope.BOTH))
            {
                sysPolReg = new RegistrySettingsManager(
                    @"Software\Policies\" + companyAppName);
                sysReg = new RegistrySettingsManager(
                    @"Software\" + companyAppName);
                try
                {
                    appStartupConfigFile = new XmlSettingsManager(appStartupConfigFilePath, true);
                }
                catch (Exception)
                {
                }
            }

            if ((scope == PolicyManager.Scope.USER) || (scope == PolicyManager.Scope.BOTH))
            {
                userPolReg = new RegistrySettingsManager(
                    @"Software\Policies\" + companyAppName, Microsoft.Win32.Registry.CurrentUser);
                userReg = new RegistrySettingsManager(
                    @"Software\" + companyAppName, Microsoft.Win32.Registry.CurrentUser);
                try
                {
                    appDataConfigFile = new XmlSettingsManager(appDataConfigFilePath, true);
                }
                catch (Exception)
                {
                }
            }
        }

        public ComboSettingsManager(string companyName, string appName, string execName) :
            this(companyName, appName, execName, PolicyManager.Scope.BOTH)
        {}

        public object GetUserValue(string v, TypeCode type, out Type wct)
        {
            // policy:user
            try
            {
                object ret = userPolReg.GetValue(v, type);
                wct = Wave.Configuration.Type.UserPolicyRegistry;
                return ret;
            }
            catch (Exception) {}

            // config per user
            try
            {
                object ret = appDataConfigFile.GetValue(v, type);
                wct = Configuration.Type.AppDataConfigFile;
                return ret;
            }
            catch (Exception) {}

            wct = Wave.Configuration.Type.Unknown;
            return null;
        }

        public object GetMachineValue(string v, TypeCode type, out Type wct)
        {
            // policy:machine
            try
            {
                object ret = sysPolReg.GetValue(v, type);
                wct = Wave.Configuration.Type.SystemPolicyRegistry;
                return ret;
            }
            catch (Exception) {}

            // config per machine
            try
            {
                object ret = appStartupConfigFile.GetValue(v, type);
                wct = Wave.Configuration.Type.AppStartupConfigFile;
                return ret;
            }
            catch (Exception)
            {
            }

            wct = Wave.Configuration.Type.Unknown;
            return null;
        }

        /// <summary>
        /// Get value for the provided key (<code>v</code>) in the type described (<code>type</code>)
        /// from the appropriate registry value
        /// </summary>
        /// <param name="v">Key to be searched for</param>
        /// <param name="type">Type of value desired</param>
        /// <returns>The value desired in the <code>type</code> type</returns>

        public object GetValue(string v, System.TypeCode type, out Type wct)
        {
            // specific scope desired
            if (_scope == PolicyManager.Scope.USER)
            {
                return GetUserValue(v, type, out wct);
            }
            else if (_scope == PolicyManager.Scope.MACHINE)
            {
                return GetMachineValue(v, type, out wct);
            }

            // from policy, user
            try
            {
                object ret = userPolReg.GetValue(v, type);
                wct = Wave.Configuration.Type.UserPolicyRegistry;
                return ret;
            }
            catch (Exception) {}

            // from policy, machine
            try
            {
                object ret = sysPolReg.GetValue(v, type);
                wct = Type.SystemPolicyRegistry;
                return ret;
            }
            catch (Exception) {}

            // from conventional reg, machine
            try
            {
                object ret = sysReg.GetValue(v, type);
                wct = Type.SystemRegistry;
                return ret;
            }
            catch (Exception)
            {
            }

            // from app data, machine
            try
            {
                object ret = appStartupConfigFile.GetValue(v, type);
                if (ret == null)
                    throw new Exception("value not configured");
                if (ret is String)
                {
                    string s = ret as string;
                    if (s == "")
                        throw new Exception("value not configured");
                }
                wct = Type.AppStartupConfigFile;
                return ret;
            }
            catch (Exception)
            {
            }

            // from conventional reg, user
            try
            {
                object ret = userReg.GetValue(v, type);
                wct = Type.UserRegistry;
                return ret;
            }
            catch (Exception)
            {
            }

            // from app data, user
            try
            {
                object ret = appDataConfigFile.GetValue(v, type);
                if (ret == null)
                    throw new Exception("value not configured");
                if (ret is String)
                {
                    string s = ret as string;
                    if (s == "")
                        throw new Exception("value not configured");
                }
                wct = Type.AppDataConfigFile;
                return ret;
            }
            catch (Exception)
            {
            }

            // fallback returm nil
            wct = Type.Unknown;
            return null;
        }

        /// <summary>
        /// Get value for the provided key (<code>v</code>) in the type described (<code>type</code>)
        /// from the appropriate registry value
        /// </summary>
        /// <param name="v">Key to be searched for</param>
        /// <param name="type">Type of value desired</param>
        /// <returns>The value desired in the <code>type</code> type</returns>
        public object GetValue(string v, System.TypeCode type)
        {
            Type t;
            return GetValue(v, type, out t);
        }

        /// <summary>
        /// Returns whether the location of where the given key's value is
        /// fetched from is mutable or not.
        /// </summary>
        /// <param name="v">Key to be searched for</param>
        /// <returns>Whether the location of where the above mentioned query results
        /// are fetched is mutable or not</returns>
        public bool IsMutable(string v, TypeCode type)
        {
            Type wct;
            this.GetValue(v, type, out wct);
            switch (wct)
            {
                case Type.SystemPolicyRegistry:
                case Type.UserPolicyRegistry:
                    return false;
                case Type.AppStartupConfigFile:
                    return IsFileWritable(appStartupConfigFilePath);
                case Type.AppDataConfigFile:
                case Type.SystemRegistry:
                case Type.UserRegistry:
                case Type.Unknown:
                default:
                    return true;
            }
        }

        /// <summary>
        /// Sets the value for the provided key (<code>v</code>) in the type described (<code>type</code>)
        /// to the specified valuefrom the appropriate registry value
        /// </summary>
        /// <param name="v">Key to be accessed</param>
        /// <param name="type">Type of value desired</param>
        /// <param name="t">The object representing the value to be set for the specified key</param>
        /// <returns>The value desired in the <code>type</code> type</returns>
        public void SetValue(string v, TypeCode type, object tvalue, out Type wct)
        {
            if (_scope == PolicyManager.Scope.MACHINE)
            {
                if (!IsFileWritable(appStartupConfigFilePath))
                {
                    throw new Exception(appStartupConfigFilePath
                        + " is not writable in current context!");
                }

                appStartupConfigFile.SetValue(v, tvalue);
                wct = Type.AppStartupConfigFile;
            }
            else if (_scope == PolicyManager.Scope.USER)
            {
                appDataConfigFile.SetValue(v, tvalue);
                wct = Type.AppDataConfigFile;
            }
            else
            {
                appDataConfigFile.SetValue(v, tvalue);
                wct = Type.AppDataConfigFile;
            }
        }

        /// <summary>
        /// Sets the value for the provided key (<code>v</code>) in the type described (<code>type</code>)
        /// to the specified valuefrom the appropriate registry value
        /// </summary>
        /// <param name="v">Key to be accessed</param>
        /// <param name="type">Type of value desired</param>
        /// <param name="t">The object representing the value to be set for the specified key</param>
        /// <returns>The value desired in the <code>type</code> type</returns>
        public void SetValue(string v, TypeCode type, object tvalue)
        {
            Type wct;
            this.SetValue(v, type, tvalue, out wct);
        }

        /// <summary>
        /// A method to check if a file pointed to by the input path is writable or not.
        /// </summary>
        /// <param name="path">A fully qualified path identifying the file to be checked for</param>
        /// <returns>True or False as to whether the file is writable or not</returns>
        private bool IsFileWritable(string path)
        {
            FileStream fs = null;

            bool retVal = false;

            if (!File.Exists(path))
            {
                throw new Exception("Invalid file specification");
            }

            try
            {
                fs = new FileStream(path, FileMode.OpenOrCreate, FileAccess.Write);
            }
            catch (Exception)
            {
                retVal = false;
            }

            if (fs != null)
            {
                retVal = fs.CanWrite;
                fs.Close();
            }

            return retVal;
        }
    }

}
