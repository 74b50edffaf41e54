// Stand-in for the fingerprint sensor maker's mds_install.exe: "mds_install -s FOLDER" installs the
// BioAPI module directory (bioapi_mds300.dll from FOLDER) into the Windows system folder
// (%windir%\System32), replacing the copy there, and says whether that worked.
using System;
using System.IO;

namespace BioApiInstall
{
    public static class MdsInstall
    {
        const string MdsFile = "bioapi_mds300.dll";

        public static int Main(string[] args)
        {
            int source = Array.FindIndex(args, a => a.Equals("-s", StringComparison.OrdinalIgnoreCase)) + 1;
            if (source == 0 || source >= args.Length)
            {
                Console.WriteLine("usage: mds_install -s SOURCE_FOLDER");
                return 2;
            }
            try
            {
                string from = Path.Combine(args[source].Replace('\\', Path.DirectorySeparatorChar), MdsFile);
                string systemDir = Path.Combine(Environment.GetEnvironmentVariable("windir") ?? "", "System32");
                if (!File.Exists(from)) throw new FileNotFoundException(from + " not found");
                if (!Directory.Exists(systemDir)) throw new DirectoryNotFoundException(systemDir + " not found");
                File.Copy(from, Path.Combine(systemDir, MdsFile), true);
                Console.WriteLine("MDS installed successfully to " + systemDir + ".");
                return 0;
            }
            catch (Exception e)
            {
                Console.WriteLine("MDS installation failed: " + e.Message);
                return 1;
            }
        }
    }
}
