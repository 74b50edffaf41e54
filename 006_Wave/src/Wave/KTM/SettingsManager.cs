/*
 * Maps each setting code to a string key and reads or writes it through a combined configuration
 * manager, opened with both scopes for reads and the user scope for writes. A read falls back to a
 * built-in default when the value is missing or the read throws, and it flags whether the value
 * came from a policy registry. An instance builds a table of the editable settings, captioned from
 * localized resources, with some included only when the store reports them mutable. Static helpers
 * also pick the server type and find the client SSL certificate in the current user's certificate
 * store.
 */
using System;
using System.Configuration;
using System.Collections;
using System.Security.Cryptography.X509Certificates;
using System.Resources;
using System.Reflection;
using System.Threading;
using System.Globalization;

namespace Wave.KTM
{
	public class SettingsManager
	{
		/// <summary>
		/// Parsed from the stored string by GetServerType, where unknown text maps to Local.
		/// </summary>
		public enum ServerType
		{
			Local,
			Remote,
			Both
		}

		/// <summary>
		/// Every member has a case in LookupKey. A new member needs a case there too, or its
		/// configuration key will be null.
		/// </summary>
		public enum TypeCode
		{
			SERVICE_CERTTHUMB,
			SERVICE_CERTPATH,
			SERVICE_COMMONNAME,
			SERVICE_URI,
			SERVICE_KEY_URI,
			SERVICE_PUBKEY,
			CLIENT_CERTPATH,
			CLIENT_CERTISSUER,
			CLIENT_AIKISSUER,
			CLIENT_CERTTHUMB,
			APP_BACKUPROOT,
			APP_AUTOBACKUP,
			APP_USEIDENITYKEY,
			APP_SERVERTYPE,
			APP_SEPERATE_RESTORATION_KEY,
			USER_LICENSE_ACCEPTED,
			APP_SHOW_MIGRATABLE_ONLY,
			APP_SCHEDULEDBACKUP_WEEKLYSETTINGS,
			APP_SCHEDULEDBACKUP_DAYS_AS_BITVECTOR,
			APP_SCHEDULEDBACKUP_TIME,
			APP_SCHEDULEDBACKUP_TYPE,
			APP_BACKUP_ON_LAUNCH,
			APP_LICENSE_KEY,
			APP_MIN_PASSWORDLENGTH,
			APP_EULA_TYPE,
			APP_RESTORE_ON_LAUNCH
		}

 		/// <summary>
 		/// Configurable settings keyed by TypeCode, filled once in the constructor and returned
 		/// as-is by GetConfigurableSettings.
 		/// </summary>
 		private Hashtable hash;
 		private ResourceManager LocRM;
	
		/// <summary>
		/// Linear search of the UserSettings array.
		/// </summary>
		public static bool IsUserSetting(TypeCode code) {	 
			foreach(TypeCode currCode in UserSettings)
				if (code == currCode)
					return true;
				
			return false;
		}

		private void AddBooleanToHash(Hashtable h, TypeCode t, string s, bool includeOverriddenFlag)
		{
			bool isOverridden;
			// The unboxing cast needs a bool. The read asks for a Boolean, and the defaults for
			// the three codes the constructor passes here are all true.
			bool value = (bool)GetValue(t, System.TypeCode.Boolean, out isOverridden);
			BooleanSetting setting;

			if (includeOverriddenFlag)
				setting = new BooleanSetting(t, value, s, isOverridden);
			else
				setting = new BooleanSetting(t, value, s);
					
			// Hashtable.Add throws on a duplicate key, so each code can be added only once.
			h.Add(t, setting);
		}

 		public SettingsManager()
		{
			// ensure the current UI Culture is set
			Thread.CurrentThread.CurrentUICulture = new CultureInfo(CultureInfo.CurrentCulture.Name);
			// Captions come from this resource set and are looked up under the UI culture set on
			// the line above.
			this.LocRM = new ResourceManager("Wave.KTM.Resource1", this.GetType().Assembly);

			this.hash = new Hashtable();

			// Server common name
			this.hash.Add(TypeCode.SERVICE_COMMONNAME, new Setting(
				TypeCode.SERVICE_COMMONNAME, 
				SettingsManager.GetValue(TypeCode.SERVICE_COMMONNAME, System.TypeCode.String),
				this.LocRM.GetString("resstrServerComName") ));
			
			// Server URI
			if (SettingsManager.IsMutable(TypeCode.SERVICE_URI)) 
			{
				// Added only when the store allows changes, so looking up this key in the table
				// can return null.
				this.hash.Add(TypeCode.SERVICE_URI, new Setting(
					TypeCode.SERVICE_URI,
					SettingsManager.GetValue(TypeCode.SERVICE_URI, System.TypeCode.String),
					this.LocRM.GetString("resstrServiceLocation") ));
			}

			// Server key URI
			if (SettingsManager.IsMutable(TypeCode.SERVICE_KEY_URI)) 
			{
				this.hash.Add(TypeCode.SERVICE_KEY_URI, new Setting(
					TypeCode.SERVICE_KEY_URI,
					SettingsManager.GetValue(TypeCode.SERVICE_KEY_URI, System.TypeCode.String),
					this.LocRM.GetString("resstrResKeyLocation") ));
			}
			
			// show migratable keys only
			this.hash.Add(TypeCode.APP_SHOW_MIGRATABLE_ONLY, new Setting(
				TypeCode.APP_SHOW_MIGRATABLE_ONLY,
				SettingsManager.GetValue(TypeCode.APP_SHOW_MIGRATABLE_ONLY, System.TypeCode.String),
				this.LocRM.GetString("resstrShowMigKeysOnly")));

			// automatically backup migration keys
			this.AddBooleanToHash(
				this.hash,
				SettingsManager.TypeCode.APP_AUTOBACKUP,
				this.LocRM.GetString("resstrEnAutoBackupMigKeys"),
				true);
	        
			// seperate restoration key
			this.AddBooleanToHash(
				this.hash,
				SettingsManager.TypeCode.APP_SEPERATE_RESTORATION_KEY,
				this.LocRM.GetString("resstrSepResKey"),
				true);

			// license key is only listed when it can be changed
			if (SettingsManager.IsMutable(TypeCode.APP_LICENSE_KEY))
			{
				this.hash.Add(TypeCode.APP_LICENSE_KEY, new Setting(
					TypeCode.APP_LICENSE_KEY,
					SettingsManager.GetValue(TypeCode.APP_LICENSE_KEY, System.TypeCode.String),
					this.LocRM.GetString("resstrApplicationLicenseKey")));
			}
	
            // Boolean settings go through AddBooleanToHash, which records whether policy overrides
            // them. The string settings here are built without that flag.
            this.AddBooleanToHash(
				this.hash, 
				SettingsManager.TypeCode.APP_BACKUP_ON_LAUNCH,
				this.LocRM.GetString("resstrEnAutoBackupMigKeysOnLaunch"),
				true);
			
			// migration key backup type
			this.hash.Add(TypeCode.APP_SCHEDULEDBACKUP_TYPE, new Setting(
				TypeCode.APP_SCHEDULEDBACKUP_TYPE,
				SettingsManager.GetValue(TypeCode.APP_SCHEDULEDBACKUP_TYPE, System.TypeCode.String),
				this.LocRM.GetString("resstrTypeScheduledBackup")));
                        
			// migration key backup time
			this.hash.Add(TypeCode.APP_SCHEDULEDBACKUP_TIME, new Setting(
				TypeCode.APP_SCHEDULEDBACKUP_TIME,
				SettingsManager.GetValue(TypeCode.APP_SCHEDULEDBACKUP_TIME, System.TypeCode.String),
				this.LocRM.GetString("resstrTimeScheduledBackup")));
						
			// migration key backup WeeklySettings
			this.hash.Add(TypeCode.APP_SCHEDULEDBACKUP_WEEKLYSETTINGS, new Setting(
				TypeCode.APP_SCHEDULEDBACKUP_WEEKLYSETTINGS,
				SettingsManager.GetValue(TypeCode.APP_SCHEDULEDBACKUP_WEEKLYSETTINGS, System.TypeCode.String),
				this.LocRM.GetString("resstrScheduledBackupWeek")));
																			
			// migration key backup Days_As_BitVector
			this.hash.Add(TypeCode.APP_SCHEDULEDBACKUP_DAYS_AS_BITVECTOR, new Setting(
				TypeCode.APP_SCHEDULEDBACKUP_DAYS_AS_BITVECTOR,
				SettingsManager.GetValue(TypeCode.APP_SCHEDULEDBACKUP_DAYS_AS_BITVECTOR, System.TypeCode.String),
				this.LocRM.GetString("resstrScheduledBackupWeekBit")));
		}

		/// <summary>
		/// Returns the live table, not a copy, so changes by the caller affect this instance.
		/// </summary>
		public Hashtable GetConfigurableSettings()
		{
			return this.hash;
		}

		public static ServerType GetServerType()
		{
			// Reads the key by its literal name rather than through LookupKey.
			Wave.Configuration.ISettingsManager amanager = new Wave.Configuration.ComboSettingsManager("Wave Systems Corp", "Key Transfer Manager", "KeyTransferManager", Wave.Configuration.PolicyManager.Scope.BOTH);

			object val = amanager.GetValue("App.ServerType", System.TypeCode.String);
			string s = val as string;

			ServerType code;

			try 
			{
				// A missing value gives a null string, whose ToUpper throws and is caught below,
				// so null and unknown text both end as Local. Example: "remote" becomes REMOTE and
				// maps to Remote.
				switch (s.ToUpper())
				{
					case "LOCAL":
						code = ServerType.Local;
						break;

					case "REMOTE":
						code = ServerType.Remote;
						break;

					case "BOTH":
						code = ServerType.Both;
						break;

					default:
						code = ServerType.Local;
						break;
				}
			}
			catch 
			{
				code = ServerType.Local;
			}

			return code;
		}

		/// <summary>
		/// Returns the configuration key name for a code, or null if the switch has no case for it.
		/// </summary>
		private static string LookupKey(TypeCode type)
		{
			string skey = null ;

			switch(type)
			{								
				case TypeCode.APP_LICENSE_KEY:
					skey = "App.LicenseKey";
					break;
				
				case TypeCode.SERVICE_CERTTHUMB:
					skey = "Server.CertThumb";
					break;

				case TypeCode.SERVICE_CERTPATH:
					skey = "Server.CertPath";
					break;

				case TypeCode.SERVICE_COMMONNAME:
					skey = "Server.CommonName";
					break;

				case TypeCode.SERVICE_URI:
					skey = "Server.URL";
					break;	

				case TypeCode.SERVICE_KEY_URI:
					skey = "Server.RestorationKeyPath";
					break;	

				case TypeCode.SERVICE_PUBKEY:
					skey = "Server.PublicKey";
					break;

				case TypeCode.CLIENT_CERTPATH:
					skey = "Client.CertPath";
					break;
							
				case TypeCode.CLIENT_CERTISSUER:
					skey = "Client.CertIssuer";
					break;

				case TypeCode.CLIENT_CERTTHUMB:
					skey = "Client.CertThumb";
					break;

				case TypeCode.CLIENT_AIKISSUER:
					skey = "Client.AikIssuer";
					break;

				case TypeCode.APP_BACKUPROOT:
					skey = "App.BackupRoot";
					break;

				case TypeCode.APP_AUTOBACKUP:
					skey = "App.AutoBackup";
					break;

				case TypeCode.APP_BACKUP_ON_LAUNCH:
					skey = "App.BackupOnLaunch";
					break;

				case TypeCode.APP_SCHEDULEDBACKUP_TYPE:
					skey = "App.ScheduledBackup_Type";
					break;
                      
				case TypeCode.APP_SCHEDULEDBACKUP_TIME:
					skey = "App.ScheduledBackup_Time";
					break;
                                                                                                
				case TypeCode.APP_SCHEDULEDBACKUP_WEEKLYSETTINGS:
					skey = "App.ScheduledBackup_WeeklySettings";
					break;
									
				case TypeCode.APP_SCHEDULEDBACKUP_DAYS_AS_BITVECTOR:
					skey = "App.ScheduledBackup_Days_As_BitVector";
					break;
						
				case TypeCode.APP_USEIDENITYKEY:
					skey = "App.UseIdentityKey";
					break;
                    
				case TypeCode.APP_SERVERTYPE:
					skey = "App.ServerType";
					break;

				case TypeCode.APP_SEPERATE_RESTORATION_KEY:
					skey = "App.SeperateRestorationKeyFromArchive";
					break;
				
				case TypeCode.APP_SHOW_MIGRATABLE_ONLY:
					skey = "ShowOnlyMigratableCheckBox.Checked";
					break;

				case TypeCode.USER_LICENSE_ACCEPTED:
					skey = "User.LicenseAccepted";
					break;
						
				case TypeCode.APP_MIN_PASSWORDLENGTH:
					skey = "App.MinPasswordLength";
					break;

				case TypeCode.APP_EULA_TYPE:
					skey = "App.EULAType";
					break;

				case TypeCode.APP_RESTORE_ON_LAUNCH:
					skey = "App.RestoreOnLaunch";
					break;
			}
			return skey;
		}

		/// <summary>
		/// Codes that IsUserSetting reports as per-user.
		/// </summary>
		public static TypeCode[] UserSettings = new TypeCode[]
		{
			TypeCode.SERVICE_CERTTHUMB,
			TypeCode.SERVICE_COMMONNAME,
			TypeCode.SERVICE_URI,
			TypeCode.SERVICE_PUBKEY,
			TypeCode.CLIENT_CERTTHUMB,
			TypeCode.APP_AUTOBACKUP,
			TypeCode.APP_USEIDENITYKEY,
			TypeCode.USER_LICENSE_ACCEPTED,
			TypeCode.APP_BACKUP_ON_LAUNCH,
			TypeCode.APP_LICENSE_KEY
		};
				
		/// <summary>
		/// Tries the configured value first, and a null value or any exception falls back to
		/// GetDefaultValue. Only a non-null value read from the system or user policy registry sets
		/// isOverridden. Example: APP_AUTOBACKUP missing from the store returns true with
		/// isOverridden false.
		/// </summary>
		public static object GetValue(TypeCode type, System.TypeCode code, out bool isOverridden)
		{
			Wave.Configuration.Type grouptype; // group policy determines SETTING type
			// A new manager is built on each call, so nothing is cached between reads.
			Wave.Configuration.ComboSettingsManager amanager = new Wave.Configuration.ComboSettingsManager("Wave Systems Corp", "Key Transfer Manager", "KeyTransferManager", Wave.Configuration.PolicyManager.Scope.BOTH);
			
			string s = SettingsManager.LookupKey(type);

			object val = null;
			isOverridden = false;

			try 
			{
				val = amanager.GetValue(s, code, out grouptype);	// GP will override default settings

				if (val == null)	// value does not exist, so return default
				{
					val = SettingsManager.GetDefaultValue(type);
				}
				else 
				{
					if (grouptype == Wave.Configuration.Type.SystemPolicyRegistry || grouptype == Wave.Configuration.Type.UserPolicyRegistry)
						isOverridden = true;
				}
			}
			catch
			{
				val = SettingsManager.GetDefaultValue(type);
			}

			return val;
		}

		/// <summary>
		/// Same lookup, with the override flag discarded.
		/// </summary>
		public static object GetValue(TypeCode type, System.TypeCode code)
		{
			bool isOverridden;
			return GetValue(type,code,out isOverridden);
 		}

		/// <summary>
		/// Codes without a case return null. Defaults mix types, with three codes getting a boxed
		/// true and the rest strings, so callers must cast to the matching type.
		/// </summary>
		public static object GetDefaultValue(TypeCode code)
		{
			object result = null;
			
			switch (code)
			{
				case SettingsManager.TypeCode.APP_SERVERTYPE:
					result = "Local";
					break;
						
				case SettingsManager.TypeCode.USER_LICENSE_ACCEPTED:
					result = "no";
					break;

				// scheduled backup settings (defaults)
				case SettingsManager.TypeCode.APP_SCHEDULEDBACKUP_TYPE:
					result = "N";
					break;

				case SettingsManager.TypeCode.APP_SCHEDULEDBACKUP_DAYS_AS_BITVECTOR:
					result = "0";
					break;

				case SettingsManager.TypeCode.APP_SCHEDULEDBACKUP_TIME:
					result = "12:00 AM";
					break;

				case SettingsManager.TypeCode.APP_BACKUP_ON_LAUNCH:  
					result = true;						
					break;

				case SettingsManager.TypeCode.APP_LICENSE_KEY:  
					result = "";						
					break;

                case SettingsManager.TypeCode.APP_SEPERATE_RESTORATION_KEY:  
					result = true;						
					break;

				case SettingsManager.TypeCode.APP_AUTOBACKUP: 
					result = true;
					break;
			}
			return result;
		}

		/// <summary>
		/// Asks the store, across both scopes, whether the key can be changed. The constructor uses
		/// this to leave locked settings out of its table.
		/// </summary>
		public static bool IsMutable(TypeCode type)
		{
			Wave.Configuration.ISettingsManager amanager = new Wave.Configuration.ComboSettingsManager("Wave Systems Corp", "Key Transfer Manager", "KeyTransferManager", Wave.Configuration.PolicyManager.Scope.BOTH);

			string s = SettingsManager.LookupKey(type);
			return amanager.IsMutable(s, System.TypeCode.String);
		}

		/// <summary>
		/// Writes always go to the user scope as strings, whatever the setting's real type.
		/// BooleanSetting stores "yes" or "no" through here.
		/// </summary>
		public static void SetValue(TypeCode type, String n)
		{
			Wave.Configuration.ISettingsManager amanager = new Wave.Configuration.ComboSettingsManager("Wave Systems Corp", "Key Transfer Manager", "KeyTransferManager", Wave.Configuration.PolicyManager.Scope.USER);

			string s = SettingsManager.LookupKey(type);
			amanager.SetValue(s, System.TypeCode.String, n);
		}

		/// <summary>
		/// Returns the first certificate with the given thumbprint in the named current-user store,
		/// or throws a localized message when none matches.
		/// </summary>
		private static X509Certificate GetSSLCertificate(string thumb, string store)
		{
			// Open the certificate store to find the archive certificate
			// with a matching thumbprint.  If the certificate isn't found, throw an exception.

			X509Store CertStore = new X509Store(store, StoreLocation.CurrentUser);
			CertStore.Open(OpenFlags.ReadOnly);
			X509Certificate2Collection coll = CertStore.Certificates;
			// The false argument returns matches whether or not they pass validation.
			coll = coll.Find(X509FindType.FindByThumbprint, thumb, false);

			if (coll.Count == 0)
			{
				// throw an exception and let the UI deal with it.
				Assembly thisAssembly = Assembly.GetExecutingAssembly();
				// ensure the current UI Culture is set
				Thread.CurrentThread.CurrentUICulture = new CultureInfo(CultureInfo.CurrentCulture.Name);
				ResourceManager LocRM = new ResourceManager("Wave.KTM.Resource1", thisAssembly);
				throw new System.Exception(LocRM.GetString("resstrCantFindClientSSLCert"));
			}
			
			X509Certificate2 rc = coll[0];
			return rc;
		}
		/// <summary>
		/// Finds the client certificate. A saved thumbprint is looked up directly. Otherwise the
		/// store is filtered by issuer if one is set, the user picks when several remain, and the
		/// chosen thumbprint is saved so later calls take the direct path.
		/// </summary>
		public static X509Certificate GetSSLCertificate()
		{
			Assembly thisAssembly = Assembly.GetExecutingAssembly();
			// ensure the current UI Culture is set
			Thread.CurrentThread.CurrentUICulture = new CultureInfo(CultureInfo.CurrentCulture.Name);
			ResourceManager LocRM = new ResourceManager("Wave.KTM.Resource1", thisAssembly);

			Wave.Configuration.AppSettingsManager amanager =
			Wave.Configuration.AppSettingsManager.GetManager();

			string commonName = amanager.GetValue("Server.CommonName");
			string root = amanager.GetValue("App.BackupRoot");
			string thumb = amanager.GetValue("Client.CertThumb");
			string issuer = amanager.GetValue("Client.CertIssuer");
			string store = amanager.GetValue("Client.CertStore");
			
			// An empty or missing store name falls back to the current user's personal store.
			if(store == null || store.Length == 0)
			{
				// if the store is null, use the Personal store as default.
				store = "My";
			}

			// With a saved thumbprint the issuer is ignored. If that thumbprint no longer matches
			// a certificate, the call throws rather than searching by issuer.
			if (thumb != string.Empty && thumb != null)
			{
				return SettingsManager.GetSSLCertificate(thumb,store);
			}
			
			// Open the certificate store to find the client certificate
			// with a matching thumbprint.  If the certificate isn't found, throw an exception.
			X509Store CertStore = new X509Store(store, StoreLocation.CurrentUser);
				CertStore.Open(OpenFlags.ReadOnly);
				X509Certificate2Collection coll = CertStore.Certificates;
				
				if(issuer != string.Empty  && issuer != null)
				{
					coll = coll.Find(X509FindType.FindByIssuerName, issuer, false);
				}
			X509Certificate rc; 
			if (coll.Count >1)
			{
				// If the dialog result is empty, the loop body is skipped and the no-selection
				// message is thrown. Otherwise only the first selected certificate is used.
				coll = X509Certificate2UI.SelectFromCollection(coll, string.Empty, string.Empty, X509SelectionFlag.SingleSelection);
				foreach(X509Certificate2 c in coll)
				{
					string newthumb = c.Thumbprint;
					// Saving the thumbprint sends the next call down the direct lookup path.
					amanager.AddValue("Client.CertThumb",newthumb);
					amanager.Save();
					rc = c;
					return rc;
				}
				throw new System.Exception(LocRM.GetString("resstrNoCertSelected"));
			}
			else if (coll.Count == 1)
			{
				// A single candidate is taken without asking the user.
				X509Certificate2 c = coll[0];
				
				string newthumb = c.Thumbprint;
				amanager.AddValue("Client.CertThumb",newthumb);
				amanager.Save();
				rc = c;
				return rc;
			}else
			{
				throw new System.Exception(LocRM.GetString("resstrCantFindClientSSLCert"));
			}
			}
	}
}
