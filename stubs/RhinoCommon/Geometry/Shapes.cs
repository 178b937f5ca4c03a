// Stand-in for Rhino's RhinoCommon (Rhino.Geometry): lines, intervals, boxes, circles, arcs, cylinders, spheres.
namespace Rhino.Geometry;

public struct Line
{
    public Line(Point3d from, Point3d to) { From = from; To = to; }
    /// <summary>
    /// From and To are internal in this stub; Rhino's Line exposes them publicly with setters.
    /// </summary>
    internal Point3d From { get; }
    internal Point3d To { get; }
    internal Vector3d Direction => To - From;
    public BoundingBox BoundingBox => new(new[] { From, To });
}

public struct Interval
{
    public Interval(double t0, double t1) { T0 = t0; T1 = t1; }
    /// <summary>
    /// T0, T1 and Length are internal here; in Rhino they are public.
    /// </summary>
    internal double T0 { get; }
    internal double T1 { get; }
    internal double Length => T1 - T0;
    public double Mid => 0.5 * (T0 + T1);
    public double ParameterAt(double normalizedParameter) => T0 + normalizedParameter * (T1 - T0);
}

public struct BoundingBox
{
    /// <summary>
    /// Both constructors are internal in this stub, unlike Rhino's public ones.
    /// </summary>
    internal BoundingBox(Point3d min, Point3d max) { Min = min; Max = max; }
    internal BoundingBox(IEnumerable<Point3d> points)
    {
        this = Empty;
        foreach (var p in points) Union(new BoundingBox(p, p));
    }

    public static BoundingBox Empty => new(new Point3d(1, 0, 0), new Point3d(-1, 0, 0));
    public Point3d Min { get; private set; }
    public Point3d Max { get; private set; }
    public Point3d Center => (Min + Max) / 2;
    public Vector3d Diagonal => Max - Min;
    public bool IsValid => Min.IsValid && Max.IsValid && Min.X <= Max.X && Min.Y <= Max.Y && Min.Z <= Max.Z;

    public void Union(BoundingBox other)
    {
        if (!other.IsValid) return;
        if (!IsValid) { this = other; return; }
        Min = new Point3d(Math.Min(Min.X, other.Min.X), Math.Min(Min.Y, other.Min.Y), Math.Min(Min.Z, other.Min.Z));
        Max = new Point3d(Math.Max(Max.X, other.Max.X), Math.Max(Max.Y, other.Max.Y), Math.Max(Max.Z, other.Max.Z));
    }

    public void Inflate(double amount)
    {
        if (!IsValid) return;
        var d = new Vector3d(amount, amount, amount);
        Min -= d; Max += d;
    }
}

public struct Box
{
    public Box(Plane basePlane, Interval xSize, Interval ySize, Interval zSize) { Plane = basePlane; X = xSize; Y = ySize; Z = zSize; }
    internal Plane Plane { get; }
    internal Interval X { get; }
    internal Interval Y { get; }
    internal Interval Z { get; }
    internal Point3d[] Base => new[] { Pt(X.T0, Y.T0), Pt(X.T1, Y.T0), Pt(X.T1, Y.T1), Pt(X.T0, Y.T1) };
    Point3d Pt(double x, double y) => Plane.At(new Point3d(x, y, Z.T0));
    public Brep ToBrep() => Brep.Prism(Base, Plane.ZAxis * Z.Length, true, true);
}

public struct Circle
{
    public Circle(Plane plane, double radius) { Plane = plane; Radius = radius; }
    internal Plane Plane { get; }
    internal double Radius { get; }
}

public struct Arc
{
    public Arc(Point3d startPoint, Point3d pointOnInterior, Point3d endPoint)
    {
        // circumcircle of the three points
        Vector3d a = startPoint - endPoint, b = pointOnInterior - endPoint, n = Vector3d.CrossProduct(a, b);
        double nn = n * n;
        var c = endPoint + Vector3d.CrossProduct(b * (a * a) - a * (b * b), n) / (2 * nn);
        Radius = c.DistanceTo(startPoint);
        Plane = new Plane(c, startPoint - c, Vector3d.CrossProduct(n, startPoint - c));
        Angle = AngleOf(Plane, endPoint);
    }

    internal Arc(Plane plane, double radius, double angle) { Plane = plane; Radius = radius; Angle = angle; }

    // Plane origin is the centre, x axis points to the start; the arc runs counter-clockwise about the z axis.
    internal Plane Plane { get; }
    internal double Radius { get; }
    public double Angle { get; }
    public Point3d Center => Plane.Origin;
    public bool IsCircle => Math.Abs(Angle - 2 * Math.PI) < 1e-12;
    internal Point3d PointAtAngle(double t) => Plane.PointAt(Radius * Math.Cos(t), Radius * Math.Sin(t));
    internal Vector3d TangentAtAngle(double t) => Plane.XAxis * -Math.Sin(t) + Plane.YAxis * Math.Cos(t);
    internal static double AngleOf(Plane pl, Point3d p)
    {
        var l = pl.Local(p);
        double t = Math.Atan2(l.Y, l.X);
        return t <= 1e-14 ? t + 2 * Math.PI : t;
    }
}

public struct Cylinder
{
    public Cylinder(Circle baseCircle, double height) { Circle = baseCircle; Height = height; }
    internal Circle Circle { get; }
    internal double Height { get; }
    /// <summary>
    /// Gives a 24-sided prism from FlatRegion.Ring, not Rhino's smooth cylindrical surface: each
    /// flat side face spans 15 degrees of the circle.
    /// </summary>
    public Brep ToBrep(bool capBottom, bool capTop) => Brep.Prism(FlatRegion.Ring(Circle.Plane, Circle.Radius), Circle.Plane.ZAxis * Height, capBottom, capTop);
}

public struct Sphere
{
    public Sphere(Point3d center, double radius) { Center = center; Radius = radius; }
    internal Point3d Center { get; }
    internal double Radius { get; }
    public Brep ToBrep()
    {
        var half = new Arc(new Plane(Center, -Vector3d.ZAxis, Vector3d.XAxis), Radius, Math.PI);
        var prof = new PolyCurve(); prof.Append(half);
        return Brep.Revolve(prof, Center, Vector3d.ZAxis, false, false);
    }
}
