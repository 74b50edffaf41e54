namespace Wave.SecurityCenter
{
	#region Using Directives

	using System;

	#endregion

	/// <summary>
	/// Managers setting saving for the security center applicaion
	/// </summary>
	internal class SettingsManager
	{
		#region Fields

		// These are XML settings
		Wave.Configuration.XmlSettingsManager	manager;
		Wave.Configuration.XmlSettingsManager app_manager;

		#endregion
        
        /// <summary>
		/// Contructor.
		/// </summary>
		public SettingsManager() 
		{
			// Create config settings for this application. This config file will be created if it does not
			// already exist.
			string user_path = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\Northwind Labs\Embassy Security Center";
			// The per-user file is opened with true and the program-folder file with false. The
			// first may be created if absent, as the comment above says.
			this.manager = new Wave.Configuration.XmlSettingsManager(user_path + @"\EmbassySecurityCenter.exe.config", user_path, true);
            System.Reflection.Assembly executingAssembly = System.Reflection.Assembly.GetExecutingAssembly();
            string application_path = System.IO.Directory.GetParent(executingAssembly.Location).FullName;
			this.app_manager = new Wave.Configuration.XmlSettingsManager(application_path + @"\EmbassySecurityCenter.exe.config", application_path, false);
		}

		/// <summary>
		/// Retrieves the user preferences based on the specified code.
		/// </summary>
		/// <param name="code">The code to be checked.</param>
		/// <returns>Returns the value based on the specified code.</returns>
 		public object GetValue(TYPECODE code) 
		{
			// Stays null only if the code matches no case and nothing throws.
			object ret = null;

			try 
			{
				switch (code) 
				{
                    case TYPECODE.USER_LICENSE_ACCEPTED:
                        ret = this.manager.GetValue(LookupString(code), TypeCode.Boolean);
                        break;

                    case TYPECODE.APP_EULA_TYPE:
                        ret = this.app_manager.GetValue(LookupString(code), TypeCode.String);
                        break;
				}
			}
				// something else was found in the file so just send back the default value
			catch
			{
				// Any failure in the lookup falls back to false, including an unknown code,
				// because LookupString throws for it. APP_EULA_TYPE also falls back to the boolean
				// false rather than a string, so callers must not assume the result is a string.
				switch (code) 
				{
                    case TYPECODE.USER_LICENSE_ACCEPTED:
                        ret = false;
                        break;

                    case TYPECODE.APP_EULA_TYPE:
                        ret = false;
                        break;

                    default:
                        ret = false;
                        break;
				}
			}

			return ret;
		}

        /// <summary>
        /// Sets a user preference value.
        /// </summary>
        /// <param name="code">The code of the preference.</param>
        /// <param name="v">The value of the preference.</param>
        /// <param name="type">The type of the value parameter.</param>
        public void SetValue(TYPECODE code, object v, TypeCode type)
        {
            string key = LookupString(code);

            // Keys are routed by name: only a key starting with "App." is written to the file
            // beside the program; every other key goes to the per-user file. A new code must
            // follow this prefix rule or its value lands in the wrong file.
            if (key.StartsWith("App."))
            {
                if (this.app_manager.KeyExists(key) == true)
                {
                    // An existing key is replaced using its current value. A missing key is added
                    // instead.
                    this.app_manager.Replace(key, this.app_manager.GetValue(key), v);
                }
                else
                {
                    this.app_manager.AddValue(key, v);
                }

                // Each set writes the whole file straight away, so nothing is held back for a
                // later save.
                this.app_manager.Save();
            }
            else
            {
                if (this.manager.KeyExists(key) == true)
                {
                    this.manager.Replace(key, this.manager.GetValue(key), v);
                }
                else
                {
                    this.manager.AddValue(key, v);
                }

                this.manager.Save();
            }
        }

		private string LookupString(TYPECODE code) 
		{
			string ret = null;

			switch(code) 
			{	
                case TYPECODE.USER_LICENSE_ACCEPTED:
                    ret = "License Accepted";
                    break;

                case TYPECODE.APP_EULA_TYPE:
                    ret = "App.EULAType";
                    break;

                default:
                    // SetValue has no catch, so an unknown code makes it throw this exception.
                    throw new System.Exception("Invalid TYPECODE");
			}

			return ret;
		}

		public enum TYPECODE : int 
		{
            USER_LICENSE_ACCEPTED = 0,
			APP_EULA_TYPE = 1
		}
	}
}
