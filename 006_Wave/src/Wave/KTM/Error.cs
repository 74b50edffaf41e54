using System;
using System.Runtime.InteropServices;

namespace Wave.KTM
{
	/// <summary>
	/// Readable text of a COM error: its HRESULT and message.
	/// </summary>
	public class Error
	{
		public const int S_OK = 0;

		private COMException exception;

		public Error(COMException e)
		{
			exception = e;
		}

		public override string ToString()
		{
			return "0x" + exception.ErrorCode.ToString("X8") + ": " + exception.Message;
		}
	}
}
