// Stand-in for the fingerprint sensor maker's mod_install.exe: "mod_install -i[f] -s MODULE_FOLDER
// -d DESTINATION" installs the module (every file in MODULE_FOLDER; the module is named after the
// folder) into DESTINATION; with f it replaces files that are there already. It says whether that
// worked.
using System;
using System.IO;
using System.Linq;

namespace BioApiInstall
{
    public static class ModInstall
    {
        public static int Main(string[] args)
        {
            string flags = "", source = null, destination = null;
            for (int i = 0; i < args.Length; i++)
            {
                string a = args[i].ToLowerInvariant();
                if (a == "-s" && i + 1 < args.Length) source = args[++i];
                else if (a == "-d" && i + 1 < args.Length) destination = args[++i];
                else if (a.StartsWith("-")) flags += a.Substring(1);
            }
            if (!flags.Contains("i") || source == null || destination == null)
            {
                Console.WriteLine("usage: mod_install -i[f] -s MODULE_FOLDER -d DESTINATION");
                return 2;
            }
            source = source.Replace('\\', Path.DirectorySeparatorChar).TrimEnd(Path.DirectorySeparatorChar);
            destination = IgnoringCase(destination.Replace('\\', Path.DirectorySeparatorChar));
            string module = Path.GetFileName(source);
            try
            {
                if (!Directory.Exists(source)) throw new DirectoryNotFoundException("module folder " + source + " not found");
                if (!Directory.Exists(destination)) throw new DirectoryNotFoundException("destination " + destination + " not found");
                string[] files = Directory.GetFiles(source);
                if (files.Length == 0) throw new FileNotFoundException("module folder " + source + " is empty");
                foreach (string file in files)
                    File.Copy(file, Path.Combine(destination, Path.GetFileName(file)), flags.Contains("f"));
                Console.WriteLine("Module " + module + " installed successfully (" + files.Length + " file(s) to " + destination + ").");
                return 0;
            }
            catch (Exception e)
            {
                Console.WriteLine("Module " + module + " installation failed: " + e.Message);
                return 1;
            }
        }
    
        // Windows folder names ignore case ("system" is the System folder): each missing folder
        // of the path is looked up among its parent's folders ignoring case.
        static string IgnoringCase(string path)
        {
            string full = Path.GetFullPath(path), resolved = Path.GetPathRoot(full);
            foreach (string part in full.Substring(resolved.Length).Split(new[] { Path.DirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries))
            {
                string next = Path.Combine(resolved, part);
                if (!Directory.Exists(next) && Directory.Exists(resolved))
                    next = Directory.GetDirectories(resolved).FirstOrDefault(d => Path.GetFileName(d).Equals(part, StringComparison.OrdinalIgnoreCase)) ?? next;
                resolved = next;
            }
            return resolved;
        }
    }
}
