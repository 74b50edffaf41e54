/*
 * Declares the creatable COM class behind IUninstallHelper. Calling Uninstall passes the boolean
 * by reference into the COM object, which may change it.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Wave.EmbassySecurityCenter
{
    [TypeLibType(TypeLibTypeFlags.FCanCreate)]
    [Guid("B1F37BA1-C7F3-4691-979B-73B0F1F9534F")]
    [ClassInterface(ClassInterfaceType.None)]
    [ComImport]
    public class UninstallHelperClass : IUninstallHelper, UninstallHelper
    {
        [DispId(1)]
        public virtual extern void Uninstall(ref bool pbUninstall);
    }
}
