// Stand-in for the certificate client's COM interop (CERTCLIENTLib, CERTENROLLLib): 029 names
// the two namespaces in its usings and calls nothing in them, so they are declared and no more.
namespace CERTCLIENTLib
{
    internal static class NamespaceMarker { }
}

namespace CERTENROLLLib
{
    internal static class NamespaceMarker { }
}
