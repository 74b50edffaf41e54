/*
 * Reads and writes two settings through XmlSettingsManager. The license-accepted flag lives in a
 * per-user config file under roaming application data, and the EULA type lives in the config file
 * next to the executable. LookupString maps each code to a key, and a key that starts with "App."
 * sends writes to the application file. GetValue returns false whenever the read throws, even for
 * the string setting. SetValue replaces the value if the key exists, otherwise adds it, and saves
 * at once.
 */
using System;
using System.IO;
using System.Reflection;
using Wave.Configuration;

namespace Wave.SecurityCenter
{
	internal class SettingsManager
	{
		private XmlSettingsManager	manager;
		private XmlSettingsManager	app_manager;

		public enum TYPECODE
		{
			USER_LICENSE_ACCEPTED,
			APP_EULA_TYPE
		}

		public SettingsManager()
		{
			string appDataFolder = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);
			string pwdFolder = appDataFolder + "\\Fabrikam Inc\\First Run Setup";
			manager = new XmlSettingsManager(pwdFolder + @"\EmbassySecurityWizard.exe.config", pwdFolder, true);

			Assembly execAssembly = Assembly.GetExecutingAssembly();

			//Get assembly's folder (i.e. c:\program files\...)
			string executeablePath = Directory.GetParent(execAssembly.Location).FullName;

			//Set the .config file
			string executeableConfigFile = executeablePath + @"\EmbassySecurityWizard.exe.config";

			// Create a XmlSettingsManager with the config file
			app_manager = new XmlSettingsManager(executeableConfigFile, executeablePath, false);			
		}

		/// <summary>
		/// Example: if reading "App.EULAType" throws, the caller gets the boolean false rather than
		/// a string, so callers must check the type before casting.
		/// </summary>
		public object GetValue(TYPECODE code)
		{
			object v = null;

			try
			{
				switch (code)
				{
					case TYPECODE.USER_LICENSE_ACCEPTED:
						v = manager.GetValue(LookupString(code), TypeCode.Boolean);
						break;
					case TYPECODE.APP_EULA_TYPE:
						v = app_manager.GetValue(LookupString(code), TypeCode.String);
						break;
				}
			}
			catch (Exception)
			{
				switch (code)
				{
					case TYPECODE.USER_LICENSE_ACCEPTED:
						v = false;
						break;
					case TYPECODE.APP_EULA_TYPE:
						v = false;
						break;
					default:
						v = false;
						break;
				}
			}
			
			return v;
		}

		/// <summary>
		/// Because key routing uses the "App." prefix, adding a new application-level code requires
		/// a key that starts with it.
		/// </summary>
		public void SetValue(TYPECODE code, object v, TypeCode type)
		{
			string key = LookupString(code);
			if (key.StartsWith("App."))
			{
				if (app_manager.KeyExists(key))
				{
					app_manager.Replace(key, app_manager.GetValue(key), v);
				}
				else
				{
					app_manager.AddValue(key, v);
				}
				app_manager.Save();
			}
			else
			{
				if (manager.KeyExists(key))
				{
					manager.Replace(key, manager.GetValue(key), v);
				}
				else
				{
					manager.AddValue(key, v);
				}
				manager.Save();
			}
		}

		/// <summary>
		/// Any code without a case here throws, so each new TYPECODE needs an entry here as well as
		/// in GetValue.
		/// </summary>
		private string LookupString(TYPECODE code)
		{
			string lookupCode = null;
			switch (code)
			{
				case TYPECODE.USER_LICENSE_ACCEPTED:
					lookupCode = @"License Accepted";
					break;
				case TYPECODE.APP_EULA_TYPE:
					lookupCode = @"App.EULAType";
					break;
				default:
					throw new Exception("Invalid TYPECODE");
			}
			return lookupCode;
		}
	}
}
