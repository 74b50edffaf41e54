/*
 * Provides the system folder paths and the helpers that the repair steps use: running a shell
 * command and judging it by its output, copying, renaming and deleting files and folders, and
 * appending timestamped lines to a log. The folder fields are computed once from the environment
 * when the class is first used. The file helpers check for existence first and log any error from
 * the copy, move or delete instead of throwing it, while DeleteDir lets errors propagate. Every
 * logging call goes through LogIt, which reads MainApp's fields to choose the log file.
 */
using System;
using System.Diagnostics;
using System.IO;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;

namespace bralazo_repair
{
    static class routines_system
    {
        /// <summary>
        /// Falls back to the ProgramFiles environment variable when GetFolderPath returns an empty
        /// string.
        /// </summary>
        public static string progDir = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) is var p && p != "" ? p : Environment.GetEnvironmentVariable("ProgramFiles");
        /// <summary>
        /// Same fallback idea: an empty System folder result becomes %windir%\System32.
        /// </summary>
        public static string sysDir = System.Environment.GetFolderPath(System.Environment.SpecialFolder.System) is var s && s != "" ? s : Path.Combine(Environment.GetEnvironmentVariable("windir"), "System32");
        public static string allUser = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData);
        /// <summary>
        /// Declared as object; callers join them with strings, and the result is a string.
        /// </summary>
        public static object winRoot = System.Environment.GetEnvironmentVariable("SystemRoot");
        public static object winDir = System.Environment.GetEnvironmentVariable("windir");


        /// <summary>
        /// Returns true only if the command's standard output contains chkStr, with both lowered
        /// before the comparison; the exit code is logged but does not affect the result. Example:
        /// output "Module installed SUCCESSFULLY" with chkStr "successfully" gives true.
        /// </summary>
        public static bool RunCmdCheckString(string szCmd, string chkStr)
        {
            int ExitCode = 0;
            string outStr = "";

            try
            {
                routines_system.LogIt("\r\n");
                routines_system.LogIt("Command line: " + szCmd);

                string pgPath = sysDir;
                string startupPath = Environment.CurrentDirectory;
                // cmd.exe is started by full path from the System folder, and /c makes it exit
                // after running szCmd.
                var startInfo = new ProcessStartInfo(Path.Combine(pgPath, "cmd.exe"));
                // Mono parses the arguments as a Unix shell does, where a backslash escapes.
                startInfo.Arguments = "/c " + (Environment.OSVersion.Platform == PlatformID.Unix ? szCmd.Replace("\\", "\\\\") : szCmd);
                startInfo.WorkingDirectory = startupPath;
                startInfo.RedirectStandardOutput = true;
                startInfo.WindowStyle = ProcessWindowStyle.Hidden;
                startInfo.UseShellExecute = false;
                startInfo.CreateNoWindow = true;

                var process = Process.Start(startInfo);
                StreamReader outReader = process.StandardOutput;
                // Output is read asynchronously before the wait, so a process that fills the
                // output pipe is drained and does not stall until the timeout.
                var outTask = outReader.ReadToEndAsync();
                // Waits at most 600000 ms (10 minutes); if the process is still running, outStr
                // stays empty, the process is left running and the method returns false.
                process.WaitForExit(600000);

                if (process.HasExited)
                {
                    outStr = outTask.Result;

                    if (outStr == "")
                    {
                        routines_system.LogIt("Command output: No output on command window");
                    }
                    else
                    {
                        routines_system.LogIt("Command output: " + outStr);
                    }

                    ExitCode = process.ExitCode;
                    routines_system.LogIt("Process exit code: " + ExitCode.ToString());
                    routines_system.LogIt("Process exit time: " + Convert.ToString(process.ExitTime));
                }
            }
            catch (System.Exception excep)
            {
                // Any failure to start or read the process ends up here; outStr keeps what it
                // held, normally empty, so the check below returns false.
                ExitCode = -1;
                routines_system.LogIt("Fixed exit Code (-1) due to exception: " + ExitCode.ToString());
                routines_system.LogIt("Catched exception: " + excep.ToString());
            }

            if (Strings.InStr(Strings.LCase(outStr), Strings.LCase(chkStr), CompareMethod.Binary) > 0)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Copies only when the source exists; File.Copy without overwrite throws if the
        /// destination exists, and that error is logged, not raised.
        /// </summary>
        public static void CopyFile(string srcFilePath, string destFilePath)
        {
            if ((File.Exists(srcFilePath)))
            {
                try
                {
                    File.Copy(srcFilePath, destFilePath);
                }
                catch (System.Exception excep)
                {
                    routines_system.LogIt(excep.ToString());
                }
            }

        }

        /// <summary>
        /// Moves only when the source exists; a failed move, such as one onto an existing file, is
        /// logged and the source stays where it was.
        /// </summary>
        public static void RenameFile(string srcFilePath, string destFilePath)
        {
            if ((File.Exists(srcFilePath)))
            {
                try
                {
                    File.Move(srcFilePath, destFilePath);
                }
                catch (System.Exception excep)
                {
                    routines_system.LogIt(excep.ToString());
                }
            }
        }

        /// <summary>
        /// Returns true whenever the file existed, whether or not the delete succeeded; a failed
        /// delete is only logged. The bool is returned boxed as object.
        /// </summary>
        public static object DeleteFile(string filePath)
        {
            bool existed = false;

            if ((File.Exists(filePath)))
            {
                try
                {
                    File.Delete(filePath);
                }
                catch (System.Exception excep)
                {
                    routines_system.LogIt(excep.ToString());
                }
                existed = true;
            }

            return existed;
        }

        /// <summary>
        /// Deletes the folder and everything in it; unlike the file helpers, exceptions are not
        /// caught.
        /// </summary>
        public static object DeleteDir(string dirPath)
        {
            bool existed = false;

            if ((Directory.Exists(dirPath)))
            {
                System.IO.Directory.Delete(dirPath, true);
                existed = true;
            }

            return existed;
        }


        /// <summary>
        /// Opens the log, appends one line and closes it on every call, prefixing the local time.
        /// Example: LogIt("Done") at 14:05:09 writes "14:05:09: Done". Exceptions from opening the
        /// file reach the caller.
        /// </summary>
        public static void LogIt(object str)
        {
            object fileName = null;
            object dirPath = null;
            object logPath = null;

            if ((MainApp.waveLog == false))
            {
                fileName = Path.GetFileNameWithoutExtension(System.Windows.Forms.Application.ExecutablePath).ToString();
                dirPath = System.Environment.GetEnvironmentVariable("TEMP");
                logPath = Convert.ToString(Operators.AddObject(Operators.AddObject(Operators.AddObject(dirPath, @"\\"), fileName), ".log"));
            }
            else
            {
                fileName = Path.GetFileName(MainApp.logFilePath);
                dirPath = Path.GetDirectoryName(MainApp.logFilePath);

                // The log folder is created on demand only in this branch; in the TEMP branch the
                // folder is used as it is.
                if ((Directory.Exists(Conversions.ToString(dirPath)) == false))
                {
                    Directory.CreateDirectory(Conversions.ToString(dirPath));
                }

                logPath = Convert.ToString(Operators.AddObject(Operators.AddObject(dirPath, @"\\"), fileName));
            }

            var writer = new StreamWriter(Conversions.ToString(logPath), true);
            writer.WriteLine(Operators.AddObject(string.Format("{0:HH:mm:ss: }", DateTime.Now), str));
            writer.Close();
        }

    }
}
