/*
 * Models server backup targets identified by an X.509 certificate: the base class stores the
 * certificate, names the account after its subject and obtains the public key from the migration
 * manager using the certificate's base64 raw data. Serialization stores the certificate as base64
 * raw data and rebuilds it on load. The secure-socket variant adds no state and reports null
 * Description and Type. The domain-credentials variant adds user, domain and password, keeps a
 * DPAPI-encrypted password for serialization, and supplies network credentials, creating them
 * lazily when none are held.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Net;
using System.Resources;
using System.Runtime.Serialization;
using System.Security.Cryptography.X509Certificates;
using System.Web.Services.Protocols;
using System.Threading;
using MigrationManager;

namespace Wave.KTM
{
	//
	// RemoteAccount
	//

	[Serializable]
	public abstract class RemoteAccount : Account, ISerializable
	{
		protected X509Certificate certificate;

		public RemoteAccount(Uri url, X509Certificate cert) :
			base(url)
		{
			this.certificate = cert;
			// Subclasses may replace this name; the domain-credentials variant uses the URL
			// instead.
			this.name = cert.Subject;
			CManager cm = MigrationManagerFactory.GetManager();
			this.PubKey = cm.ExportPubKey(Convert.ToBase64String(cert.GetRawCertData()));
		}

		protected RemoteAccount(SerializationInfo info, StreamingContext context) :
			base(info, context)				
		{
			string b64Cert = info.GetString("certificate");
			byte[] rawCert = Convert.FromBase64String(b64Cert);
			this.certificate = new X509Certificate(rawCert);
		}

		public void GetObjectData(SerializationInfo info, StreamingContext context) {

			// Call parent
			base.GetObjectData(info, context);

			// Since this is a our own subclassing of an Account
			// add our members to the serialization info.
			info.AddValue("certificate", Convert.ToBase64String(certificate.GetRawCertData()));
		}
	}
	
	//
	// SecureSocketRemoteAccount
	//

	[Serializable]
	public class SecureSocketRemoteAccount : RemoteAccount, ISerializable
	{
		public SecureSocketRemoteAccount(Uri url, X509Certificate cert) :
			base(url, cert)
		{
		}

		protected SecureSocketRemoteAccount(SerializationInfo info, StreamingContext context ) :
			base(info, context)				
		{
		}

		public override IDictionary Description {
			get {
				return null;
			}
		}

		public override string Type {
			get {
				return null;
			}
		}

		public void GetObjectData(SerializationInfo info, StreamingContext context) {

			base.GetObjectData(info, context);
		}

	}

	//
	// DomainCredentialsRemoteAccount
	//

	[Serializable]
	public class DomainCredentialsRemoteAccount : RemoteAccount, ISerializable
	{
		[NonSerialized]
		ICredentials credentials;
		public string username;
		public string domain;
		[NonSerialized]
		public string password;
		/// <summary>
		/// DPAPI-protected copy of the password; this, not the plain password, is what
		/// GetObjectData writes.
		/// </summary>
		public string encrypted_password;
		private bool defaultCredentials;
		[NonSerialized]
		Hashtable description;
		
		protected DomainCredentialsRemoteAccount(SerializationInfo info, StreamingContext context) :
			base(info, context)				
		{
			username = info.GetString("username");
			domain = info.GetString("domain");
			// GetString throws SerializationException when the key is absent, so data holding a
			// plain "password" entry is encrypted here, while data holding only
			// "encrypted_password" is decrypted in the catch.
			try {
				password = info.GetString("password");
				if (password != null)
					encrypted_password = Encrypt(password);
				else
					encrypted_password = null;
			} catch (SerializationException) {
				encrypted_password = info.GetString("encrypted_password");
				if (encrypted_password != null)
					password = Decrypt(encrypted_password);
				else
					password = null;
			}

			// Whatever was read, the account ends up using the process's default credentials with
			// user, domain and password cleared; only encrypted_password survives, so serializing
			// again writes null user and domain.
			defaultCredentials = true;
			if (username != null) {
				username = null;
			}
			if (domain != null) {
				domain = null;
			}
			if (password != null) {
				password = null;
			}
		}

		public DomainCredentialsRemoteAccount(Uri url, X509Certificate cert) : this(url, cert, null, null, null) {
			this.defaultCredentials = true;
		}

		public DomainCredentialsRemoteAccount(Uri url, X509Certificate cert, 
			string user, string dom, string pass) : base(url, cert)
		{
			this.username = user;
			this.domain = dom;
			this.password = pass;
			if (pass != null)
				this.encrypted_password = Encrypt(password);
			else
				this.encrypted_password = null;
			this.name = url.ToString();
			// Explicit credentials need all three values; e.g. user and domain given but password
			// null falls back to DefaultCredentials while defaultCredentials stays false.
			if ((username != null) && (domain != null) && (password != null)) {
				this.credentials = new NetworkCredential(username, password, domain);
 			} else {
 				this.credentials = CredentialCache.DefaultCredentials;
			}
		}

		public ICredentials Credentials {
			get {
				// Reached after deserialization, since credentials is not serialized, or after the
				// setter stores null; the flag then chooses default or explicit credentials.
				if (this.credentials == null) {
					if (this.defaultCredentials)
						this.credentials = CredentialCache.DefaultCredentials;
					else
						this.credentials = new NetworkCredential(username, password, domain);
				}
				return this.credentials;
			}
			set {
				this.credentials = value;
			}
		}

		public override IDictionary Description {
			get {
				if (this.description == null) {
					this.description = new Hashtable();

					Thread.CurrentThread.CurrentUICulture = new CultureInfo( 
						CultureInfo.CurrentCulture.Name);
					ResourceManager rm = new ResourceManager("Wave.KTM.Resource1", 
						this.GetType().Assembly);
					
					this.description.Add(rm.GetString("resstrType"),rm.GetString("resstrServer"));
					if (this.location != null) {
						this.description.Add(rm.GetString("resstrURL"),this.location.ToString());
					}
					else {
						this.description.Add(rm.GetString("resstrURL"),""); 
					}

					// User and domain rows appear only when set, so a deserialized account shows
					// just the type and URL.
					if (this.username != null) {
						this.description.Add(rm.GetString("resstrDomainUser"),this.username);
					}
					if (this.domain != null) {
						this.description.Add(rm.GetString("resstrDomain"),this.domain);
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
				return rm.GetString("resstrServer");
			}
		}

		public void GetObjectData(SerializationInfo info, StreamingContext context) {

			// Call our parent to get the URI and certificate
			base.GetObjectData(info, context);

			// Since this is a our own subclassing of an Account
			// add our members to the serialization info.
			info.AddValue("username", username);
			info.AddValue("domain", domain);
			info.AddValue("encrypted_password", encrypted_password);
		}

		private string Encrypt(string data) {
			return DPAPI.Encrypt(data);
		}

		private string Decrypt(string data) {
			return DPAPI.Decrypt(data);
		}
	}
}
