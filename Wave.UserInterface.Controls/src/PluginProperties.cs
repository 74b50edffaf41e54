using System;
using System.Runtime.InteropServices;

namespace Wave.UserInterface.Controls
{
	/// <summary>What the plugin manager is handed for one plugin (as a VARIANT holding this object).</summary>
	[ComVisible(true)]
	public class PluginProperties
	{
		private Plugin _plugin;

		public PluginProperties(Plugin plugin)
		{
			_plugin = plugin;
		}

		public string Identifier { get { return _plugin.Identifier; } }
		public string Title { get { return _plugin.Title; } }
		public string Version { get { return _plugin.Version.ToString(); } }
	}
}
