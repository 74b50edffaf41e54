/*
 * Imports a dual COM interface through which a plugin's properties can be registered or checked
 * for exclusion.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Wave.EmbassySecurityCenter
{
    [TypeLibType(TypeLibTypeFlags.FDual | TypeLibTypeFlags.FNonExtensible | TypeLibTypeFlags.FDispatchable)]
    [Guid("B2AB3825-4E04-4662-BD16-454EB775D996")]
    [ComImport]
    public interface IPluginManager
    {
        /// <summary>
        /// In/Out marshals pPluginProps as a VARIANT in both directions, so the component can
        /// replace the caller's object.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(1)]
        int RegisterPlugin([In][Out][MarshalAs(UnmanagedType.Struct)] ref object pPluginProps);

        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(2)]
        int IsPluginToBeExcluded([In][MarshalAs(UnmanagedType.Struct)] ref object pPluginProps);
    }
}
