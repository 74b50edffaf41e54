/*
 * Implements ISettingsManager by sending each key to one of two stores chosen by the Type given at
 * construction: AppSettingsManager for AppStartupConfigFile, which the parameterless constructor
 * uses, and UserSettingsManager for any other value.
 */
using System;
using System.Configuration;

namespace Wave.Configuration
{
		internal class ConfigFileSettingsManager : ISettingsManager
		{
				/// <summary>
				/// Type here resolves to Wave.Configuration.Type, not System.Type, because names in
				/// the enclosing namespace are found before those brought in by using System.
				/// </summary>
				private Type type;
		
		public ConfigFileSettingsManager() : this ( Configuration.Type.AppStartupConfigFile )
		{}

		public ConfigFileSettingsManager( Type type )
		{
			this.type = type;
		}
	
		public object GetValue( string key, TypeCode type )
		{
			object o = null;

			if ( this.type == Configuration.Type.AppStartupConfigFile )
			{
				// The store is fetched through GetManager on each call rather than held in a
				// field.
				AppSettingsManager asm = AppSettingsManager.GetManager();
				o = asm.GetValue( key, type );
			}
			else
			{
				UserSettingsManager usm = UserSettingsManager.GetManager();
				o = usm.GetValue( key, type );
			}

			return o;
		}

		public object[] GetValues( string key, TypeCode type )
		{
			return null;
		}

		/// <summary>
		/// Overwrites an existing key through Replace, passing the currently stored value as the
		/// old one, or adds a new key, and then saves the store immediately, so every call writes
		/// to the store.
		/// </summary>
		public void SetValue( string key, TypeCode type, object tvalue )
		{
			if ( this.type == Configuration.Type.AppStartupConfigFile )
			{
				AppSettingsManager asm = AppSettingsManager.GetManager();
				if ( asm.KeyExists( key ) )
				{
					asm.Replace( key, asm.GetValue( key ), tvalue );
				}
				else
				{
					asm.AddValue( key, tvalue );
				}
				asm.Save();
			}
			else
			{
				UserSettingsManager usm = UserSettingsManager.GetManager();
				if ( usm.KeyExists( key ) )
				{
					usm.Replace( key, usm.GetValue( key ), tvalue );
				}
				else
				{
					usm.AddValue( key, tvalue );
				}
				usm.Save();
			}
		}

		public void SetValues( string key, TypeCode type, object[] tvalues )
		{}

		public bool IsMutable( string key, TypeCode type )
		{
			return false;
		}
	}
}
