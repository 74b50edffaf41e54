// Stand-in for the client platform manager plugin COM server (Wave.CPMPlugin): the one call 014
// makes, whether the TPM tabs and status are to be hidden. The setting is the line
// "HideTpmTabs=true" in $SECURITY_STUBS_HOME/cpmplugin.txt (default ~/.security-stubs); without
// it the TPM is shown.
using System;
using System.IO;
using System.Linq;

namespace Wave.CPMPlugin
{
	public interface CCPMPlugin
	{
		bool HideTpmTabs();
	}

	public class CCPMPluginClass : CCPMPlugin
	{
		public virtual bool HideTpmTabs()
		{
			string home = Environment.GetEnvironmentVariable("SECURITY_STUBS_HOME");
			if (string.IsNullOrEmpty(home))
				home = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".security-stubs");
			string file = Path.Combine(home, "cpmplugin.txt");
			return File.Exists(file) && File.ReadAllLines(file).Any(l => l.Replace(" ", "").Equals("HideTpmTabs=true", StringComparison.OrdinalIgnoreCase));
		}
	}
}
