// Stand-in for Rhino's RhinoCommon (Rhino.Geometry): curves as chains of lines and arcs, evaluated exactly.
using Clipper2Lib;

namespace Rhino.Geometry;

/// <summary>One piece of a curve: a straight segment or a circular arc, parameterised 0..1 by arc length.</summary>
internal sealed class CurveSpan
{
    public readonly bool IsArc;
    public readonly Point3d A, B;
    public readonly Arc Arc;
    public CurveSpan(Point3d a, Point3d b) { A = a; B = b; }
    public CurveSpan(Arc arc) { IsArc = true; Arc = arc; A = arc.PointAtAngle(0); B = arc.PointAtAngle(arc.Angle); }
    public double Length => IsArc ? Arc.Radius * Arc.Angle : A.DistanceTo(B);
    public Point3d At(double s) => IsArc ? Arc.PointAtAngle(s * Arc.Angle) : Point3d.Lerp(A, B, s);
    public Vector3d Tangent(double s) => IsArc ? Arc.TangentAtAngle(s * Arc.Angle) : (B - A).Unit();
    public CurveSpan Reversed() => IsArc ? new CurveSpan(new Arc(new Plane(Arc.Center, B - Arc.Center, -Arc.TangentAtAngle(Arc.Angle)), Arc.Radius, Arc.Angle)) : new CurveSpan(B, A);
    public CurveSpan Transformed(Transform x) => IsArc ? new CurveSpan(new Arc(Arc.Plane.Moved(x), x.Apply(Arc.Plane.XAxis).Length * Arc.Radius, Arc.Angle)) : new CurveSpan(x.Apply(A), x.Apply(B));

    /// <summary>Number of chords for an arc: from the chord tolerance and angle, else 24 a full turn.</summary>
    public int Facets(double tol, double angTol, double maxEdge)
    {
        int n = 1;
        if (IsArc)
        {
            if (tol <= 0 && angTol <= 0) n = (int)Math.Ceiling(Arc.Angle / (2 * Math.PI / 24) - 1e-9);
            if (angTol > 0) n = Math.Max(n, (int)Math.Ceiling(Arc.Angle / angTol - 1e-9));
            if (tol > 0 && tol < Arc.Radius) n = Math.Max(n, (int)Math.Ceiling(Arc.Angle / (2 * Math.Acos(1 - tol / Arc.Radius)) - 1e-9));
        }
        if (maxEdge > 0) n = Math.Max(n, (int)Math.Ceiling(Length / maxEdge - 1e-9));
        return Math.Clamp(n, 1, 4096);
    }

    public BoundingBox Box()
    {
        var pts = new List<Point3d> { A, B };
        if (IsArc)
            for (int k = 0; k < 3; k++)
            {
                Vector3d e = k == 0 ? Vector3d.XAxis : k == 1 ? Vector3d.YAxis : Vector3d.ZAxis;
                double t0 = Math.Atan2(Arc.Plane.YAxis * e, Arc.Plane.XAxis * e);
                foreach (var t in new[] { t0, t0 + Math.PI, t0 - Math.PI, t0 + 2 * Math.PI })
                    if (t >= 0 && t <= Arc.Angle) pts.Add(Arc.PointAtAngle(t));
            }
        return new BoundingBox(pts);
    }
}

public abstract class Curve : GeometryBase
{
    internal List<CurveSpan> Segs = new();
    internal List<double> K = new(); // domain breaks, one more than segments

    internal Curve() { }

    /// <summary>Straight segments through the points, one unit of domain each.</summary>
    internal Curve(IEnumerable<Point3d> points)
    {
        var pts = points.ToList();
        for (int i = 0; i + 1 < pts.Count; i++) AddSeg(new CurveSpan(pts[i], pts[i + 1]), 1);
    }

    internal void AddSeg(CurveSpan s, double span)
    {
        if (K.Count == 0) K.Add(0);
        Segs.Add(s);
        K.Add(K[^1] + span);
    }

    internal static Curve OfSeg(CurveSpan s, double t0, double t1)
    {
        Curve c = s.IsArc ? new ArcCurve() : new LineCurve();
        c.K.Add(t0); c.Segs.Add(s); c.K.Add(t1);
        return c;
    }

    internal override GeometryBase Copy()
    {
        var c = (Curve)MemberwiseClone();
        c.Segs = new List<CurveSpan>(Segs);
        c.K = new List<double>(K);
        return c;
    }

    public override bool Transform(Transform xform)
    {
        Segs = Segs.ConvertAll(s => s.Transformed(xform));
        return true;
    }

    public override BoundingBox GetBoundingBox(bool accurate)
    {
        var b = BoundingBox.Empty;
        foreach (var s in Segs) b.Union(s.Box());
        return b;
    }

    public Curve DuplicateCurve() => (Curve)Copy();
    public double GetLength() => Segs.Sum(s => s.Length);
    public Point3d PointAtStart => Segs[0].A;
    public Point3d PointAtEnd => Segs[^1].B;
    public Interval Domain => new(K[0], K[^1]);

    internal (int i, double s) Find(double t)
    {
        int i = 0;
        while (i < Segs.Count - 1 && t > K[i + 1]) i++;
        double span = K[i + 1] - K[i];
        return (i, span != 0 ? (t - K[i]) / span : 0);
    }

    public Point3d PointAt(double t) { var (i, s) = Find(t); return Segs[i].At(s); }
    public Vector3d TangentAt(double t) { var (i, s) = Find(t); return Segs[i].Tangent(s); }

    public bool IsClosed => Segs.Count > 0 && (Segs.Count >= 3 || Segs.Any(s => s.IsArc)) && PointAtStart.DistanceTo(PointAtEnd) <= 1e-9;

    /// <summary>Polyline through the curve: corners kept, arcs cut into chords.</summary>
    internal List<Point3d> Facet(double tol = 0, double angTol = 0, double maxEdge = 0)
    {
        var pts = new List<Point3d>();
        if (Segs.Count == 0) return pts;
        pts.Add(Segs[0].A);
        foreach (var s in Segs)
        {
            int n = s.Facets(tol, angTol, maxEdge);
            for (int k = 1; k <= n; k++) pts.Add(k == n ? s.B : s.At((double)k / n));
        }
        return pts;
    }

    internal static double SegDistance(Point3d a, Point3d b, Point3d p)
    {
        var d = b - a;
        double l = d * d, t = l > 0 ? Math.Clamp((p - a) * d / l, 0, 1) : 0;
        return p.DistanceTo(a + d * t);
    }

    public bool IsLinear(double tolerance)
    {
        if (Segs.Count == 0 || IsClosed || PointAtStart.DistanceTo(PointAtEnd) <= tolerance) return false;
        Point3d a = PointAtStart, b = PointAtEnd;
        var dir = (b - a).Unit();
        return Facet(0, Math.PI / 32).All(p => { var v = p - a; return (v - dir * (v * dir)).Length <= tolerance && v * dir >= -tolerance; });
    }

    public bool TryGetPlane(out Plane plane, double tolerance)
    {
        plane = Plane.WorldXY;
        if (Segs.Count == 0) return false;
        var pts = Facet(0, Math.PI / 32);
        var arc = Segs.FirstOrDefault(s => s.IsArc);
        Vector3d n = arc != null ? arc.Arc.Plane.ZAxis : Vector3d.Zero;
        if (arc == null)
        {
            for (int i = 0; i < pts.Count; i++) // Newell's normal, oriented by the winding
            {
                Point3d p = pts[i], q = pts[(i + 1) % pts.Count];
                n += new Vector3d((p.Y - q.Y) * (p.Z + q.Z), (p.Z - q.Z) * (p.X + q.X), (p.X - q.X) * (p.Y + q.Y));
            }
            if (n.Length <= 1e-12 * Math.Max(1, GetLength() * GetLength()))
            {
                Point3d a = pts[0], far = pts.MaxBy(p => p.DistanceTo(a));
                var d = far - a;
                var r = pts.MaxBy(p => Vector3d.CrossProduct(p - a, d).Length);
                n = Vector3d.CrossProduct(d, r - a);
                if (n.Length <= 1e-12 * Math.Max(1, d * d))
                {
                    // linear: openNURBS ON_Line::InPlane
                    bool tx = Math.Abs(d.X) <= tolerance, ty = Math.Abs(d.Y) <= tolerance, tz = Math.Abs(d.Z) <= tolerance;
                    if (tx && ty && tz) return false;
                    plane = tz ? new Plane(a, Vector3d.XAxis, Vector3d.YAxis) : tx ? new Plane(a, Vector3d.YAxis, Vector3d.ZAxis)
                        : ty ? new Plane(a, Vector3d.ZAxis, Vector3d.XAxis) : new Plane(a, d, Vector3d.PerpendicularTo(d.Unit()));
                    return true;
                }
            }
        }
        plane = Segs.Count == 1 && arc != null ? arc.Arc.Plane : new Plane(PointAtStart, n);
        var pl = plane;
        return pts.All(p => Math.Abs(pl.DistanceTo(p)) <= tolerance);
    }

    public bool TryGetPolyline(out Polyline polyline)
    {
        polyline = null!;
        if (Segs.Count == 0 || Segs.Any(s => s.IsArc)) return false;
        polyline = new Polyline(Facet());
        return true;
    }

    public bool TryGetArc(out Arc arc, double tolerance)
    {
        arc = default;
        if (Segs.Count == 0 || !Segs.All(s => s.IsArc)) return false;
        var a0 = Segs[0].Arc;
        double angle = 0;
        foreach (var s in Segs)
        {
            if (s.Arc.Center.DistanceTo(a0.Center) > tolerance || Math.Abs(s.Arc.Radius - a0.Radius) > tolerance || s.Arc.Plane.ZAxis * a0.Plane.ZAxis < 1 - 1e-9) return false;
            angle += s.Arc.Angle;
        }
        if (angle > 2 * Math.PI + 1e-9) return false;
        arc = new Arc(a0.Plane, a0.Radius, Math.Min(angle, 2 * Math.PI));
        return true;
    }

    public Curve[] DuplicateSegments() => this is PolyCurve || this is PolylineCurve
        ? Segs.Select((s, i) => OfSeg(s, K[i], K[i + 1])).ToArray()
        : new[] { DuplicateCurve() };

    internal double ParameterAtLength(double len)
    {
        double acc = 0;
        for (int i = 0; i < Segs.Count; i++)
        {
            double l = Segs[i].Length;
            if (len <= acc + l || i == Segs.Count - 1) return K[i] + (l > 0 ? Math.Clamp((len - acc) / l, 0, 1) : 0) * (K[i + 1] - K[i]);
            acc += l;
        }
        return K[0];
    }

    public double[] DivideByCount(int segmentCount, bool includeEnds)
    {
        if (segmentCount < 1 || Segs.Count == 0) return null!;
        double len = GetLength();
        bool closed = IsClosed;
        var ts = new List<double>();
        for (int k = includeEnds ? 0 : 1; k <= (closed || !includeEnds ? segmentCount - 1 : segmentCount); k++)
            ts.Add(k == 0 ? K[0] : k == segmentCount ? K[^1] : ParameterAtLength(len * k / segmentCount));
        return ts.ToArray();
    }

    public bool LengthParameter(double segmentLength, out double t)
    {
        double len = GetLength();
        t = K.Count > 0 ? K[0] : 0;
        if (Segs.Count == 0 || segmentLength < -1e-8 * len || segmentLength > len * (1 + 1e-8)) return false;
        t = ParameterAtLength(segmentLength);
        return true;
    }

    /// <summary>The curve is already lines and arcs: they are handed over as they are.</summary>
    public PolyCurve ToArcsAndLines(double tolerance, double angleTolerance, double minimumLength, double maximumLength)
    {
        // All four arguments are ignored: segments are not split, merged or checked against the
        // tolerances and lengths as Rhino does.
        var p = new PolyCurve();
        for (int i = 0; i < Segs.Count; i++) p.AddSeg(Segs[i], K[i + 1] - K[i]);
        return p;
    }

    /// <summary>
    /// The minimum length is ignored here, while Rhino keeps segments no shorter than it.
    /// Tolerance, angle tolerance and maximum length only set how many chords each arc gets and how
    /// long lines are split.
    /// </summary>
    public PolylineCurve ToPolyline(double tolerance, double angleTolerance, double minimumLength, double maximumLength)
        => Segs.Count == 0 ? null! : new PolylineCurve(Facet(tolerance, angleTolerance, maximumLength));

    /// <summary>The caller passes no main segment count (0), which Rhino ignores, as it does the sub segments then.</summary>
    public PolylineCurve ToPolyline(int mainSegmentCount, int subSegmentCount, double maxAngleRadians, double maxChordLengthRatio,
        double maxAspectRatio, double tolerance, double minEdgeLength, double maxEdgeLength, bool keepStartPoint)
        => ToPolyline(tolerance, maxAngleRadians, minEdgeLength, maxEdgeLength);

    public bool Reverse()
    {
        Segs.Reverse();
        Segs = Segs.ConvertAll(s => s.Reversed());
        K.Reverse();
        K = K.ConvertAll(k => -k);
        return true;
    }

    public static Curve ProjectToPlane(Curve curve, Plane plane)
    {
        var x = Rhino.Geometry.Transform.Projection(plane);
        if (curve.Segs.All(s => !s.IsArc || Math.Abs(s.Arc.Plane.ZAxis * plane.ZAxis) > 1 - 1e-12))
        {
            var c = curve.DuplicateCurve();
            c.Segs = c.Segs.ConvertAll(s => s.IsArc ? new CurveSpan(new Arc(new Plane(x.Apply(s.Arc.Center), s.Arc.Plane.XAxis, s.Arc.Plane.YAxis), s.Arc.Radius, s.Arc.Angle)) : s.Transformed(x));
            return c;
        }
        // an arc seen at a slant becomes an ellipse: it is followed by chords, 96 a full turn
        var p = new PolyCurve();
        for (int i = 0; i < curve.Segs.Count; i++)
        {
            var s = curve.Segs[i];
            int n = s.IsArc ? s.Facets(0, Math.PI / 48, 0) : 1;
            for (int k = 0; k < n; k++)
                p.AddSeg(new CurveSpan(x.Apply(s.At((double)k / n)), x.Apply(s.At((double)(k + 1) / n))), (curve.K[i + 1] - curve.K[i]) / n);
        }
        return p;
    }

    /// <summary>Unites closed planar curves in the plane of the first one; Clipper2 does the polygon work.</summary>
    public static Curve[] CreateBooleanUnion(IEnumerable<Curve> curves, double tolerance)
    {
        var list = curves.Where(c => c != null && c.IsClosed).ToList();
        if (list.Count == 0) return Array.Empty<Curve>();
        if (!list[0].TryGetPlane(out var pl, tolerance)) pl = Plane.WorldXY;
        var paths = new PathsD();
        foreach (var c in list)
        {
            var path = FlatRegion.ToPath(pl, c.Facet(tolerance, 0, 0));
            if (Clipper.Area(path) < 0) path.Reverse();
            paths.Add(path);
        }
        var union = Clipper.Union(paths, new PathsD(), FillRule.NonZero, FlatRegion.Digits(tolerance));
        // Every result is a PolylineCurve of chords, so arcs in the input come back faceted at the
        // tolerance, unlike Rhino, whose union is built from the trimmed input curves themselves.
        return union.Select(p => (Curve)new PolylineCurve(FlatRegion.FromPath(pl, p, true))).ToArray();
    }
}

public class LineCurve : Curve
{
    internal LineCurve() { }
    public LineCurve(Point3d from, Point3d to) => AddSeg(new CurveSpan(from, to), from.DistanceTo(to));
    public LineCurve(Line line) : this(line.From, line.To) { }
}

public class PolylineCurve : Curve
{
    public PolylineCurve(IEnumerable<Point3d> points) : base(points) { }
    public int PointCount => Segs.Count == 0 ? 0 : Segs.Count + 1;
    public Point3d Point(int index) => index == 0 ? Segs[0].A : Segs[index - 1].B;
}

public class PolyCurve : Curve
{
    public PolyCurve() { }
    /// <summary>
    /// The line is added as given and true is always returned, whereas Rhino's Append moves the
    /// line's start onto the polycurve's end and fails on a closed polycurve; here a gap stays a
    /// gap.
    /// </summary>
    public bool Append(Line line) { AddSeg(new CurveSpan(line.From, line.To), line.Direction.Length); return true; }
    public bool Append(Arc arc) { AddSeg(new CurveSpan(arc), arc.Angle); return true; }
}

public class ArcCurve : Curve
{
    internal ArcCurve() { }
    public ArcCurve(Circle circle) : this(new Arc(circle.Plane, circle.Radius, 2 * Math.PI)) { }
    internal ArcCurve(Arc arc) => AddSeg(new CurveSpan(arc), arc.Angle);
}

/// <summary>Only the degree-1 NURBS form of a polyline is made here.</summary>
public class NurbsCurve : Curve
{
    internal NurbsCurve(IEnumerable<Point3d> points) : base(points) { }
    public int SpanCount => Segs.Count;
    public int Degree => 1;
}

public class BrepEdge : Curve
{
    internal BrepEdge(Point3d a, Point3d b) => AddSeg(new CurveSpan(a, b), a.DistanceTo(b));
}
