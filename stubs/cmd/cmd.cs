// Stand-in for the Windows shell cmd.exe, as the parts start it: "cmd.exe /c COMMAND ARGS...".
// It looks COMMAND up as cmd does (the current folder first, then PATH, trying the name as given
// and with .exe, .com, .bat, .cmd), runs it in the current folder with the same standard handles
// and returns its exit code; 9009 when no such program is found.
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace WindowsShell
{
    public static class Cmd
    {
        public static int Main(string[] args)
        {
            if (args.Length < 2 || !args[0].Equals("/c", StringComparison.OrdinalIgnoreCase))
            {
                Console.Error.WriteLine("usage: cmd /c COMMAND [ARGS...]");
                return 1;
            }
            string program = Find(args[1]);
            if (program == null)
            {
                Console.Error.WriteLine("'" + args[1] + "' is not recognized as an internal or external command,");
                Console.Error.WriteLine("operable program or batch file.");
                return 9009;
            }
            // Mono splits Arguments as a Unix shell does: single quotes keep each argument as it is.
            var startInfo = new ProcessStartInfo(program, string.Join(" ", args.Skip(2).Select(a => "'" + a.Replace("'", "'\\''") + "'")));
            startInfo.UseShellExecute = false;
            startInfo.WorkingDirectory = Environment.CurrentDirectory;
            try
            {
                using (Process process = Process.Start(startInfo))
                {
                    process.WaitForExit();
                    return process.ExitCode;
                }
            }
            catch (Win32Exception e)
            {
                Console.Error.WriteLine(e.Message);
                return 1;
            }
        }

        static string Find(string name)
        {
            name = name.Replace('\\', Path.DirectorySeparatorChar);
            var folders = new[] { Environment.CurrentDirectory }.Concat(
                (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator).Where(f => f != ""));
            if (Path.IsPathRooted(name)) folders = new[] { "" };
            foreach (string folder in folders)
                foreach (string extension in new[] { "", ".exe", ".com", ".bat", ".cmd" })
                {
                    string path = Path.Combine(folder, name + extension);
                    if (File.Exists(path)) return path;
                }
            return null;
        }
    }
}
