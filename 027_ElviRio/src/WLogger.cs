using System;
using System.IO;

namespace ElviRio
{
    /// <summary>
    /// Device Security Manager Logger Package
    /// </summary>
    /// <remarks>
    /// Call static functions DXXXLogXXXX in this Package class to write log with respective level.
    /// </remarks>
    /// <example>
    /// DSM component call WLogger.DSMLogXXXX()
    /// </example>
    /// <example>
    /// AM component call WLogger.AMLogXXXX()
    /// </example>
    /// <example>
    /// TDM component call WLogger.TDMLogXXXX()
    /// </example>
    /// <example>
    /// PBM component call WLogger.PBMLogXXXX()
    /// </example>
    /// \ingroup DevicesPwdManager
	public class WLogger
    {
        /// <summary>
        /// The relative name resolves against the current working directory, not the log folder. It
        /// is the same file name that ComponentLogger uses for DSM.
        /// </summary>
        private const string COMMON_TRACE_LOG = "DSM_trace.log";

        /// <summary>
        /// The level values are compared with the DSM registry value: at least 1 logs warnings, at
        /// least 3 logs enter and exit, at least 6 logs info.
        /// </summary>
        private const int DSM_LOG_LEVEL_ERROR = 0;
        private const int DSM_LOG_LEVEL_WARNING = 1;
        // Notice skip number 2
        private const int DSM_LOG_LEVEL_INOUT = 3;
        private const int DSM_LOG_LEVEL_ALL = 6;

        /// <summary>
        /// Members of Component Log-able Level declared by each component.
        /// </summary>
        private ComponentLogger AMLogger = null;
        /// <summary>
        /// These stay null when the log folder cannot be made, and every log method then writes
        /// nothing or falls back to Trace.
        /// </summary>
        private ComponentLogger TDMLogger = null;
        private ComponentLogger PBMLogger = null;
        private ComponentLogger DSMLogger = null;

        /// <summary>
        /// Construct WLogger 
        /// </summary>
        private WLogger()
        {
            string LogPath = ConstructLogPath();
            if (LogPath != null)
            {
                AMLogger = new ComponentLogger(Component.AM, LogPath);
                TDMLogger = new ComponentLogger(Component.TDM, LogPath);
                PBMLogger = new ComponentLogger(Component.PBM, LogPath);
                DSMLogger = new ComponentLogger(Component.DSM, LogPath);
            }
            else {
                // The instance is still built with all loggers null, so later calls must tolerate
                // null loggers.
                LogToCommon("WLogger::Ctor ConstructLogPath() returns null, exit now.");
            }
        }

        /// <summary>
        /// Singleton pattern, instance is created when the 1st access.
        /// </summary>
        public static readonly WLogger Instance = new WLogger();

        /// <summary>
        /// Does nothing on purpose: debug level is never logged for any component.
        /// </summary>
        public static void DSMLogDebug(string fmt, params object[] args)
        {
            // We do not log this level in DSM, AM, PBM or TDM.
        }

        public static void DSMLogInfo(string fmt, params object[] args)
        {
            // When DSM info is below level 6, the message goes to Trace rather than being dropped.
            if (WLogger.Instance.DSMLogger != null && WLogger.Instance.DSMLogger.LogsLevel >= DSM_LOG_LEVEL_ALL) // See if logging is eanbled
            {
                WLogger.Instance.DSMLogger.WriteLine(LogLevel.Info, fmt, args);
            }
            else
            {
                // String.Format with no arguments just returns "INFO ".
                string log = String.Format("INFO ");
                log += String.Format(fmt, args);

                System.Diagnostics.Trace.WriteLine(log);
            }
        }

        public static void DSMLogWarning(string fmt, params object[] args)
        {
            if (WLogger.Instance.DSMLogger != null && WLogger.Instance.DSMLogger.LogsLevel >= DSM_LOG_LEVEL_WARNING)
            {
                WLogger.Instance.DSMLogger.WriteLine(LogLevel.Warning, fmt, args);
            }
        }

        public static void DSMLogError(string fmt, params object[] args)
        {
            // Errors will always be logged in openlog or non-openlog
            if (WLogger.Instance.DSMLogger != null)
            {
                // Errors are written whatever the registry level, provided the logger exists.
                // Without a logger they fall back to Trace.
                WLogger.Instance.DSMLogger.WriteLine(LogLevel.Error, "*** " + fmt, args);
            }
            else
            {
                string log = String.Format("ERROR ");
                log += String.Format("*** " + fmt, args);

                System.Diagnostics.Trace.WriteLine(log);
            }
        }

        public static void DSMLogEnter(string fmt, params object[] args)
        {
            
            // Log IN only logged in open-log mode
            if (WLogger.Instance.DSMLogger != null && WLogger.Instance.DSMLogger.LogsLevel >= DSM_LOG_LEVEL_INOUT)
            {
                WLogger.Instance.DSMLogger.WriteLine(LogLevel.Info, fmt + " -->", args);
            }

        }

        public static void DSMLogExit(string fmt, params object[] args)
        {
            // Log OUT only logged in open-log mode
            if (WLogger.Instance.DSMLogger != null && WLogger.Instance.DSMLogger.LogsLevel >= DSM_LOG_LEVEL_INOUT)
            {
                WLogger.Instance.DSMLogger.WriteLine(LogLevel.Info, "<-- " + fmt, args);
            }

        }

        public static void AMLogJunk(string fmt, params object[] args)
        {
            // AM, TDM and PBM only check that their registry value exists; its numeric level is
            // never read.
            if (WLogger.Instance.AMLogger != null && WLogger.Instance.AMLogger.IsLogsEnabled()) // See if logging is enabled
            {
                WLogger.Instance.AMLogger.WriteLine(LogLevel.Junk, fmt, args);
            }
        }

        public static void AMLogInfo(string fmt, params object[] args)
        {
            if (WLogger.Instance.AMLogger != null && WLogger.Instance.AMLogger.IsLogsEnabled()) // See if logging is enabled
            {
                WLogger.Instance.AMLogger.WriteLine(LogLevel.Info, fmt, args);
            }
        }

        public static void AMLogWarning(string fmt, params object[] args)
        {
            if (WLogger.Instance.AMLogger != null && WLogger.Instance.AMLogger.IsLogsEnabled()) // See if logging is enabled
            {
                WLogger.Instance.AMLogger.WriteLine(LogLevel.Warning, fmt, args);
            }

        }

        public static void AMLogError(string fmt, params object[] args)
        {
            // Errors will always be logged in openlog or non-openlog
            if (WLogger.Instance.AMLogger != null)
            {
                // Errors ignore IsLogsEnabled and are written whenever the logger exists.
                WLogger.Instance.AMLogger.WriteLine(LogLevel.Error, "*** " + fmt, args);
            }
        }

        public static void AMLogEnter(string fmt, params object[] args)
        {
            // Log IN only logged in open-log mode
            if (WLogger.Instance.AMLogger != null && WLogger.Instance.AMLogger.IsLogsEnabled()) // See if logging is eanbled
            {
                WLogger.Instance.AMLogger.WriteLine(LogLevel.Info, fmt + " -->", args);
            }
        }

        public static void AMLogExit(string fmt, params object[] args)
        {
            // Log OUT only logged in open-log mode
            if (WLogger.Instance.AMLogger != null && WLogger.Instance.AMLogger.IsLogsEnabled()) // See if logging is eanbled
            {
                WLogger.Instance.AMLogger.WriteLine(LogLevel.Info, "<-- " + fmt, args);
            }
        }


        public static void TDMLogJunk(string fmt, params object[] args)
        {
            if (WLogger.Instance.TDMLogger != null && WLogger.Instance.TDMLogger.IsLogsEnabled()) // See if logging is enabled
            {
                WLogger.Instance.TDMLogger.WriteLine(LogLevel.Junk, fmt, args);
            }
        }

        public static void TDMLogInfo(string fmt, params object[] args)
        {
            if (WLogger.Instance.TDMLogger != null && WLogger.Instance.TDMLogger.IsLogsEnabled()) // See if logging is enabled
            {
                WLogger.Instance.TDMLogger.WriteLine(LogLevel.Info, fmt, args);
            }
        }

        public static void TDMLogWarning(string fmt, params object[] args)
        {
            if (WLogger.Instance.TDMLogger != null && WLogger.Instance.TDMLogger.IsLogsEnabled()) // See if logging is enabled
            {
                WLogger.Instance.TDMLogger.WriteLine(LogLevel.Warning, fmt, args);
            }

        }

        public static void TDMLogError(string fmt, params object[] args)
        {
            // Errors will always be logged in openlog or non-openlog
            if (WLogger.Instance.TDMLogger != null)
            {
                // Unlike the other components, TDM errors get no "*** " prefix.
                WLogger.Instance.TDMLogger.WriteLine(LogLevel.Error, fmt, args);
            }
        }

        public static void PBMLogJunk(string fmt, params object[] args)
        {
            if (WLogger.Instance.PBMLogger != null && WLogger.Instance.PBMLogger.IsLogsEnabled()) // See if logging is enabled
            {
                WLogger.Instance.PBMLogger.WriteLine(LogLevel.Junk, fmt, args);
            }
        }

        public static void PBMLogInfo(string fmt, params object[] args)
        {
            if (WLogger.Instance.PBMLogger != null && WLogger.Instance.PBMLogger.IsLogsEnabled()) // See if logging is enabled
            {
                WLogger.Instance.PBMLogger.WriteLine(LogLevel.Info, fmt, args);
            }
        }

        public static void PBMLogWarning(string fmt, params object[] args)
        {
            if (WLogger.Instance.PBMLogger != null && WLogger.Instance.PBMLogger.IsLogsEnabled()) // See if logging is enabled
            {
                WLogger.Instance.PBMLogger.WriteLine(LogLevel.Warning, fmt, args);
            }

        }

        public static void PBMLogError(string fmt, params object[] args)
        {
            // Errors will always be logged in openlog or non-openlog
            if (WLogger.Instance.PBMLogger != null)
            {
                WLogger.Instance.PBMLogger.WriteLine(LogLevel.Error, "*** " + fmt, args);
            }
        }

        public static void PBMLogEnter(string fmt, params object[] args)
        {
            // Log IN only logged in open-log mode
            if (WLogger.Instance.PBMLogger != null && WLogger.Instance.PBMLogger.IsLogsEnabled()) // See if logging is eanbled
            {
                WLogger.Instance.PBMLogger.WriteLine(LogLevel.Info, fmt + " -->", args);
            }

        }

        public static void PBMLogExit(string fmt, params object[] args)
        {
            // Log OUT only logged in open-log mode
            if (WLogger.Instance.PBMLogger != null && WLogger.Instance.PBMLogger.IsLogsEnabled()) // See if logging is eanbled
            {
                WLogger.Instance.PBMLogger.WriteLine(LogLevel.Info, "<-- " + fmt, args);
            }
        }

        /// <summary>
        /// Encapsulate a common private log writing method.
        /// </summary>
        private void LogToCommon(string msg)
        {
            // FileShare.None makes a concurrent writer fail with an IOException, which is not
            // caught here. A failure inside the constructor would make the type initializer fail.
            FileStream fs = new FileStream(COMMON_TRACE_LOG, FileMode.Append, FileAccess.Write, FileShare.None);
            StreamWriter sw = new StreamWriter(fs);
            string prefix = DateTime.Now.ToString("HH:mm:ss ");
            sw.WriteLine(prefix + msg);
            sw.Flush();
            sw.Close();
        }

        /// <summary>
        /// Construct the trace log path.
        /// </summary>
        private string ConstructLogPath()
        {
            try
            {
               // The log folder sits in the roaming application data folder of the current user.
               string LogPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
               LogPath = System.IO.Path.Combine(LogPath, "NordaRel");
               if (!System.IO.Directory.Exists(LogPath))
               {
                   System.IO.Directory.CreateDirectory(LogPath);

                   // Checks again after creating the folder, so a creation that silently fails
                   // still returns null.
                   if (!System.IO.Directory.Exists(LogPath))
                   {
                       LogToCommon("WLogger::ConstructLogPath Failed to create folder " + LogPath);
                       return null;
                   }
               }

               return LogPath;
            }
            catch (Exception e)
            {
                LogToCommon("WLogger::ConstructLogPath Failed to construct ApplicationData log path: " + e.Message);
                return null;
            }
        }
    }    
}
