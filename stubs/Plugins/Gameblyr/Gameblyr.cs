// Stand-in for the Gameblyr SDK (namespace Gameblyr): the game only imports the namespace; not the library's code.
namespace Gameblyr
{
    internal static class NamespaceMarker { }
}
