// Stand-in for the game's platform layer: the mod names the namespace and uses nothing from it.
namespace Splatform;

public static class Platform
{
}
