using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Text;
using System.Xml;
using MigrationPackageGenerator;

namespace Wave.KTM
{
	/// <summary>
	/// The archive service of a remote account: the archive server's web service over HTTP at the
	/// account's location, or at the Server.URL setting for an account without one. Packages are
	/// archived to the server's public key; the server gives a package out re-addressed to the
	/// requested parent key. Answers as the local service does: 0, or E_INVALID_MP,
	/// E_NOT_FOUND_MP, E_NOT_ENOUGH_PIVELEGE for the server's refusals; a server that can't be
	/// reached throws WebException.
	/// </summary>
	public class RemoteService : Service
	{
		private Uri address;
		private ICredentials credentials;

		internal RemoteService(RemoteAccount account) :
			this(account.Location != null ? account.Location :
				new Uri((string)SettingsManager.GetValue(SettingsManager.TypeCode.SERVICE_URI, TypeCode.String)))
		{
			DomainCredentialsRemoteAccount domain = account as DomainCredentialsRemoteAccount;
			if (domain != null)
				credentials = domain.Credentials;
		}

		/// <summary>The service at an address, e.g. to fetch the server certificate for a new account.</summary>
		public RemoteService(Uri address) : base(null)
		{
			this.address = address.AbsoluteUri.EndsWith("/") ? address : new Uri(address.AbsoluteUri + "/");
		}

		private int Call(string method, string path, string body, NameValueCollection form, out string reply)
		{
			reply = null;
			using (WebClient client = new WebClient())
			{
				client.Credentials = credentials;
				client.Encoding = Encoding.UTF8;
				Uri uri = new Uri(address, path);
				try
				{
					if (form != null)
						reply = Encoding.UTF8.GetString(client.UploadValues(uri, method, form));
					else if (body != null)
						reply = client.UploadString(uri, method, body);
					else
						reply = client.DownloadString(uri);
					return 0;
				}
				catch (WebException e)
				{
					HttpWebResponse response = e.Response as HttpWebResponse;
					if (response == null)
						throw;
					switch (response.StatusCode)
					{
						case HttpStatusCode.BadRequest:
							return unchecked((int)Archiver.E_INVALID_MP);
						case HttpStatusCode.NotFound:
							return unchecked((int)Archiver.E_NOT_FOUND_MP);
						case HttpStatusCode.Unauthorized:
						case HttpStatusCode.Forbidden:
							return unchecked((int)Archiver.E_NOT_ENOUGH_PIVELEGE);
					}
					throw;
				}
			}
		}

		/// <summary>The server certificate (Base64 DER), to make a remote account with.</summary>
		public string GetServerCertificate()
		{
			string certificate;
			Call("GET", "certificate", null, null, out certificate);
			return certificate;
		}

		public override int QueryMPList(int max, out MigrationPackageCollection packages)
		{
			packages = new MigrationPackageCollection();
			string message;
			int rv = Call("GET", "packages?max=" + max, null, null, out message);
			if (rv != 0)
				return rv;
			List<Guid> ids = new List<Guid>();
			XmlDocument doc = new XmlDocument();
			doc.XmlResolver = null;
			doc.LoadXml(message);
			foreach (XmlElement e in doc.DocumentElement.GetElementsByTagName("package"))
				ids.Add(new Guid(e.GetAttribute("id")));
			XmlTextReader reader = new XmlTextReader(new StringReader(message));
			reader.XmlResolver = null;
			MigrationPackageMessageReader list = new MigrationPackageMessageReader(reader);
			list.Read();
			int i = 0;
			foreach (MigrationPackage package in list)
				package.PackageID = ids[i++];
			packages = list;
			return 0;
		}

		public override int UploadMP(string xml)
		{
			string id;
			return Call("POST", "packages", xml, null, out id);
		}

		public override int DeleteMP(string id)
		{
			string reply;
			return Call("DELETE", "packages/" + id, "", null, out reply);
		}

		public override int DownloadMP(string id, string parentPublicKey, out string xml)
		{
			return DownloadMP(id, null, null, null, parentPublicKey, null, out xml);
		}

		public override int DownloadMP(string id, string b64Certificate, string request, string encryptedRequest, string parentPublicKey, string applicationData, out string xml)
		{
			NameValueCollection form = new NameValueCollection();
			form.Add("parentPublicKey", parentPublicKey);
			form.Add("certificate", b64Certificate);
			form.Add("request", request);
			form.Add("encryptedRequest", encryptedRequest);
			form.Add("applicationData", applicationData);
			return Call("POST", "packages/" + id + "/download", null, form, out xml);
		}
	}
}
