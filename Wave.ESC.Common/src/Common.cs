using System;
using System.Globalization;
using System.IO;
using System.Resources;
using System.Windows.Forms;

namespace Wave.ESC.Common
{
	public static class Common
	{
		/// <summary>
		/// Shows the program's help: the file named by the resource "resstrHelpFile", looked for in
		/// the UI culture's folder beside the program, then beside it. Returns the file's name, or ""
		/// when there is no help file (nothing is shown).
		/// </summary>
		public static string GetHelpFile(ResourceManager resources)
		{
			string name = resources.GetString("resstrHelpFile");
			if (string.IsNullOrEmpty(name))
				return "";
			string folder = Path.GetDirectoryName(typeof(Common).Assembly.Location);
			string path = Path.Combine(folder, CultureInfo.CurrentUICulture.Name, name);
			if (!File.Exists(path))
				path = Path.Combine(folder, name);
			if (!File.Exists(path))
				return "";
			Help.ShowHelp(null, path);
			return name;
		}

		/// <summary>Whether the culture writes right to left (Arabic, Hebrew, …).</summary>
		public static bool IsRTLCulture(CultureInfo culture)
		{
			return culture.TextInfo.IsRightToLeft;
		}
	}
}
