/*
 * Declares the creatable COM class behind the plugin interfaces. Its extern members have no
 * managed body, so each call goes to the COM object.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Wave.EmbassySecurityCenter
{
	/// <summary>
	/// With FCanCreate and ComImport, new creates the component through this class Guid.
	/// </summary>
	[TypeLibType(TypeLibTypeFlags.FCanCreate)]
	[Guid("8F8BF0E8-FA49-469F-86F4-660EBD2F9620")]
	[ComSourceInterfaces("Wave.EmbassySecurityCenter._IPluginManagerEvents\0\0")]
	[ClassInterface(ClassInterfaceType.None)]
	[ComImport]
	public class PluginManagerClass : IPluginManager, PluginManager, _IPluginManagerEvents_Event, IPluginInfo
	{
		[DispId(1)]
		public virtual extern int RegisterPlugin([In][Out][MarshalAs(UnmanagedType.Struct)] ref object pPluginProps);

		[DispId(2)]
		public virtual extern int IsPluginToBeExcluded([In][MarshalAs(UnmanagedType.Struct)] ref object pPluginProps);

		public virtual extern bool HidePlugin();
	}
}
