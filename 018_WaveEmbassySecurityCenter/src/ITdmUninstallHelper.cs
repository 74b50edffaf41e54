/*
 * Imports a dual COM interface with one boolean query, IsTdmReadyToUninstall, which callers reach
 * through the vtable or as DispId 1.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Permissions;

namespace Wave.EmbassySecurityCenter
{
    [TypeLibType(TypeLibTypeFlags.FDual | TypeLibTypeFlags.FNonExtensible | TypeLibTypeFlags.FDispatchable)]
    [Guid("4394E4B9-D64A-45CC-B567-0233F35900BB")]
    [ComImport]
    public interface ITdmUninstallHelper
    {
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(1)]
        bool IsTdmReadyToUninstall();
    }
}
