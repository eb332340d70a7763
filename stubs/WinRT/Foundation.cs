// Stand-in for the Windows Runtime namespaces that the SDK imports without using any of their
// members. A namespace exists only through a type in it, so each holds one empty marker.
namespace Windows.Foundation
{
    internal static class NamespaceMarker
    {
    }
}

namespace Windows.Foundation.Collections
{
    internal static class NamespaceMarker
    {
    }
}
