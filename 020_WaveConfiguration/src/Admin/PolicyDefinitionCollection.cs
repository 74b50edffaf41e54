/*
 * Holds PolicyDefinition objects in CollectionBase's inner list together with the application
 * name, executable name and CLASS scope they share.
 */
using System;
using System.Collections;

namespace Wave.Configuration.Admin
{
	public class PolicyDefinitionCollection : CollectionBase
	{
		private string _application_name;
		private string _executable_name;
		private CLASS _scope;

		public CLASS CLASS
		{
			get
			{
				return this._scope;
			}
			set
			{
				this._scope = value;
			}
		}

		public PolicyDefinitionCollection() : base()
		{
		}

		public string ApplicationName
		{
			get
			{
				return this._application_name;
			}
			set
			{
				this._application_name = value;
			}
		}
	
		public string ExecutableName
		{
			get
			{
				return this._executable_name;
			}
			set
			{
				this._executable_name = value;
			}
		}

		public int Add( PolicyDefinition policy )
		{
			return this.InnerList.Add( policy );
		}

		public void Remove( PolicyDefinition definition )
		{
			this.InnerList.Remove( definition );
		}

		/// <summary>
		/// Walks the list in insertion order and returns the first entry whose Key equals index, so
		/// with duplicate keys later entries are never reached; a missing key throws a plain
		/// Exception rather than returning null.
		/// </summary>
		public PolicyDefinition this[ string index ]
		{
			get
			{
				foreach( PolicyDefinition p in InnerList )
				{
					if ( p.Key == index )
					{
						return p;
					}
				}

				throw new Exception("Invalid index");
			}
		}
	}
}
