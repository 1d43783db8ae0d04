// Stand-in for engine namespaces that the game's files import without using anything from them
// (LibMaximinus and its sub-namespaces); a namespace only exists in an assembly through a type.
namespace LibMaximinus { internal static class NamespaceMarker { } }
namespace LibMaximinus.Networking { internal static class NamespaceMarker { } }
namespace LibMaximinus.LibClient { internal static class NamespaceMarker { } }
