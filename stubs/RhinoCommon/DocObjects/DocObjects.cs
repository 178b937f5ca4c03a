// Stand-in for RhinoCommon's Rhino.DocObjects: layers, block definitions, hatch patterns,
// dimension styles and materials as the document tables keep them.
using Rhino.DocObjects.Tables;

namespace Rhino.DocObjects;

public class Layer
{
    public string Name { get; set; }
    public System.Drawing.Color Color { get; set; } = System.Drawing.Color.Black;
    public Guid ParentLayerId { get; set; }
    public Guid Id { get; internal set; }
    internal LayerTable Table;

    public bool IsChildOf(Guid parentLayerId)
    {
        for (var l = Parent; l != null; l = l.Parent)
            if (l.Id == parentLayerId) return true;
        return false;
    }

    internal Layer Parent => ParentLayerId == Guid.Empty ? null : Table?.Find(ParentLayerId);
    internal string FullPath => Parent == null ? Name : Parent.FullPath + "::" + Name;
}

/// A block definition: its objects, kept relative to its base point.
public class InstanceDefinition
{
    internal string Name;
    internal RhinoObject[] Objects;
    public int Index { get; internal set; }
    public bool IsDeleted => false;
    public RhinoObject[] GetObjects() => Objects;
}

public class HatchPattern
{
    internal string Name;
    public int Index { get; internal set; } = -1;

    public static class Defaults
    {
        public static HatchPattern Solid => new() { Name = "Solid" };
    }
}

public class DimensionStyle
{
}

public class Material
{
}
