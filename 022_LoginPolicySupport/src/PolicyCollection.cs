using System.Collections;

namespace LoginPolicySupport
{
	//PolicyCollection is a collection of Policies.
	//Custom to this namespace - might have built on StringCollection
	//but wanted possibility of extending beyond just Properties at some point
	public class PolicyCollection:CollectionBase
	{
		//List of Policies
		internal PolicyCollection(){}
		
    /// <summary>
    /// Lookup by name returns null rather than throwing when absent.
    /// </summary>
    public Policy  this[string index]
		{
			get { return Find(index);}
		}
  
		public void Add(Policy p)
		{
			InnerList.Add(p);
		}

		//Find policy by name
		//Returns: NULL - if not found
		public Policy Find(string key)
		{
			// Linear scan with case-sensitive ordinal comparison; the first match wins, though
			// registry value names are unique per key anyway.
			foreach ( Policy p in InnerList )
			{
				if ( p.Key == key )
				{
					return p;
				}
			}
			return null;
		}
	} 
}
