// Namespaces of the game that its files import but take nothing from; each holds one marker type so the imports resolve.

namespace Avatars
{
	internal static class AvatarsNamespace
	{
	}
}

namespace Drasania.P31Plugins
{
	internal static class P31PluginsNamespace
	{
	}
}

namespace Drasania.Game
{
	internal static class GameNamespace
	{
	}
}

namespace Drasania.Game.UI
{
	internal static class UINamespace
	{
	}
}

namespace Drasania.Utils
{
	internal static class UtilsNamespace
	{
	}
}

namespace Turbo.Bundles
{
	internal static class BundlesNamespace
	{
	}
}

namespace TurboPublicAPI
{
	internal static class TurboPublicAPINamespace
	{
	}
}

namespace ServerHelper
{
	internal static class ServerHelperNamespace
	{
	}
}

namespace Toolbox
{
	internal static class ToolboxNamespace
	{
	}
}
