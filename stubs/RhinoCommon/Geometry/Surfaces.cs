// Stand-in for Rhino's RhinoCommon (Rhino.Geometry): surfaces. Every surface is made of planar faces;
// extrusions of polygons are exact, round things are cut into 24 facets a turn.
namespace Rhino.Geometry;

public abstract class Surface : GeometryBase
{
    internal Surface() { }

    /// <summary>The planar faces this surface consists of.</summary>
    internal abstract List<BrepFace> MakeFaces();

    public Brep ToBrep() => new(MakeFaces());

    public bool TryGetPlane(out Plane plane, double tolerance)
    {
        var faces = MakeFaces();
        plane = faces.Count > 0 ? faces[0].Plane : Plane.WorldXY;
        var pl = plane;
        return faces.Count > 0 && faces.All(f => Math.Abs(f.Plane.ZAxis * pl.ZAxis) > 1 - 1e-9 && f.Rings.All(r => r.All(p => Math.Abs(pl.DistanceTo(p)) <= tolerance)));
    }

    public override BoundingBox GetBoundingBox(bool accurate) => new(MakeFaces().SelectMany(f => f.Rings.SelectMany(r => r)));

    /// <summary>The profile moved along the direction, without ends.</summary>
    public static Surface CreateExtrusion(Curve profile, Vector3d direction)
    {
        if (profile == null || direction.IsZero) return null!;
        var e = new Extrusion { PathStart = profile.PointAtStart, PathEnd = profile.PointAtStart + direction };
        e.Profiles.Add(profile.DuplicateCurve());
        return e;
    }
}

public class Extrusion : Surface
{
    internal List<Curve> Profiles = new(); // in profile space; the first is the outer one
    internal Transform ToWorld = Rhino.Geometry.Transform.Identity;
    internal bool Capped;

    public Extrusion() { }

    public static Extrusion Create(Curve planarCurve, Plane plane, double height, bool capped)
    {
        if (planarCurve == null || height == 0) return null!;
        var c = Curve.ProjectToPlane(planarCurve, plane);
        c.Transform(Rhino.Geometry.Transform.PlaneToPlane(plane, Plane.WorldXY));
        var e = new Extrusion { ToWorld = Rhino.Geometry.Transform.PlaneToPlane(Plane.WorldXY, plane), PathStart = plane.Origin, PathEnd = plane.Origin + plane.ZAxis * height };
        e.SetOuterProfile(c, capped);
        return e;
    }

    public static Extrusion CreateBoxExtrusion(Box box, bool cap)
    {
        var pl = new Plane(box.Plane.At(new Point3d(0, 0, box.Z.T0)), box.Plane.XAxis, box.Plane.YAxis);
        var e = new Extrusion { ToWorld = Rhino.Geometry.Transform.PlaneToPlane(Plane.WorldXY, pl), PathStart = pl.Origin, PathEnd = pl.Origin + pl.ZAxis * box.Z.Length };
        Interval x = box.X, y = box.Y;
        e.SetOuterProfile(new PolylineCurve(new[] { new Point3d(x.T0, y.T0, 0), new Point3d(x.T1, y.T0, 0), new Point3d(x.T1, y.T1, 0), new Point3d(x.T0, y.T1, 0), new Point3d(x.T0, y.T0, 0) }), cap);
        return e;
    }

    /// <summary>The profile lies in the world xy plane; it is carried to the path start by SetPathAndUp.</summary>
    public bool SetOuterProfile(Curve outerProfile, bool cap)
    {
        if (outerProfile == null || Math.Abs(outerProfile.GetBoundingBox(true).Diagonal.Z) > 1e-9) return false;
        Profiles.Clear();
        Profiles.Add(outerProfile.DuplicateCurve());
        Capped = cap && outerProfile.IsClosed;
        return true;
    }

    public bool AddInnerProfile(Curve innerProfile)
    {
        if (innerProfile == null || !innerProfile.IsClosed || Profiles.Count == 0 || !Profiles[0].IsClosed) return false;
        Profiles.Add(innerProfile.DuplicateCurve());
        return true;
    }

    /// <summary>Profile plane at a, its y axis along up and z along b − a.</summary>
    public bool SetPathAndUp(Point3d a, Point3d b, Vector3d up)
    {
        var axis = b - a;
        if (axis.Length <= 0) return false;
        up -= axis * (up * axis / (axis * axis));
        if (!up.Unitize()) return false;
        ToWorld = Rhino.Geometry.Transform.PlaneToPlane(Plane.WorldXY, new Plane(a, Vector3d.CrossProduct(up, axis), up));
        PathStart = a;
        PathEnd = b;
        return true;
    }

    public Point3d PathStart { get; internal set; }
    public Point3d PathEnd { get; internal set; }

    /// <summary>
    /// splitKinkyFaces is ignored in this stub, unlike Rhino, where it splits the brep's faces at
    /// kinks in the profile.
    /// </summary>
    public Brep ToBrep(bool splitKinkyFaces)
    {
        var rings = Profiles.Select(p => { var c = p.DuplicateCurve(); c.Transform(ToWorld); return c.Facet(); }).ToList();
        return Brep.Sweep(rings, new List<Point3d> { PathStart, PathEnd }, Capped, Capped);
    }

    internal override List<BrepFace> MakeFaces() => ToBrep(false).F;
    public bool IsValid => Profiles.Count > 0 && PathStart.DistanceTo(PathEnd) > 0;

    internal override GeometryBase Copy() => new Extrusion { Profiles = Profiles.ConvertAll(c => c.DuplicateCurve()), ToWorld = ToWorld, Capped = Capped, PathStart = PathStart, PathEnd = PathEnd };
    public override bool Transform(Transform xform)
    {
        ToWorld = xform * ToWorld;
        PathStart = xform.Apply(PathStart);
        PathEnd = xform.Apply(PathEnd);
        return true;
    }
}

/// <summary>A curve turned a full turn about an axis.</summary>
public class RevSurface : Surface
{
    internal Curve Profile = null!;
    internal Point3d AxisStart;
    internal Vector3d AxisDir;
    internal RevSurface() { }

    public static RevSurface Create(Curve revoluteCurve, Line axisOfRevolution)
    {
        var d = axisOfRevolution.Direction;
        if (revoluteCurve == null || !d.Unitize()) return null!;
        return new RevSurface { Profile = revoluteCurve.DuplicateCurve(), AxisStart = axisOfRevolution.From, AxisDir = d };
    }

    internal override List<BrepFace> MakeFaces() => Brep.Revolve(Profile, AxisStart, AxisDir, false, false).F;
    internal override GeometryBase Copy() => new RevSurface { Profile = Profile.DuplicateCurve(), AxisStart = AxisStart, AxisDir = AxisDir };
    public override bool Transform(Transform xform)
    {
        Profile.Transform(xform);
        AxisDir = xform.Apply(AxisDir).Unit();
        AxisStart = xform.Apply(AxisStart);
        return true;
    }
}
