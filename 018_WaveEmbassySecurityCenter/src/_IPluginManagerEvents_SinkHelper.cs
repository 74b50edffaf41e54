/*
 * Defines a hidden, sealed class that implements _IPluginManagerEvents and holds a public integer
 * cookie, which its internal constructor sets to zero.
 */
namespace Wave.EmbassySecurityCenter
{
    [global::System.Runtime.InteropServices.TypeLibType(global::System.Runtime.InteropServices.TypeLibTypeFlags.FHidden)]
    [global::System.Runtime.InteropServices.ClassInterface(global::System.Runtime.InteropServices.ClassInterfaceType.None)]
    public sealed class _IPluginManagerEvents_SinkHelper : _IPluginManagerEvents
    {
        public int m_dwCookie;

        internal _IPluginManagerEvents_SinkHelper()
        {
            m_dwCookie = 0;
        }
    }
}
