/*
 * Holds the descriptive data of a migrating key: a friendly name, the key's own GUID, its parent
 * key's GUID and a description, each read and replaced through a plain property.
 */
using System;

namespace MigrationPackageGenerator
{
	/// <summary>
	/// Summary description for KeyDescriptor.
	/// </summary>
	public class KeyDescriptor
	{
		private string friendlyName;
		private Guid   keyUUID;
		private Guid   parentUUID;
		private string description;

		/// <summary>
		/// Starts strings as empty and GUIDs as Guid.Empty, so every getter returns a non-null
		/// value until a setter assigns null.
		/// </summary>
		public KeyDescriptor()
		{
			friendlyName = "";
			keyUUID      = Guid.Empty;
			parentUUID   = Guid.Empty;
			description = "";
		}

		public string FriendlyName
		{
			get	{ return friendlyName;	}
			set	{ friendlyName = value; }
		}

		public Guid UUID
		{
			get	{ return keyUUID;	}
			set	{ keyUUID = value;	}
		}

		public Guid ParentUUID
		{
			get	{ return parentUUID;	}
			set	{ parentUUID = value;	}
		}

		public string Description
        {
			get	{ return description;	}
			set	{ description = value;	}
        }
	}
}
