/*
 * Registers and unregisters the PolicyConsole.dll assembly for COM through RegistrationServices,
 * loading it from the folder in Global.LibPath. Install registers it, Commit does nothing, and
 * Rollback and Uninstall share one Unregister path. Each entry point returns 0 on success or -1 on
 * failure, and on failure stores the message in LastError and logs it.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

using Microsoft.Win32;

using MelteVio;

namespace ToolkitCustomAction {
    class PolicyConsoleInstaller {

        /// <summary>
        /// Holds the message of the latest failure from Install or Unregister; it is shared static
        /// state and is not cleared on success.
        /// </summary>
        public static string LastError = "";

        public static string AssemblyFileName {
            get { return System.IO.Path.Combine(Global.LibPath, @"PolicyConsole.dll"); }
        }

        #region deferred CAs
        public static int Install() {
            using (EnterBlock x = new EnterBlock("PolicyConsoleInstaller.Install()")) {
                try {
                    var assembly = System.Reflection.Assembly.LoadFrom(AssemblyFileName);
                    if (assembly != null) {
                        Log.Info("assembly found");
                    }

                    RegistrationServices registrationServices = new RegistrationServices();
                    // SetCodeBase records the DLL's file path in the registration, so COM can find
                    // it in the library folder. A false result is turned into an exception so it
                    // reaches the same catch as load errors.
                    if (!registrationServices.RegisterAssembly(assembly, AssemblyRegistrationFlags.SetCodeBase)) {
                        throw new Exception("cannot register component");
                    }
                    Log.Info("PolicyConsole has been registered");
                }
                catch (Exception e) {
                    LastError = String.Format("error while installing PolicyConsole: [{0}]", e.Message);
                    Log.Error(LastError);
                    return -1;
                }
                return 0;
            }
        }

        public static int Commit() {
            using (EnterBlock x = new EnterBlock("PolicyConsoleInstaller.Commit()")) {
                // nothing to do at commit, since we've done everything at install time
                return 0;
            }
        }

        public static int Rollback() {
            using (EnterBlock x = new EnterBlock("PolicyConsoleInstaller.Rollback()")) {
                return Unregister();
            }
        }

        public static int Uninstall() {
            using (EnterBlock x = new EnterBlock("PolicyConsoleInstaller.Uninstall()")) {
                return Unregister();
            }
        }

        private static int Unregister() {
            // When Global.NoUninstall is set, both Rollback and Uninstall report success and leave
            // the registration in place.
            if (Global.NoUninstall) return 0;

            try {
                var assembly = System.Reflection.Assembly.LoadFrom(AssemblyFileName);
                if (assembly != null) {
                    Log.Info("assembly found");
                }

                RegistrationServices registrationServices = new RegistrationServices();
                // UnregisterAssembly needs the loaded assembly, so the DLL must still be on disk
                // here; otherwise LoadFrom throws and -1 is returned.
                if (!registrationServices.UnregisterAssembly(assembly)) {
                    throw new Exception("cannot unregister component");
                }
                Log.Info("PolicyConsole has been unregistered");
            }
            catch (Exception e) {
                LastError = String.Format("error while uninstalling PolicyConsole: [{0}]", e.Message);
                Log.Error(LastError);
                return -1;
            }
            return 0;
        }
        #endregion


    }
}
