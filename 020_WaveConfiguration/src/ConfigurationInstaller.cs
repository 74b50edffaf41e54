/*
 * Installer that registers this assembly for COM with its code base after the base commit. If
 * registration reports failure, it throws InstallException to fail the install. Uninstall only
 * defers to the base class.
 */
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Wave.Configuration
{
	[RunInstaller(true)]
	public class ConfigurationInstaller : System.Configuration.Install.Installer
	{
		public override void Commit(IDictionary stateSaver)
		{
			base.Commit(stateSaver);

			RegistrationServices regasm = new RegistrationServices();

			if (!regasm.RegisterAssembly(this.GetType().Assembly, AssemblyRegistrationFlags.SetCodeBase))
			{
				throw new InstallException("Failed to Register for COM");
			}
		}

		public override void Uninstall(IDictionary savedState)
		{
			base.Uninstall(savedState);
		}

	}
}
