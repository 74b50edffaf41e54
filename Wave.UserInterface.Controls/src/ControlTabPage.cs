using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace Wave.UserInterface.Controls
{
	/// <summary>
	/// A page hosting a plugin's own control: the type <see cref="Plugin.TypeName"/> of the unpacked
	/// assembly <see cref="BrowserTabPage.Url"/>, created the first time the page is selected after
	/// its cabinet was unpacked.
	/// </summary>
	public class ControlTabPage : BrowserTabPage
	{
		private Control _control;

		public ControlTabPage(Plugin plugin) : base(plugin)
		{
		}

		protected internal override void OnSelected()
		{
			if (_control != null || !File.Exists(Url))
				return;
			try
			{
				_control = (Control)Assembly.LoadFrom(Url).CreateInstance(Plugin.TypeName);
				_control.Dock = DockStyle.Fill;
				Controls.Add(_control);
			}
			catch (Exception ex)
			{
				Trace.WriteLine("ControlTabPage: " + ex.Message);
			}
		}
	}
}
