using System;

namespace AuthManager
{
	// The installer's trace: method entry and exit and messages, written to the trace listeners.
	// Being in namespace AuthManager, it is the Trace that the classes here call.
	public class Trace
	{
		public static void Enter(string method)
		{
			System.Diagnostics.Trace.WriteLine("Enter " + method);
		}

		public static void Exit(string method)
		{
			System.Diagnostics.Trace.WriteLine("Exit " + method);
		}

		public static void Write(string message)
		{
			System.Diagnostics.Trace.WriteLine(message);
		}

		public static void Write(string fmt, params object[] args)
		{
			System.Diagnostics.Trace.WriteLine(String.Format(fmt, args));
		}
	}

	// The installer's debug trace: written to the trace listeners in debug builds only.
	public class DbgTrace
	{
		public static void Write(string fmt, params object[] args)
		{
			System.Diagnostics.Debug.WriteLine(String.Format(fmt, args));
		}
	}
}
