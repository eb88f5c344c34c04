// Stand-in for SimpleJSON (namespace SimpleJSON): the game only imports the namespace; not the library's code.
namespace SimpleJSON
{
    internal static class NamespaceMarker { }
}
