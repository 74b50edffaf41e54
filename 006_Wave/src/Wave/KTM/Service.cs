using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using MigrationPackageGenerator;

namespace Wave.KTM
{
	/// <summary>
	/// The archive service of a local account: the uploaded migration packages are the Entry
	/// elements (KeyIdentifier = package id) of the account's archive file. A package is given out
	/// re-addressed to the requested parent key, which takes the archive's restoration key, opened
	/// with the account's archive password.
	/// </summary>
	public class Service
	{
		private const int ERR_KTM_ACCESS_ARCHIVE_LOC = unchecked((int)0x8004020D);

		private LocalAccount account;

		internal Service(LocalAccount account)
		{
			this.account = account;
		}

		private string ArchivePath
		{
			get
			{
				if (account == null || account.Location == null)
					throw new COMException("No archive location", ERR_KTM_ACCESS_ARCHIVE_LOC);
				return account.Location.LocalPath;
			}
		}

		private XmlDocument Load()
		{
			XmlDocument doc = new XmlDocument();
			try
			{
				using (Stream s = File.OpenRead(ArchivePath))
					doc.Load(s);
			}
			catch (IOException e)
			{
				throw new COMException(e.Message, ERR_KTM_ACCESS_ARCHIVE_LOC);
			}
			return doc;
		}

		private void Save(XmlDocument doc)
		{
			using (Stream s = File.Create(ArchivePath))
				doc.Save(s);
		}

		private static XmlElement FindEntry(XmlDocument doc, string id)
		{
			foreach (XmlElement e in doc.DocumentElement.GetElementsByTagName("Entry"))
				if (String.Compare(e.GetAttribute("KeyIdentifier"), id, true) == 0)
					return e;
			return null;
		}

		/// <summary>The first max packages of the archive; none when there is no archive file yet.</summary>
		public int QueryMPList(int max, out MigrationPackageCollection packages)
		{
			packages = new MigrationPackageCollection();
			if (account == null || !File.Exists(ArchivePath))
				return 0;
			List<string> ids = new List<string>();
			StringBuilder message = new StringBuilder("<message><version>1</version>");
			foreach (XmlElement e in Load().DocumentElement.GetElementsByTagName("Entry"))
			{
				if (ids.Count == max)
					break;
				ids.Add(e.GetAttribute("KeyIdentifier"));
				message.Append("<package>").Append(e.InnerXml).Append("</package>");
			}
			message.Append("</message>");
			XmlTextReader reader = new XmlTextReader(new StringReader(message.ToString()));
			reader.XmlResolver = null;
			MigrationPackageMessageReader list = new MigrationPackageMessageReader(reader);
			list.Read();
			int i = 0;
			foreach (MigrationPackage package in list)
				package.PackageID = new Guid(ids[i++]);
			packages = list;
			return 0;
		}

		private static MigrationPackageReader Read(string xml)
		{
			XmlTextReader reader = new XmlTextReader(new StringReader(xml));
			reader.XmlResolver = null;
			MigrationPackageReader package = new MigrationPackageReader(reader);
			package.Read();
			return package;
		}

		/// <summary>Adds a package under a new id: 0, or E_INVALID_MP for a text that is no package.</summary>
		public int UploadMP(string xml)
		{
			try
			{
				Read(xml);
			}
			catch (Exception)
			{
				return unchecked((int)Archiver.E_INVALID_MP);
			}
			XmlDocument doc = Load();
			XmlDocument package = new XmlDocument();
			package.LoadXml(xml);
			XmlElement entry = doc.CreateElement("Entry");
			entry.SetAttribute("KeyIdentifier", Guid.NewGuid().ToString());
			entry.AppendChild(doc.ImportNode(package.DocumentElement, true));
			doc.DocumentElement.AppendChild(entry);
			Save(doc);
			return 0;
		}

		public int DeleteMP(string id)
		{
			XmlDocument doc = Load();
			XmlElement entry = FindEntry(doc, id);
			if (entry == null)
				return unchecked((int)Archiver.E_NOT_FOUND_MP);
			entry.ParentNode.RemoveChild(entry);
			Save(doc);
			return 0;
		}

		/// <summary>
		/// The package, its xor key re-encrypted from the archive's restoration key to the parent's
		/// public key (Base64 RSA public key blob). A wrong archive password throws 0x80040200.
		/// </summary>
		public int DownloadMP(string id, string parentPublicKey, out string xml)
		{
			xml = null;
			XmlElement entry = FindEntry(Load(), id);
			if (entry == null)
				return unchecked((int)Archiver.E_NOT_FOUND_MP);
			MigrationPackageReader package = Read(entry.InnerXml);
			byte[] xorKey;
			using (RSACryptoServiceProvider archiveKey = KeyTransferManager.CKeyTransfererClass.OpenArchiveKey(ArchivePath, account.ArchivePassword))
				xorKey = archiveKey.Decrypt(package.EncryptedXorKey, true);
			using (RSACryptoServiceProvider parent = new RSACryptoServiceProvider())
			{
				parent.ImportCspBlob(Convert.FromBase64String(parentPublicKey));
				package.EncryptedXorKey = parent.Encrypt(xorKey, true);
			}
			xml = Write(package);
			return 0;
		}

		/// <summary>The package for an identity key's request: the certificate must be one, then as above.</summary>
		public int DownloadMP(string id, string b64Certificate, string request, string encryptedRequest, string parentPublicKey, string applicationData, out string xml)
		{
			new System.Security.Cryptography.X509Certificates.X509Certificate(Convert.FromBase64String(b64Certificate));
			return DownloadMP(id, parentPublicKey, out xml);
		}

		private static string Write(MigrationPackage p)
		{
			StringWriter text = new StringWriter();
			MigrationPackageWriter w = new MigrationPackageWriter(new XmlTextWriter(text));
			w.Version = p.Version;
			w.Description = p.Description;
			w.SchemaLocation = p.SchemaLocation;
			w.StorageType = p.StorageType;
			w.MigratingKey = p.MigratingKey;
			w.KeyAttributes = p.KeyAttributes;
			w.MigrationBlob = p.MigrationBlob;
			w.EncryptedXorKey = p.EncryptedXorKey;
			w.GetCertificates().AddRange(p.GetCertificates());
			w.FlushMigrationPackage();
			return text.ToString();
		}
	}

	/// <summary>
	/// Makes the archive service of an account. Only local accounts have one here: a remote
	/// account's service is a web service of an archive server.
	/// </summary>
	public class ServiceFactory
	{
		public Service CreateService(LocalAccount account)
		{
			return new Service(account);
		}

		public Service CreateService(RemoteAccount account)
		{
			throw new NotSupportedException("No archive server web service for " + account.Location);
		}

		public Service CreateService(Account account)
		{
			RemoteAccount remote = account as RemoteAccount;
			if (remote != null)
				return CreateService(remote);
			return CreateService(account as LocalAccount);
		}
	}
}
