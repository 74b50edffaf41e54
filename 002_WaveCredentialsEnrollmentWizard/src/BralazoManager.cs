using System;
using System.Windows.Forms;
using System.Runtime.InteropServices;

using BraneFen;

namespace Wave.CredentialsEnrollmentWizard
{
	/// <summary>
	/// Summary description for BralazoManager.
	/// </summary>
	class BralazoManager : IEnroller
	{
		
		#region Private Members

		/// <summary>
		/// Created lazily by Initialize and reused. It stays null until the first call that needs
		/// it, or stays null if every creation attempt threw COMException.
		/// </summary>
		private BraneFen.CVTApiWrapper bralazo;
        private BraneFen.EnrollStatus enrollStatus;
        
        #endregion
		
		#region Constructor
		
		public BralazoManager()
		{
			// GetEnrollStatus returns UNSET until an EnrollUser call reaches the wrapper.
			this.enrollStatus = EnrollStatus.ENROLL_STATUS_UNSET;
		}
		
		#endregion
		
		#region IEnroller Members
	
        /// <summary>
        /// Returns the last enroll status
        /// </summary>
        /// <returns></returns>
        public BraneFen.EnrollStatus GetEnrollStatus()
        {
            return this.enrollStatus;
        }
        
        /// <summary>
        /// Enrolls a user with a given password
        /// </summary>
        /// <param name="username"></param>
        /// <param name="domain"></param>
        /// <param name="passphrase"></param>
        /// <returns></returns>
		public bool EnrollUser(string username, string domain, string passphrase) 
		{
			byte[] hash = Utils.CreateKeyByte_16(passphrase);
			return this.EnrollUser(username, domain, hash);
		}
		
        /// <summary>
        /// Enrolls a user with a given passphrase using a hash password
        /// </summary>
        /// <param name="username"></param>
        /// <param name="domain"></param>
        /// <param name="hash"></param>
        /// <returns></returns>
		public bool EnrollUser(string username, string domain, byte[] hash) 
		{
            // Passed by ref to the wrapper. The value it holds after the call becomes the recorded
            // enroll status.
            int nEnrollStatus = 5;
            
            bool bRet = false;

			// Initialize runs only when no wrapper exists yet, so one instance serves all later
			// calls.
			if (bralazo == null && !this.Initialize())
            {
                throw new SensorNotFoundException();
            }

			// Names are lowercased before every wrapper call, so enroll, lookup, delete and verify
			// use the same key whatever the input case. ToLower follows the thread culture set in
			// Main. A null name throws here.
			username = username.ToLower();
            domain = domain.ToLower();

			bRet = bralazo.EnrollUser(0, username, domain, hash, ref nEnrollStatus);
            // Recorded whether or not the enrollment succeeded, so a failed call still leaves its
            // status readable.
            this.enrollStatus = (BraneFen.EnrollStatus)nEnrollStatus;

            return bRet;
		}
		
        /// <summary>
        /// Deletes an user
        /// </summary>
        /// <param name="username"></param>
        /// <param name="domain"></param>
        /// <returns></returns>
		public bool DeleteUser(string username, string domain) 
		{
			if (bralazo == null && !this.Initialize())
                throw new SensorNotFoundException();

            username = username.ToLower();
            domain = domain.ToLower();

			return bralazo.DeleteUser(0, username, domain);
		}

        /// <summary>
        /// Determines if a user is enrolled
        /// </summary>
        /// <param name="username"></param>
        /// <param name="domain"></param>
        /// <returns></returns>
        public bool IsUserEnrolled(string username, string domain)
        {
            if (bralazo == null && !this.Initialize())
                throw new SensorNotFoundException();

            username = username.ToLower();
            domain = domain.ToLower();

            return bralazo.IsUserEnabled(username, domain);
        }
        
        /// <summary>
        /// Verifies if a given pPhrase is the correct pPhrase
        /// </summary>
        /// <param name="username"></param>
        /// <param name="domain"></param>
        /// <returns></returns>
        public bool VerifyPassphrase(string username, string domain, string passphrase) 
		{
            bool bMatchedFP;
            return this.VerifyPassphrase(username, domain, passphrase, out bMatchedFP);
        }
        
        /// <summary>
        /// Verifies if a given pPhrase is the correct pPhrase if bMatchedFP is set to true the
        /// passphrase was obtained through the fingerprint verification. If set
        /// to false was matched through pPhrase comparison, so the result will be false
        /// if the user entered an empty passphrase only the fingerprint verification
        /// will be performed.
        /// </summary>
        /// <param name="username"></param>
        /// <param name="domain"></param>
        /// <param name="passphrase"></param>
        /// <param name="bMatchedFP"></param>
        /// <returns></returns>
        public bool VerifyPassphrase(string username, string domain, string passphrase, out bool bMatchedFP) 
		{
            // Unlike most members, this always runs Initialize and replaces any existing wrapper
            // with a new instance.
            if (!this.Initialize())
                throw new SensorNotFoundException();

            username = username.ToLower();
            domain = domain.ToLower();
            
            byte[] hash = Utils.CreateKeyByte_16(passphrase); /* hash of the password  */

            // Must be assigned before it can be passed by ref. The wrapper may set it to true.
            bMatchedFP = false;
			return bralazo.VerifyPassphrase(username, domain, hash, ref bMatchedFP);
		}
		
        /// <summary>
        /// Gets the stored user passphrase within the sensor
        /// </summary>
        /// <param name="username"></param>
        /// <param name="domain"></param>
        /// <param name="passphrase"></param>
        /// <returns></returns>
		public bool GetPassphrase(string username, string domain, byte[] passphrase) 
		{
            // Also always runs Initialize, replacing any existing wrapper.
            if (!this.Initialize())
                throw new SensorNotFoundException();

            username = username.ToLower();
            domain = domain.ToLower();

			// Filled by the wrapper. Each element is copied into the caller's buffer, which must
			// be at least as long as the returned array.
			Array passphraseArray = null;
			bool bRet = bralazo.GetPassphrase(username, domain, ref passphraseArray);

			// On false, the caller's buffer is left untouched.
			if(bRet)
			{
				for(int index=0; index<passphraseArray.Length;index++)
				{
					passphrase[index] = (byte)passphraseArray.GetValue(index);
				}
			}
			return bRet;
		}

        /// <summary>
        /// Sets the new password within the sensor
        /// </summary>
        /// <param name="username"></param>
        /// <param name="domain"></param>
        /// <param name="passphrase"></param>
        /// <returns></returns>
		public bool ChangePassphrase(string username, string domain, string newPassphrase) 
		{
			if (bralazo == null && !this.Initialize())
                throw new SensorNotFoundException();

            username = username.ToLower();
            domain = domain.ToLower();

            byte[] newHash = Utils.CreateKeyByte_16(newPassphrase);
			
			return bralazo.ReplacePassphrase(0, username, domain, newHash);
		}

        /// <summary>
        /// Begins the transaction
        /// </summary>
        /// <returns></returns>
        public bool BeginTransaction() 
		{
			if (bralazo == null && !this.Initialize())
                throw new SensorNotFoundException();

			// The wrapper returns 0 on success. Any other code maps to false.
			return (bralazo.BeginTransaction() == 0);
		}
		
        /// <summary>
        /// Commits the transaction
        /// </summary>
        /// <returns></returns>
		public bool CommitTransaction() 
		{
			if (bralazo == null && !this.Initialize())
                throw new SensorNotFoundException();

			return (bralazo.CommitTransaction() == 0);
		}
		
        /// <summary>
        /// Aborts the transaction
        /// </summary>
        /// <returns></returns>
		public bool AbortTransaction() 
		{
			if (bralazo == null && !this.Initialize())
                throw new SensorNotFoundException();

			return (bralazo.AbortTransaction() == 0);
		}

        /// <summary>
        /// Determines if the sensor is working
        /// </summary>
        /// <returns></returns>
        public bool IsSensorWorking()
        {
            // Up to five creation attempts: the count reaches 5 before the "<= 4" check stops the
            // loop. The probe instance is never stored in bralazo, so this does not initialize the
            // manager.
            int numberOfTries = 0;
            bool bRet = true;
            IVTApiWrapper wrapper = null; 
            do
            {
                try
                {
                    bRet = true;
                    numberOfTries++;
                    wrapper = new CVTApiWrapperClass();
                }
                catch (COMException)
                {
                    bRet = false;
                    wrapper = null;
                }
            } while (!bRet && numberOfTries <= 4); 
            return (wrapper != null);
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Tries up to five times and stops at the first success. Returns false only if all five
        /// attempts threw COMException. Other exceptions propagate to the caller.
        /// </summary>
        private bool Initialize()
        {
			int numberOfTries = 0;
            bool bRet = true;
            do
            {
                try
                {
                    bRet = true;
                    numberOfTries++;
                    bralazo = new CVTApiWrapperClass();
                }
                catch (COMException)
                {
                    bRet = false;
                    bralazo = null;
                }
            } while (!bRet && numberOfTries <= 4);
            return (bralazo!=null);
        }
        #endregion
	}
}
