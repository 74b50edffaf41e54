/*
 * Sorts Plugin objects in ascending Order; equal values compare as 0, and any object that is not a
 * Plugin throws InvalidCastException.
 */
using System.Collections;
using Wave.UserInterface2.Controls;

namespace Wave.SecurityCenter
{
	public class PluginSorter : IComparer
	{
		public PluginSorter()
		{
		}

		#region IComparer Members

		public int Compare(object x, object y)
		{

			Plugin p1 = (Plugin)x;
			Plugin p2 = (Plugin)y;

			if (p1.Order > p2.Order)
			{
				return 1;
			}
			else if (p1.Order < p2.Order)
			{
				return -1;
			}
			else
			{
				return 0;
			}
		}

		#endregion
	}
}
