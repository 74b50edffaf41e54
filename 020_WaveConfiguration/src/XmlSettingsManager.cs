using System;
using System.IO;
using System.Windows.Forms;
using System.Xml;
using System.Configuration;
using Microsoft.Win32 ;
using System.Security.Principal;
	
namespace Wave.Configuration
{
	/// <summary>
	/// Same comma-list storage as AppSettingsManager, but a missing or empty file is created on
	/// demand and load failures throw instead of being swallowed.
	/// </summary>
	public class XmlSettingsManager
	{
		private static XmlSettingsManager xsm;

		#region Private Members

		private XmlDocument xml;
		private string configFileName = string.Empty;
		private string defaultFileName = string.Empty;
		private XmlElement userSettingsElement;
		private bool dirty;

		#endregion
		#region Construction and Initialization

		/// <summary>
		/// Unlike AppSettingsManager.GetManager, this never returns null; the constructor throws if
		/// the file cannot be loaded or created.
		/// </summary>
		public static XmlSettingsManager GetManager()
		{
			if(xsm==null)
			{
				xsm=new XmlSettingsManager();
				return xsm;
			}
			else
				return xsm;
		}


		// Factor out the initialization code for better maintainability
		private void Init(string configFileName, string configFilePath, bool createIfNotExist)
		{
			// Determine the configuration file name (should be <configuration>.config)
			this.configFileName = configFileName;

			// Check if the config file exists
			FileInfo fileInfo = new FileInfo(configFileName);
			// A zero-length file counts as missing, so it is overwritten with a fresh skeleton
			// when createIfNotExist is true.
			if ((File.Exists(configFileName)) && (fileInfo.Length > 0))
			{
				try
				{
					// Load and parse XML Doc
					xml = new XmlDocument();
					xml.XmlResolver = null;
					xml.Load(configFileName);

					// Get <appSettings> element
					userSettingsElement = (XmlElement)xml.SelectSingleNode("//configuration/appSettings");
					if (userSettingsElement == null)
					{
						// <appSettings> not found, so add it
						userSettingsElement = xml.CreateElement("appSettings");
						xml.DocumentElement.AppendChild(userSettingsElement);
					}
				}
				catch (Exception ex)
				{
					throw new ApplicationException("Unable to load the configuration file for this application.", ex);
				}
			}
			else if (createIfNotExist)
			{
				// The skeleton is written before loading so the usual load path always ends with
				// an appSettings element.
				if(!Directory.Exists(configFilePath))
					Directory.CreateDirectory(configFilePath);
				XmlTextWriter w = null;
				// Passing null for the encoding writes UTF-8 with no encoding attribute in the
				// declaration.
				w = new XmlTextWriter(configFileName, null);
				w.Indentation = 4;
				w.IndentChar = ' ';
				w.Formatting = Formatting.Indented;
				w.WriteStartDocument();
				w.WriteComment("This is user configuration data");
				w.WriteStartElement("configuration");
				w.WriteStartElement("appSettings");
				w.WriteEndElement();

				w.WriteEndElement();
				w.WriteEndDocument();
				w.Flush();
				w.Close();

				//Load config file
				try
				{
					// Load and parse XML Doc
					xml = new XmlDocument();
					xml.XmlResolver = null;
					xml.Load(configFileName);

					// Get <appSettings> element
					userSettingsElement = (XmlElement)xml.SelectSingleNode("//configuration/appSettings");
					if (userSettingsElement == null)
					{
						// <appSettings> not found, so add it
						userSettingsElement = xml.CreateElement("appSettings");
						xml.DocumentElement.AppendChild(userSettingsElement);
					}
				}
				catch (Exception ex)
				{
					throw new ApplicationException("Unable to load the configuration file for this application.", ex);
				}
			}
			else
			{
				throw new ApplicationException("This application has no configuration file (" + configFileName + ").");
			}
		}
		#endregion
		#region Constructor
		// Class contructors

		public XmlSettingsManager(string configFileName, bool createIfNotExist)
		{
			FileInfo fi = null;
			fi = new FileInfo(configFileName);
			DirectoryInfo dir = null;
			// The folder to create is taken from the file path itself, for example
			// C:\data\app.config gives C:\data.
			dir =fi.Directory;
			string path="";
			path = dir.FullName;

			Init(configFileName, path, createIfNotExist);
		}

		public XmlSettingsManager(string configFileName,string configFilePath, bool createIfNotExist)
		{
			Init(configFileName, configFilePath, createIfNotExist);
		}

		public XmlSettingsManager()
			: this(true)
		{
		}

		/// <summary>
		/// The default file lives in a Config\XML subfolder named after the executable, separate
		/// from the file AppSettingsManager uses.
		/// </summary>
		public XmlSettingsManager(bool createIfNotExist)
			: this(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData) + 
				@"\Wave Systems Corp\Config\XML\" +
				Path.GetFileName(Application.ExecutablePath)
				+ ".config",
				System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData) + 
				@"\Wave Systems Corp\Config\XML"	,
				createIfNotExist)
		{
		}

		#endregion

		#region Public Members

		public string GetValue(string aKey)
		{
			// Retrieve <configuration><appSettings><add> element, and return "value" attribute

			XmlNode setting = _GetSettingsElement(aKey);

			if (setting != null)
			{
				// Reads the attribute node directly; an add element with no value attribute makes
				// GetNamedItem return null and this line throws.
				return setting.Attributes.GetNamedItem("value").InnerText;
			}
			else
				return null;
		}

				public object GetValue(string aKey, TypeCode aType)
		{
			string val = GetValue(aKey);

			// Unlike AppSettingsManager, a missing key throws here instead of returning null.
			if (val == null)
			{
				throw new Exception("XML config file value not found.");
			}

			try
			{
				if (aType == TypeCode.String)
				{

					string s= (string)Convert.ChangeType(val, TypeCode.String);
					return _decodeCommas(s);
				}
				else if (aType == TypeCode.Boolean)
				{
					// It is assumed that the value is a string with one of the "no|yes" values
					bool oTrans = false;

					// Accepts "yes"/"no" and "True"/"False" in any case; any other text returns
					// null rather than false.
					if (string.Compare(val, "no", true) == 0 || string.Compare(val, "False", true) == 0)
					{
						oTrans = false;
					}
					else if (string.Compare(val, "yes", true) == 0 || string.Compare(val, "True", true) == 0)
					{
						oTrans = true;
					}
					else
					{
						return null;
					}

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

		/// <summary>
		/// Get values from the XML file based on the given key.  This assumes
		/// the value contains comma seperated values and splits the values
		/// accordingly.  If the string does not contain commas, only
		/// one value is returned.
		/// </summary>
		/// <param name="aKey"></param>
		/// <param name="aType"></param>
		/// <returns>An array of values</returns>
		/// 
		public object[] GetValues(string aKey, System.Type aType)
		{
			string[] vals = _GetValues(aKey);

			if (vals != null)
			{
				// The length equals vals.Length; every split part, including empty ones, is
				// converted.
				object[] newVals = new object[vals.Length - 1 + 1];
				try
				{
					// Apply the type conversion
					int i = 0;
					for (i = 0; i <= vals.Length - 1; i++)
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

		/// <summary>
		/// This method sets a single value to the XML setting file.
		/// This method does not allow you to store comma seperated values.
		/// </summary>
		/// <param name="aKey"></param>
		/// <param name="newValue"></param>
		public void SetValue(string aKey, object newValue)
		{
			// Replaces the whole current text as one value, so a key holding a comma list will not
			// match and Replace throws.
			if (KeyExists(aKey))
				Replace(aKey, GetValue(aKey), newValue);
			else
				AddValue(aKey, newValue);
			// SetValue saves at once; the other mutators only mark the document dirty.
			Save();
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

		public bool ValueExists(string aKey, object aValue)
		{
			string val = "";

			try
			{
				val = (string)Convert.ChangeType(aValue, TypeCode.String);

				string[] values = _GetValues(aKey);

				if (values == null)
					return false;

				if (Array.IndexOf(values, _encodeCommas(val.Trim())) < 0)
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
			catch
			{
				val = "";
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
				int ndx = Array.IndexOf(vals, _encodeCommas(val.Trim()));
				if (ndx >= 0)
				{
					// Do nothing if a similar value is found
					return;
				}
				else
				{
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

			string[] vals = _GetValues(aKey);
			string tmpVal = "";
			string tmpNewVal = "";
			try
			{
				tmpVal = (string)Convert.ChangeType(oldValue, TypeCode.String);
				// A null new value is stored as an empty string, which is how Policy.Remove clears
				// a setting.
				if(newValue == null)
				{
					tmpNewVal = "";
				}
				else
				{
					tmpNewVal = (string)Convert.ChangeType(newValue, TypeCode.String);
				}
			}
			catch (Exception ex)
			{
				throw ex;
			}

			int ndx = Array.IndexOf(vals, tmpVal.Trim());
			if (ndx >= 0)
			{
				// Replace the old value with the new
				vals[ndx] = tmpNewVal.Trim();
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
							Array.Copy(vals, ndx + 1, newVals, ndx, vals.Length - (ndx + 1));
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
				return false;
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
			// userSettingsElement is taken from the reloaded document so later edits reach it.
			xml = newXml;
			userSettingsElement = (XmlElement)xml.SelectSingleNode("//configuration/appSettings");
			if (userSettingsElement == null)
			{
				userSettingsElement = xml.CreateElement("appSettings");
				xml.DocumentElement.AppendChild(userSettingsElement);
			}
			dirty = false;
		}

		public XmlElement GetAppSettingsElement()
		{
			return userSettingsElement;
		}

		#endregion

		#region Private Members

		private XmlElement _CreateSettingsElement(string aKey)
		{
			XmlElement newKey = xml.CreateElement("add");
			newKey.SetAttribute("key", aKey);
			newKey.SetAttribute("value", "");
			userSettingsElement.AppendChild(newKey);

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
			foreach (XmlNode node in userSettingsElement.ChildNodes)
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
			if (setting != null)
				return setting.GetAttribute("value").Split(",".ToCharArray());
			else
				return null;
		}

		private string _encodeCommas(string aValue)
		{
			// The replacement text contains no comma, so an encoded value stays one part when
			// split on commas.
			return aValue.Replace(",", "&amp;comma;");
		}
		private string _decodeCommas(string aValue)
		{
			return aValue.Replace("&amp;comma;", ",");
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
		~XmlSettingsManager() 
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
