// Stand-in for the Unity engine (UnityEngine.SocialPlatforms, UnityEngine.Analytics): plain replacement so the game's code runs; not Unity's code.
// The game only names these namespaces in `using` lines; a namespace needs a type to exist in an assembly.
namespace UnityEngine.SocialPlatforms
{
    internal static class NamespaceMarker { }
}

namespace UnityEngine.SocialPlatforms.GameCenter
{
    internal static class NamespaceMarker { }
}

namespace UnityEngine.Analytics
{
    internal static class NamespaceMarker { }
}
