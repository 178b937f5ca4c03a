// Stand-in for RhinoCommon's ObjectTable: the document's objects in memory, in the order added,
// with their selection state.
using Rhino.Geometry;

namespace Rhino.DocObjects.Tables;

public class ObjectTable
{
    readonly RhinoDoc doc;
    readonly List<RhinoObject> list = new();
    internal ObjectTable(RhinoDoc doc) { this.doc = doc; }

    internal IReadOnlyList<RhinoObject> All => list;

    internal Guid Add(RhinoObject obj)
    {
        list.Add(obj);
        return obj.Id;
    }

    public Guid Add(GeometryBase geometry, ObjectAttributes attributes) =>
        geometry == null ? Guid.Empty : Add(new RhinoObject(geometry, (attributes ?? Current()).Copy()));

    public Guid AddCurve(Curve curve) => Add(curve, null);
    public Guid AddCurve(Curve curve, ObjectAttributes attributes) => Add(curve, attributes);
    public Guid AddPolyline(IEnumerable<Point3d> points, ObjectAttributes attributes) => Add(new PolylineCurve(points), attributes);
    public Guid AddLine(Line line, ObjectAttributes attributes) => Add(new LineCurve(line), attributes);
    public Guid AddBrep(Brep brep, ObjectAttributes attributes) => Add(brep, attributes);
    public Guid AddExtrusion(Extrusion extrusion, ObjectAttributes attributes) => Add(extrusion, attributes);
    public Guid AddHatch(Hatch hatch, ObjectAttributes attributes) => Add(hatch, attributes);
    public Guid AddText(TextEntity text, ObjectAttributes attributes) => Add(text, attributes);

    public Guid AddInstanceObject(int instanceDefinitionIndex, Transform instanceXform, ObjectAttributes attributes)
    {
        var def = doc.InstanceDefinitions[instanceDefinitionIndex];
        return def == null ? Guid.Empty : Add(new InstanceObject(def, instanceXform, (attributes ?? Current()).Copy()));
    }

    ObjectAttributes Current() => new() { LayerIndex = doc.Layers.CurrentLayerIndex };

    public int UnselectAll()
    {
        int n = 0;
        foreach (var o in list.Where(o => o.IsSelected)) { o.IsSelected = false; n++; }
        return n;
    }

    public int Select(IEnumerable<Guid> objectIds)
    {
        int n = 0;
        foreach (var id in objectIds)
        {
            var o = Find(id);
            if (o != null) { o.IsSelected = true; n++; }
        }
        return n;
    }

    /// <summary>
    /// Only the settings' type filter is read; RhinoCommon also applies its other settings, such as
    /// those for hidden, locked or deleted objects.
    /// </summary>
    public IEnumerable<RhinoObject> GetObjectList(ObjectEnumeratorSettings settings) =>
        list.Where(o => settings.ObjectTypeFilter == 0 || (o.ObjectType & settings.ObjectTypeFilter) != 0).ToList();

    /// <summary>
    /// includeLights and includeGrips are ignored; in RhinoCommon they add selected lights and
    /// grips.
    /// </summary>
    public IEnumerable<RhinoObject> GetSelectedObjects(bool includeLights, bool includeGrips) =>
        list.Where(o => o.IsSelected).ToList();

    internal RhinoObject Find(Guid id) => list.FirstOrDefault(o => o.Id == id);

    /// The objects with this id or name, as typed at an object prompt.
    internal IEnumerable<RhinoObject> Find(string idOrName) =>
        list.Where(o => Guid.TryParse(idOrName, out var id) ? o.Id == id
            : string.Equals(o.Attributes.Name, idOrName, StringComparison.OrdinalIgnoreCase));
}
