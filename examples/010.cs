// 010 ToolkitCustomAction: plays the installer's custom-action entry, which fills Global from the
// custom-action data and runs one deferred step of PolicyConsoleInstaller.
using System;
using ToolkitCustomAction;

namespace Examples
{
    public static partial class Commands
    {
        /// <summary>PolicyConsoleInstall LIBPATH</summary>
        public static int PolicyConsoleInstall(string[] args) { return PolicyConsoleStep("Install", args, PolicyConsoleInstaller.Install); }

        /// <summary>PolicyConsoleCommit LIBPATH</summary>
        public static int PolicyConsoleCommit(string[] args) { return PolicyConsoleStep("Commit", args, PolicyConsoleInstaller.Commit); }

        /// <summary>PolicyConsoleRollback LIBPATH [nouninstall]</summary>
        public static int PolicyConsoleRollback(string[] args) { return PolicyConsoleStep("Rollback", args, PolicyConsoleInstaller.Rollback); }

        /// <summary>PolicyConsoleUninstall LIBPATH [nouninstall]</summary>
        public static int PolicyConsoleUninstall(string[] args) { return PolicyConsoleStep("Uninstall", args, PolicyConsoleInstaller.Uninstall); }

        static int PolicyConsoleStep(string name, string[] args, Func<int> step)
        {
            Global.LibPath = args.Length > 0 ? args[0] : "";
            Global.NoUninstall = args.Length > 1 && args[1] == "nouninstall";
            int rc = step();
            Console.WriteLine("{0} returned {1}{2}", name, rc, rc == 0 ? "" : "; LastError: " + PolicyConsoleInstaller.LastError);
            return rc == 0 ? 0 : 1;
        }
    }
}
