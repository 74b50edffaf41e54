/*
 * Holds the byte array given to its constructor as its only state.
 */
using System;

namespace Wave.KTM
{
	[Serializable]
	public class MigrationTicket
	{
		private byte[] blob;

		public MigrationTicket(byte[] t)
		{
			this.blob = t;
		}
	}
}
