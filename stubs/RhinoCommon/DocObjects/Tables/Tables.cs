// Stand-in for RhinoCommon's document tables other than the objects: layers (full paths A::B),
// views, groups, block definitions, hatch patterns, dimension styles and lights.
using Rhino.Display;
using Rhino.Geometry;

namespace Rhino.DocObjects.Tables;

public class LayerTable
{
    readonly List<Layer> list = new();
    internal LayerTable() { Add(new Layer { Name = "Default" }); }

    public int CurrentLayerIndex => 0;
    public Layer this[int index] => index >= 0 && index < list.Count ? list[index] : null;

    /// Adds the layer; -1 when it has no name, its parent is unknown or a sibling has its name.
    public int Add(Layer layer)
    {
        if (string.IsNullOrEmpty(layer.Name)) return -1;
        if (layer.ParentLayerId != Guid.Empty && Find(layer.ParentLayerId) == null) return -1;
        if (list.Any(l => l.ParentLayerId == layer.ParentLayerId && string.Equals(l.Name, layer.Name, StringComparison.OrdinalIgnoreCase)))
            return -1;
        layer.Id = Guid.NewGuid();
        layer.Table = this;
        list.Add(layer);
        return list.Count - 1;
    }

    public int FindByFullPath(string layerPath, int notFoundReturnValue)
    {
        int i = list.FindIndex(l => string.Equals(l.FullPath, layerPath, StringComparison.OrdinalIgnoreCase));
        return i < 0 ? notFoundReturnValue : i;
    }

    internal Layer Find(Guid id) => list.FirstOrDefault(l => l.Id == id);
}

/// The document's views; one active view. A headless document has none.
public class ViewTable
{
    internal ViewTable(bool withView) { if (withView) ActiveView = new RhinoView(); }

    public RhinoView ActiveView { get; }

    /// Draws every enabled conduit in the active view.
    public void Redraw()
    {
        if (ActiveView != null) DisplayConduit.DrawAll();
    }
}

public class GroupTable
{
    readonly List<(string Name, List<Guid> Members)> list = new();
    internal IReadOnlyList<(string Name, List<Guid> Members)> All => list;

    /// Adds a group of these objects; -1 when a group has that name already.
    public int Add(string groupName, IEnumerable<Guid> objectIds)
    {
        if (list.Any(g => string.Equals(g.Name, groupName, StringComparison.OrdinalIgnoreCase))) return -1;
        list.Add((groupName, objectIds.ToList()));
        return list.Count - 1;
    }
}

public class InstanceDefinitionTable
{
    readonly List<InstanceDefinition> list = new();
    internal IReadOnlyList<InstanceDefinition> All => list;
    internal InstanceDefinition this[int index] => index >= 0 && index < list.Count ? list[index] : null;

    public InstanceDefinition Find(string instanceDefinitionName) =>
        list.FirstOrDefault(d => string.Equals(d.Name, instanceDefinitionName, StringComparison.OrdinalIgnoreCase));

    /// Adds a block definition; its geometry is kept relative to the base point. -1 when the name is taken.
    public int Add(string name, string description, Point3d basePoint, IEnumerable<GeometryBase> geometry, IEnumerable<ObjectAttributes> attributes)
    {
        if (string.IsNullOrEmpty(name) || Find(name) != null) return -1;
        var toBase = Transform.Translation(Point3d.Origin - basePoint);
        var attrs = attributes?.ToList() ?? new List<ObjectAttributes>();
        var objects = geometry.Select((g, i) =>
        {
            var copy = g.Duplicate();
            copy.Transform(toBase);
            return new RhinoObject(copy, (i < attrs.Count ? attrs[i] : new ObjectAttributes()).Copy());
        }).ToArray();
        list.Add(new InstanceDefinition { Name = name, Objects = objects, Index = list.Count });
        return list.Count - 1;
    }
}

public class HatchPatternTable
{
    readonly List<HatchPattern> list = new();
    internal HatchPatternTable() { Add(HatchPattern.Defaults.Solid); }

    public HatchPattern FindName(string name) =>
        list.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));

    /// Adds the pattern; -1 when one has its name.
    public int Add(HatchPattern pattern)
    {
        if (FindName(pattern.Name) != null) return -1;
        pattern.Index = list.Count;
        list.Add(pattern);
        return pattern.Index;
    }
}

public class DimStyleTable
{
    public DimensionStyle Current { get; } = new();
}

public class LightTable
{
    public Rhino.Render.Sun Sun { get; } = new();
}
