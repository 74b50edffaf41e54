using System;
using System.Runtime.Serialization;
using System.Text;

namespace Wave.KTM
{
	/// <summary>
	/// This abstract class serves as the basic building block for a remote archive
	/// or location to hold items, namely migration keys.  It stores the public key,
	/// location, account name and whether or not it is selected in the archive
	/// collection list box.
	/// </summary>
	[Serializable]
	public abstract class Account : ISerializable, IAccount
	{
		/// <summary>
		/// These fields are written by GetObjectData and read back by the deserialization
		/// constructor. Both use the same key strings, so renaming a field's key in one place
		/// breaks loading in the other.
		/// </summary>
		protected Uri location;
		protected string ticket;
		protected bool selected;
		protected string name;
		protected string pubkey;
		protected string new_member;

		public abstract string Type
		{
			get;
		}
        
        public abstract System.Collections.IDictionary Description
        {
            get;
        }

		/// <summary>
		/// A null location is stored as an empty string. The deserialization constructor maps an
		/// empty string back to null, so the two must change together.
		/// </summary>
		public void GetObjectData(
			SerializationInfo info, 
			StreamingContext context)
		{
			if (this.location != null) {
				info.AddValue("location", this.location.ToString());
			} else {
				info.AddValue("location", "");
			}
			info.AddValue("ticket", this.ticket);
			info.AddValue("selected", this.selected);
			info.AddValue("name", this.name);
			info.AddValue("pubkey", this.pubkey);
			info.AddValue("new_member", this.new_member);
		}

			/// <summary>
		/// This constructor inializes the account class from a serialized stream object.  It is used
		/// for serialization/deserialization purposes, and should NOT be called arbitrarily.
		/// </summary>
		/// <param name="info">The serialization information stored</param>
		/// <param name="context">Serialization miscelaneous information</param>
		protected Account(
			SerializationInfo info, 
			StreamingContext context)
		{
			// Keys are read in the order they are written. If any key is absent, the catch leaves
			// that field and every later one at its default, and new_member becomes an empty
			// string. Keeping new_member last means archives without it still restore all other
			// fields.
			string newMember = null;
			try
			{

				// An empty stored string stands for "no location".
				this.location = info.GetString("location") == "" ? null : new Uri(info.GetString("location"));
				this.ticket = info.GetString("ticket");
				this.selected = info.GetBoolean("selected");
				this.name = info.GetString("name");
				this.pubkey = info.GetString("pubkey");

				newMember = info.GetString("new_member");
				this.new_member = newMember;

			}
			catch(Exception)
			{
				// must be an old archive
					
				if (newMember == null)
				{
					// do something to modify the old archive to work in new way
					this.new_member = "";
				}

			}
		}

		/// <summary>
		/// Constructor to create a generic remote account object
		/// and set the values needed.  This constructor will set
		/// the archive source where the public key is stored and
		/// read from, so ensure that is set BEFORE calling other
		/// logic.
		/// </summary>
		/// <param name="l">HTTP Location of the remote archive</param>
		public Account(Uri l)
		{
			location = l;		
		}

		/// <summary>
		/// Only selected starts non-default (true). Every other field stays null until set.
		/// </summary>
		protected Account()
		{
			this.location = null;
			this.ticket = null;
			this.selected = true;
			this.name = null;
			this.pubkey = null;
			this.new_member = null;
		}

		/// <summary>
		/// Mutator to set the location of the archive
		/// </summary>
		/// <param name="archive_path">String URL representation</param>
		public void Init(string archive_path)
		{		
			this.location = new Uri(archive_path);
		}

		/// <summary>
		/// Abstract Accessor to retrieve the URI where the account keeps its key,
		/// be it local or remote
		/// </summary>
		/// <returns>url of where the key is remotely located</returns>
		public virtual Uri KeyLocation
		{
			get 
			{
				// The base getter builds a Uri from an empty string, which throws
				// UriFormatException. Only an override of this property returns a usable value.
				return new Uri("");
			}
		}
	
		/// <summary>
		/// Accessor to get the url of where the archive is located
		/// </summary>
		/// <returns>url of where the remote archive is stored</returns>
		public Uri Location
		{
			get
			{
				return this.location;			
			}
			set 
			{
				this.location = value;
			}
		}
		
		protected bool Default
		{
			get
			{
				return this.selected;
			}
			set 
			{
				this.selected = value;
			}
		}

		/// <summary>
		/// Gets the name of the account
		/// </summary>
		/// <returns>name</returns>
		public string Name
		{
			get
			{
				return this.name;
			}
			set 
			{ 
				this.name = value; 
			}
		}

		/// <summary>
		/// Obtains the ticket obtained only each time from the archive where
		/// the account came from
		/// </summary>
		/// <returns>ticket stored in memory only temporarily</returns>
		public string Ticket 
		{
			get
			{
				return this.ticket;
			}
			set 
			{ 
				this.ticket = value; 
			}
		}

		/// <summary>
		/// This method accessor is used to get the value contained by
		/// this account's public key
		/// </summary>
		/// <returns>public key as byte@array</returns>
		public string PubKey
		{		
			get 
			{
				return this.pubkey;
			}
			// Assigning the key also updates the migration manager. A matching ticket whose
			// delegation is reported absent is removed. If no ticket matches, the key is
			// registered as a backup key under this account's location, or under an empty URL when
			// the location is null.
			set
			{
				this.pubkey = value;
			
				string delegation_id = "";

				MigrationManager.CManager migrationmanager = MigrationManagerFactory.GetManager();

				migrationmanager.OwnerPassword = null;
				MigrationManager.IMigrationTicketCollection  
					signatures = migrationmanager.GetMigrationTicketCollection();
				
				MigrationManager.IMigrationTicketEnum en = signatures.Enum();  
				MigrationManager.IMigrationTicket ticket = null;

				bool found = false;
				// This starts true, so a matching ticket with an empty delegation ID is kept and
				// never looked up.
				bool delegationExists = true;

				// Exactly Count entries are read from the enumerator. The first ticket whose
				// public key string equals this key ends the loop.
				for(int i = 0; i < signatures.Count; i++)
				{
					ticket = en.Next();

					if (ticket.PublicKey == this.pubkey)
					{
						found = true;

                        // If the ticket is not an IMigrationTicket2, or the lookup throws, found
                        // stays true and the search continues. In that case the key is never
                        // re-registered below, and nothing is removed unless a later match reports
                        // a missing delegation.
                        try
                        {
                            MigrationManager.IMigrationTicket2 ticket2 = ticket as MigrationManager.IMigrationTicket2;
                            delegation_id = ticket2.DelegationID;

                            if (delegation_id.Length > 0)
                                delegationExists = this.DoesDelegationExistForTicket(delegation_id);
                        }
                        catch(Exception)
                        {
                            continue;
                        }

						break;
					}
				}

				// Removal happens only after a successful lookup returned false, and that path
				// always breaks, so ticket is the matched entry.
				if ((found == true) && (delegationExists == false))
				{
					if (ticket != null)
						signatures.Remove(ticket as MigrationManager.CMigrationTicket);
				}

				if (found == false)
					if(this.location != null)
					{
						migrationmanager.OwnerPassword = null;
						migrationmanager.SetMigrationKeyWithURL(MigrationManager.MIGRATION_KEY_TYPE.BACKUP,this.pubkey, this.location.ToString());
					}
					else
					{
						migrationmanager.OwnerPassword = null;
						migrationmanager.SetMigrationKeyWithURL(MigrationManager.MIGRATION_KEY_TYPE.BACKUP, this.pubkey, "");
					}
			}
		}

		/// <summary>
		/// Takes in a migration ticket and tries to locate a valid delegation for that ticket
		/// on the computer.  This is going to be used for the 'check all' button, so if we
		/// find a ticket that doesn't have a delegation, we are not going to want to display it
		/// to that user.
		/// 
		/// A ticket is valid for use if a delegation exists for that ticket.
		/// </summary>
		/// <param name="delegationID">The ticket ID to query for a delegation</param>
		/// <returns>Returns false if the delegation doesn't exist, else true</returns>
		bool DoesDelegationExistForTicket(string delegationID)
		{
            // Every COMException from FindDelegation yields false, whatever its error code.
            // Exceptions of any other type propagate to the caller.
            try
            {
                string id, authSource, keySource;
                TrustedPlatformManager.CDelegationStoreManagerClass manager = new TrustedPlatformManager.CDelegationStoreManagerClass();
                manager.FindDelegation(delegationID, out id, out authSource, out keySource);
            }
            catch (System.Runtime.InteropServices.COMException ne)
            {
                if (ne.ErrorCode == unchecked((int)0x80040803))
                        return false;

                if (ne.ErrorCode == unchecked((int)0x80040800))
                        return false;

                return false;
            }

			return true;
		}

		/// <summary>
		/// Mutator to set the new account flag associated with this account object
		/// </summary>
		/// <param name="n">value to set flag to</param>
		public string NewMember
		{
			set 
			{
				this.new_member = value;
			}
			get { return this.new_member; }
		}
	}
}
