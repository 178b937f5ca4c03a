// Stand-in for Rhino's RhinoCommon (Rhino.Geometry): planes and transforms.
namespace Rhino.Geometry;

public struct Plane
{
    public Plane(Point3d origin, Vector3d xDirection, Vector3d yDirection)
    {
        Origin = origin;
        XAxis = xDirection.Unit();
        ZAxis = Vector3d.CrossProduct(xDirection, yDirection).Unit();
        YAxis = Vector3d.CrossProduct(ZAxis, XAxis);
    }

    public Plane(Point3d origin, Vector3d normal)
    {
        Origin = origin;
        ZAxis = normal.Unit();
        XAxis = Vector3d.PerpendicularTo(ZAxis).Unit();
        YAxis = Vector3d.CrossProduct(ZAxis, XAxis);
    }

    public static Plane WorldXY => new(Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis);
    public Point3d Origin { get; set; }
    public Vector3d XAxis { get; private set; }
    public Vector3d YAxis { get; private set; }
    public Vector3d ZAxis { get; private set; }
    public Vector3d Normal => ZAxis;

    public void Flip()
    {
        (XAxis, YAxis) = (YAxis, XAxis);
        ZAxis = -ZAxis;
    }

    public Point3d PointAt(double u, double v) => Origin + XAxis * u + YAxis * v;

    public bool RemapToPlaneSpace(Point3d ptSample, out Point3d ptPlane)
    {
        var d = ptSample - Origin;
        ptPlane = new Point3d(d * XAxis, d * YAxis, d * ZAxis);
        return true;
    }

    public double DistanceTo(Point3d testPoint) => (testPoint - Origin) * ZAxis;

    internal Point3d At(Point3d local) => Origin + XAxis * local.X + YAxis * local.Y + ZAxis * local.Z;
    internal Point3d Local(Point3d p) { RemapToPlaneSpace(p, out var l); return l; }
    internal Plane Moved(Transform x) => new(x.Apply(Origin), x.Apply(XAxis), x.Apply(YAxis));
}

/// <summary>
/// A default Transform has a null M, and Apply and * treat it as the identity in this stub, unlike
/// RhinoCommon, where a default Transform is the zero matrix.
/// </summary>
public struct Transform
{
    // row-major 4x4
    internal double[] M;

    public static Transform Identity
    {
        get { var t = new Transform { M = new double[16] }; t.M[0] = t.M[5] = t.M[10] = t.M[15] = 1; return t; }
    }

    double[] Mx => M ?? Identity.M;

    public static Transform PlaneToPlane(Plane plane0, Plane plane1)
    {
        // p' = O1 + sum_i ((p - O0)·A0_i) A1_i
        var t = Identity;
        Vector3d[] a = { plane0.XAxis, plane0.YAxis, plane0.ZAxis }, b = { plane1.XAxis, plane1.YAxis, plane1.ZAxis };
        for (int r = 0; r < 3; r++)
            for (int c = 0; c < 3; c++)
            {
                double s = 0;
                for (int i = 0; i < 3; i++) s += Comp(b[i], r) * Comp(a[i], c);
                t.M[r * 4 + c] = s;
            }
        for (int r = 0; r < 3; r++)
            t.M[r * 4 + 3] = Comp(plane1.Origin - Point3d.Origin, r) - (t.M[r * 4] * plane0.Origin.X + t.M[r * 4 + 1] * plane0.Origin.Y + t.M[r * 4 + 2] * plane0.Origin.Z);
        return t;
    }

    public static Transform Translation(Vector3d motion)
    {
        var t = Identity;
        t.M[3] = motion.X; t.M[7] = motion.Y; t.M[11] = motion.Z;
        return t;
    }

    public static Transform operator *(Transform a, Transform b)
    {
        double[] x = a.Mx, y = b.Mx, m = new double[16];
        for (int r = 0; r < 4; r++)
            for (int c = 0; c < 4; c++)
                for (int k = 0; k < 4; k++) m[r * 4 + c] += x[r * 4 + k] * y[k * 4 + c];
        return new Transform { M = m };
    }

    /// <summary>Parallel projection onto a plane.</summary>
    internal static Transform Projection(Plane plane)
    {
        var t = Identity;
        var n = plane.ZAxis;
        double d = (plane.Origin - Point3d.Origin) * n;
        for (int r = 0; r < 3; r++)
        {
            for (int c = 0; c < 3; c++) t.M[r * 4 + c] -= Comp(n, r) * Comp(n, c);
            t.M[r * 4 + 3] = d * Comp(n, r);
        }
        return t;
    }

    static double Comp(Vector3d v, int i) => i == 0 ? v.X : i == 1 ? v.Y : v.Z;

    internal Point3d Apply(Point3d p)
    {
        var m = Mx;
        double w = m[12] * p.X + m[13] * p.Y + m[14] * p.Z + m[15];
        return new Point3d(m[0] * p.X + m[1] * p.Y + m[2] * p.Z + m[3], m[4] * p.X + m[5] * p.Y + m[6] * p.Z + m[7], m[8] * p.X + m[9] * p.Y + m[10] * p.Z + m[11]) / w;
    }

    internal Vector3d Apply(Vector3d v)
    {
        var m = Mx;
        return new Vector3d(m[0] * v.X + m[1] * v.Y + m[2] * v.Z, m[4] * v.X + m[5] * v.Y + m[6] * v.Z, m[8] * v.X + m[9] * v.Y + m[10] * v.Z);
    }
}
