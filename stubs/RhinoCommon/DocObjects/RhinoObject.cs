// Stand-in for RhinoCommon's document objects: a geometry with its attributes, block instances,
// object references from a pick, and the object type flags.
using Rhino.Geometry;

namespace Rhino.DocObjects;

[Flags]
public enum ObjectType : uint
{
    Point = 1,
    Curve = 4,
    Surface = 8,
    Brep = 0x10,
    Mesh = 0x20,
    Annotation = 0x200,
    InstanceReference = 0x1000,
    TextDot = 0x2000,
    Hatch = 0x10000,
    SubD = 0x40000,
    Extrusion = 0x40000000,
}

public class RhinoObject
{
    static uint serials;

    internal RhinoObject(GeometryBase geometry, ObjectAttributes attributes)
    {
        Geometry = geometry;
        Attributes = attributes;
    }

    public Guid Id { get; } = Guid.NewGuid();
    public ObjectAttributes Attributes { get; }
    public GeometryBase Geometry { get; }
    public uint RuntimeSerialNumber { get; } = ++serials;
    internal bool IsSelected;

    /// <summary>
    /// Geometry of any kind not matched here gives 0 in this stub, whereas a Rhino object reports
    /// its own type.
    /// </summary>
    public ObjectType ObjectType => Geometry switch
    {
        Curve => ObjectType.Curve,
        Extrusion => ObjectType.Extrusion,
        Surface => ObjectType.Surface,
        Brep => ObjectType.Brep,
        Mesh => ObjectType.Mesh,
        SubD => ObjectType.SubD,
        TextDot => ObjectType.TextDot,
        TextEntity => ObjectType.Annotation,
        Hatch => ObjectType.Hatch,
        _ => this is InstanceObject ? ObjectType.InstanceReference : 0,
    };
}

/// A block instance: a definition placed with a transform.
public class InstanceObject : RhinoObject
{
    /// <summary>
    /// An instance's Geometry is null in this stub; Rhino gives it an InstanceReferenceGeometry.
    /// </summary>
    internal InstanceObject(InstanceDefinition definition, Transform xform, ObjectAttributes attributes)
        : base(null, attributes)
    {
        InstanceDefinition = definition;
        InstanceXform = xform;
    }

    public Transform InstanceXform { get; }
    public InstanceDefinition InstanceDefinition { get; }
}

/// The object a prompt picked.
public class ObjRef
{
    readonly RhinoObject obj;
    internal ObjRef(RhinoObject obj) { this.obj = obj; }
    public RhinoObject Object() => obj;
    public Curve Curve() => obj.Geometry as Curve;
}
