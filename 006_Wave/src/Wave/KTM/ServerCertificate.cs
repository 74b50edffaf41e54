using System;
using System.ComponentModel;

namespace Wave.KTM.ktm2
{
	/// <summary>
	/// Result of the archive server's asynchronous GetServerCertificate call.
	/// </summary>
	public class GetServerCertificateCompletedEventArgs : AsyncCompletedEventArgs
	{
		private object[] results;

		internal GetServerCertificateCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState)
			: base(exception, cancelled, userState)
		{
			this.results = results;
		}

		public string Result
		{
			get
			{
				RaiseExceptionIfNecessary();
				return (string)results[0];
			}
		}
	}
}
