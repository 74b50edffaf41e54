/*
 * Declares log severity levels as integers that rise with severity, from none at zero to fatal at
 * five.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using CERTCLIENTLib;
using CERTENROLLLib;
using Microsoft.Win32;
using System.Security.Principal;

namespace MelteVio {
	public enum LogLevel {
		/// <summary>
		/// Zero is the enum's default, so an unassigned LogLevel field reads as LOG_NONE.
		/// </summary>
		LOG_NONE = 0,
		LOG_TRACE = 1,
		LOG_INFO = 2,
		LOG_WARN = 3,
		LOG_ERROR = 4,
		LOG_FATAL = 5
	}
}
