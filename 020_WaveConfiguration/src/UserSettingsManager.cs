/*
 * Keeps one in-memory XML document of per-user appSettings entries, loaded from a config file
 * under the roaming application data folder or first created there as an empty skeleton. Each
 * key's value attribute holds a comma-separated list, and commas inside a single item are replaced
 * by an encoded token so the list can be split again. Edits only change the in-memory document and
 * set a dirty flag. Save writes the file when that flag is set, AbandonChanges reloads the file
 * and clears it, and the finalizer tries a last Save. Callers reach the single instance through
 * GetManager.
 */
using System;
using System.Configuration;
using System.Xml;                     
using System.IO;
using System.Security;
using System.Security.Permissions;
using Microsoft.Win32;
using System.Windows.Forms;

namespace Wave.Configuration
{    
	internal class UserSettingsManager
	{
		static private UserSettingsManager usm;
		
		XmlDocument xml;
		XmlElement userSettingsElement;
		/// <summary>
		/// Set by every in-memory edit and cleared only by Save or AbandonChanges; Save does not
		/// write while it is false.
		/// </summary>
		bool dirty = false;

		/// <summary>
		/// Builds the instance on the first call, which may create the config file; an
		/// ApplicationException from the constructor surfaces here.
		/// </summary>
		public static UserSettingsManager GetManager()
		{
			if(usm == null)
			{
				usm = new UserSettingsManager();
				return usm;
			}
			else
			{
				return usm;
			}
		}

		string configFileName = string.Empty;
		string defaultFileName = string.Empty;

		private UserSettingsManager()
		{
			configFileName = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
			configFileName = configFileName + @"\\Wave Systems Corp\\Key Transfer Manager\\KeyTransferManager.exe.config";
           
			if (System.IO.File.Exists(configFileName))
			{
				try
				{
					xml = new XmlDocument();
					xml.XmlResolver = null;
					xml.Load(configFileName);
					// An appSettings element added here is not marked dirty, so it reaches disk
					// only if a later edit sets dirty before Save.
					userSettingsElement = (XmlElement) xml.SelectSingleNode("//configuration/appSettings");

					if (userSettingsElement == null)
					{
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
				// With no file present, both parent folders are created one level at a time before
				// the skeleton is written.
				string tmpDirName = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
				tmpDirName = tmpDirName + @"\\Wave Systems Corp";
				if (!System.IO.Directory.Exists(tmpDirName))
				{
					System.IO.Directory.CreateDirectory(tmpDirName);
                }

				tmpDirName = tmpDirName + @"\\Key Transfer Manager";
				if (!System.IO.Directory.Exists(tmpDirName))
				{
					System.IO.Directory.CreateDirectory(tmpDirName);
				}

				// Passing null as the encoding makes XmlTextWriter write UTF-8; the skeleton is a
				// comment plus an empty appSettings inside configuration.
				System.Xml.XmlTextWriter tw = null;

				tw = new XmlTextWriter(configFileName, null);
				tw.Indentation = 4;
				tw.IndentChar = ' ';
				tw.Formatting = Formatting.Indented;

				tw.WriteStartDocument();
				tw.WriteComment("This is user configuration data for Wave Key Transfer Manager");
				
				tw.WriteStartElement("configuration");
				tw.WriteStartElement("appSettings");
				tw.WriteEndElement();
				tw.WriteEndElement();

				tw.WriteEndDocument();

				tw.Flush();
				tw.Close();

				// The skeleton just written is loaded the same way as an existing file, so both
				// branches end with xml and userSettingsElement set.
				try
				{
					xml = new XmlDocument();
					xml.XmlResolver = null;
					xml.Load(configFileName);
					userSettingsElement = (XmlElement) xml.SelectSingleNode("//configuration/appSettings");

					if (userSettingsElement == null)
					{
						userSettingsElement = xml.CreateElement("appSettings");
						xml.DocumentElement.AppendChild(userSettingsElement);
					}
				}
				catch (Exception ex)
				{
					throw new ApplicationException("Unable to load the configuration file for this application.", ex);
				}
			}
		}

		/// <summary>
		/// Returns the stored text still encoded and unsplit, or null when no add element has this
		/// key.
		/// </summary>
		public string GetValue(string aKey)
		{
			XmlElement targetElement = (XmlElement) userSettingsElement.SelectSingleNode("add[@key='" + aKey + "']");
			
			if (targetElement != null)
			{
				return targetElement.GetAttribute("value");
			}
			else
			{
				return null;
			}
		}

		/// <summary>
		/// Strings are decoded but not split; types other than String and Boolean go through
		/// Convert.ChangeType, which throws on text it cannot parse. For example, stored
		/// "a&amp;amp;comma;b" read as String returns "a,b". A missing key gives "" for String,
		/// false for Boolean and null otherwise.
		/// </summary>
		public object GetValue(string aKey, TypeCode aType)
		{
			string retVal = GetValue(aKey);

			if (retVal != null)
			{
				try
				{
					if (aType == TypeCode.String)
					{
						string retValStr = (string) Convert.ChangeType(retVal, TypeCode.String);
						return _decodeCommas(retValStr);
					}

					if (aType == TypeCode.Boolean)
					{
						bool retValBool = false;

						// "yes" or "True" in any case (AddValue writes a bool as "True") read as
						// true; any other text reads as false rather than throwing.
						if (String.Compare(retVal, "no", true) == 0)
						{
							retValBool = false;
						}

						if (String.Compare(retVal, "yes", true) == 0 || String.Compare(retVal, "True", true) == 0)
						{
							retValBool = true;
						}

						return retValBool;
					}

					return Convert.ChangeType(retVal, aType);
				}
				catch (Exception e)
				{
					throw e;
				}
			}
			else
			{
				if (aType == TypeCode.String)
				{
					return "";
				}

				if (aType == TypeCode.Boolean)
				{
					return false;
				}

				return null;
			}
		}

		/// <summary>
		/// Splits the list, decodes each item and converts it to aType, so "1,2" read as int gives
		/// {1, 2}; a missing key returns null.
		/// </summary>
		public object[] GetValues(string aKey, System.Type aType)
		{
			string[] retVal = this._GetValues(aKey);
            
			if (retVal != null)
			{
				object[] retValues = new object[retVal.Length-1+1];

				try
				{
					for (int i = 0; i <= retVal.Length-1; i++)
					{
						retValues[i] = Convert.ChangeType(_decodeCommas(retVal[i]), aType);
					}
					return retValues;
				}
				catch (Exception e)
				{
					throw e;
				}
			}
			else
			{
				return null;
			}
		}

		public bool KeyExists(string aKey)
		{
			XmlElement targetElement = (XmlElement) userSettingsElement.SelectSingleNode("add[@key='" + aKey + "']");
			
			if (targetElement == null)
			{
				return false;
			}
			else
			{
				return true;
			}
		}

		/// <summary>
		/// True only when the trimmed, encoded form of aValue exactly equals one stored item.
		/// </summary>
		public bool ValueExists(string aKey, object aValue)
		{
			string strValue = "";

			try
			{
				strValue = (string) Convert.ChangeType(aValue, TypeCode.String);
			}
			catch (Exception e)
			{
				throw e;
			}

			string[] finalValues = this._GetValues(aKey);

			if (finalValues != null)
			{
				if(Array.IndexOf(finalValues, _encodeCommas(strValue.Trim())) >= 0)
				{
					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// Appends to a key's list, or creates the key with this as its only value. For example,
		/// stored "a" plus new value "b,c" becomes "a,b&amp;amp;comma;c".
		/// </summary>
		public void AddValue(string aKey, object newValue)
		{
			string strNewValue = "";

			try
			{
				strNewValue = (string) Convert.ChangeType(newValue, TypeCode.String);
			}
			catch (Exception e)
			{
				throw e;
			}

			XmlElement targetElement = null;

			if (KeyExists(aKey))
			{
				targetElement = _GetSettingsElement(aKey);
				string[] finalValues = this._GetValues(aKey);

				// Comparison is against the trimmed, comma-encoded new value and exact, case-sensitive stored
				// items; an existing duplicate makes this a no-op and leaves dirty unchanged.
				int valueIndex = Array.IndexOf(finalValues, _encodeCommas(strNewValue.Trim()));

				if(valueIndex >= 0)
				{
					return;
				}

				// An empty stored value gets no leading comma, so adding "x" to "" stores "x".
				targetElement.SetAttribute("value", (GetValue(aKey).Length > 0 ? GetValue(aKey) + "," : "") + _encodeCommas(strNewValue.Trim()));
				dirty = true;
			}	
			
			else
			{
				// _CreateSettingsElement encodes the value and sets dirty itself.
				_CreateSettingsElement(aKey, strNewValue.Trim());
			}
		}

		/// <summary>
		/// Each item goes through AddValue in order, so an item equal to one already stored or
		/// earlier in the array is skipped; an exception stops the loop with earlier items already
		/// added.
		/// </summary>
		public void AddValues(string aKey, object[] newValues)
		{
			for (int i = 0; i <= newValues.Length-1; i++)
			{
				try
				{
					AddValue(aKey, Convert.ChangeType(newValues[i], TypeCode.String));
				}
				catch (Exception e)
				{
					throw e;
				}
			}
		}

		/// <summary>
		/// Replaces the first item equal to the trimmed old value with the trimmed new value, then
		/// rejoins the list with each item encoded; throws ApplicationException when the key or the
		/// old value is absent.
		/// </summary>
		public void Replace(string aKey, object oldValue, object newValue)
		{
			XmlElement targetElement = _GetSettingsElement(aKey);
            
			if (targetElement == null)
			{
				throw new ApplicationException("The key " + aKey + " does not exist.");
			}

			string[] origValues = this._GetValues(aKey);

			string oldValueStr = "";
			string newValueStr = "";
			try
			{
				oldValueStr = (string) Convert.ChangeType(oldValue, TypeCode.String);
				newValueStr = (string) Convert.ChangeType(newValue, TypeCode.String);
			}
			catch (Exception e)
			{
				throw e;
			}

			int keyIndex = Array.IndexOf(origValues, oldValueStr.Trim());

			if (keyIndex >= 0)
			{
				origValues[keyIndex] = newValueStr.Trim();
				targetElement.SetAttribute("value", String.Join(",", _encodeCommas(origValues)));
				dirty = true;
			}

			else
			{
				throw new ApplicationException("The value " + oldValueStr.Trim() + " does not exist in the configuration setting with the key " + aKey + ".");
			}
		}

		/// <summary>
		/// Drops the whole add element; a missing key does nothing.
		/// </summary>
		public void Remove(string aKey)
		{
			XmlElement targetElement = _GetSettingsElement(aKey);
            
			if (targetElement != null)
			{
				targetElement.ParentNode.RemoveChild(targetElement);
				dirty = true;
			}
		}

		/// <summary>
		/// Removes the first matching item by copying the items before and after it into an array
		/// one shorter. For example, {"a","b","c"} without "b" copies "a", then "c", and stores
		/// "a,c". A missing key or value does nothing.
		/// </summary>
		public void RemoveValue(string aKey, object aValue)
		{
			XmlElement targetElement = _GetSettingsElement(aKey);
			string strValue = "";

			if (targetElement != null)
			{
				string[] retVal = this._GetValues(aKey);

				if (retVal != null)
				{
					try
					{
						strValue = (string) Convert.ChangeType(aValue, TypeCode.String);
					}
					catch (Exception e)
					{
						throw e;
					}

					int keyIndex = Array.IndexOf(retVal, strValue.Trim());

					if (keyIndex >= 0)
					{
						string[] finalValues = new string[retVal.Length-2+1];

						if (keyIndex == 0)
						{
							Array.Copy(retVal, 1, finalValues, 0, retVal.Length-1);
						}
                        
						else
						{
							Array.Copy(retVal, 0, finalValues, 0, keyIndex);
							Array.Copy(retVal, keyIndex+1, finalValues, keyIndex, retVal.Length-(keyIndex+1));
						}

						targetElement.SetAttribute("value", String.Join(",", _encodeCommas(finalValues)));
						dirty = true;
					}
				}
			}
		}

		/// <summary>
		/// Writes nothing unless an edit set dirty, and clears the flag only after a successful
		/// write.
		/// </summary>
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
			catch (Exception e)
			{
				throw e;
			}
		}

		public bool HasPendingChanges
		{
			get { return dirty; }
		}

		/// <summary>
		/// Compares the application's own appSettings value with the raw text in this user file;
		/// true only when the application value exists and differs, including when the user file
		/// lacks the key.
		/// </summary>
		public bool HasSettingChanged(string aKey)
		{
			string origValue = ConfigurationManager.AppSettings.Get(aKey);

			// Non-short-circuit & is used, but the comparison is evaluated safely even when
			// origValue is null.
			if ((origValue != null) & (origValue != this.GetValue(aKey)))
			{
				return true;
			}
			else
			{
				return false;
			}
		}

		/// <summary>
		/// The file is loaded into a new document before it replaces xml, so a load failure leaves
		/// the current in-memory state as it was.
		/// </summary>
		public void AbandonChanges()
		{
            XmlDocument tempXml = new XmlDocument();
            tempXml.XmlResolver = null;

			try
			{
				tempXml.Load(configFileName);
			}
			catch (Exception e)
			{
				throw e;
			}

            xml = tempXml;
            userSettingsElement = (XmlElement) xml.SelectSingleNode("//configuration/appSettings");

            if (userSettingsElement == null)
            {
                userSettingsElement = xml.CreateElement("appSettings");
                xml.DocumentElement.AppendChild(userSettingsElement);
            }
			dirty = false;
		}

		/// <summary>
		/// Returns the live element; edits made through it do not set dirty.
		/// </summary>
		public XmlElement GetAppSettingsElement()
		{
			return this.userSettingsElement;
		}

		private XmlElement _CreateSettingsElement(string aKey)
		{
			XmlElement newSettingsElement;
            
			newSettingsElement = xml.CreateElement("add");
			newSettingsElement.SetAttribute("key", aKey);
			newSettingsElement.SetAttribute("value", "");
			userSettingsElement.AppendChild(newSettingsElement);
			dirty = true;

			return newSettingsElement;
		}

		private XmlElement _CreateSettingsElement(string aKey, string aValue)
		{
			XmlElement newSettingsElement = this._CreateSettingsElement(aKey);
			newSettingsElement.SetAttribute("value", _encodeCommas(aValue));
			dirty = true;

			return newSettingsElement;
		}

		private XmlElement _GetSettingsElement(string aKey)
		{
			XmlElement existingSettingsElement;
            
			existingSettingsElement = (XmlElement) userSettingsElement.SelectSingleNode("add[@key='" + aKey + "']");

			if (existingSettingsElement != null)
			{
				return existingSettingsElement;
			}

			return null;
		}

		/// <summary>
		/// Splitting an empty value gives one empty item, so a key that exists with no value
		/// returns {""} and not null.
		/// </summary>
		private string[] _GetValues(string aKey)
		{
			string[] delimiter = new string[1];
			delimiter[0] = ",";

			XmlElement targetElement;
			targetElement = (XmlElement) userSettingsElement.SelectSingleNode("add[@key='" + aKey + "']");
            
			if (targetElement != null)
			{
				return targetElement.GetAttribute("value").Split(delimiter[0].ToCharArray());
			}

			return null;
		}

		private string _encodeCommas(string aValue)
		{
			return aValue.Replace(",", "&amp;comma;");
		}

		private string _decodeCommas(string aValue)
		{
			return aValue.Replace("&amp;comma;", ",");
		}

		/// <summary>
		/// Encodes the array in place and returns that same array.
		/// </summary>
		private string[] _encodeCommas(string[] values)
		{
			for (int i = 0; i <= values.Length-1; i++)
			{
				values[i] = _encodeCommas(values[i]);
			}
			return values;
		}

		private string[] _decodeCommas(string[] values)
		{
			for (int i = 0; i <= values.Length-1; i++)
			{
				values[i] = _decodeCommas(values[i]);
			}
			return values;
		}

		/// <summary>
		/// Tries to save pending changes when the instance is collected and ignores any error.
		/// </summary>
		~UserSettingsManager()
		{
			try
			{
				this.Save();
			}
			catch (Exception)
			{
			}
			finally
			{
                xml = null;
			}
		}
	}
}
