using System.Collections;
using Wave.UserInterface.Controls;
namespace Wave.SecurityCenter
{
	/// <summary>
	/// Sorter class that will sort our Plugin collection according to it's Order property.
	/// </summary>
	public class PluginSorter : IComparer
    {
        public PluginSorter()
        {
        }

		#region IComparer Members

		/// <summary>
		/// Orders plugins by ascending Order. Plugins with equal Order compare as 0, so their
		/// relative position is left to the sort.
		/// </summary>
		public int Compare(object x, object y)
		{
			Plugin pluginX = (Plugin)x;
			Plugin pluginY = (Plugin)y;
			
			if(pluginX.Order > pluginY.Order)
				return 1;

			if(pluginX.Order < pluginY.Order)
				return -1;

			return 0;	
		}
		
		#endregion
	}
}
