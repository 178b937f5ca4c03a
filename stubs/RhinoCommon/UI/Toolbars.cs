// Stand-in for RhinoCommon's toolbar files: the host has none.
namespace Rhino.UI;

public class ToolbarFileCollection : IEnumerable<ToolbarFile>
{
    public IEnumerator<ToolbarFile> GetEnumerator() => Enumerable.Empty<ToolbarFile>().GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}

public class ToolbarFile
{
    /// <summary>
    /// Always null here, unlike Rhino, which finds groups by name.
    /// </summary>
    public ToolbarGroup GetGroup(string name) => null;
}

public class ToolbarGroup
{
    public bool Visible { get; set; }
    public bool IsDocked { get; }
}
