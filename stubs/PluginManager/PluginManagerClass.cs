// Stand-in for the native plugin-manager COM server (coclass PluginManagerClass of 018's type
// library). It keeps its state in $SECURITY_STUBS_HOME/pluginmanager.txt, one line a plugin:
// "<identifier>=registered", "=refused" (RegisterPlugin answers PMGR_ERROR) or "=hidden"
// (IsPluginToBeExcluded answers PMGR_OK_HIDE). An administrator edits the file to refuse or hide one.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Wave.EmbassySecurityCenter
{
	public class PluginManagerClass : IPluginManager, PluginManager, _IPluginManagerEvents_Event, IPluginInfo
	{
		private bool lastHidden;

		static string StateFile
		{
			get
			{
				string home = Environment.GetEnvironmentVariable("SECURITY_STUBS_HOME");
				if (string.IsNullOrEmpty(home))
					home = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".security-stubs");
				Directory.CreateDirectory(home);
				return Path.Combine(home, "pluginmanager.txt");
			}
		}

		static Dictionary<string, string> Load()
		{
			var state = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			if (File.Exists(StateFile))
				foreach (string line in File.ReadAllLines(StateFile).Where(l => l.Contains("=")))
					state[line.Substring(0, line.LastIndexOf('='))] = line.Substring(line.LastIndexOf('=') + 1).Trim();
			return state;
		}

		/// <summary>The plugin's identifier, read from the properties object the caller hands over.</summary>
		static string Identifier(object props)
		{
			if (props == null) return null;
			Type t = props.GetType();
			const BindingFlags all = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
			PropertyInfo p = t.GetProperty("Identifier", all);
			if (p != null) return p.GetValue(props, null) as string;
			FieldInfo f = t.GetField("Identifier", all);
			return f == null ? null : f.GetValue(props) as string;
		}

		public virtual int RegisterPlugin(ref object pPluginProps)
		{
			string id = Identifier(pPluginProps);
			if (string.IsNullOrEmpty(id)) return PluginManagerModule.PMGR_ERROR;
			Dictionary<string, string> state = Load();
			string status;
			if (state.TryGetValue(id, out status) && status == "refused") return PluginManagerModule.PMGR_ERROR;
			if (status == null)
				File.AppendAllText(StateFile, id + "=registered" + Environment.NewLine);
			return PluginManagerModule.PMGR_OK;
		}

		public virtual int IsPluginToBeExcluded(ref object pPluginProps)
		{
			string id = Identifier(pPluginProps), status;
			lastHidden = id != null && Load().TryGetValue(id, out status) && status == "hidden";
			return lastHidden ? PluginManagerModule.PMGR_OK_HIDE : PluginManagerModule.PMGR_OK;
		}

		public virtual bool HidePlugin()
		{
			return lastHidden;
		}
	}
}
