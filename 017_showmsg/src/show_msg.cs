/*
 * Main reads a localized alert string from the assembly's resources and looks for the -SHOW and
 * -DELETE flags in the first argument. With -SHOW it shows the alert to a user who is not in the
 * local Administrators group. With -DELETE it removes a value from the machine-wide Run key.
 * routines_system holds static helpers for the registry, WMI, account groups, processes, shell
 * commands and file removal. Many of these helpers report through LogIt, which opens the log file
 * for each call and appends one timestamped line chosen by MainApp.waveLog and
 * MainApp.logFilePath.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Windows.Forms;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using Microsoft.Win32;

namespace show_msg
{
    #region Start of app
    /// <summary>
    /// The static fields below are also read by routines_system.LogIt, so they set where every log
    /// line from either class goes.
    /// </summary>
    public class MainApp
    {
        /// <summary>
        /// When true, LogIt writes to logFilePath and creates its directory if needed; when false,
        /// it writes to a file named after the executable in the TEMP folder.
        /// </summary>
        public static bool waveLog = true;
        /// <summary>
        /// Computed once when MainApp is initialized, which happens before Main runs and so before
        /// the first log line is written.
        /// </summary>
        public static string logFilePath = System.IO.Path.Combine(wave_definitions.dataDirWaveUser, "install_msg_upgrade.log");
        public static bool silentRun = false;
        /// <summary>
        /// Collects the recognized flags in the order they are checked; an argument such as
        /// "-show-delete" yields "-DELETE-SHOW", which matches neither exact comparison below, so
        /// neither action runs.
        /// </summary>
        public static string runArg = "";

        /// <summary>
        /// Single-threaded apartment state is needed for the Windows Forms message box shown by
        /// Interaction.MsgBox.
        /// </summary>
        [STAThread]
        public static void Main(string[] args)
        {
            // Current Culture Setting
            // =======================
            // set the current culture to the default culture of the user to make sure the message will show as the user's language setting
            System.Globalization.CultureInfo currCulture = System.Globalization.CultureInfo.CurrentCulture;
            // CurrentUICulture is the culture ResourceManager.GetString uses to choose the
            // satellite resource that holds the localized log_alert_msg text.
            System.Threading.Thread.CurrentThread.CurrentUICulture = currCulture;
            System.Threading.Thread.CurrentThread.CurrentCulture = currCulture;

            string msgText;
            // The resource lookup runs before the try block, so a failure to find the resources is
            // neither caught nor logged here.
            var rm = new System.Resources.ResourceManager("show_msg.show.msg", typeof(MainApp).Assembly);
            msgText = rm.GetString("log_alert_msg");

            // Write our starting log line
            // ===========================
            routines_system.LogIt(Constants.vbCrLf + "*** Logging starts ***");

            // Every exception from argument handling, the message box or the registry change is
            // logged, and Main still goes on to write the closing log line.
            try
            {
                // Only args[0] is examined; any further arguments are ignored.
                if (args.Length > 0)  // This is a command line run of the app
                {
                    // Upper-casing first makes the substring test case-insensitive, so "-delete",
                    // "/x-Delete" and "--DELETE" all match.
                    if ((Strings.InStr(Strings.UCase(args[0]), "-DELETE", CompareMethod.Binary) != 0))
                    {
                        runArg += "-DELETE";
                    }

                    if ((Strings.InStr(Strings.UCase(args[0]), "-SHOW", CompareMethod.Binary) != 0))
                    {
                        runArg += "-SHOW";
                    }
                }

                // A binary, exact comparison: runArg must be precisely "-SHOW", with no other flag
                // added.
                if (Operators.CompareString(runArg, "-SHOW", false) == 0)
                {
                    // Inform logged user about the upgrade
                    // ====================================
                    if (Conversions.ToBoolean(Operators.NotObject(routines_system.IsAdmin())))
                    {
                        // Kept as one object so the log line and the message box receive the same
                        // value.
                        object result = msgText;
                        routines_system.LogIt(RuntimeHelpers.GetObjectValue(result));
                        // MsgBox blocks until the user clicks OK, so the closing log line is
                        // written only after the box is dismissed.
                        Interaction.MsgBox(RuntimeHelpers.GetObjectValue(result), MsgBoxStyle.OkOnly, "Embassy Trust Suite");
                    }
                    else
                    {
                        routines_system.LogIt("The logged on user is an Administrator.");
                    }
                }

                // DeleteValueLM catches and logs its own failures, such as missing write access to
                // HKLM or a value that is absent, so these never reach the catch block below.
                if (Operators.CompareString(runArg, "-DELETE", false) == 0)
                {
                    routines_system.DeleteValueLM("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run", "WaveInfraUpgradeMsg"); // Delete Run registry entry to prevent it from running again
                    routines_system.LogIt("Run registry entry is deleted for the install_msg utility.");
                }
            }
            catch (Exception exc)
            {
                // SetProjectError and ClearProjectError update the Visual Basic Err state around
                // the logging, leaving it cleared afterwards.
                ProjectData.SetProjectError(exc);
                routines_system.LogIt(exc.ToString());
                ProjectData.ClearProjectError();
            }

            routines_system.LogIt(Constants.vbCrLf + "*** Logging ends ***");
        }
    }
    #endregion End of app

    #region Routines
    /// <summary>
    /// All members are static; callers use them as module functions without creating an instance.
    /// </summary>
    [StandardModule]
    sealed class routines_system
    {
        public static string progDir = System.Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        public static string sysDir = System.Environment.GetFolderPath(Environment.SpecialFolder.System);
        public static string allUser = System.Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        public static string userDataDir = System.Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

        #region System Routines
        /// <summary>
        /// Compares against the group name resolved from its well-known SID rather than the literal
        /// "Administrators", so the check also works where that group has a translated name; it
        /// returns a boxed bool that Main negates with Operators.NotObject.
        /// </summary>
        public static object IsAdmin()
        {
            WindowsIdentity identity = WindowsIdentity.GetCurrent();
            var principal = new WindowsPrincipal(identity);
            var adminsLocal = Conversions.ToString(routines_system.LocalizeAccountGroup("Administrators"));
            var isAdmin = principal.IsInRole(adminsLocal);
            if (!isAdmin)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns the first non-empty registry value from three locations and, if it has a dot,
        /// only its second label: "dc01.corp.local" splits into three parts, UBound is 2, and
        /// "corp" is returned; a name without a dot is returned unchanged, and "" is returned when
        /// all three reads are empty.
        /// </summary>
        public static object GetCachePrimaryDomain()
        {
            // This routine reads the cached primary domain from the registry, trying in order:
            // 1. HKLM SOFTWARE\Microsoft\Windows NT\CurrentVersion\Winlogon : CachePrimaryDomain
            // 2. HKCU SOFTWARE\Microsoft\Windows\CurrentVersion\Group Policy\History : DCName
            // 3. HKLM SOFTWARE\Microsoft\Windows\CurrentVersion\Group Policy\History : DCName

            object retVal;
            var szCachePrimaryDomain = "";
            retVal = null;
            var ubound = -1;

            // 1. First, we attempt to read the CachePrimaryDomain key
            if (Operators.CompareString(szCachePrimaryDomain, "", false) == 0)
            {
                szCachePrimaryDomain = Conversions.ToString(GetValueLM("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\Winlogon", "CachePrimaryDomain"));
            }

            // 2. Otherwise, we read DCName from the Group Policy History key in the HKCU hive
            if (Operators.CompareString(szCachePrimaryDomain, "", false) == 0)
            {
                szCachePrimaryDomain = Conversions.ToString(GetValueCU("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Group Policy\\History", "DCName"));
            }

            // 3. Otherwise, we read DCName from the same key in the HKLM hive
            if (Operators.CompareString(szCachePrimaryDomain, "", false) == 0)
            {
                szCachePrimaryDomain = Conversions.ToString(GetValueLM("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Group Policy\\History", "DCName"));
            }

            // If the name contains dots, we keep its second part
            if (Operators.CompareString(szCachePrimaryDomain, "", false) != 0)
            {
                // retVal holds the array from Split, and ubound > 0 means the name contained at
                // least one dot.
                retVal = Strings.Split(szCachePrimaryDomain, ".", -1, CompareMethod.Binary);
                if (retVal is not null)
                {
                    ubound = Information.UBound((Array)retVal, 1);
                    if (ubound > 0)
                    {
                        szCachePrimaryDomain = Conversions.ToString(NewLateBinding.LateIndexGet(retVal, new object[] { 1 }, null));
                    }
                }
            }

            return szCachePrimaryDomain;
        }

        /// <summary>
        /// Maps an English group name to its SID and then to the account name on this system; a
        /// name EnglishAccountGroupToSid does not recognize gives an empty SID.
        /// </summary>
        public static object LocalizeAccountGroup(string name)
        {
            // as in Administrators or Power Users
            string sid = Conversions.ToString(routines_system.EnglishAccountGroupToSid(name));
            return routines_system.SidToAccountName(sid);
        }

        /// <summary>
        /// Only "administrators" and "everyone" are recognized, in any letter case; every other
        /// name returns "".
        /// </summary>
        public static object EnglishAccountGroupToSid(string name)
        {
            // as in Administrators or Power Users
            string lname = Strings.LCase(name);
            if (Operators.CompareString(lname, "administrators", false) == 0)
            {
                return "S-1-5-32-544";
            }

            if (Operators.CompareString(lname, "everyone", false) == 0)
            {
                return "S-1-1-0";
            }

            return "";
        }

        /// <summary>
        /// Follows the two-call pattern of LookupAccountSid: the first call passes empty buffers
        /// with zero lengths so that Windows reports the required lengths, which count the
        /// terminating null; the second call fills buffers that are one character shorter than
        /// those lengths.
        /// </summary>
        public static object SidToAccountName(string sid)
        {
            // convert a string SID into the localized Windows account name (e.g convert S-1-5-32-544 into Administrators)
            nint sidPtr = IntPtr.Zero;
            var domainName = new System.Text.StringBuilder();
            int domainNameLen;
            System.Text.StringBuilder accountName = new System.Text.StringBuilder();
            var accountNameLen = 0;
            domainNameLen = 0;
            win_apis.ConvertStringSidToSid(sid, ref sidPtr);
            int peUse = default;

            // call LookupAccountSid the first time to get the needed buffer sizes
            win_apis.LookupAccountSid(null, sidPtr, accountName, ref accountNameLen, domainName, ref domainNameLen, ref peUse);

            // adjust the string buffer size using the values returned from the first call to LookupACcountSid
            accountName = new System.Text.StringBuilder(Strings.StrDup(accountNameLen - 1, " "));
            domainName = new System.Text.StringBuilder(Strings.StrDup(domainNameLen - 1, " "));

            try
            {
                // Any exception from the second lookup is logged, and the method still returns
                // whatever accountName holds at that point.
                win_apis.LookupAccountSid(null, sidPtr, accountName, ref accountNameLen, domainName, ref domainNameLen, ref peUse);
            }
            catch (Exception exc)
            {
                ProjectData.SetProjectError(exc);
                routines_system.LogIt(exc.ToString());
                ProjectData.ClearProjectError();
            }

            return accountName.ToString();
        }

        /// <summary>
        /// Uses the ADSI WinNT provider to find the user in the given domain and add its path to
        /// the local Administrators group under its translated name; "Account added successfully"
        /// is logged only when no step threw.
        /// </summary>
        public static void AddUserToAdministratorsGroup(string user, string domain)
        {
            var bHasError = false;
            try
            {
                var localDirEntry = new System.DirectoryServices.DirectoryEntry("WinNT://.,computer");
                var remoteDirEntry = new System.DirectoryServices.DirectoryEntry("WinNT://" + domain);
                var remDirEntry = remoteDirEntry.Children.Find(user, "user");
                var localGroup = localDirEntry.Children.Find(Conversions.ToString(routines_system.LocalizeAccountGroup("Administrators")), "group");
                // The group's Add method takes the ADsPath of the member, here the user entry
                // found in the domain.
                localGroup.Invoke("Add", new object[] { remDirEntry.Path.ToString() });
            }
            catch (Exception exc)
            {
                ProjectData.SetProjectError(exc);
                bHasError = true;
                routines_system.LogIt(exc.ToString());
                ProjectData.ClearProjectError();
            }

            if (!bHasError)
            {
                routines_system.LogIt("Account added successfully");
            }
        }

        /// <summary>
        /// Calls GetSD on the __SystemSecurity class of the given WMI namespace, which returns the
        /// security descriptor as bytes, then converts those bytes to a string through
        /// win_apis.ConvertSDtoStringSD and returns the result.
        /// </summary>
        public static object GetWmiStringSD(object szWmiNameSpace)
        {
            // Due to limitations with VB.NET, the "GetSD" method currently returns an array of bytes instead of a string. A work-around is to use an API DLL call for
            // converting the SD from binary to string.
            nint s = IntPtr.Zero;
            var size = 0;
            string objstring;
            ManagementScope wmiScope;
            ManagementBaseObject outParams = null;
            string gsdnamespace = Conversions.ToString(szWmiNameSpace);
            var objConnOptions = new ConnectionOptions();
            // Enables the caller's token privileges for the WMI connection before GetSD is
            // invoked.
            objConnOptions.EnablePrivileges = true;
            wmiScope = new ManagementScope(gsdnamespace, objConnOptions);
            var gSDPath = new ManagementPath("__SystemSecurity");
            var objOGC = new ManagementClass(wmiScope, gSDPath, null);

            try
            {
                outParams = objOGC.InvokeMethod("GetSD", null, null);
            }
            catch (Exception exc)
            {
                ProjectData.SetProjectError(exc);
                routines_system.LogIt("Exception message: " + exc.ToString());
                ProjectData.ClearProjectError();
            }

            if (outParams is not null)
            {
                // A nonzero ReturnValue is only logged, and the conversion below is still
                // attempted with whatever the SD field holds.
                if (Conversions.ToBoolean(Operators.NotObject(Operators.CompareObjectEqual(outParams["ReturnValue"], 0, false))))
                {
                    routines_system.LogIt(Operators.AddObject("GetSD returns an error: ", outParams["ReturnValue"]));
                }
                else
                {
                    routines_system.LogIt("SD retrieved successfully");
                }
            }

            // convert the binary SD to its string form
            if (outParams is not null)
            {
                // On output, s points to the converted string and size holds its length.
                win_apis.ConvertSDtoStringSD((byte[])outParams["SD"], ref s, ref size);
            }

            // convert to string
            objstring = Marshal.PtrToStringAuto(s);
            routines_system.LogIt("final SD: " + objstring);
            return objstring;
        }

        /// <summary>
        /// Queries Win32_UserAccount by name and domain, with both values escaped for the WQL
        /// literal, and returns the SID as a string.
        /// </summary>
        public static object GetUserSID(string username, string domain)
        {
            // To get the SID for a user, you need to use WMI to query the user and retrieve the SID:
            ObjectQuery qryResult;
            ManagementObjectCollection queryCollection;
            var scope = new ManagementScope(@"\\.\root\cimv2") { };
            scope.Connect();
            ManagementObjectSearcher searcher;
            string retVal;
            qryResult = new ObjectQuery("SELECT sid FROM Win32_UserAccount WHERE name = '" + EscapeWql(username) + "' AND domain = '" + EscapeWql(domain) + "'");
            searcher = new ManagementObjectSearcher(scope, qryResult);
            queryCollection = searcher.Get();
            retVal = string.Empty;
            // If several accounts match, the last one wins; if none match, the result stays
            // string.Empty.
            foreach (ManagementObject oMO in queryCollection)
            {
                retVal = oMO["SID"].ToString();
            }

            return retVal;
        }

        /// <summary>
        /// Backslashes are doubled before quotes are escaped, so the backslash added for a quote is
        /// not doubled again: "O'Neil" becomes "O\'Neil" and "a\b" becomes "a\\b".
        /// </summary>
        private static string EscapeWql(string value)
        {
            // escape backslashes and quotes for use inside a WQL string literal
            return (value ?? "").Replace("\\", "\\\\").Replace("'", "\\'");
        }

        /// <summary>
        /// Queries Win32_Process through the winmgmts moniker with late binding and calls
        /// Terminate, with argument 1, on each process whose name equals szAppName, such as
        /// "notepad.exe".
        /// </summary>
        public static void KillProcess(string szAppName)
        {
            object varObject, objservice;
            object objWMiService = RuntimeHelpers.GetObjectValue(Interaction.GetObject("winmgmts:", null));
            object query = "select * from Win32_Process where name='" + EscapeWql(szAppName) + "'";
            object queryResult = RuntimeHelpers.GetObjectValue(NewLateBinding.LateGet(RuntimeHelpers.GetObjectValue(objWMiService), null, "Execquery", new object[] { RuntimeHelpers.GetObjectValue(query) }, null, null, null));
            objservice = RuntimeHelpers.GetObjectValue(queryResult);
            System.Collections.IEnumerator enumerator = null;
            try
            {
                enumerator = ((System.Collections.IEnumerable)objservice).GetEnumerator();
                while (enumerator.MoveNext())
                {
                    varObject = RuntimeHelpers.GetObjectValue(enumerator.Current);
                    NewLateBinding.LateCall(RuntimeHelpers.GetObjectValue(varObject), null, "Terminate", new object[] { 1 }, null, null, null, true);
                }
            }
            finally
            {
                // Releases the enumerator of the late-bound WMI collection whether or not a
                // Terminate call threw.
                if (enumerator is System.IDisposable)
                    ((System.IDisposable)enumerator).Dispose();
            }
        }

        /// <summary>
        /// Runs szCmd through cmd.exe /c with a hidden window, logs its standard output, exit code
        /// and exit time, and returns the exit code as a boxed int.
        /// </summary>
        public static object RunCMD(string szCmd)
        {
            // Execute Shell command and return its exit code.
            var ret = 0;
            try
            {
                routines_system.LogIt(Constants.vbCrLf);
                routines_system.LogIt("Command line: " + szCmd);

                string sys32Path = Environment.GetFolderPath(System.Environment.SpecialFolder.System);
                string curPath = System.Environment.CurrentDirectory;
                // The full System32 path is used, so cmd.exe is not looked up through the PATH
                // search.
                ProcessStartInfo cmdInfo = new ProcessStartInfo(sys32Path + "\\cmd.exe");

                // The /c switch is for Cmd.exe to run cmd and then exit.
                cmdInfo.Arguments = "/c " + szCmd;
                cmdInfo.WorkingDirectory = curPath;
                cmdInfo.RedirectStandardOutput = true;
                cmdInfo.WindowStyle = ProcessWindowStyle.Hidden;
                // Redirecting standard output requires UseShellExecute to be false.
                cmdInfo.UseShellExecute = false;
                cmdInfo.CreateNoWindow = true;

                // Execute the process
                Process cmdProcess = Process.Start(cmdInfo);

                // We need to setup a Reader stream in order to redirect the output from the command window.
                StreamReader cmdStreamReader = cmdProcess.StandardOutput;
                // Reading starts before the wait, so the child process cannot stall on a full
                // output pipe while WaitForExit is waiting on it.
                var cmdOutputTask = cmdStreamReader.ReadToEndAsync();

                // We wait for the process to exit by the specified time. The timeout is in miliseconds.
                cmdProcess.WaitForExit(600000);

                // If the process exited, we proceed to grab the output from the command.
                if (cmdProcess.HasExited)
                {
                    // Output is collected while the process runs. After the 600000 ms (10 minute) wait, a
                    // still-running process is left running and its output unread.
                    string cmdoutput = cmdOutputTask.Result;
                    if (Operators.CompareString(cmdoutput, "", false) == 0)
                    {
                        routines_system.LogIt("Command output: No output on command window");
                    }
                    else
                    {
                        routines_system.LogIt("Command output: " + cmdoutput);
                    }

                    // ExitCode can be read only after the process has exited, which the HasExited
                    // check guarantees.
                    ret = cmdProcess.ExitCode;
                    routines_system.LogIt("Process exit code: " + ret.ToString());
                    routines_system.LogIt("Process exit time: " + Conversions.ToString(cmdProcess.ExitTime));
                }
            }
            catch (Exception exc)
            {
                ProjectData.SetProjectError(exc);
                ret = -1;
                routines_system.LogIt("Fixed exit Code (-1) due to exception: " + ret.ToString());
                routines_system.LogIt("Catched exception: " + exc.ToString());
                ProjectData.ClearProjectError();
            }

            // Returns 0 when the process was still running after the wait, the process's exit code
            // when it finished in time, or -1 after an exception.
            return ret;
        }

        /// <summary>
        /// Returns true whenever the file existed before the call; an exception from File.Delete is
        /// discarded and does not change the result.
        /// </summary>
        public static object DeleteFile(string filePath)
        {
            bool ret = false;
            if (File.Exists(filePath))
            {
                try
                {
                    File.Delete(filePath);
                }
                catch (Exception exc)
                {
                    ProjectData.SetProjectError(exc);
                    ProjectData.ClearProjectError();
                }

                ret = true;
            }

            return ret;
        }

        /// <summary>
        /// Deletes recursively, including all files and subdirectories; exceptions are not caught
        /// and reach the caller.
        /// </summary>
        public static object DeleteDir(string dirPath)
        {
            bool retVal = false;
            if (Directory.Exists(dirPath))
            {
                Directory.Delete(dirPath, true);
                retVal = true;
            }

            return retVal;
        }

        /// <summary>
        /// Removes HKEY_CLASSES_ROOT\szKey\szSubKey and its whole tree if it exists; exceptions are
        /// not caught here.
        /// </summary>
        public static void DeleteRegKeyRoot(string szKey, string szSubKey)
        {
            if (Registry.ClassesRoot.OpenSubKey(szKey + "\\" + szSubKey) is not null)
            {
                Registry.ClassesRoot.OpenSubKey(szKey, true).DeleteSubKeyTree(szSubKey);
            }
        }

        /// <summary>
        /// Returns "" when the key does not exist; otherwise returns the value converted to a
        /// string.
        /// </summary>
        public static object GetValueCU(string szKey, string szValueName)
        {
            var retVal = "";
            if (Registry.CurrentUser.OpenSubKey(szKey) is not null)
            {
                retVal = Conversions.ToString(Registry.CurrentUser.OpenSubKey(szKey, true).GetValue(szValueName));
            }

            return retVal;
        }

        /// <summary>
        /// Opens the key read-only to read a value from HKEY_LOCAL_MACHINE; a missing key gives "".
        /// </summary>
        public static object GetValueLM(string szKey, string szValueName)
        {
            var retVal = "";
            if (Registry.LocalMachine.OpenSubKey(szKey) is not null)
            {
                retVal = Conversions.ToString(Registry.LocalMachine.OpenSubKey(szKey).GetValue(szValueName));
            }

            return retVal;
        }

        /// <summary>
        /// Returns "" in every case; a value that does not exist makes DeleteValue throw, and that
        /// exception is logged, not raised.
        /// </summary>
        public static object DeleteValueLM(string szKey, string szValueName)
        {
            try
            {
                if (Registry.LocalMachine.OpenSubKey(szKey) is not null)
                {
                    Registry.LocalMachine.OpenSubKey(szKey, true).DeleteValue(szValueName);
                }
            }
            catch (Exception exc)
            {
                ProjectData.SetProjectError(exc);
                routines_system.LogIt(exc.ToString());
                ProjectData.ClearProjectError();
            }

            return "";
        }

        /// <summary>
        /// Removes HKEY_LOCAL_MACHINE\szKey\szSubKey and everything below it when it exists;
        /// failures are logged, not raised.
        /// </summary>
        public static void DeleteRegKeyLM(string szKey, string szSubKey)
        {
            try
            {
                if (Registry.LocalMachine.OpenSubKey(szKey + "\\" + szSubKey) is not null)
                {
                    Registry.LocalMachine.OpenSubKey(szKey, true).DeleteSubKeyTree(szSubKey);
                }
            }
            catch (Exception exc)
            {
                ProjectData.SetProjectError(exc);
                routines_system.LogIt(exc.ToString());
                ProjectData.ClearProjectError();
            }
        }

        /// <summary>
        /// Each call opens the file in append mode, writes one line prefixed with the local time,
        /// such as "14:03:07: *** Logging starts ***", and closes it, so no handle is kept open
        /// between calls.
        /// </summary>
        public static void LogIt(object str)
        {
            object logFileName, logBaseDir, logFullName;
            if (!MainApp.waveLog)
            {
                logFileName = System.IO.Path.GetFileNameWithoutExtension(System.Windows.Forms.Application.ExecutablePath).ToString();
                // TEMP is read from the environment on each call, so the path follows the current
                // process environment.
                logBaseDir = System.Environment.GetEnvironmentVariable("TEMP");
                logFullName = Operators.AddObject(Operators.AddObject(Operators.AddObject(logBaseDir, "\\\\"), logFileName), ".log");
            }
            else
            {
                logFileName = System.IO.Path.GetFileName(MainApp.logFilePath);
                logBaseDir = System.IO.Path.GetDirectoryName(MainApp.logFilePath);
                // The log directory is created on demand, so the first call also works on a system
                // where it does not yet exist.
                if (!System.IO.Directory.Exists(Conversions.ToString(logBaseDir)))
                {
                    System.IO.Directory.CreateDirectory(Conversions.ToString(logBaseDir));
                }
                logFullName = Operators.AddObject(Operators.AddObject(logBaseDir, "\\\\"), logFileName);
            }
            // Opening with append set to true keeps earlier runs' lines and creates the file if it
            // is absent.
            var s = new StreamWriter(Conversions.ToString(logFullName), true);
            s.WriteLine(Operators.AddObject(DateTime.Now.ToString("HH:mm:ss: "), str));
            s.Close();
        }
        #endregion
    }
    #endregion
}
