/*
 * Imports a dual COM interface whose single Uninstall method takes a boolean by reference, so the
 * component can read the caller's variable and overwrite it.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Permissions;

namespace Wave.EmbassySecurityCenter
{
	[TypeLibType(TypeLibTypeFlags.FDual | TypeLibTypeFlags.FNonExtensible | TypeLibTypeFlags.FDispatchable)]
	[Guid("64937655-AB28-45E6-B158-D370E901AFD3")]
	[ComImport]
	public interface IUninstallHelper
	{
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(1)]
        void Uninstall(ref bool pbUninstall);
    }
}
