/*
 * Describes the local, file-based backup target: an archive location held by the base class plus
 * an optional restoration key file URI, with each public constructor naming the account
 * "Localhost". Some constructors also assign PubKey, and one first forwards an owner password to
 * the migration manager. Description and Type load localized labels from the Wave.KTM.Resource1
 * resources, and Description is built once and then cached. Custom serialization adds only the key
 * file URI, so a deserialized account has no archive password and rebuilds its description on
 * first use.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Resources;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Serialization;

namespace Wave.KTM
{
	//
	// LocalAccount
	//

	[Serializable]
	[ClassInterface(ClassInterfaceType.None)]
	[Guid("4C11BF8F-A6B1-4ec1-AECD-A79C144F3113")]
	public class LocalAccount : Account, ISerializable, IAccount
	{
		/// <summary>
		/// Null means there is no separate key file; Description and GetObjectData then fall back
		/// to the archive location.
		/// </summary>
		protected Uri keyfile;

		[NonSerialized]
		Hashtable description;

		[NonSerialized]
		string archivePassword;

		/// <summary>
		/// The archive password is kept for the archive service, which opens the archive's
		/// restoration key with it. The owner password, when one is supplied, is handed to the
		/// migration manager, which checks it when PubKey sets the migration key.
		/// </summary>
		public LocalAccount(Uri archive, Uri key, string pub, string ownerPassword, string archivePassword) :
			base(archive)
		{
			this.description = null;
			this.keyfile = key;
			this.name = "Localhost";
			this.archivePassword = archivePassword;
			// A null or empty owner password is not forwarded, and the manager call happens before
			// PubKey is assigned.
			if (!string.IsNullOrEmpty(ownerPassword))
				((MigrationManager.IManager3)MigrationManagerFactory.GetManager()).SetOwnerPassword1(ownerPassword);
			this.PubKey = pub;
		}

		public LocalAccount(string archivePassword, Uri archive, Uri key) :
			base(archive)
		{
			this.description = null;
			this.keyfile = key;
			this.name = "Localhost";
			this.archivePassword = archivePassword;
		}

		internal string ArchivePassword {
			get {
				return archivePassword;
			}
		}

		public LocalAccount(Uri archive, Uri key, string pub) :
			base(archive)
		{
			this.description = null;
			this.keyfile = key;
			this.name = "Localhost";
			this.PubKey = pub;
		}

		public LocalAccount(Uri archive) :
			base(archive)
		{
			this.description = null;
			this.keyfile = null;
			this.name = "Localhost";
			this.PubKey = null;
		}

		protected LocalAccount(SerializationInfo info, StreamingContext context) :
			base(info, context)				
		{
			// Reverses GetObjectData: an empty string, written only when both key file and
			// location were null, becomes null. Because a null key file is saved as the location,
			// a round trip turns a null KeyLocation into the archive URI.
			keyfile = info.GetString("keyfile") == "" ? null : new Uri(info.GetString("keyfile"));
		}

		public LocalAccount(Uri archive, string pub) :
			base(archive)
		{
			this.keyfile = null;
			this.name = "Localhost";
			this.PubKey = pub;
		}

		public LocalAccount(Uri archive, Uri key) :
			base(archive)
		{
			this.keyfile = key;
			this.name = "Localhost";
		}

		public LocalAccount() {
			this.keyfile = null;
			this.name = "Localhost";
		}

		public override Uri KeyLocation {
			get {
				return keyfile;
			}
		}

		public override IDictionary Description {
			get {
				if (this.description == null) {
					this.description = new Hashtable();

					// Copies the thread's formatting culture name into its UI culture so the
					// ResourceManager looks up labels for that culture, e.g. fr-FR.
					Thread.CurrentThread.CurrentUICulture = new CultureInfo( 
						CultureInfo.CurrentCulture.Name);
					ResourceManager rm = new ResourceManager("Wave.KTM.Resource1", 
						this.GetType().Assembly);

					this.description.Add(rm.GetString("resstrType"),rm.GetString("resstrClient"));
					if (this.location != null) {
						this.description.Add(rm.GetString("resstrArchiveFile"),this.location.ToString());
					}
					else {
						// Without an archive location no description is returned.
						return null;
					}

					if (this.keyfile != null) {
						this.description.Add(rm.GetString("resstrRestoreKeyFile"),this.keyfile.ToString());
					}
					else {
						this.description.Add(rm.GetString("resstrRestoreKeyFile"),this.location.ToString());
					}
				}

				return this.description;
			}
		}

		public override string Type {
			get {
				Thread.CurrentThread.CurrentUICulture = new CultureInfo( 
					CultureInfo.CurrentCulture.Name);
				ResourceManager rm = new ResourceManager("Wave.KTM.Resource1", 
					this.GetType().Assembly);
				return rm.GetString("resstrClient");
			}
		}

		public void GetObjectData(SerializationInfo info, StreamingContext context) {

			// Call parent
			base.GetObjectData(info, context);

			// Since this is a our own subclassing of an Account
			// add our members to the serialization info.
			if (this.keyfile != null)
				info.AddValue("keyfile", keyfile.ToString());
			else if (this.location != null)
				info.AddValue("keyfile", location.ToString());
			else
				info.AddValue("keyfile", "");
		}
	}
}
