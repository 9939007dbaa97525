// These namespaces are named only by using directives; a namespace exists once it holds a type.
namespace Liveborn.Helpers
{
    internal static class NamespaceAnchor
    {
    }
}

namespace Liveborn.Models.Util
{
    internal static class NamespaceAnchor
    {
    }
}

namespace Liveborn.Services
{
    internal static class NamespaceAnchor
    {
    }
}

namespace Liveborn.Util
{
    internal static class NamespaceAnchor
    {
    }
}

namespace Liveborn.Debrief.Client
{
    internal static class NamespaceAnchor
    {
    }
}
