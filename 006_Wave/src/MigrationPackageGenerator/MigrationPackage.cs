using System;
using System.Collections;
using System.Security.Cryptography.X509Certificates;

namespace MigrationPackageGenerator
{
	/// <summary>
	/// A migration package: one migrated key (descriptor, attributes, migration blob, the
	/// encrypted key that opens the blob) with its certificates.
	/// </summary>
	public class MigrationPackage
	{
		private ArrayList certificates = new ArrayList();

		public decimal Version { get; set; } = 1;
		public string Description { get; set; }
		public string SchemaLocation { get; set; }
		public string StorageType { get; set; }
		public KeyDescriptor MigratingKey { get; set; } = new KeyDescriptor();
		public byte[] KeyAttributes { get; set; }
		public byte[] MigrationBlob { get; set; }
		public byte[] EncryptedXorKey { get; set; }
		public byte[] ApplicationData { get; set; }
		public Guid PackageID { get; set; }
		public bool IsKeyEncrypted { get; set; }

		/// <summary>The package's certificates (X509Certificate); the list itself, to add to.</summary>
		public ArrayList GetCertificates()
		{
			return certificates;
		}

		/// <summary>The SHA-1 hashes of the package's certificates.</summary>
		public ArrayList GetCertHashes()
		{
			ArrayList hashes = new ArrayList();
			foreach (X509Certificate c in certificates)
				hashes.Add(c.GetCertHash());
			return hashes;
		}
	}
}
