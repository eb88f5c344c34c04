// Stand-in for the RSG promise library (namespace RSG): the game only imports the namespace; not the library's code.
namespace RSG
{
    internal static class NamespaceMarker { }
}
