// Part of the nanoCAD stand-in (plain replacement of the CAD host for this project's bridge).
// Namespaces the bridge imports without using a type from them.
namespace HostMgd.DatabaseServices { public static class NamespaceMarker { } }
namespace HostMgd.GraphicsInterface { public static class NamespaceMarker { } }
