using System;
#if !CE
using Microsoft.Win32;
using System.Windows.Forms;
using System.Security.Permissions;
#else
using Microsoft.Win32;
#endif

namespace Wave.Configuration
{
    /// <summary>
    /// A Settings manager for Windows Registry sources.
    /// </summary>
	internal class RegistrySettingsManager : ISettingsManager
	{
		private readonly string strSubkey;
		private readonly RegistryKey rkCurrentKey;
#if !CE
		public static string CompanyProductRegPath()
		{
            return Application.CompanyName + @"\" + Application.ProductName;
		}

        public static string SoftwareCompanyProductRegPath()
        {
            return @"Software\" + RegistrySettingsManager.CompanyProductRegPath();
        }

        public static string SoftwarePoliciesCompanyProductRegPath()
        {
            return @"Software\Policies\" + RegistrySettingsManager.CompanyProductRegPath();
        }
#endif

        /// <summary>
        /// Constructor for an instance of this class
        /// </summary>
		public RegistrySettingsManager()
			: this(RegistrySettingsManager.SoftwareCompanyProductRegPath())
		{}

        /// <summary>
        /// Constructor for an instance of this class
        /// </summary>
        /// <param name="key">A string which represents the Registry path under which settings of interest lie</param>
		public RegistrySettingsManager(string strKey)
			: this(strKey, Registry.LocalMachine)
		{}

        /// <summary>
        /// Constructor for an instance of this class
        /// </summary>
        /// <param name="key">A string which represents the Registry path under which settings of interest lie</param>
        /// <param name="rk">RegistryKey instance which identifies the registry hive in which the registry path
        /// from here on would reside in</param>
		public RegistrySettingsManager(string strKey, RegistryKey rk)
		{
			strSubkey = strKey;
			rkCurrentKey = rk;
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
			RegistryKey k;
			k = rkCurrentKey.OpenSubKey(strSubkey);
			if (k == null)
			{
				throw new Exception("Registry value not found.");
			}
			object retVal = k.GetValue(v, null);
			k.Close();
			if (retVal == null)
			{
				throw new Exception("Registry value not found.");
			}
			return System.Convert.ChangeType(retVal, type);
		}

        /// <summary>
        /// A multiple-value variant method in case anything is configured in the form
        /// REG_MULTI_SZ. Presently not implemented.
        /// </summary>
        /// <param name="v">Key to be searched for</param>
        /// <param name="type">Type of value desired</param>
        /// <returns>The value desired in the <code>type</code> type</returns>
		public object[] GetValues(string v, System.TypeCode type)
		{
            return null;
		}

        /// <summary>
        /// Sets the value for the provided key (<code>v</code>) in the type described (<code>type</code>)
        /// to the specified valuefrom the appropriate registry value
        /// </summary>
        /// <param name="v">Key to be accessed</param>
        /// <param name="type">Type of value desired</param>
        /// <param name="t">The object representing the value to be set for the specified key</param>
        /// <returns>The value desired in the <code>type</code> type</returns>
		public void SetValue(string v, System.TypeCode type, object tvalue)
		{
			RegistryKey k;
			
            k = rkCurrentKey.CreateSubKey(strSubkey);

            if (k == null)
            {
                return;
            }
            
            k.SetValue(v, System.Convert.ChangeType(tvalue, type));
		}

        /// <summary>
        /// A multiple-value variant method in case anything is configured in the form
        /// REG_MULTI_SZ. Presently not implemented.
        /// </summary>
        /// <param name="v">Key to be accessed</param>
        /// <param name="type">Type of value desired</param>
        /// <param name="t">The object representing the value to be set for the specified key</param>
        /// <returns>The value desired in the <code>type</code> type</returns>
		public void SetValues(string v, System.TypeCode type, object[] tvalues)
		{ }

        /// <summary>
        /// Returns whether the supplied key's value can be changed or is immutable.
        /// As an approximation this implementation verifies if the present user running the
        /// application has access to write into the registry value pointed by the provided key.
        /// This implementation will hence fail on a case of a valid key but could succeed on a
        /// case of an invalid key.
        /// </summary>
        /// <param name="key">The key whose value to be checked for changeability</param>
        /// <param name="type">The type as which the value of the provided key is desired in</param>
        /// <returns>Whether the key's value is changeable or not</returns>
		public bool IsMutable(string key, System.TypeCode type)
		{
#if !CE
			string str;
			str = rkCurrentKey.Name + @"\" + strSubkey + @"\" + key;
			try
			{
				RegistryPermission rp = new RegistryPermission(RegistryPermissionAccess.AllAccess, str);
				rp.Demand();
				if (rp == null)
				{
					throw new Exception();
				}
			}
			catch
			{
				return false;
			}
			return true;
#else
#error RegistrySettingsManager::IsMutable(string, TypeCode) not yet implemented for targets without the registry permission class.
			return false;
#endif
		}
	}
}
