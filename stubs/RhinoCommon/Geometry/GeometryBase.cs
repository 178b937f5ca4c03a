// Stand-in for Rhino's RhinoCommon (Rhino.Geometry): the geometry base class and the annotation-like objects.
using Rhino.DocObjects;

namespace Rhino.Geometry;

public abstract class GeometryBase
{
    internal GeometryBase() { }
    internal abstract GeometryBase Copy();
    public GeometryBase Duplicate() => Copy();
    public abstract bool Transform(Transform xform);
    public abstract BoundingBox GetBoundingBox(bool accurate);
}

/// <summary>Only recognised by type: the stand-in makes none.</summary>
public class SubD : GeometryBase
{
    internal SubD() { }
    internal override GeometryBase Copy() => new SubD();
    /// <summary>
    /// Transform does nothing and still reports success, and the box is always empty, whereas a
    /// Rhino SubD moves with the transform.
    /// </summary>
    public override bool Transform(Transform xform) => true;
    public override BoundingBox GetBoundingBox(bool accurate) => BoundingBox.Empty;
}

/// <summary>A hatch keeps its boundary: the outer loop first, then the holes.</summary>
public class Hatch : GeometryBase
{
    internal List<Curve> Loops = new();
    internal Hatch() { }

    public static Hatch[] Create(Curve curve, int hatchPatternIndex, double rotationRadians, double scale, double tolerance)
        => Create(new[] { curve }, hatchPatternIndex, rotationRadians, scale, tolerance);

    /// <summary>
    /// The pattern index, rotation and scale are dropped and only the boundary loops are kept, as
    /// polylines, so arcs come out as chords, unlike a Rhino hatch.
    /// </summary>
    public static Hatch[] Create(IEnumerable<Curve> curves, int hatchPatternIndex, double rotationRadians, double scale, double tolerance)
        => FlatRegion.Nest(curves, tolerance).Select(r => new Hatch
        {
            Loops = r.Loops.Select(l => (Curve)new PolylineCurve(l)).ToList(),
        }).ToArray();

    internal override GeometryBase Copy() => new Hatch { Loops = Loops.ConvertAll(c => c.DuplicateCurve()) };
    public override bool Transform(Transform xform) { Loops.ForEach(c => c.Transform(xform)); return true; }
    public override BoundingBox GetBoundingBox(bool accurate)
    {
        var b = BoundingBox.Empty;
        foreach (var c in Loops) b.Union(c.GetBoundingBox(accurate));
        return b;
    }
}

public class TextEntity : GeometryBase
{
    internal string Text = "";
    internal Plane Plane;
    internal double Width;
    internal TextEntity() { }

    public static TextEntity Create(string text, Plane plane, DimensionStyle style, bool wrapped, double rectWidth, double rotationRadians)
    {
        var p = plane;
        var x = p.XAxis * Math.Cos(rotationRadians) + p.YAxis * Math.Sin(rotationRadians);
        return new TextEntity { Text = text ?? "", Plane = new Plane(p.Origin, x, Vector3d.CrossProduct(p.ZAxis, x)), Width = wrapped ? rectWidth : 0 };
    }

    public double TextHeight { internal get; set; } = 1;

    internal override GeometryBase Copy() => (GeometryBase)MemberwiseClone();
    public override bool Transform(Transform xform) { Plane = Plane.Moved(xform); return true; }

    /// <summary>The text's box, taking a character as 0.6 of the text height wide.</summary>
    public override BoundingBox GetBoundingBox(bool accurate)
    {
        var lines = Text.Split('\n');
        double w = Width > 0 ? Width : lines.Max(l => l.Length) * 0.6 * TextHeight, h = lines.Length * TextHeight * 1.6 - 0.6 * TextHeight;
        return new BoundingBox(new[] { Plane.Origin, Plane.PointAt(w, 0), Plane.PointAt(0, h), Plane.PointAt(w, h) });
    }
}

public class TextDot : GeometryBase
{
    internal string Text;
    internal Point3d Point;
    public TextDot(string text, Point3d location) { Text = text; Point = location; }
    public int FontHeight { internal get; set; } = 14;
    internal override GeometryBase Copy() => (GeometryBase)MemberwiseClone();
    public override bool Transform(Transform xform) { Point = xform.Apply(Point); return true; }
    public override BoundingBox GetBoundingBox(bool accurate) => new(Point, Point);
}

/// <summary>A directional light; the sun hands one out.</summary>
public class Light : GeometryBase
{
    internal Light(Vector3d direction) { Direction = direction; }
    public Vector3d Direction { get; internal set; }
    internal override GeometryBase Copy() => (GeometryBase)MemberwiseClone();
    public override bool Transform(Transform xform) { Direction = xform.Apply(Direction); return true; }
    public override BoundingBox GetBoundingBox(bool accurate) => BoundingBox.Empty;
}

public class MeshingParameters
{
    internal MeshingParameters() { }
    public static MeshingParameters Default => new();
    /// <summary>
    /// Both presets give the same empty object here, while in Rhino they hold different mesh
    /// densities.
    /// </summary>
    public static MeshingParameters FastRenderMesh => new();
}
