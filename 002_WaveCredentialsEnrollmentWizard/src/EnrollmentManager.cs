/*
 * Starts the wizard: an optional first command-line argument becomes the license key, or empty
 * when none is given. The thread's formatting and UI culture are set from the current culture,
 * then WizardForm runs until closed.
 */
using System;
using System.Windows.Forms;
using System.Threading;
using System.Security;
using System.Security.Cryptography;
using Microsoft.Win32;

namespace Wave.CredentialsEnrollmentWizard
{
	// This class contains the main method that lunch the Credentials Enrollment Wizard 
	internal static class EnrollmentManager
	{		
		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		[STAThread]
		static void Main(string[] args)
		{
			string LicenseKey;
			if (args.Length == 0) 
			{
				LicenseKey ="";
			}
			else 
			{
				LicenseKey = args[0].ToString(); 
			}

			System.Globalization.CultureInfo uiLanguage = null;
			string cultureName = System.Globalization.CultureInfo.CurrentCulture.Name;

			// A two-letter name is a neutral culture; CreateSpecificCulture maps it to a specific
			// one, e.g. "de" to "de-DE".
			if (cultureName.Length == 2)
				uiLanguage = System.Globalization.CultureInfo.CreateSpecificCulture(cultureName);
			else
				uiLanguage = new System.Globalization.CultureInfo(cultureName);

			System.Threading.Thread.CurrentThread.CurrentCulture = uiLanguage;
			System.Threading.Thread.CurrentThread.CurrentUICulture = uiLanguage;

			Application.EnableVisualStyles();
			Application.SetCompatibleTextRenderingDefault(false);

			Application.Run(new WizardForm(LicenseKey));
		}	
	}
}
