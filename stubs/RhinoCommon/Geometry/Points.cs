// Stand-in for Rhino's RhinoCommon (Rhino.Geometry): points and vectors.
namespace Rhino.Geometry;

public struct Point3d
{
    public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }
    /// <summary>
    /// X, Y and Z are read-only outside this struct here; Rhino's Point3d lets callers set them.
    /// </summary>
    public double X { get; private set; }
    public double Y { get; private set; }
    public double Z { get; private set; }
    public static Point3d Origin => new(0, 0, 0);
    public static Point3d Unset => new(RhinoMathUnset, RhinoMathUnset, RhinoMathUnset);
    internal const double RhinoMathUnset = -1.23432101234321e+308;
    public bool IsValid => X != RhinoMathUnset && Y != RhinoMathUnset && Z != RhinoMathUnset && double.IsFinite(X) && double.IsFinite(Y) && double.IsFinite(Z);
    public double DistanceTo(Point3d other) => (this - other).Length;
    public static Point3d operator +(Point3d p, Vector3d v) => new(p.X + v.X, p.Y + v.Y, p.Z + v.Z);
    public static Point3d operator -(Point3d p, Vector3d v) => new(p.X - v.X, p.Y - v.Y, p.Z - v.Z);
    public static Vector3d operator -(Point3d a, Point3d b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static Point3d operator +(Point3d a, Point3d b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static Point3d operator /(Point3d p, double d) => new(p.X / d, p.Y / d, p.Z / d);
    internal static Point3d Lerp(Point3d a, Point3d b, double t) => a + (b - a) * t;
    public override string ToString() => FormattableString.Invariant($"{X},{Y},{Z}");
}

/// <summary>
/// The constructor and coordinates are internal in this stub; Rhino's Point3f makes them public and
/// settable.
/// </summary>
public struct Point3f
{
    internal Point3f(float x, float y, float z) { X = x; Y = y; Z = z; }
    internal float X { get; }
    internal float Y { get; }
    internal float Z { get; }
    public static implicit operator Point3d(Point3f p) => new(p.X, p.Y, p.Z);
}

public struct Point2d
{
    public Point2d(double x, double y) { X = x; Y = y; }
    public double X { get; private set; }
    public double Y { get; private set; }
    internal bool Equals(Point2d o) => X == o.X && Y == o.Y;
    public override bool Equals(object? obj) => obj is Point2d p && Equals(p);
    public override int GetHashCode() => HashCode.Combine(X, Y);
}

public struct Vector3d
{
    /// <summary>
    /// Internal here, unlike Rhino's public Vector3d constructor, so outside code gets vectors from
    /// point subtraction, the axis properties or vector arithmetic.
    /// </summary>
    internal Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }
    /// <summary>
    /// Components cannot be set from outside here; Rhino's Vector3d allows it.
    /// </summary>
    public double X { get; private set; }
    public double Y { get; private set; }
    public double Z { get; private set; }
    public readonly double Length => Math.Sqrt(X * X + Y * Y + Z * Z);
    public bool IsValid => X != Point3d.RhinoMathUnset && Y != Point3d.RhinoMathUnset && Z != Point3d.RhinoMathUnset && double.IsFinite(X) && double.IsFinite(Y) && double.IsFinite(Z);
    public bool IsZero => X == 0 && Y == 0 && Z == 0;
    public bool Unitize()
    {
        double l = Length;
        if (l <= 0 || !double.IsFinite(l)) return false;
        X /= l; Y /= l; Z /= l;
        return true;
    }
    public static Vector3d XAxis => new(1, 0, 0);
    public static Vector3d YAxis => new(0, 1, 0);
    public static Vector3d ZAxis => new(0, 0, 1);
    public static Vector3d Zero => new(0, 0, 0);
    public static Vector3d Unset => new(Point3d.RhinoMathUnset, Point3d.RhinoMathUnset, Point3d.RhinoMathUnset);
    public static Vector3d CrossProduct(Vector3d a, Vector3d b) => new(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
    public static double VectorAngle(Vector3d a, Vector3d b)
    {
        double l = a.Length * b.Length;
        if (l <= 0) return Point3d.RhinoMathUnset;
        return Math.Acos(Math.Clamp(a * b / l, -1.0, 1.0));
    }
    public static Vector3d operator +(Vector3d a, Vector3d b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static Vector3d operator -(Vector3d a, Vector3d b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static Vector3d operator *(Vector3d v, double d) => new(v.X * d, v.Y * d, v.Z * d);
    public static double operator *(Vector3d a, Vector3d b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
    public static Vector3d operator /(Vector3d v, double d) => new(v.X / d, v.Y / d, v.Z / d);
    public static Vector3d operator -(Vector3d v) => new(-v.X, -v.Y, -v.Z);
    // openNURBS ON_3dVector::PerpendicularTo
    internal static Vector3d PerpendicularTo(Vector3d v)
    {
        double ax = Math.Abs(v.X), ay = Math.Abs(v.Y), az = Math.Abs(v.Z);
        if (ay > ax)
        {
            if (az > ay) return new Vector3d(0, v.Z, -v.Y);
            if (az >= ax) return new Vector3d(0, -v.Z, v.Y);
            return new Vector3d(v.Y, -v.X, 0);
        }
        if (az > ax) return new Vector3d(v.Z, 0, -v.X);
        if (az > ay) return new Vector3d(-v.Z, 0, v.X);
        return new Vector3d(-v.Y, v.X, 0);
    }
    internal readonly Vector3d Unit() { var v = this; v.Unitize(); return v; }
}

public struct Vector3f
{
    internal Vector3f(float x, float y, float z) { X = x; Y = y; Z = z; }
    public float X { get; private set; }
    public float Y { get; private set; }
    public float Z { get; private set; }
    internal Vector3d ToD() => new(X, Y, Z);
    internal static Vector3f From(Vector3d v) => new((float)v.X, (float)v.Y, (float)v.Z);
}

public struct Vector2d
{
    public Vector2d(double x, double y) { X = x; Y = y; }
    public double X { get; private set; }
    public double Y { get; private set; }
}
