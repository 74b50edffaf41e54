/*
 * Holds three integer result codes as constants. Because the class is abstract, it is never
 * instantiated.
 */
using System.Runtime.InteropServices;

namespace Wave.EmbassySecurityCenter
{
	[Guid("117AF213-7182-490B-B3C5-C62E545D7E3F")]
	public abstract class PluginManagerModule
    {
		public const int PMGR_OK = 0;

		public const int PMGR_ERROR = -1;

		public const int PMGR_OK_HIDE = 1;
    }
}
