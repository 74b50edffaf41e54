using System.Runtime.CompilerServices;

// The installer's entry (here the example program) and the tests call the internal steps.
[assembly: InternalsVisibleTo("Examples")]
[assembly: InternalsVisibleTo("Security.Tests")]

namespace ToolkitCustomAction {
    /// <summary>
    /// The custom-action data that the installer hands the deferred steps: the folder that holds
    /// PolicyConsole.dll, and whether rollback and uninstall leave its registration in place.
    /// </summary>
    static class Global {
        public static string LibPath = "";
        public static bool NoUninstall;
    }
}
