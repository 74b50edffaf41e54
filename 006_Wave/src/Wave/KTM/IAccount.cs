using System;
using System.Runtime.InteropServices;

namespace Wave.KTM
{
	/// <summary>
	/// An archive account: where the archive is and the public key keys migrate to.
	/// </summary>
	[ComVisible(true)]
	public interface IAccount
	{
		Uri Location { get; }
		string PubKey { get; }
	}

	/// <summary>
	/// Archive and restore of the TPM's migratable keys.
	/// </summary>
	[ComVisible(true)]
	public interface ISimpleArchiver
	{
		void Restore();
		int Archive();
		IAccount Account { set; }
	}

	public enum ArchiveStatus
	{
		Succeeded,
		Failed,
		Cancelled
	}
}
