using System;
using System.Collections;

namespace Wave.KTM
{
	/// <summary>
	/// A CollectionBase subclass that declares its own ICollection and IEnumerable members. These
	/// report zero items, no synchronization, and a null sync root and enumerator, whatever the
	/// inherited list holds.
	/// </summary>
	public class SettingsCollection : System.Collections.CollectionBase, System.Collections.ICollection, System.Collections.IEnumerable  
	{
		#region ICollecttion Members

		public bool IsSynchronized
		{
			get
			{
				return false;
			}
		}

		public int Count
		{
			get
			{
				return 0;
			}
		}

		public void CopyTo(Array array, int index)
		{
		}

		public object SyncRoot
		{
			get
			{
				return null;
			}
		}

		#endregion

		#region IEnumerable Members

		public IEnumerator GetEnumerator()
		{
			return null;
		}

		#endregion
	}
}
