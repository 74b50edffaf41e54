using System;
using System.Diagnostics;
using AuthManager;
using COMAdmin;

namespace Examples
{
    public static partial class Commands
    {
        /// <summary>
        /// 001: the installer's part: <c>complusinstall CATALOG.xml [APPNAME [DLLFOLDER]]</c> installs
        /// the COM+ application(s) of the catalog (all when APPNAME is empty), taking the DLLs from
        /// DLLFOLDER (default: the folder of the installed program, out/).
        /// </summary>
        public static int ComPlusInstall(string[] args)
        {
            if (args.Length < 1)
            {
                Console.WriteLine("usage: complusinstall CATALOG.xml [APPNAME [DLLFOLDER]]");
                return 2;
            }
            System.Diagnostics.Trace.Listeners.Add(new ConsoleTraceListener());
            try
            {
                bool ok = ComPlusSetupUtil.InstallFromXmlFile(args[0], args.Length > 1 ? args[1] : "",
                    args.Length > 2 ? args[2] : AppDomain.CurrentDomain.BaseDirectory);
                Console.WriteLine("InstallFromXmlFile: " + ok);
                PrintApplications();
                return ok ? 0 : 1;
            }
            catch (Exception e)
            {
                Console.WriteLine("InstallFromXmlFile failed: " + e.Message);
                return 1;
            }
        }

        /// <summary>001: the uninstaller's part: <c>complusremove APPNAME</c>.</summary>
        public static int ComPlusRemove(string[] args)
        {
            if (args.Length != 1)
            {
                Console.WriteLine("usage: complusremove APPNAME");
                return 2;
            }
            bool removed = ComPlusSetupUtil.RemoveApplication(args[0]);
            Console.WriteLine("RemoveApplication(" + args[0] + "): " + removed);
            PrintApplications();
            return removed ? 0 : 1;
        }

        static void PrintApplications()
        {
            COMAdminCatalogCollection apps = (COMAdminCatalogCollection)new COMAdminCatalog().GetCollection("Applications");
            apps.Populate();
            Console.WriteLine("COM+ applications: " + apps.Count);
            foreach (COMAdminCatalogObject app in apps)
            {
                COMAdminCatalogCollection comps = (COMAdminCatalogCollection)apps.GetCollection("Components", app.Key);
                comps.Populate();
                Console.WriteLine("  " + app.Name + " " + app.Key + ", identity " + app.get_Value("Identity") + ", components:");
                foreach (COMAdminCatalogObject comp in comps)
                    Console.WriteLine("    " + comp.Name + " " + comp.get_Value("CLSID") + ((string)comp.get_Value("IsEventClass") == "True" ? " (event class)" : ""));
            }
        }
    }
}
