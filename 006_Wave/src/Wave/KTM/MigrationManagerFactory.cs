namespace Wave.KTM
{
	/// <summary>
	/// This factory creates the migration manager once and starts its key file
	/// monitor thread.
	/// </summary>
	public class MigrationManagerFactory
	{
		private static MigrationManager.CManager manager = null;
		/// <summary>
		/// This method gets the migration manager and manages said migration manager
		/// </summary>
		/// <returns>cmanager object from migration manager dll</returns>
		public static MigrationManager.CManager GetManager()
		{
			// The manager is created lazily once. The key file monitor thread starts only on that
			// first creation, and the null check takes no lock.
			if( manager == null )
			{
				manager = new MigrationManager.CManagerClass();

				MigrationManager.IMonitorThread thread = (MigrationManager.IMonitorThread)manager;
				if(thread != null)
				{
					thread.StartKeyFileMonitorThread();
				}		
			}

			return manager ;
		}
	}
}
