/*
 * Takes ownership of the TPM for a local administrator. Main exits with only a log entry unless
 * the user is an administrator and the TPM is enabled, activated and not reported as owned by
 * IsTpmOwnedEx. It then asks for a password and either changes the existing owner or takes
 * ownership, and reports the outcome in a message box. The static constructor hooks an assembly
 * resolver before Main runs. The resolver loads referenced DLLs from an install directory read
 * from the registry, falling back to the executable's own folder.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using System.Diagnostics;
using Microsoft.Win32;

using ElviRio;
using Wave.ESC.Common;
using Wave.UserInterface.Controls;

namespace Wave.ESC.TakeTPMOwnership
{
    class Program
    {
        /// <summary>
        /// Registry key opened under HKEY_LOCAL_MACHINE; GetAssemblyDirectoryName reads the install
        /// path from it.
        /// </summary>
        private const string ESC_REGKEY = "SOFTWARE\\Wave Systems Corp.";
        /// <summary>
        /// Name of the value under ESC_REGKEY that holds the install directory.
        /// </summary>
        private const string ESC_PATH_REG_VALUE_NAME = "Install Path";

        /// <summary>
        /// Runs before Main, so assemblies that fail normal probing while Main executes are routed
        /// to appDomain_AssemblyResolve.
        /// </summary>
        static Program()
        {
            AppDomain currentDomain = AppDomain.CurrentDomain;
            currentDomain.AssemblyResolve += new ResolveEventHandler(appDomain_AssemblyResolve);
        }

        /// <summary>
        /// Registers the same resolver again each time an instance is created.
        /// </summary>
        public Program()
        { 
            AppDomain currentDomain = AppDomain.CurrentDomain;
            currentDomain.AssemblyResolve += new ResolveEventHandler(appDomain_AssemblyResolve);
        }

        static void Main(string[] args)
        {

            Cursor originalCursor = Cursor.Current;
            // Supplies the localized dialog title, wait text and success or failure messages.
            System.Resources.ResourceManager resManager = new System.Resources.ResourceManager("Wave.ESC.TakeTPMOwnership.Resource1", Assembly.GetExecutingAssembly());

            try
            {
                Trace.WriteLine("Wave.ESC.TPMTakeOwnershipApp - Enter");
                bool bIsLocalAdmin = ElviRio.Policy.Instance.IsAdministrator(true);
                bool bIsTPMEnabled = TrustedPlatformModule.Instance.IsTpmEnabled;
                bool bIsTPMActivated = TrustedPlatformModule.Instance.IsTpmActivated;
                bool bIsTPMOwnedEx = TrustedPlatformModule.Instance.IsTpmOwnedEx;

                // Any single failing check ends the run: for example, an administrator with an
                // enabled, activated TPM whose IsTpmOwnedEx is true still exits here without
                // showing a dialog.
                if (bIsLocalAdmin == false || bIsTPMEnabled == false || bIsTPMActivated == false || bIsTPMOwnedEx == true)
                {
                    Trace.WriteLine("IsLocalAdmin returned "
                                    + bIsLocalAdmin.ToString()
                                    + " IsTPMEnabled = "
                                    + bIsTPMEnabled.ToString()
                                    + " IsTPMActivated = "
                                    + bIsTPMActivated.ToString()
                                    + "bIsTPMOwnedEx returned = "
                                    + bIsTPMOwnedEx.ToString()
                                    + " - exiting application");
                    WLogger.DSMLogError("IsLocalAdmin returned "
                                    + bIsLocalAdmin.ToString()
                                    + " IsTPMEnabled = "
                                    + bIsTPMEnabled.ToString()
                                    + " IsTPMActivated = "
                                    + bIsTPMActivated.ToString()
                                    + "bIsTPMOwnedEx returned = "
                                    + bIsTPMOwnedEx.ToString()
                                    + " - exiting application");
                    Application.Exit();
                    return;
                }

                TPMPasswordDialog tpmPasswordDlg = new TPMPasswordDialog(false);
                tpmPasswordDlg.Title = resManager.GetString("resstrTakeOwnership");

                Trace.WriteLine("calling ShowDialog TPMPasswordDialog");
                DialogResult result = tpmPasswordDlg.ShowDialog();
                tpmPasswordDlg.Close();

                // Cancel or any result other than OK ends Main without touching the TPM.
                if (result == System.Windows.Forms.DialogResult.OK)
                {
                    bool ownershipResult = false;
                    
                    // Reaching this point means IsTpmOwnedEx was false, yet IsTpmOwned may still
                    // be true; in that case the owner is changed using the new password rather
                    // than taking ownership.
                    if (TrustedPlatformModule.Instance.IsTpmOwned)
                    {
                        ownershipResult = TrustedPlatformModule.Instance.ChangeOwnershipFromOperatingSystem(tpmPasswordDlg.NewPassword);
                        Trace.WriteLine("ChangeOwnershipFromOperatingSystem() returned = " + ownershipResult.ToString());
                    }
                    else
                    {
                        Cursor.Current = Cursors.WaitCursor;

                        WaitDlg.ShowCustomDlg(resManager.GetString("resstrAccessingSecurityChip"));

                        // Called before TakeOwnership on this branch only; the changing-owner
                        // branch does not call it.
                        TrustedPlatformModule.Instance.SetPoliciesToPreventOSFromTakingOwnership();

                        ownershipResult = TrustedPlatformModule.Instance.TakeOwnership(tpmPasswordDlg.NewPassword);
                        Trace.WriteLine("TakeOwnership() returned = " + ownershipResult.ToString());

                        // The finally block repeats these two steps on every path, including the
                        // early return and the exception path.
                        WaitDlg.CloseDlg();

                        Cursor.Current = originalCursor;
                    }

                    if ( ownershipResult )
                    {
                        System.Windows.Forms.MessageBox.Show(resManager.GetString("resstrSuccess"), "EMBASSY Security Center", MessageBoxButtons.OK, MessageBoxIcon.None);
                    }
                    else
                    {
                        System.Windows.Forms.MessageBox.Show(resManager.GetString("resstrFailure"), "EMBASSY Security Center", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                    }
                }
            }
            catch (System.Exception ex)
            {
                // Any exception from the checks, the dialog or the TPM calls lands here; it is
                // logged to both trace and DSM log before the failure box is shown.
                Trace.WriteLine(ex.Message + ex.StackTrace);
                WLogger.DSMLogError(ex.Message + ex.StackTrace);

                WaitDlg.CloseDlg();
                Cursor.Current = originalCursor;

                System.Windows.Forms.MessageBox.Show(resManager.GetString("resstrFailure"), "EMBASSY Security Center", MessageBoxButtons.OK, MessageBoxIcon.Hand);
            }
            finally
            {
                WaitDlg.CloseDlg();
                Cursor.Current = originalCursor;
            }
        }

        // Events ///////////////////////////////////////////

        /// <summary>
        /// Assembly Resolver. Referenced assemblies may be installed
        /// in a path outside that of the executable's directory.
        /// </summary>
        static System.Reflection.Assembly appDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            string assemblyDllPath = "";
            System.Reflection.Assembly assembly = null;
            try
            {
                System.Diagnostics.Trace.WriteLine("Entering MyResolveEventHandler");
                System.Reflection.Assembly assm = System.Reflection.Assembly.GetExecutingAssembly();
                System.Reflection.AssemblyName[] referenceArray = assm.GetReferencedAssemblies();
                foreach (System.Reflection.AssemblyName name in referenceArray)
                {
                    if (name.FullName.Substring(0, name.FullName.IndexOf(",")) == args.Name.Substring(0, args.Name.IndexOf(",")))
                    {
                        System.Diagnostics.Trace.WriteLine("Attempting to find " + args.Name.Substring(0, args.Name.IndexOf(",")));

                        // For "Foo" this gives the directory from GetAssemblyDirectoryName
                        // followed by "Foo.dll"; only assemblies the executable references
                        // directly get a path.
                        assemblyDllPath = GetAssemblyDirectoryName() + args.Name.Substring(0, args.Name.IndexOf(",")) + ".dll";
                        break;
                    }
                }
                System.Diagnostics.Trace.WriteLine("Attempting to Load " + assemblyDllPath);
                // If no reference matched, the path is still empty and LoadFrom throws; the catch
                // then returns null so the runtime reports the load failure.
                assembly = System.Reflection.Assembly.LoadFrom(assemblyDllPath);
                System.Diagnostics.Trace.WriteLine("Exiting MyResolveEventHandler");

            }
            catch (System.Exception e)
            {
                System.Diagnostics.Trace.WriteLine(e.Message + e.StackTrace);
            }

            return assembly;
        }

        /// <summary>
        /// Look in the Registry for the Embassy install path,
        /// falling back to the executable's directory.
        /// </summary>
        static private string GetAssemblyDirectoryName()
        {
            string assemblyDirectoryName = "";
            try
            {
                RegistryKey hklm = Registry.LocalMachine;
                RegistryKey existingKey = hklm.OpenSubKey(ESC_REGKEY);
                if (existingKey != null)
                {
                    // The install path value is followed by a fixed subfolder ending in a
                    // backslash, so a file name can be appended directly.
                    assemblyDirectoryName = (String)existingKey.GetValue(ESC_PATH_REG_VALUE_NAME, "") + "\\EMBASSY Client Core\\";
                }

                if (assemblyDirectoryName.Length == 0)
                {
                    // Used when the registry key cannot be opened, giving the executable's folder
                    // with a trailing backslash.
                    assemblyDirectoryName = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location) + "\\";
                }
            }
            catch (System.Exception e)
            {
                // On an exception the method returns whatever was built so far, which may be the
                // empty string.
                System.Diagnostics.Trace.WriteLine(e.Message + e.StackTrace);
            }
            System.Diagnostics.Trace.WriteLine("Returning AssemblyDirectoryName = " + assemblyDirectoryName);
            return assemblyDirectoryName;
        }
    }
}
