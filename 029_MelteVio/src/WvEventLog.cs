/*
 * Writes error, success-audit and information entries to the Windows event log under a name given
 * at construction, with a fixed default name. The constructor checks once whether a log of that
 * name exists; if not, every write is skipped silently. Exceptions from writing are swallowed so
 * that logging never disrupts the caller. The single-argument overloads use event id 0.
 */
using System;
using System.Diagnostics;

namespace MelteVio
{
    public class WvEventLog
    {
        private readonly string m_logHeader;
        private bool m_eventSourceExists;

        public WvEventLog() : this("Wave Platform Security") 
        {
            EventLog.Exists("Wave Platform Security");
        }

        public WvEventLog(string header)
        {
            m_logHeader = header;
            // This checks for a log with this name, while the writes use the same string as the
            // event source. The result is cached and never rechecked.
            if (!EventLog.Exists(header)) // Check to see if the log exists.
            {
                m_eventSourceExists = false;
            }
            else
            {
                m_eventSourceExists = true;
            }
        }
		
        public void SetError(string message)
        {
            SetError(message, 0);
        }

        public void SetError(string message, int eventId)
        {
            try
            {
                // False means the write is skipped with no error reported.
                if (m_eventSourceExists)
                {
                    EventLog.WriteEntry(m_logHeader, message, EventLogEntryType.Error, eventId);
                }
            }
            catch (Exception)
            {
                // We tried
            }
        }

        public void SetSuccess(string message)
        {
            SetSuccess(message, 0);
        }

        public void SetSuccess(string message, int eventId)
        {
            try
            {
                if (m_eventSourceExists)
                {
                    // Success messages use the SuccessAudit entry type, not Information.
                    EventLog.WriteEntry(m_logHeader, message, EventLogEntryType.SuccessAudit, eventId);
                }
            }
            catch (Exception)
            {
                // We tried
            }
        }

        public void SetInformation(string message)
        {
            SetInformation(message, 0);
        }

        public void SetInformation(string message, int eventId)
        {
            try
            {
                if (m_eventSourceExists)
                {
                    EventLog.WriteEntry(m_logHeader, message, EventLogEntryType.Information, eventId);
                }
            }
            catch (Exception)
            {
                // We tried
            }
        }
    }
}
