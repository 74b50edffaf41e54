using System;
using System.Collections;
using System.Runtime.InteropServices;

namespace Wave.Configuration
{
	/// <summary>
	/// A collection to store <see cref="Policy"/> objects.
	/// </summary>
	/// <seealso cref="Policy"/>
	[GuidAttribute("D60D5EF7-077E-476a-80B0-04C1F1B06A1F")]
	public class PolicyCollection : CollectionBase, ICollection
	{	
		/// <summary>
		/// Initializes a new instance of the <see cref="PolicyCollection"/> class
		///  that is empty and has the default initial capacity. 
		/// </summary>
		public PolicyCollection()
			: base()
		{

		}

		/// <summary>
		/// Adds a <see cref="Policy"/> object to the end of the <see cref="PolicyCollection"/>.
		/// </summary>
		/// <param name="policy">The type <see cref="Policy"/> to be added to the end of the <see cref="PolicyCollection"/>. 
		///	The value can be a <B>null</B> reference( <B>Nothing</B> in Visual Basic )</param>
		/// <returns>The <see cref="PolicyCollection"/> index at which the <paramref name="policy"/> has been added</returns>
		public int Add(Policy policy)
		{
			// Adding to InnerList directly bypasses the CollectionBase OnInsert hooks; null and
			// duplicates are accepted.
			return  this.InnerList.Add(policy);
		}

		/// <summary>
		/// Removes the the given policy from the collection, if present.
		/// </summary>
		/// <param name="policy">The policy to remove from the collection.</param>
		public void Remove(Policy policy)
		{
			this.InnerList.Remove(policy);
		}

		/* ---------- indexers ----------- */
		/// <summary>
		/// Gets the <see cref="Policy"/> at the specified index if the index exists.
		/// </summary>
		public Policy this[string index]
		{
			// A linear search by Key that returns the first match; a key with no match throws
			// instead of returning null.
			get
			{
				foreach(Policy pol in this.InnerList)
				{
					if (pol.Key == index)
					{
						return pol;
					}
				}
				throw new Exception("Invalid index");
			}
		}
		
		#region ICollection methods

		/// <remarks>Not synchronized.</remarks>
		public bool IsSynchronized
		{
			get{ return false;}
		}
		
		/// <summary>
		/// Gets the number of elements actually contained in the <see cref="PolicyCollection"/>.
		/// </summary>
		public int 	Count
		{
			get{ return base.Count;}
		}
	
		/// <summary>
		/// Copies nothing; callers using ICollection.CopyTo get the target array unchanged.
		/// </summary>
		public void	CopyTo(Array array, int index)
		{
		}
	
		public Object SyncRoot
		{
			// Returns null, so callers cannot lock on SyncRoot to synchronise access to this
			// collection.
			get{ return null;}
		}
		#endregion ICollection methods
		

		/// <summary>
		/// Gets an enumerator for this collection.
		/// </summary>
		/// <returns>The enumerator for this collection.</returns>
		public new IEnumerator GetEnumerator()
		{
			return base.GetEnumerator();
		}
	}
}
