using System;
using System.Diagnostics;
using MelteVio;

namespace Examples
{
    // 029: the certificate auto-enrolment program's part — log lines and an event-log entry.
    public static partial class Commands
    {
        /// <summary>autoenrolllog LEVEL MESSAGE [CODE]: one line through Log (enabled by the
        /// HKLM value CertAutoEnrollmentLogEnabled) and one entry through WvEventLog.</summary>
        public static int AutoEnrollLog(string[] args)
        {
            LogLevel level = (LogLevel)Enum.Parse(typeof(LogLevel), args[0], true);
            Log.WriteLogEntry(level, args[1], args.Length > 2 ? long.Parse(args[2]) : 0);
            Console.WriteLine("log enabled: " + Log.IsLogEnabled() + ", level: " + Log.GetLogLevel());

            // The installer creates the event log that WvEventLog writes to.
            if (!EventLog.Exists("Wave Platform Security"))
                EventLog.CreateEventSource("Wave Platform Security", "Wave Platform Security");
            new WvEventLog().SetInformation(args[1]);
            return 0;
        }
    }
}
