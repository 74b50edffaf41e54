/*
 * Loads each XML policy definition file from a policies folder under the common application data
 * directory into a DomainRoot, then groups the loaded roots into machine and user
 * PolicyDefinitionCollection arrays. The constructor fills _roots first because both grouping
 * passes read it. The two getters return the arrays built once at construction. Failures are
 * written to the Windows event log instead of being thrown, so a bad file is skipped and the rest
 * still load.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Collections;
using System.Xml;
using System.Xml.Serialization;

namespace Wave.Configuration.Admin
{
	public class PolicyAdministrator
	{
		/// <summary>
		/// Holds one DomainRoot for each file that deserialized without an exception, in the order
		/// the directory listing returns the files.
		/// </summary>
		private ArrayList _roots;
		private PolicyDefinitionCollection[] _machine_policies;
		private PolicyDefinitionCollection[] _user_policies;

		public PolicyAdministrator()
		{
			// Must run before the two Create calls, which iterate _roots.
			_roots = EnumeratePolicyDefinitionFiles();
            _machine_policies = CreateMachinePolicyDefinitionCollections();
            _user_policies = CreateUserPolicyDefinitionCollections();
		}


        public PolicyDefinitionCollection[] GetUserPolicyDefinitionCollections()
        {
            return _user_policies;
        }

        public PolicyDefinitionCollection[] GetMachinePolicyDefinitionCollections()
        {
            return _machine_policies;
        }


		private ArrayList EnumeratePolicyDefinitionFiles()
		{
			ArrayList roots = new ArrayList();

			string filepath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData);
			string policiespath = filepath + @"\Wave Systems Corp\Common\policies";

			DirectoryInfo dir = new DirectoryInfo(policiespath);
			// If the folder is missing, the list stays empty and both policy arrays come out
			// empty.
			if (dir.Exists)
			{
				DeserialConfigData dc;

				// If the deserializer cannot be built, the error is logged and no file is read.
				try
				{
					dc = new DeserialConfigData();
				}
 				catch (Exception ex)
				{
					EventLog.WriteEntry("Wave TCG Client Services", ex.Message, EventLogEntryType.Error, 110);
					return roots;
				}

				foreach (FileInfo file in dir.GetFiles("*.xml"))
				{
                    try
                    {
                        XmlReaderSettings schemaSettings = new XmlReaderSettings();
                        schemaSettings.ConformanceLevel = ConformanceLevel.Fragment;
                        schemaSettings.IgnoreWhitespace = true;
                        schemaSettings.IgnoreComments = true;

                        XmlReader reader = XmlReader.Create(file.FullName, schemaSettings);
                        DomainRoot domain = (DomainRoot)dc.Read_DomainRoot(reader);
                        reader.Close();

                        roots.Add(domain);
                    }
                    catch (Exception ex)
                    {
						string msg = "Error processing config file: " + file.FullName;
						EventLog.WriteEntry("Wave TCG Client Services", msg + " Error: " + ex.Message, EventLogEntryType.Error, 111);
                    }
				}
			}

			return roots;
		}


        private PolicyDefinitionCollection[] CreateMachinePolicyDefinitionCollections()
        {
            return CreatePolicyDefinitionCollections(CLASS.MACHINE);
        }

        private PolicyDefinitionCollection[] CreateUserPolicyDefinitionCollections()
        {
            return CreatePolicyDefinitionCollections(CLASS.USER);
        }

        private PolicyDefinitionCollection[] CreatePolicyDefinitionCollections(CLASS type)
        {
            ArrayList collections = new ArrayList();

            // Each root whose CLASS matches becomes one collection with one PolicyDefinition per
            // POLICY entry. For example, two machine files with three and five policies give a
            // two-element machine array.
            foreach (DomainRoot root in this._roots)
            {
                if (root.CLASS == type)
                {
                    PolicyDefinitionCollection col = new PolicyDefinitionCollection();
                    col.ApplicationName = root.CATEGORY.CATEGORY1.NAME;
					col.ExecutableName = root.CATEGORY.CATEGORY1.EXENAME;
                    col.CLASS = type;

                    foreach (POLICY def in root.CATEGORY.CATEGORY1.POLICY)
                    {
                        PolicyDefinition inst = new PolicyDefinition(def);
                        col.Add(inst);
                    }

                    collections.Add(col);
                }
            }

            // When no roots match, the result is an empty array, not null.
            PolicyDefinitionCollection[] tmp = new PolicyDefinitionCollection[collections.Count];
            for (int i = 0; i < collections.Count; i++)
            {
                tmp[i] = (PolicyDefinitionCollection)collections[i];
            }

            return tmp;
        }
	}
}
