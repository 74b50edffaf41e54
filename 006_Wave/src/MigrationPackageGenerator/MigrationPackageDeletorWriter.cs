using System.Xml;

namespace MigrationPackageGenerator
{
	/// <summary>
	/// 	The MigratioPackageDeletorWriter class used for generating a XMLFormat of the MigrationPackage.
	/// </summary>
	public class MigrationPackageDeletorWriter : MigrationPackage
	{
		private XmlWriter   xwriter;

		public MigrationPackageDeletorWriter(XmlWriter w)
		{
			// The writer is only stored here; FlushMigrationPackageDeletor currently writes
			// nothing to it.
			xwriter = w;
		}

		/// <summary>
		/// 	Generate the XMLFormat of the MigrationPackage from the given MigrationPackage  
		/// </summary>
		public void FlushMigrationPackageDeletor()
		{
			
		}
	}
}
