using System;
using System.Diagnostics;
using System.Windows.Forms;
using ElviRio;
using Wave.UserInterface.Controls;

namespace Wave.ESC.Common
{
	/// <summary>The TPM as the main window sees it, over ElviRio's <see cref="TrustedPlatformModule"/>.</summary>
	public class TPM
	{
		/// <summary>Whether the operating system manages the TPM (its owner auth is the OS's).</summary>
		public bool IsManagedByOperatingSystem()
		{
			return TrustedPlatformModule.Instance.TPMManagedByOperatingSystem;
		}

		/// <summary>True when the operating system owns the TPM: the user is offered to take ownership over.</summary>
		public static bool ShouldDisplayTakeOwnershipFromOSDialog()
		{
			TrustedPlatformModule tpm = TrustedPlatformModule.Instance;
			return tpm.IsTpmOwned && tpm.TPMManagedByOperatingSystem;
		}

		/// <summary>
		/// Asks for a new owner password and takes the ownership over from the operating system with
		/// it; true when the ownership was changed. Cancelling changes nothing.
		/// </summary>
		public static bool ShowTakeOwnershipFromOSDialog()
		{
			TPMPasswordDialog dialog = new TPMPasswordDialog(false);
			dialog.Title = "EMBASSY Security Center";
			DialogResult result = dialog.ShowDialog();
			dialog.Close();
			if (result != DialogResult.OK)
				return false;
			bool changed = TrustedPlatformModule.Instance.ChangeOwnershipFromOperatingSystem(dialog.NewPassword);
			Trace.WriteLine("ChangeOwnershipFromOperatingSystem() returned = " + changed);
			return changed;
		}
	}
}
