// Stand-in for RhinoCommon's Rhino.UI.Controls: the plug-ins only import the namespace.
namespace Rhino.UI.Controls;

internal static class NamespaceHolder
{
}
