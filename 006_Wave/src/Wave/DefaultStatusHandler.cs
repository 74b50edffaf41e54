using System;
using System.IO;
using System.Resources;

namespace Wave
{
/// <summary>
/// Default IStatusHandler if client does not provide one.  Simply
/// logs status to a text file.
/// </summary>
	public class DefaultStatusHandler : IStatusHandler
	{
		
		public DefaultStatusHandler()
		{
		}

		/// <summary>
		/// Opens, appends and closes the file on every call; each message is followed by a blank
		/// line.
		/// </summary>
		public void SetStatus(string s)
		{
			// establish the directory name and the file to log in
			string appLogDirectory = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)
				+ "\\ExampleVendor\\Key Transfer Manager";
			string appLogFile = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)
				+ "\\ExampleVendor\\Key Transfer Manager\\com.example.status.txt";
			// The directory is created on demand so the first write does not fail.
			if (!Directory.Exists(appLogDirectory))
				Directory.CreateDirectory(appLogDirectory);

			// write the message to the file
			StreamWriter sw = new StreamWriter(appLogFile, true);
			sw.WriteLine(s);
			// WriteLine already ends the line, so this adds an extra empty line as a separator.
			sw.Write(sw.NewLine);
			sw.Close();
		}

		/// <summary>
		/// Errors share the status log with no marking.
		/// </summary>
		public void SetError(string s)
		{
			SetStatus(s);
		}
	}
}
