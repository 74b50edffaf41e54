using System;
using System.Diagnostics;
using System.IO;

namespace Wave.Utilities.IO
{
	/// <summary>
	/// Reads one file out of a cabinet without unpacking it to disk; the cabinet format (MSZIP) is
	/// left to the cabextract program (Debian package cabextract).
	/// </summary>
	public static class Cabinet
	{
		/// <summary>Returns the bytes of <paramref name="member"/> ("folder/name", case ignored), or null when the cabinet can't be read or has no such file.</summary>
		public static byte[] ReadFile(string cabPath, string member)
		{
			if (!File.Exists(cabPath))
				return null;
			// A Windows path (backslashes) is handed to the program with this system's separators.
			ProcessStartInfo psi = new ProcessStartInfo("cabextract", "-q -p -F \"" + member + "\" \"" + cabPath.Replace('\\', Path.DirectorySeparatorChar) + "\"");
			psi.UseShellExecute = false;
			psi.RedirectStandardOutput = true;
			psi.RedirectStandardError = true;
			using (Process p = Process.Start(psi))
			using (MemoryStream data = new MemoryStream())
			{
				p.StandardOutput.BaseStream.CopyTo(data);
				p.StandardError.ReadToEnd();
				p.WaitForExit();
				return p.ExitCode == 0 && data.Length > 0 ? data.ToArray() : null;
			}
		}
	}
}
