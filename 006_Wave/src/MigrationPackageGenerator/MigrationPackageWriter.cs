/*
 * Writes the inherited migration package fields as one XML document to the writer given at
 * construction. It emits a root element with namespace and schemaLocation attributes, a version
 * and a description, then a key element holding the key name data, base64-encoded attributes, blob
 * and encrypted XOR key bytes, and one element per certificate. FlushMigrationPackage closes the
 * writer whether it succeeds or fails, so each instance can write once. A storage type other than
 * System or User, or a null byte field, raises an exception after part of the document has been
 * written.
 */
using System;
using System.Xml;
using System.Xml.Serialization;
using System.Xml.Schema;
using System.Security.Cryptography.X509Certificates;

namespace MigrationPackageGenerator
{
	/// <summary>
	/// 	The MigratioPackageWriter class used for generating a XMLFormat of the MigrationPackage.
	/// </summary>
	public class MigrationPackageWriter : MigrationPackage
	{
		private XmlWriter   xwriter;

		public MigrationPackageWriter(XmlWriter w)
		{
			this.xwriter = w;
		}

		/// <summary>
		/// 	Generate the XMLFormat of the MigrationPackage from the given MigrationPackage  
		/// </summary>
		public void FlushMigrationPackage()
		{
			try
			{
    			//write xml version 
				xwriter.WriteStartDocument();
		     	xwriter.WriteComment("Northwind Labs Key Transfer Manager Migration Package");

			    xwriter.WriteStartElement("MigrationPackage");
			    xwriter.WriteAttributeString("xmlns", null, null, @"http://ktm.vendor.example/schemas/MigrationPackage");
     			xwriter.WriteAttributeString("xmlns", "xsi", null, @"http://www.w3.org/2001/XMLSchema-instance");

				// xsi:schemaLocation takes a namespace and a location separated by a space; a
				// fixed local path is used when no SchemaLocation is set.
				if (this.SchemaLocation == null)
				{
	     			xwriter.WriteAttributeString("xsi", "schemaLocation", null, @"http://ktm.vendor.example/schemas/MigrationPackage C:\MigrationPackage.xsd");
				}
				else
				{
					xwriter.WriteAttributeString("xsi", "schemaLocation", null, @"http://ktm.vendor.example/schemas/MigrationPackage " + this.SchemaLocation);
				}

     			// XmlConvert gives the version a culture-independent text form.
     			xwriter.WriteElementString("version", XmlConvert.ToString(this.Version));
		    	xwriter.WriteElementString("packageDescription", this.Description);

				xwriter.WriteStartElement("key");
				// The comparison is case-sensitive, so a value such as "system" is rejected.
				if( (this.StorageType == "System") || (this.StorageType == "User") )
				{
					xwriter.WriteAttributeString(null, "storageType", null, this.StorageType);
				}
				else
				{
					throw new Exception("storageType must be System or User");
				}


 				//Key Uuid and FriendlyName 
				//
				xwriter.WriteStartElement("keyName");

		    	xwriter.WriteElementString("friendlyName", this.MigratingKey.FriendlyName);
			    // Both GUIDs use the default hyphenated 32-hex-digit format.
			    xwriter.WriteElementString("UUID", this.MigratingKey.UUID.ToString());
		    	xwriter.WriteElementString("parentUUID", this.MigratingKey.ParentUUID.ToString());
		    	xwriter.WriteElementString("description", this.MigratingKey.Description);

				// This closes keyName only; key stays open for the byte fields and certificates.
				xwriter.WriteEndElement();
					
				if( this.KeyAttributes != null)
				{
				    xwriter.WriteStartElement("keyAttributes");
					// The whole array becomes base64 text, so every 3 bytes become 4 characters.
					xwriter.WriteBase64( this.KeyAttributes , 0, this.KeyAttributes.Length);
					xwriter.WriteEndElement();
				}
				else
				{
					throw new Exception("keyAttributes element may not be NULL!");
				}
		
				if( this.MigrationBlob != null)
				{
				    xwriter.WriteStartElement("migrationBlob");
					xwriter.WriteBase64( this.MigrationBlob , 0, this.MigrationBlob.Length);
					xwriter.WriteEndElement();
				}
				else
				{
					throw new Exception("migrationBlob element may not be NULL!");
				}

				//encryptedXorKey
				if( this.EncryptedXorKey != null)
				{
				    xwriter.WriteStartElement("encryptedXorKey");
					xwriter.WriteBase64( this.EncryptedXorKey , 0, this.EncryptedXorKey.Length);
					xwriter.WriteEndElement();
				}
				else
				{
					throw new Exception("encryptedXorKey element may not be NULL!");
				}

				//certificates
				foreach( X509Certificate c in this.GetCertificates() )
				{
					xwriter.WriteStartElement("certificate");
					xwriter.WriteBase64( c.GetRawCertData() , 0, c.GetRawCertData().Length);
					xwriter.WriteEndElement();
				}


				// The first call closes key and the second closes the MigrationPackage root.
				xwriter.WriteEndElement();
				xwriter.WriteEndElement();
				xwriter.WriteEndDocument();
			}
			catch (Exception e)
			{
				// The writer is closed before the exception is thrown again, so the caller still
				// gets the error.
				xwriter.Close(); 
				throw e;
			}

			// Flush and Close here run only when every element was written without an exception.
			xwriter.Flush();
 			xwriter.Close(); 
		}

	}
}
