using System;
using System.Windows.Forms;

namespace Wave.UserInterface.Controls
{
	/// <summary>A page of a <see cref="BrowserTabControl"/>, showing one plugin.</summary>
	public class BrowserTabPage : Panel
	{
		/// <summary>The plugin's identifier.</summary>
		public string _identifier;
		private Plugin _plugin;
		private bool _isUnzipped;

		public BrowserTabPage(Plugin plugin)
		{
			_plugin = plugin;
			_identifier = plugin.Identifier;
			Text = plugin.Title;
			BackColor = System.Drawing.Color.White;
		}

		public Plugin Plugin { get { return _plugin; } }
		/// <summary>The page's unpacked content: &lt;unpack folder&gt;/X.scp/&lt;page&gt;.</summary>
		public string Url { get { return _plugin.Url; } }
		/// <summary>Whether the plugin's cabinet has been unpacked.</summary>
		public bool IsUnzipped { get { return _isUnzipped; } set { _isUnzipped = value; } }

		internal BrowserTabControl Owner;
		internal Button Button;

		/// <summary>Called when the page is selected: a page shows its content if not yet shown.</summary>
		protected internal virtual void OnSelected()
		{
		}
	}
}
