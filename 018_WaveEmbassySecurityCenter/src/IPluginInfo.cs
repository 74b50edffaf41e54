/*
 * Imports a dual COM interface that exposes a single boolean query, HidePlugin.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Permissions;

namespace Wave.EmbassySecurityCenter
{
	[TypeLibType(TypeLibTypeFlags.FDual | TypeLibTypeFlags.FNonExtensible | TypeLibTypeFlags.FDispatchable)]
	[Guid("94645699-E762-4BF8-A0C3-DA82DFCB64C4")]
	[ComImport]
	public interface IPluginInfo
	{
		/// <summary>
		/// The call goes to the COM object, and dispatch clients reach it as DispId 1.
		/// </summary>
		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(1)]
		bool HidePlugin();
	}
}
