/*
 * Writes leveled diagnostic lines to a per-user text file, and a machine-wide registry value read
 * once in the static constructor turns logging on or off for the process. The static constructor
 * sets the level threshold, creates the folder, opens a named mutex and an append stream, and
 * every later call uses them. WriteLogEntry filters by level, adds a caller stack listing for
 * error-level entries and above, formats the line through CreateMsg, and writes it as UTF-16 under
 * the mutex. A failure during setup disables logging and does not throw.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32;


namespace MelteVio
{
	public class Log
	{
		// static members
		private const string REGISTRY_LOG_KEY = @"SOFTWARE\Wave Systems Corp.\Common";
		private const string REGISTRY_LOG_VALUE = "CertAutoEnrollmentLogEnabled";
		private const string LOG_FILE_NAME = "WvAutoEnrollLog.txt";
		private const string LOG_FILE_PATH = @"\Wave Systems Corp\CertAutoEnrollment\";

		private const string MUTEX_NAME = "WAVE__46FA083B-E06B-4743-B419-2849048E47BA";

		/// <summary>
		/// Threshold taken from the registry; LOG_NONE or lower means nothing is written.
		/// </summary>
		private static int iLogLevel;
		private static string sFileName;
		private static bool bEnabled;
        private static FileStream fs;
		/// <summary>
		/// A named mutex, so it serializes writers in other processes as well as other threads.
		/// </summary>
		private static Mutex m;

		static Log()
		{
			// read from registry whether logging is enabled
			var RegKey = Registry.LocalMachine;
			try
			{
				var Key = RegKey.OpenSubKey(REGISTRY_LOG_KEY);
				 if(Key == null)
				 {
					 iLogLevel=(Int32)LogLevel.LOG_NONE;

				 }
				 else
				 {
				// A missing value defaults to 0. A value that is not a DWORD makes the cast throw,
				// and the catch below then disables logging.
				iLogLevel = (Int32)Key.GetValue(REGISTRY_LOG_VALUE, 0);
				Key.Close();
				}
				// Zero or negative registry values are clamped to LOG_NONE and disable logging.
				if (iLogLevel <= (Int32)LogLevel.LOG_NONE)
				{
					bEnabled = false;
					iLogLevel = (Int32)LogLevel.LOG_NONE;
				}
				else
				{
					// Get the local app data folder
					string ApplicationDataFolderPath = Environment.GetFolderPath(
						System.Environment.SpecialFolder.LocalApplicationData);

					// create file name. 
					string CreateFilePath = ApplicationDataFolderPath + LOG_FILE_PATH;
					sFileName = CreateFilePath + LOG_FILE_NAME;
					
					if (!Directory.Exists(CreateFilePath))
					{
						Directory.CreateDirectory(CreateFilePath);
					}

					bEnabled = true;
					// Created without initial ownership; each write acquires it and releases it
					// again.
					m = new Mutex(false, MUTEX_NAME);
                    // The stream is opened once and held for the life of the process; each
                    // write seeks to the current end of the file under the mutex.
                    fs = new FileStream(sFileName, FileMode.Append, FileAccess.Write,
                                         FileShare.ReadWrite);
				}
			}
			catch (Exception Ex)
			{
				// Any failure here, such as an unreadable key or a file that cannot be opened,
				// leaves bEnabled false. WriteLogEntry then returns at once and never touches the
				// null mutex or stream.
				iLogLevel = (Int32)LogLevel.LOG_NONE;
				bEnabled = false;
			}
		}

		public static void WriteLogEntry(LogLevel LogLevel, string Message, Int64 ErrCode)
		{
			// don't log if disabled from registry
			if (!bEnabled)
			{
				return;
			}

			// Messages ranked below the configured threshold are dropped before any formatting
			// work.
			if (LogLevel < (LogLevel)iLogLevel)
			{
				return;
			}


			if (iLogLevel == (Int32)LogLevel.LOG_NONE)
			{
				return;
			}

			string StackInfo = null;
			// Get function name if this is an error message
			if (LogLevel >= LogLevel.LOG_ERROR)
			{
				// The stack walk happens before the mutex is taken, so other writers do not wait
				// on it.
				GetStackInfo(out StackInfo);
			}


			m.WaitOne();
			try
			{
				string TextLine;
				if (!CreateMsg(LogLevel, Message, ErrCode, out TextLine))
				{
					// Unknown levels produce no line, and the finally block still releases the
					// mutex.
					return;
				}

				if (StackInfo != null)
				{
					TextLine = TextLine + System.Environment.NewLine + StackInfo + System.Environment.NewLine;
				}
				else
				{
					TextLine += System.Environment.NewLine;
				}

				// Write the Unicode version of the log message out.
                Byte[] WriteData = System.Text.Encoding.Unicode.GetBytes(TextLine);
                // Other processes may have appended through their own handles, so each write first
                // moves to the current end of the file.
                fs.Seek(0, SeekOrigin.End);
                fs.Write(WriteData, 0, WriteData.Length);
                fs.Flush();

			}
			catch (Exception Ex)
			{
			} finally {
				m.ReleaseMutex();
			}
		}

		/// <summary>
		/// Check to see if logging is enabled.
		/// </summary>
		/// <returns>Returns true if enabled.</returns>
		public static bool IsLogEnabled()
		{
			return bEnabled;
		}

		/// <summary>
		/// Get the current log level
		/// </summary>
		/// <returns>Returns the log level. If disabled, returns LogLevel.LOG_NONE</returns>
		public static LogLevel GetLogLevel()
		{
			if (bEnabled)
			{
				return (LogLevel)iLogLevel;
			}

			return LogLevel.LOG_NONE;
		}

		private static bool GetStackInfo(out string StackInfo)
		{
			StackInfo = null;
			StackTrace Trace = new StackTrace(true);
			string TAB = "   ";
			StringBuilder Stack = new StringBuilder();
			try
			{
				// Frame 0 is GetStackInfo and frame 1 is WriteLogEntry, so the listing starts at
				// the code that asked for the entry. Each deeper frame is indented four more
				// spaces.
				for (int i = 2; i < Trace.FrameCount; ++i)
				{
					StackFrame Frame = Trace.GetFrame(i);
					if (Frame != null)
					{
						Stack.Append(TAB + "Function:" + Frame.GetMethod() + System.Environment.NewLine);
						TAB += "    ";
					}
				}
			}
			catch (Exception Ex)
			{
				return false;
			}

			StackInfo = Stack.ToString();
			return true;
		}

		/// <summary>
		/// Returns false and builds nothing for levels outside the five listed, such as LOG_NONE.
		/// The date and time fields come from UTC, while the TZ suffix is the local offset, e.g.
		/// "13:54:33.0034 TZ-5" for 34 ms.
		/// </summary>
		private static bool CreateMsg(LogLevel level, string Message, Int64 ErrCode, out string FormattedString)
		{
			FormattedString = null;
			string messageType;
			switch (level)
			{
				case LogLevel.LOG_TRACE:
					messageType = "T";
					break;
				case LogLevel.LOG_INFO:
					messageType = "I";
					break;
				case LogLevel.LOG_WARN:
					messageType = "W";
					break;
				case LogLevel.LOG_ERROR:
					messageType = "E";
					break;
				case LogLevel.LOG_FATAL:
					messageType = "F";
					break;
				default:
					return false;
			}

			try
			{
                // Format of date-time:  2004/05/06 13:54:33.3409436 -0500
                DateTime DT = DateTime.UtcNow;
                System.TimeZone Tz = TimeZone.CurrentTimeZone;
                DateTime localDT = Tz.ToLocalTime(DT);

                StringBuilder Mesg = new StringBuilder();
                Mesg.AppendFormat("{0}/{1}/{2} {3}:{4}:{5}.{6} TZ{7}", 
                                    DT.Year, DT.Month.ToString("00"), DT.Day.ToString("00"), // padded time (01,02,..09,10,11)
                                    DT.Hour.ToString("00"), DT.Minute.ToString("00"), DT.Second.ToString("00"), DT.Millisecond.ToString("0000"),
                                    localDT.ToString("%z")
                                    ); 

                UInt32 ThreadId = GetCurrentThreadId();
                UInt32 ProcessId = GetCurrentProcessId();

                //PID ThreadID Description
                Mesg.AppendFormat(" {0} P:[{1}] T:[{2}] Description: {3}", messageType, ProcessId.ToString("######"), ThreadId.ToString("######"), Message);

                // A zero error code counts as no code and is left out of the line.
                if (ErrCode!=0)
                {
                    Mesg.AppendFormat(" Code: {0}", ErrCode.ToString());
                }

                FormattedString = Mesg.ToString();                
			}
			catch (Exception Ex)
			{
				return false;
			}
			return true;
		}

        /// <summary>
        /// Native calls give the operating-system process and thread ids shown in the P and T
        /// fields.
        /// </summary>
        [DllImport("kernel32.dll")]
        static extern uint GetCurrentThreadId();
        [DllImport("kernel32.dll")]
        static extern uint GetCurrentProcessId();
	}
}
