using System.Runtime.InteropServices;

namespace Wave.EmbassySecurityCenter
{
	/// <summary>
	/// The coclass interfaces and the event interfaces of the plugin-manager type library.
	/// The event interface has no methods: the server raises no events that this side handles.
	/// </summary>
	[Guid("760B0FBA-D2AC-4BF0-8193-D568FAE39528")]
	[InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
	[ComImport]
	public interface _IPluginManagerEvents
	{
	}

	[ComVisible(false)]
	public interface _IPluginManagerEvents_Event
	{
	}

	public interface PluginManager : IPluginManager, _IPluginManagerEvents_Event
	{
	}

	public interface TdmUninstallHelper : ITdmUninstallHelper
	{
	}

	public interface UninstallHelper : IUninstallHelper
	{
	}
}
