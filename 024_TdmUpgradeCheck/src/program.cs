/*
 * Entry point that sets the process exit code from WmiHelper.Upgrade, with console logging when
 * the first argument asks for verbose output.
 */
using System;
using System.Management;

namespace TdmUpgradeCheck
{
    class Program
    {
        static bool IsVerbose(string s)
        {
            // The comparisons ignore case, so "-V" and "/Verbose" also enable logging.
            if (string.Compare(s, "-v", true) == 0)
            {
                return true;
            }
            if (string.Compare(s, "/v", true) == 0)
            {
                return true;
            }
            if (string.Compare(s, "-verbose", true) == 0)
            {
                return true;
            }
            if (string.Compare(s, "/verbose", true) == 0)
            {
                return true;
            }
            return false;
        }

        static void Main(string[] args)
        {
            bool verbose = false;
            // Only the first argument is examined; any others are ignored.
            if (args.Length >= 1)
            {
                verbose = IsVerbose(args[0]);
            }

            try
            {
                WmiHelper w = new WmiHelper(verbose);
                // The exit code comes straight from Upgrade, 0 or 1.
                System.Environment.ExitCode = w.Upgrade();
                return;
            }
            catch (System.Exception e)
            {
                // An exception escaping the helper falls through to exit code 0.
                if (verbose)
                {
                    Console.WriteLine("Caught exception in Main: {0}", e.ToString());
                }
            }
            System.Environment.ExitCode = 0; // We really want to get out of here and don't want to force anything either way.
        }
    }
}
