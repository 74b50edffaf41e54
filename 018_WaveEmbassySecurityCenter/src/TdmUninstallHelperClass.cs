/*
 * Declares the creatable COM class for the uninstall-readiness query. Its extern method runs in
 * the COM object, not in managed code.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Wave.EmbassySecurityCenter
{
    [TypeLibType(TypeLibTypeFlags.FCanCreate)]
    [ClassInterface(ClassInterfaceType.None)]
    [Guid("AA6C0715-B8FC-4B5A-915D-DE54EEEAE0F9")]
    [ComImport]
    public class TdmUninstallHelperClass : ITdmUninstallHelper, TdmUninstallHelper
    {
        [DispId(1)]
        public virtual extern bool IsTdmReadyToUninstall();
    }
}
