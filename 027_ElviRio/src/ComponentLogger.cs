/*
 * Gives one component its own log file in a directory chosen by the caller, decides once from the
 * local machine registry whether that component's logging is on, and appends formatted lines to
 * the file. The constructor maps the component to a file name, joins it with the directory and
 * reads the registry. WriteLine then formats the message and walks the call stack to name the
 * first caller outside the two logger classes. It opens, writes and closes the file on every call.
 * LogsLevel is the one field other code reads directly, and only the DSM case fills it.
 */
using System;
using System.IO;
using System.Threading;
using Microsoft.Win32;

namespace ElviRio
{
    /// <summary>
    /// Component Logger
    /// </summary>
    /// <remarks>
    /// This class is for use internally, Applications should call in WLogger.
    /// </remarks>
	public class ComponentLogger
    {
        /// <summary>
        /// The DSM component uses the same file name that WLogger's fallback writer uses.
        /// </summary>
        private const string LOG_FILENAME_AM = "DSM_AM.log";
        private const string LOG_FILENAME_TDM = "DSM_TDM.log";
        private const string LOG_FILENAME_PBM = "DSM_PBM.log";
        private const string LOG_FILENAME_DSM = "DSM_trace.log";

        private string LogFileName;
        private string LogPath;
        private string LogFile;
        private bool LogsEnabled;
        /// <summary>
        /// Stays 0 unless the DSM registry value is found. WLogger's DSM methods compare it with
        /// their level thresholds, while the other components rely only on IsLogsEnabled.
        /// </summary>
        public int LogsLevel;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="comp">
        /// Which component this class object served for, we get this to know where to fetch the reg key and write to
        /// which component log file
        /// </param>
        /// <param name="path">
        /// In which directory we are going to create and write log file
        /// </param>
        public ComponentLogger(Component comp, string path)
        {
            LogPath = path;
            LogFileName = GetFileName(comp);
            // For a component with no file name the combined result is just the directory path.
            LogFile = Path.Combine(LogPath, LogFileName);
            // The registry is read only here, so later changes to the logging values affect only a
            // new instance.
            LogsEnabled = IsLogsEnabled(comp);
        }

        public string GetLogFile()
        {
            return LogFile;
        }

        public bool IsLogsEnabled()
        {
            return LogsEnabled;
        }

        private string GetFileName(Component comp)
        {
            switch (comp)
            {
                case Component.AM:
                    return LOG_FILENAME_AM;
                case Component.TDM:
                    return LOG_FILENAME_TDM;
                case Component.PBM:
                    return LOG_FILENAME_PBM;
                case Component.DSM:
                    return LOG_FILENAME_DSM;
                default:
                    return "";
            }
        }

        /// <summary>
        /// Logging counts as enabled when the named value exists under the component's key, and its
        /// contents are ignored except for DSM. A missing key makes OpenSubKey return null, the
        /// following GetValue throws, and the empty catch leaves the result false.
        /// </summary>
        private bool IsLogsEnabled(Component comp)
        {
            bool ret = false;

            try
            {                                 
                RegistryKey regKey = Registry.LocalMachine;

                switch (comp)
                {
                    case Component.DSM:
                        regKey = regKey.OpenSubKey("SOFTWARE\\NordaRel.");
                        object logLevel_DSM = regKey.GetValue("logginglevel");
                        if (logLevel_DSM != null)
                        {
                            ret = true;
                            // The unboxing cast needs a DWORD value. Any other type throws here
                            // after ret is already true, so the method still reports enabled while
                            // LogsLevel stays 0.
                            LogsLevel = (int)logLevel_DSM;
                        }
                        break;
                    case Component.PBM:
                        regKey = regKey.OpenSubKey("SOFTWARE\\Policies\\NordaRel\\Authentication Manager");
                        object logLevel_PBM = regKey.GetValue("MainLogLevel");
                        if (logLevel_PBM != null)
                        {
                            ret = true;
                        }
                        break;
                    // AM reads the same key and value name as PBM, so the two are switched on and
                    // off together.
                    case Component.AM:
                        regKey = regKey.OpenSubKey("SOFTWARE\\Policies\\NordaRel\\Authentication Manager");
                        object logLevel_AM = regKey.GetValue("MainLogLevel");
                        if (logLevel_AM != null)
                        {
                            ret = true;
                        }
                        break;
                    case Component.TDM:
                        regKey = regKey.OpenSubKey("SOFTWARE\\NordaRel\\Trusted Drive Manager");
                        object logLevel_TDM = regKey.GetValue("logLevel");
                        if (logLevel_TDM != null)
                        {
                            ret = true;
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
            }

            return ret;
        }

        /// <summary>
        /// Write log lines in the form fmt
        /// </summary>
        /// <param name="level">
        /// string level
        /// </param>
        /// <param name="fmt">
        /// string log format
        /// </param>
        /// <param name="args">
        /// string log argument array
        /// </param>
        public void WriteLine(LogLevel level, string fmt, params object[] args)
        {
            // no lock allowed here, must be called from WLogger static members.
            try
            {
                string LevelStr = GetLevelStr(level);
                // Placeholders in fmt that don't match args throw a FormatException, which the
                // catch below sends to the trace output.
                string LogInfo = String.Format(fmt, args);
                int ThreadId = GetCurrentThreadID();
                int ProcId = System.Diagnostics.Process.GetCurrentProcess().Id;

                string ClassName = ".";
                string FuncName = ".";
                // Frame 0 is this method. Skipping every frame declared in WLogger or
                // ComponentLogger leaves the first frame of the code that asked to log, and
                // ClassName keeps that frame's class after the break.
                System.Diagnostics.StackTrace CallStack = new System.Diagnostics.StackTrace(0, true);
                System.Diagnostics.StackFrame Caller = null;
                for (int i = 0; i < CallStack.FrameCount; i++)
                {
                    System.Diagnostics.StackFrame frame = CallStack.GetFrame(i);
                    ClassName = frame.GetMethod().DeclaringType.Name;
                    if (String.Compare(ClassName, "WLogger") != 0 && String.Compare(ClassName, "ComponentLogger") != 0)
                    {
                        Caller = frame;
                        break;
                    }
                }

                FuncName = Caller.GetMethod().Name;
                    
                if (LogFile == null)
                {
                    return;
                }

                // FileShare.None opens the file exclusively. A writer trying at the same moment
                // gets an IOException that lands in the catch, so that line is lost rather than
                // retried.
                FileStream fs = new FileStream(LogFile, FileMode.Append, FileAccess.Write, FileShare.None);
                StreamWriter sw = new StreamWriter(fs);

                // Each line has the shape timestamp [pid :tid ] LEVEL Class::Method | message,
                // with both ids forced to four characters so the columns line up.
                sw.WriteLine("{0} [{1}:{2}] {3} {4}::{5} | {6}",
                    DateTime.Now.ToString("yyyy-MM-dd hh:mm:ss.fff"),
                    FixedLengthString(ProcId.ToString(), 4),
                    FixedLengthString(ThreadId.ToString(), 4),
                    LevelStr,
                    ClassName,
                    FuncName,
                    LogInfo
                    );

                sw.Close();
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine(ex.Message + ex.StackTrace);
            }
        }

        /// <summary>
        /// Every label is five characters wide. A level outside the four cases yields null, which
        /// String.Format writes as empty text.
        /// </summary>
        private string GetLevelStr(LogLevel level)
        {
            string ret = null;
            switch (level)
            {
                case LogLevel.Junk:
                    ret =  "JUNK ";
                    break;
                case LogLevel.Info:
                    ret =  "INFO ";
                    break;
                case LogLevel.Warning:
                    ret =  "WARN ";
                    break;
                case LogLevel.Error:
                    ret =  "ERROR";
                    break;
            }
            return ret;
        }

        /// <summary>
        /// Returns the OS id of the first process thread reported as Running, and falls back to the
        /// managed thread id when there is none.
        /// </summary>
        private int GetCurrentThreadID()
        {
            System.Diagnostics.ProcessThreadCollection CurrentThreads = System.Diagnostics.Process.GetCurrentProcess().Threads;
            foreach (System.Diagnostics.ProcessThread CurrentThread in CurrentThreads)
            {
                if (CurrentThread != null && CurrentThread.ThreadState == System.Diagnostics.ThreadState.Running)
                {
                    return CurrentThread.Id;
                }
            }
            return Thread.CurrentThread.ManagedThreadId;
        }

        /// <summary>
        /// Pads or cuts to exactly length characters. With length 4, "123" becomes "123 ", "12345"
        /// becomes "1234", and null or empty becomes four spaces.
        /// </summary>
        private string FixedLengthString(string input, int length)
        {
            string ret = string.Empty;

            if (string.IsNullOrEmpty(input))
            {
                ret = new string(' ', length);
            }
            else if (input.Length > length)
            {
                ret = input.Substring(0, length);
            }
            else
            {
                ret = input.PadRight(length);
            }

            return ret;
        }
    }
}
