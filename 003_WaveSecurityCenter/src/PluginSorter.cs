/*
 * Sorts Plugin objects ascending by Order for non-generic sorting; equal Order values return 0,
 * and a non-Plugin argument throws on the cast.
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

		public int Compare(object x, object y)
		{
			Plugin x_ = (Plugin)x;
			Plugin y_ = (Plugin)y;	
 
			if( x_.Order > y_.Order )
			{
				return 1;
			}
			else if( x_.Order < y_.Order )
			{
				return -1;
			}
			else
			{
				return 0;
			}
		}
	}
}
