// Stand-in for the Facebook SDK for Unity (namespace Facebook.Unity): the game only imports the namespace; not the library's code.
namespace Facebook.Unity
{
    internal static class NamespaceMarker { }
}
