using System;
using System.Collections;
using System.Resources;
using System.Runtime.Serialization.Formatters.Soap;
using System.Xml.Serialization;
using CryptoManagerLib;
using MigrationManager;
using TrustedPlatformManager;

namespace Wave.KTM
{
	//
	// ArchiveCancelledException
	//

	/// <summary>
	/// Thrown when an Archive event is cancelled.
	/// </summary>
	public class ArchiveCancelledException : Exception {
		public ArchiveCancelledException() : base() {
		}	

	}

	//
	// ArchiverNotConfiguredException
	//

	/// <summary>
	/// Throw when the Archive can not be configured (i.e. it can't be found).
	/// </summary>
	public class ArchiverNotConfiguredException : Exception {
		public ArchiverNotConfiguredException() : base() {
		}

	}

	//
	// ArchiverLibraryPlatformNotInitializedException
	//

	/// <summary>
	/// Throw when the platform is not initialized.
	/// </summary>
	public class ArchiverLibraryPlatformNotInitializedException : Exception {
		public ArchiverLibraryPlatformNotInitializedException() : base() {
		}

	}

	//
	// ArchiverLibraryTrustedKeyExistedException
	//

	/// <summary>
	/// Throw when the a trusted key already exists.
	/// </summary>
	public class ArchiverLibraryTrustedKeyExistedException : Exception {
		public ArchiverLibraryTrustedKeyExistedException() : base() {
		}

	}

	//
	// ArchiverLibraryUnknownException
	//

	/// <summary>
	/// Throw when an unknown event happened and it was not handled.
	/// </summary>
	public class ArchiverLibraryUnknownException : Exception {
		public ArchiverLibraryUnknownException() : base() {
		}

	}

	/// <summary>
	/// ArchiverLibraryDefendLockRunningException
	/// </summary>
	public class ArchiverLibraryDefendLockRunningException : Exception {
		public ArchiverLibraryDefendLockRunningException() : base()
		{
		}
	}

	//
	// ArchiveCompleteEventArg
	//

	/// <summary>
	/// The Archive Complete EventArg.  This is returned as an EventArg when the event fires
	/// to indicate whether or not the archive completed successfully.
	/// </summary>
	public class ArchiveCompleteEventArg {
		/// <summary>
		/// Fields are set only through the property setters; the constructor is private, so
		/// instances cannot be created from outside this class.
		/// </summary>
		string uuid;
		ArchiveStatus status;
		string message;


		private ArchiveCompleteEventArg() {
		}

		/// <summary>
		/// The UUID
		/// </summary>
		public string UUID {
			set {
				this.uuid = value;
			}
			get {
				return this.uuid;
			}
		}

		/// <summary>
		/// The ArchiveStatus
		/// </summary>
		public ArchiveStatus Status {
			set {
				this.status = value;
			}
			get {
				return this.status;
			}
		}

		/// <summary>
		/// Additional Message
		/// </summary>
		public string Message {
			set {
				this.message = value;
			}
			get {
				return this.message;
			}
		}

	}

	/// <summary>
	/// Holds no typed members and has a private constructor, so it cannot be instantiated from
	/// outside.
	/// </summary>
	public class ArchiveCompleteEventArgs : CollectionBase { 

		private ArchiveCompleteEventArgs() {
		}
	}

}
