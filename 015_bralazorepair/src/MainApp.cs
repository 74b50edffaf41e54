/*
 * Repairs a biometric-services installation in two ordered steps: Main first moves three BioAPI
 * DLLs in the system folders aside as .bak files, then runs the mds_install and mod_install tools
 * from the product's Authentication Manager\BioAPI folder. Every command goes through
 * routines_system.RunCmdCheckString, which counts a run as good only if its output contains
 * "successfully". Each outcome is written with routines_system.LogIt, which reads the static
 * fields below to choose the log file.
 */
using System;

namespace bralazo_repair
{
    public class MainApp
    {
        /// <summary>
        /// When true, LogIt appends to logFilePath and creates its folder if needed; when false, it
        /// writes to a log named after the executable in the TEMP folder.
        /// </summary>
        public static bool waveLog = true;
        public static string logFilePath = System.IO.Path.Combine(wave_definitions.dataDirWave, "northwind_bralazo_repair.log");
        public static bool silentRun = false;
        

        [STAThread]
        public static void Main(string[] args)
        {
            // Order matters: the existing DLLs are renamed before the installers run against the
            // same system folders.
            fxInUseBioApi();
            RunAuthentecUtils();
        }

        public static void RunAuthentecUtils()
        {
            string targetStr;
            string bioApiDir;
            string cmdStr = "";
            targetStr = "";

            bioApiDir = wave_definitions.appDirWave + "\\Authentication Manager\\BioAPI";

            var previousDir = Environment.CurrentDirectory;
            // The commands below use relative paths such as .\ and .\bioapi100, and
            // RunCmdCheckString starts cmd.exe in Environment.CurrentDirectory, so the current
            // directory must be the BioAPI folder; the old value is restored at the end.
            Environment.CurrentDirectory = bioApiDir;

            //Run mds_install.exe
            cmdStr = @"mds_install -s .\";

            // mds_install is run once with no retry; a failure is logged and the module installs
            // still go ahead.
            if (routines_system.RunCmdCheckString(cmdStr, "successfully") == false)
            {
                routines_system.LogIt("Execution of mds_install.exe failed.");
            }
            else
            {
                routines_system.LogIt("Execution of mds_install.exe succeeded.");
            }

            //Run mod_install.exe
            cmdStr = @"mod_install -if -s .\bioapi100 -d " + routines_system.sysDir + @"\";

            // mod_install for bioapi100 is tried up to three times, stopping at the first run
            // whose output contains "successfully"; a third failure is only logged and the method
            // moves on to tfmessbsp.
            if (routines_system.RunCmdCheckString(cmdStr, "successfully") == false)
            {
                routines_system.LogIt("1st launch of mod_install.exe for bioapi100 failed.");

                if (routines_system.RunCmdCheckString(cmdStr, "successfully") == false)
                {
                    routines_system.LogIt("2nd launch of mod_install.exe for bioapi100 failed.");

                    if (routines_system.RunCmdCheckString(cmdStr, "successfully") == false)
                    {
                        routines_system.LogIt("3rd launch of mod_install.exe for bioapi100 failed.");
                     }
                    else
                    {
                        routines_system.LogIt("3rd launch of mod_install.exe for bioapi100 succeeded.");
                    }
                }
                else
                {
                    routines_system.LogIt("2nd launch of mod_install.exe for bioapi100 succeeded.");
                }
            }
            else
            {
                routines_system.LogIt("1st launch of mod_install.exe for bioapi100 succeeded.");
            }


            // Same three-try pattern for tfmessbsp, installed to the Windows\system folder rather
            // than sysDir, which is where fxInUseBioApi renamed tfmessbsp.dll.
            cmdStr = "mod_install -if -s .\\tfmessbsp -d " + routines_system.winDir + "\\system" + "\\";

            if (routines_system.RunCmdCheckString(cmdStr, "successfully") == false)
            {
                routines_system.LogIt("1st launch of mod_install.exe for tfmessbsp failed.");

                if (routines_system.RunCmdCheckString(cmdStr, "successfully") == false)
                {
                    routines_system.LogIt("2nd launch of mod_install.exe for tfmessbsp failed.");

                    if (routines_system.RunCmdCheckString(cmdStr, "successfully") == false)
                    {
                        routines_system.LogIt("3rd launch of mod_install.exe for tfmessbsp failed.");
                    }
                    else
                    {
                        routines_system.LogIt("3rd launch of mod_install.exe for tfmessbsp succeeded.");
                    }
                }
                else
                {
                    routines_system.LogIt("2nd launch of mod_install.exe for tfmessbsp succeeded.");
                }
            }
            else
            {
                routines_system.LogIt("1st launch of mod_install.exe for tfmessbsp succeeded.");
            }

            Environment.CurrentDirectory = previousDir;
        }

        public static void fxInUseBioApi()
        {
            // Old .bak copies are deleted first because File.Move in RenameFile throws when the
            // target exists; that exception would be caught and logged and the DLL would stay in
            // place.
            routines_system.DeleteFile(routines_system.sysDir + "\\bioapi100.dll.bak");
            routines_system.DeleteFile(routines_system.sysDir + "\\bioapi_mds300.dll.bak");
            routines_system.DeleteFile(routines_system.winDir + @"\System\tfmessbsp.dll.bak");

            // Each rename happens only if the DLL exists; a missing file is skipped without any
            // log entry.
            routines_system.RenameFile(routines_system.sysDir + "\\bioapi100.dll", routines_system.sysDir + "\\bioapi100.dll.bak");
            routines_system.RenameFile(routines_system.sysDir + "\\bioapi_mds300.dll", routines_system.sysDir + "\\bioapi_mds300.dll.bak");
            routines_system.RenameFile(routines_system.winDir + @"\System\tfmessbsp.dll", routines_system.winDir + @"\System\tfmessbsp.dll.bak");
        }

    }
}
