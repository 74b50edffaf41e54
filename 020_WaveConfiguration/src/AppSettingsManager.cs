using System;
using System.IO;
using System.Windows.Forms;
using System.Xml;
using System.Configuration;


namespace Wave.Configuration
{
	/// <summary>
	/// Keeps the appSettings of a per-executable config file under common program data; values for
	/// one key are stored as a single comma-separated attribute.
	/// </summary>
	public class AppSettingsManager
	{
		private static AppSettingsManager asm;

		#region Private Members

		private XmlDocument xml;
		private string configFileName;
		private XmlElement appSettingsElement;
		private bool dirty;
		private bool bInit;
		private enum bFlagEnum
		{
			SUCCESS     = 0x00000000,
			LOAD_FAIL   = 0x00000001,
			FILE_NOT_FOUND  = 0x00000002
		};
		#endregion

		#region Constructor

		public AppSettingsManager()
		{
			// Determine the configuration file name (should be <configuration>.config)
			configFileName = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData) +
				@"\Wave Systems Corp\Config\" +
				Path.GetFileName(Application.ExecutablePath) + ".config";

			// Check if the config file exists
			FileInfo fileInfo = new FileInfo(configFileName);
			// When the file is missing only the folders are created and bInit stays false, so
			// GetManager returns null rather than an instance with no document.
			if (fileInfo.Exists)
			{
				try
				{
					// Load and parse XML Doc
					xml = new XmlDocument();
					xml.XmlResolver = null;
					xml.Load(configFileName);

					// Get <appSettings> element
					appSettingsElement = (XmlElement)xml.SelectSingleNode("//configuration/appSettings");
					if (appSettingsElement == null)
					{
						// <appSettings> not found, so add it
						appSettingsElement = xml.CreateElement("appSettings");
						// Assumes the document has a root element; if it does not, the exception
						// is swallowed and bInit stays false.
						xml.DocumentElement.AppendChild(appSettingsElement);
					}
					bInit=true;
				}
				catch (Exception)
				{
				}
			}
			else
			{
				//Create the applications data folder if it does not already exist
				string path = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData) + @"\Wave Systems Corp";
				if (!Directory.Exists(path))
					Directory.CreateDirectory(path);

				path = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData) + @"\Wave Systems Corp\Config";
				if (!Directory.Exists(path))
					Directory.CreateDirectory(path);
			}
		}

		/// <summary>
		/// A null result is not cached, so every call after a failure retries the load.
		/// </summary>
		public static AppSettingsManager GetManager()
		{
			if (asm == null)
			{
				asm = new AppSettingsManager();
				if(asm.bInit==false)
					asm=null;
				return asm;
			}
			else
				return asm;
		}
		#endregion
		#region Public Members

		public string GetValue(string aKey)
		{
			// Retrieve <configuration><appSettings><add> element, and return "value" attribute
			XmlElement setting = _GetSettingsElement(aKey);
			if (setting != null)
				return setting.GetAttribute("value");
			else
				return null;
			
		}

		public object GetValue(string aKey, TypeCode aType)
		{
			string val = GetValue(aKey);



			if (val != null)
			{
				try
				{
					if (aType == TypeCode.String)
					{

					  string s= (string)Convert.ChangeType(val, TypeCode.String);
					  // Only the String conversion decodes the stored comma escape; other types
					  // see the raw text.
					  return _decodeCommas(s);
					}
					else if (aType == TypeCode.Boolean)
					{
						// It is assumed that the value is a string with one of the "no|yes" values
						bool oTrans = false;

						// "yes" or "True" (case-insensitive; AddValue writes a bool as "True")
						// yields true, any other text false.
						if (string.Compare(val, "no", true) == 0)
						  oTrans = false;
						if (string.Compare(val, "yes", true) == 0 || string.Compare(val, "True", true) == 0)
						  oTrans = true;

						return oTrans;
					}
					else
						return Convert.ChangeType(val, aType);
				}
				catch (Exception ex)
				{
					throw ex;
				}
			}
			else
				return null;
		}

		public object[] GetValue(string aKey, System.Type aType)
		{
			// Values are split on commas and each part decoded; an empty value attribute yields one
			// empty string, not an empty array.
			string[] vals = _GetValues(aKey);

			if (vals!=null && vals.Length!=0)
			{
				object[] newVals = new object[vals.Length];
				try
				{
					// Apply the type conversion
					int i = 0;
					for ( i= 0; i < vals.Length; i++)
					{
						newVals[i] = Convert.ChangeType(_decodeCommas(vals[i]), aType);
					}

					return newVals;
				}
				catch (Exception ex)
				{
					throw ex;
				}
			}
			else
				return null;
		}


		public bool KeyExists(string aKey)
		{
			// Retrieve <configuration><appSettings><add> element, and return "value" attribute
			XmlElement setting = _GetSettingsElement(aKey);
			if (setting == null)
				return false;
			else
				return true;
		}

		public bool  ValueExists(string aKey, object aValue)
		{
			string val = "";

			try
			{
				val = (string)Convert.ChangeType(aValue, TypeCode.String);

				string[] values = _GetValues(aKey);

				if (values == null)
					return false;

				// Matching is exact and case-sensitive against the split parts; only the value
				// passed in is trimmed, not the stored parts.
				if ( Array.IndexOf(values, _encodeCommas(val.Trim())) < 0)
					return false;
			}
			catch (Exception ex)
			{
				throw ex;
			}

			return true;
		}

		public void AddValue(string aKey, object newValue)
		{
			string val = "";
			string[] vals;
			try
			{
				val = (string)Convert.ChangeType(newValue, TypeCode.String);
			}
			catch (Exception ex)
			{
				throw ex;
			}

			// If the key exists, then
			// append the provided value to the key list
			// else 
			// create a new key and value
			XmlElement setting = null;
			if (KeyExists(aKey))
			{
				// Append the passed parameters

				setting = _GetSettingsElement(aKey);

				// Check for a similar value in the key set of values
				vals = _GetValues(aKey);
				// A value already present leaves the setting unchanged, so the list holds no
				// duplicates added through this method.
				int ndx = Array.IndexOf(vals, _encodeCommas(val.Trim()));
				if (ndx >= 0)
				{
					// Do nothing if a similar value is found
					return;
				}
				else
				{
					// GetValue returns the stored text unchanged, so existing parts keep their
					// escaping and only the new part is encoded.
					setting.SetAttribute("value", (GetValue(aKey).Length == 0 ? "" : GetValue(aKey) + ",") + _encodeCommas(val.Trim()));
					dirty = true;
				}
			}
			else
			{
				_CreateSettingsElement(aKey, val.Trim());
			}
		}

		public void AddValues(string aKey, object[] newValues)
		{
			for (int i = 0; i <= newValues.Length - 1; i++)
			{
				// Add all values in the array to the key
				try
				{
					AddValue(aKey, Convert.ChangeType(newValues[i], TypeCode.String));
				}
				catch (Exception ex)
				{
					throw ex;
				}
			}
		}

		public void Replace(string aKey, object oldValue, object newValue)
		{
			// Get the values for the key
			XmlElement setting = _GetSettingsElement(aKey);
			if (setting == null)
				throw new ApplicationException("The key " + aKey + " does not exist.");

			string[] vals =  _GetValues(aKey);
			string tmpVal = "";
			string tmpNewVal = "";
			try
			{
				tmpVal = (string)Convert.ChangeType(oldValue, TypeCode.String);
				tmpNewVal = (string)Convert.ChangeType(newValue, TypeCode.String);
			}
			catch (Exception ex)
			{
				throw ex;
			}

			int ndx = Array.IndexOf(vals, tmpVal.Trim());
			if (ndx >= 0)
			{
				// Replace the old value with the new
				vals[ndx] =  tmpNewVal.Trim();
				// _encodeCommas rewrites the elements of vals in place before they are joined.
				setting.SetAttribute("value", string.Join(",", _encodeCommas(vals)));
				dirty = true;
			}
			else
				throw new ApplicationException("The value " + tmpVal.Trim() +
					" does not exist in the configuration setting with the key " + aKey + ".");
		}

		public void Remove(string aKey)
		{
			// Load the key
			XmlElement setting = _GetSettingsElement(aKey);
			// Delete the entire node
			if (setting != null)
			{
				setting.ParentNode.RemoveChild(setting);
				dirty = true;
			}
		}

		public void RemoveValue(string aKey, object aValue)
		{
			// Load the key
			XmlElement setting = _GetSettingsElement(aKey);
			string val = "";
			if (setting != null)
			{
				string[] vals = _GetValues(aKey);
				if (vals != null)
				{
					// Load the value
					try
					{
						val = (string)Convert.ChangeType(aValue, TypeCode.String);
					}
					catch (Exception ex)
					{
						throw ex;
					}
					int ndx = Array.IndexOf(vals, val.Trim());
					if (ndx >= 0)
					{
						// Remove the value from the set

						string[] newVals = new string[vals.Length - 2 + 1];

						if (ndx == 0)
							Array.Copy(vals, 1, newVals, 0, vals.Length - 1);
						else
						{
							// Put the set before the item
							Array.Copy(vals, 0, newVals, 0, ndx);

							// Put the set after the item
							Array.Copy(vals, ndx + 1, newVals,  ndx, vals.Length - (ndx + 1));
						}

						// Update the element
						setting.SetAttribute("value", string.Join(",", _encodeCommas(newVals)));

						dirty = true;
					}
				}
			}
		}

		public void Save()
		{
			try 
			{
				// Writes only after a change, and clears the flag only once the write has
				// succeeded.
				if (dirty)
				{
					xml.Save(configFileName);
					dirty = false;
				}
			}
			catch (Exception ex)
			{
				throw ex;
			}
		}

		public bool HasPendingChanges
		{
			get { return dirty; }
		}

		public bool HasSettingChanged(string aKey)
		{
			string appConfigValue = ConfigurationManager.AppSettings.Get(aKey);
			if (appConfigValue != null)
				return appConfigValue != GetValue(aKey);
			else
				return true;
		}

		public void AbandonChanges()
		{
			// Reload the settings config file
			XmlDocument newXml = new XmlDocument();
			newXml.XmlResolver = null;
			try
			{
				newXml.Load(configFileName);
			}
			catch (Exception ex)
			{
				throw ex;
			}
			// appSettingsElement is taken from the reloaded document, so lookups and edits after
			// this call apply to it.
			XmlElement newAppSettings = (XmlElement)newXml.SelectSingleNode("//configuration/appSettings");
			if (newAppSettings == null)
			{
				newAppSettings = newXml.CreateElement("appSettings");
				newXml.DocumentElement.AppendChild(newAppSettings);
			}
			xml = newXml;
			appSettingsElement = newAppSettings;
			dirty = false;
		}

		public XmlElement GetAppSettingsElement()
		{
			return appSettingsElement;
		}

		#endregion

		#region Private Members

		private XmlElement _CreateSettingsElement(string aKey)
		{
			XmlElement newKey = xml.CreateElement("add");
			newKey.SetAttribute("key", aKey);
			newKey.SetAttribute("value", "");
			appSettingsElement.AppendChild(newKey);

			dirty = true;

			return newKey;
		}

		private XmlElement _CreateSettingsElement(string aKey, string aValue)
		{
			XmlElement setting = _CreateSettingsElement(aKey);
			setting.SetAttribute("value", _encodeCommas(aValue));

			dirty = true;

			return setting;
		}

		private XmlElement _GetSettingsElement(string aKey)
		{
			// Find the <add> element with the given key
			string key = (aKey == null) ? "" : aKey;
			foreach (XmlNode node in appSettingsElement.ChildNodes)
			{
				XmlElement element = node as XmlElement;
				if (element != null && element.Name == "add" && element.HasAttribute("key") && element.GetAttribute("key") == key)
					return element;
			}
			return null;
		}

		private string[] _GetValues(string aKey)
		{
			XmlElement setting = _GetSettingsElement(aKey);
			string delimiter = ",";
			if (setting != null)
				return setting.GetAttribute("value").Split(delimiter.ToCharArray());
			else
				return null;
		}

		private string _encodeCommas(string aValue)
		{
			// The replacement text contains no comma, so encoded values survive the comma split
			// used by _GetValues.
			return aValue.Replace(",", "&amp;comma;");
		}
		private string[] _encodeCommas(string[] values)
		{
			for (int i = 0; i <= values.Length - 1; i++)
			{
				// Add all values in the array to the key
				values[i] = _encodeCommas(values[i]);
			}

			return values;
		}

		private string _decodeCommas(string aValue)
		{
			return aValue.Replace("&amp;comma;", ",");
		}
		private string[] _decodeCommas(string[] values)
		{
			for (int i = 0; i <= values.Length - 1; i++)
			{
				// Add all values in the array to the key
				values[i] = _decodeCommas(values[i]);
			}

			return values;
		}
		#endregion

		#region Overriden Methods

		/// <summary>
		/// Saving from the finalizer persists unsaved changes when the object is collected; an
		/// exception from Save still lets finally run.
		/// </summary>
		~AppSettingsManager() 
		{
			try 
			{
				Save();
			}
			catch (Exception)
			{
			}
			finally 
			{
				xml = null;
			}
		}


		#endregion
	}
}
