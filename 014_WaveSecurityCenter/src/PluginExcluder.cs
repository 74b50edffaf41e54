/*
 * Reads the subkey names under a fixed HKEY_LOCAL_MACHINE key once, at construction, and reports
 * whether an identifier equals one of them, ignoring case under invariant-culture rules. A missing
 * key or any read error leaves the list null, and then nothing is excluded.
 */
using System;
using Microsoft.Win32;

namespace Wave.SecurityCenter
{
	public class PluginExcluder
	{
		private const string PLUGIN_EXCLUDE_KEY    = "SOFTWARE\\Wave Systems Corp.\\EMBASSY Security Center\\Plugins\\Exclusions";
	
		private string[] _exclusions;

		public PluginExcluder()
		{
			_exclusions = null;
			
			RegistryKey rkKey = Registry.LocalMachine;

			try
			{
				RegistryKey rkEsc = rkKey.OpenSubKey(PLUGIN_EXCLUDE_KEY);

				if(rkEsc != null) 
					_exclusions = rkEsc.GetSubKeyNames();
			}
			catch
			{
			}			
		}

		public bool IsExcluded(string identifier)
		{
			bool result = false;

			if(_exclusions == null)
				return false;

			foreach(string exclusion in _exclusions)
			{
				if(String.Compare(exclusion, identifier, true, System.Globalization.CultureInfo.InvariantCulture) == 0)
					result = true;
			}

			return result;
		}
	}
}
