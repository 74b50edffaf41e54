/*
 * Reads and writes string settings under a per-user key,
 * HKEY_CURRENT_USER\Software\COMPANY_NAME\APPLICATION_NAME, and reads two machine-wide values
 * under HKEY_LOCAL_MACHINE. The per-user reader falls back to a caller-supplied default, and the
 * writer creates missing subkeys. GetPackageName and IsLite catch every exception and fall back to
 * "" and false.
 */
using System;
using Microsoft.Win32;

namespace Wave.SecurityCenter
{
	/// <summary>
	/// Application settings stored in the registry.
	/// </summary>
	public class RegistryAccess
	{
		const string SOFTWARE_KEY = "Software";
		const string COMPANY_NAME = "MyCompany";
		const string APPLICATION_NAME = "MyApplication";
		const string strLiteUpgradeCode = "BB0A14EE-E8DF-41BF-A756-C4A21E5FAD9E";
		const string strESCPathToVersion = "Software\\\\Wave Systems Corp.\\\\EMBASSY Security Center";
		const string strESCVersion = "Version";
		const string strPathToPkgName = "Software\\\\Wave Systems Corp.\\\\Common";
		const string strPkgNameValue = "Package Name";

		/// <summary>
		/// Returns saved value of registry entry.
		/// </summary>
		/// <param name="key"></param>
		/// <param name="defaultValue">default value to be returned if not found</param>
		/// <returns></returns>
		public static string GetStringRegistryValue(string key, string defaultValue)
		{
			RegistryKey myKey= Registry.CurrentUser.OpenSubKey(SOFTWARE_KEY, false).OpenSubKey(COMPANY_NAME, false);
			if (myKey != null)
			{
				RegistryKey appKey = myKey.OpenSubKey(APPLICATION_NAME, true);
				if (appKey != null)
				{
					// Value names are matched exactly and case-sensitively, and the first match is
					// returned; the cast expects the value to be stored as a string.
					string[] keys = appKey.GetValueNames();
					for (int i = 0; i < keys.Length; i++)
						if (keys[i] == key)
						{
							return (string)appKey.GetValue(keys[i]);
						}
				}
			}
			// Reached when the company key, the application key or a matching value name is
			// missing.
			return defaultValue;
		}

		public static void SetStringRegistryValue(string key, string stringValue)
		{
			RegistryKey settingsKey;

			settingsKey = Registry.CurrentUser.OpenSubKey(SOFTWARE_KEY,true);
			// CreateSubKey opens the key if it exists and creates it otherwise, so the first write
			// builds the whole path.
			RegistryKey company_key = settingsKey.CreateSubKey(COMPANY_NAME);
			if (company_key != null)
			{
				RegistryKey app_key;
				app_key = company_key.CreateSubKey(APPLICATION_NAME);
				if (app_key != null)
				{   
					app_key.SetValue(key, stringValue);
				}
			}        		
		}

		/// <summary>
		/// Returns value of registry entry: 
		/// \\HKEY_LOCAL_MACHINE\\Software\\Wave Systems Corp.\\Common\\Package Name
		/// </summary>
		/// <returns></returns>
		public static string GetPackageName()
		{
			try
			{
				RegistryKey pkgKey = Registry.LocalMachine.OpenSubKey(strPathToPkgName,false);
				if (pkgKey != null)
				{
					object value = pkgKey.GetValue(strPkgNameValue);
					// A missing value makes GetValue return null, so ToString throws and the catch
					// returns "".
					return value.ToString();
				}
				else return "";
			}
			catch 
			{
				return "";
			}
		}

		/// <summary>
		/// Checks for lite version (0) or full version (1)
		/// </summary>
		/// <returns></returns>
		public static bool IsLite()
		{
			try
			{
				RegistryKey escKey = Registry.LocalMachine.OpenSubKey(strESCPathToVersion,false);
				string strVersion = "";
				if (escKey != null)
				{
					object value = escKey.GetValue(strESCVersion);
					strVersion = value.ToString();
				}
				// True only on an exact match with the upgrade-code constant; a missing key leaves
				// strVersion empty, giving false.
				if (strVersion == strLiteUpgradeCode) 
					return true;
				else return false;
			}
			catch 
			{
				return false;
			}
		}
	}
}
