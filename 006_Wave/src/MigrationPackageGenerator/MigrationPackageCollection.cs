using System.Collections;

namespace MigrationPackageGenerator
{
	/// <summary>
	/// Collection of migration packages 
	/// </summary>
	public class MigrationPackageCollection : CollectionBase
	{
		/// <summary>
		/// Returns the index the package was stored at; the list is untyped underneath, so readers
		/// add other types too.
		/// </summary>
		public int Add(MigrationPackage mp)
		{
			return List.Add(mp);
		}
	}
}
