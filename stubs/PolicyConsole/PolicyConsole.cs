// Stand-in for PolicyConsole.dll, the policy console library that 010's installer steps register
// for COM (an outside file): an assembly with one COM-visible class, which is all the steps need.
using System.Runtime.InteropServices;

[assembly: ComVisible(false)]

namespace PolicyConsole
{
    [ComVisible(true), Guid("0F7C2A61-3B1D-4E8A-9C55-2D6E1A7B9F30"), ClassInterface(ClassInterfaceType.AutoDual)]
    public class PolicyConsole
    {
    }
}
