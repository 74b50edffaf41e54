using System;
using System.Security.Cryptography.X509Certificates;
using System.Xml;

namespace MigrationPackageGenerator
{
	/// <summary>
	/// Reads a migration package in the XML format that MigrationPackageWriter writes.
	/// </summary>
	public class MigrationPackageReader : MigrationPackage
	{
		private XmlReader xreader;
		private bool complete;

		public MigrationPackageReader(XmlReader reader) : this(reader, true)
		{
		}

		/// <param name="complete">whether the elements the writer requires must be present</param>
		public MigrationPackageReader(XmlReader reader, bool complete)
		{
			xreader = reader;
			this.complete = complete;
		}

		public string MigrationBlobB64 { get { return B64(MigrationBlob); } }
		public string ApplicationDataB64 { get { return B64(ApplicationData); } }
		public string KeyAttributesB64 { get { return B64(KeyAttributes); } }

		private static string B64(byte[] b)
		{
			return b == null ? null : Convert.ToBase64String(b);
		}

		public void Read()
		{
			xreader.MoveToContent();
			string location = xreader.GetAttribute("schemaLocation", "http://www.w3.org/2001/XMLSchema-instance");
			if (location != null && location.IndexOf(' ') > 0)
				SchemaLocation = location.Substring(location.IndexOf(' ') + 1);
			while (!xreader.EOF)
			{
				if (xreader.NodeType != XmlNodeType.Element)
				{
					xreader.Read();
					continue;
				}
				switch (xreader.LocalName)
				{
					case "version": Version = XmlConvert.ToDecimal(xreader.ReadElementContentAsString()); break;
					case "packageDescription": Description = xreader.ReadElementContentAsString(); break;
					case "key": StorageType = xreader.GetAttribute("storageType"); xreader.Read(); break;
					case "friendlyName": MigratingKey.FriendlyName = xreader.ReadElementContentAsString(); break;
					case "UUID": MigratingKey.UUID = new Guid(xreader.ReadElementContentAsString()); break;
					case "parentUUID": MigratingKey.ParentUUID = new Guid(xreader.ReadElementContentAsString()); break;
					case "description": MigratingKey.Description = xreader.ReadElementContentAsString(); break;
					case "keyAttributes": KeyAttributes = Convert.FromBase64String(xreader.ReadElementContentAsString()); break;
					case "migrationBlob": MigrationBlob = Convert.FromBase64String(xreader.ReadElementContentAsString()); break;
					case "encryptedXorKey": EncryptedXorKey = Convert.FromBase64String(xreader.ReadElementContentAsString()); break;
					case "applicationData": ApplicationData = Convert.FromBase64String(xreader.ReadElementContentAsString()); break;
					case "certificate": GetCertificates().Add(new X509Certificate(Convert.FromBase64String(xreader.ReadElementContentAsString()))); break;
					default: xreader.Read(); break;
				}
			}
			if (complete && (StorageType == null || KeyAttributes == null || MigrationBlob == null || EncryptedXorKey == null))
				throw new Exception("The migration package lacks storageType, keyAttributes, migrationBlob or encryptedXorKey");
		}
	}
}
