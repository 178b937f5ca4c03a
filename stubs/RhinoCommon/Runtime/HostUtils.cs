// Stand-in for RhinoCommon's HostUtils: the console host shows no dark theme.
namespace Rhino.Runtime;

public static class HostUtils
{
    public static bool RunningInDarkMode => false;
}
