// Stand-in for Nebula's Nebula.Runtime, Nebula.Spatial and Nebula.EntityRequests namespaces: game files import them but use nothing from them.
namespace Nebula.Runtime { internal static class NamespaceMarker { } }
namespace Nebula.Spatial { internal static class NamespaceMarker { } }
namespace Nebula.EntityRequests { internal static class NamespaceMarker { } }
