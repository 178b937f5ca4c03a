// Stand-in for Rhino's RhinoCommon (Rhino.Geometry): boundary representations made of planar faces,
// each face a plane with an outer loop and its holes.
using Clipper2Lib;
using Rhino.Geometry.Collections;

namespace Rhino.Geometry;

public enum BrepLoopType { Outer = 1, Inner = 2 }

public enum BrepSolidOrientation { None = 0, Outward = 1, Inward = -1 }

public class BrepLoop
{
    internal readonly List<Point3d> Ring;
    internal BrepLoop(List<Point3d> ring, BrepLoopType type) { Ring = ring; LoopType = type; }
    public BrepLoopType LoopType { get; }
    public Curve To3dCurve() => new PolylineCurve(Ring.Append(Ring[0]));
}

/// <summary>A planar face: loops counter-clockwise (outer) and clockwise (holes) about the plane normal;
/// when OrientationIsReversed the face looks the other way.</summary>
public class BrepFace : Surface
{
    internal Plane Plane;
    internal List<List<Point3d>> Rings;
    internal bool Reversed;

    internal BrepFace(Plane plane, List<List<Point3d>> rings, bool reversed) { Plane = plane; Rings = rings; Reversed = reversed; }

    /// <summary>A face from one loop listed counter-clockwise as seen from outside; null when it has no area.</summary>
    internal static BrepFace? Poly(IEnumerable<Point3d> points)
    {
        var pts = new List<Point3d>();
        foreach (var p in points)
            if (pts.Count == 0 || pts[^1].DistanceTo(p) > 1e-12) pts.Add(p);
        if (pts.Count > 1 && pts[0].DistanceTo(pts[^1]) <= 1e-12) pts.RemoveAt(pts.Count - 1);
        var n = FlatRegion.Newell(pts);
        return pts.Count < 3 || n.Length <= 1e-14 ? null : new BrepFace(new Plane(pts[0], n), new List<List<Point3d>> { pts }, false);
    }

    internal Vector3d Outward => Reversed ? -Plane.ZAxis : Plane.ZAxis;
    /// <summary>The loops as seen from outside (counter-clockwise outer).</summary>
    internal IEnumerable<List<Point3d>> OutwardRings => Rings.Select(r => { var l = new List<Point3d>(r); if (Reversed) l.Reverse(); return l; });

    public bool OrientationIsReversed => Reversed;
    public BrepLoopList Loops => new(Rings.Select((r, i) => new BrepLoop(r, i == 0 ? BrepLoopType.Outer : BrepLoopType.Inner)).ToList());
    /// <summary>
    /// duplicateMeshes is ignored, as these faces keep no render meshes.
    /// </summary>
    public Brep DuplicateFace(bool duplicateMeshes) => new(new List<BrepFace> { (BrepFace)Copy() });

    /// <summary>The face moved along the path (polyline or line), with its ends capped when asked.</summary>
    public Brep CreateExtrusion(Curve pathCurve, bool cap)
    {
        // The path is broken into straight segments by Facet, so a curved path gives flat quads;
        // RhinoCommon extrudes along the curve itself.
        return Brep.Sweep(Rings.ConvertAll(r => r.Append(r[0]).ToList()), pathCurve.Facet(), cap, cap);
    }

    internal override List<BrepFace> MakeFaces() => new() { (BrepFace)Copy() };
    public Interval Domain(int direction)
    {
        var l = Rings[0].Select(Plane.Local).ToList();
        return direction == 0 ? new Interval(l.Min(p => p.X), l.Max(p => p.X)) : new Interval(l.Min(p => p.Y), l.Max(p => p.Y));
    }
    public Point3d PointAt(double u, double v) => Plane.PointAt(u, v);
    internal override GeometryBase Copy() => new BrepFace(Plane, Rings.ConvertAll(r => new List<Point3d>(r)), Reversed);
    public override bool Transform(Transform xform)
    {
        Plane = Plane.Moved(xform);
        Rings = Rings.ConvertAll(r => r.ConvertAll(xform.Apply));
        return true;
    }
}

public class Brep : GeometryBase
{
    internal List<BrepFace> F;
    internal Brep(List<BrepFace> faces) { F = faces; }

    public BrepFaceList Faces => new(F);
    public BrepEdgeList Edges => new(EdgeUse().Select(e => new BrepEdge(e.Value.a, e.Value.b)).ToList());

    internal override GeometryBase Copy() => new Brep(F.ConvertAll(f => (BrepFace)f.Copy()));
    public override bool Transform(Transform xform) { F.ForEach(f => f.Transform(xform)); return true; }
    /// <summary>
    /// accurate is ignored: the outer-loop corners already bound these flat polygon faces exactly.
    /// </summary>
    public override BoundingBox GetBoundingBox(bool accurate) => new(F.SelectMany(f => f.Rings[0]));
    /// <summary>
    /// Checks only that there are faces and that each outer loop has three points; RhinoCommon's
    /// IsValid checks the whole topology and geometry.
    /// </summary>
    public bool IsValid => F.Count > 0 && F.All(f => f.Rings.Count > 0 && f.Rings[0].Count >= 3);

    // ---- topology: edges matched through their end points ----
    static (long, long, long) Key(Point3d p) => ((long)Math.Round(p.X * 1e6), (long)Math.Round(p.Y * 1e6), (long)Math.Round(p.Z * 1e6));

    /// <summary>Undirected edges with the number of face loops using them.</summary>
    Dictionary<((long, long, long), (long, long, long)), (Point3d a, Point3d b, int uses)> EdgeUse()
    {
        // Edges are matched only by end points rounded to 1e-6, unlike RhinoCommon, whose breps
        // keep explicit shared edges: a face edge that meets two shorter edges of its neighbour (a
        // T-junction) counts as three edges, each used once.
        var map = new Dictionary<((long, long, long), (long, long, long)), (Point3d a, Point3d b, int uses)>();
        foreach (var f in F)
            foreach (var r in f.Rings)
                for (int i = 0; i < r.Count; i++)
                {
                    Point3d a = r[i], b = r[(i + 1) % r.Count];
                    var (ka, kb) = (Key(a), Key(b));
                    if (ka == kb) continue;
                    var k = ka.CompareTo(kb) < 0 ? (ka, kb) : (kb, ka);
                    map[k] = map.TryGetValue(k, out var e) ? (e.a, e.b, e.uses + 1) : (a, b, 1);
                }
        return map;
    }

    /// <summary>Closed: every edge is shared by exactly two face loops.</summary>
    public bool IsSolid { get { var e = EdgeUse(); return e.Count > 0 && e.Values.All(x => x.uses == 2); } }

    internal double Volume() =>
        F.Sum(f => f.OutwardRings.Sum(r => Enumerable.Range(1, Math.Max(0, r.Count - 2)).Sum(i => (r[0] - Point3d.Origin) * Vector3d.CrossProduct(r[i] - Point3d.Origin, r[i + 1] - Point3d.Origin)))) / 6;

    public BrepSolidOrientation SolidOrientation => !IsSolid ? BrepSolidOrientation.None : Volume() >= 0 ? BrepSolidOrientation.Outward : BrepSolidOrientation.Inward;

    /// <summary>A closed brep is turned to face outward.</summary>
    internal Brep Outward()
    {
        if (IsSolid && Volume() < 0) F.ForEach(f => f.Reversed = !f.Reversed);
        return this;
    }

    // ---- making ----

    /// <summary>Loops (outer first, counter-clockwise about its normal) moved along a path of points; the sides are planar quads.</summary>
    internal static Brep Sweep(List<List<Point3d>> rings, List<Point3d> path, bool capStart, bool capEnd)
    {
        var faces = new List<BrepFace>();
        var closed = rings.ConvertAll(r => r.Count > 3 && r[0].DistanceTo(r[^1]) <= 1e-9);
        rings = rings.ConvertAll(FlatRegion.Open);
        var n = FlatRegion.Newell(rings[0]);
        var pl = new Plane(rings[0][0], n.IsZero ? Vector3d.ZAxis : n);
        if (closed[0]) rings = rings.Select((r, i) => FlatRegion.Oriented(pl, r, i == 0)).ToList();
        var d = path.ConvertAll(p => p - path[0]);
        for (int k = 0; k + 1 < d.Count; k++)
        {
            bool up = (d[k + 1] - d[k]) * pl.ZAxis >= 0;
            for (int ri = 0; ri < rings.Count; ri++)
            {
                var r = rings[ri];
                for (int i = 0; i < (closed[ri] ? r.Count : r.Count - 1); i++)
                {
                    Point3d a = r[i], b = r[(i + 1) % r.Count];
                    var q = new[] { a + d[k], b + d[k], b + d[k + 1], a + d[k + 1] };
                    var f = BrepFace.Poly(up ? q : q.Reverse());
                    if (f != null) faces.Add(f);
                }
            }
        }
        bool up0 = d[^1] * pl.ZAxis >= 0, caps = closed[0] && !n.IsZero;
        if (capStart && caps) faces.Add(new BrepFace(pl, rings.ConvertAll(r => new List<Point3d>(r)), up0));
        if (capEnd && caps)
        {
            var t = Rhino.Geometry.Transform.Translation(d[^1]);
            faces.Add(new BrepFace(pl.Moved(t), rings.ConvertAll(r => r.ConvertAll(t.Apply)), !up0));
        }
        return new Brep(faces);
    }

    internal static Brep Prism(IList<Point3d> basePoints, Vector3d v, bool capBottom, bool capTop)
        => Sweep(new List<List<Point3d>> { basePoints.Append(basePoints[0]).ToList() }, new List<Point3d> { basePoints[0], basePoints[0] + v }, capBottom, capTop);

    internal static Point3d Rotate(Point3d p, Point3d c, Vector3d k, double angle)
    {
        var v = p - c;
        double cos = Math.Cos(angle), sin = Math.Sin(angle);
        return c + v * cos + Vector3d.CrossProduct(k, v) * sin + k * ((k * v) * (1 - cos));
    }

    /// <summary>A profile turned a full turn about an axis, 24 facets round; ends off the axis capped when asked.</summary>
    internal static Brep Revolve(Curve profile, Point3d c, Vector3d k, bool capStart, bool capEnd)
    {
        var pts = profile.Facet();
        var rot = Enumerable.Range(0, 25).Select(j => pts.ConvertAll(p => j == 24 ? p : Rotate(p, c, k, j * Math.PI / 12))).ToList();
        var faces = new List<BrepFace>();
        for (int j = 0; j < 24; j++)
            for (int i = 0; i + 1 < pts.Count; i++)
            {
                var f = BrepFace.Poly(new[] { rot[j][i], rot[j][i + 1], rot[j + 1][i + 1], rot[j + 1][i] });
                if (f != null) faces.Add(f);
            }
        foreach (var (cap, i) in new[] { (capStart, 0), (capEnd, pts.Count - 1) })
        {
            var f = cap && !profile.IsClosed ? BrepFace.Poly(Enumerable.Range(0, 24).Select(j => rot[j][i])) : null;
            if (f != null) faces.Add(f);
        }
        return new Brep(faces).Outward();
    }

    public static Brep[] CreatePlanarBreps(IEnumerable<Curve> inputLoops, double tolerance)
    {
        var breps = FlatRegion.Nest(inputLoops, tolerance).Select(r => new Brep(new List<BrepFace> { new(r.Plane, r.Loops, false) })).ToArray();
        return breps.Length == 0 ? null! : breps;
    }

    public static Brep CreateFromSurface(Surface surface) => surface?.ToBrep()!;

    /// <summary>
    /// Always a full turn of 24 flat facets; RhinoCommon gives a smooth surface over the
    /// RevSurface's own angle.
    /// </summary>
    public static Brep CreateFromRevSurface(RevSurface surface, bool capStart, bool capEnd)
        => Revolve(surface.Profile, surface.AxisStart, surface.AxisDir, capStart, capEnd);

    /// <summary>Closes planar openings: the naked edges are chained into loops and each flat set of loops gets a face.</summary>
    public Brep CapPlanarHoles(double tolerance)
    {
        var use = EdgeUse();
        var next = new Dictionary<(long, long, long), Point3d>();
        foreach (var f in F)
            foreach (var r in f.OutwardRings)
                for (int i = 0; i < r.Count; i++)
                {
                    Point3d a = r[i], b = r[(i + 1) % r.Count];
                    var (ka, kb) = (Key(a), Key(b));
                    if (ka != kb && use[ka.CompareTo(kb) < 0 ? (ka, kb) : (kb, ka)].uses == 1) next[kb] = a; // cap runs the other way
                }
        var chains = new List<Curve>();
        while (next.Count > 0)
        {
            var (k0, p0) = next.First();
            var chain = new List<Point3d>();
            var k = k0;
            while (next.Remove(k, out var p))
            {
                chain.Add(p);
                k = Key(p);
            }
            if (k == k0 && chain.Count >= 3) { chain.Insert(0, chain[^1]); chains.Add(new PolylineCurve(chain)); }
        }
        var regions = FlatRegion.Nest(chains, tolerance);
        if (regions.Count == 0) return null!;
        var res = (Brep)Copy();
        res.F.AddRange(regions.Select(r => new BrepFace(r.Plane, r.Loops, false)));
        return res;
    }

    /// <summary>Keeps what lies behind the cutter plane (against its normal); the pieces are left open.</summary>
    public Brep[] Trim(Plane cutter, double tolerance)
    {
        var kept = new List<BrepFace>();
        bool cut = false;
        int digits = FlatRegion.Digits(tolerance);
        foreach (var f in F)
        {
            var ds = f.Rings.SelectMany(r => r).Select(cutter.DistanceTo).ToList();
            if (ds.All(x => x <= tolerance)) { kept.Add((BrepFace)f.Copy()); continue; }
            cut = true;
            if (ds.All(x => x >= -tolerance)) continue;
            // the kept half-plane in the face's own coordinates: d(u,v) = d0 + a u + b v <= 0
            double d0 = cutter.DistanceTo(f.Plane.Origin), a = f.Plane.XAxis * cutter.ZAxis, bb = f.Plane.YAxis * cutter.ZAxis, ab = Math.Sqrt(a * a + bb * bb);
            var paths = new PathsD(f.Rings.Select(r => FlatRegion.ToPath(f.Plane, r)));
            double big = 2 * (paths.SelectMany(p => p).Max(p => Math.Abs(p.x) + Math.Abs(p.y)) + Math.Abs(d0) / ab + 1);
            double qx = -d0 * a / ab / ab, qy = -d0 * bb / ab / ab, tx = -bb / ab, ty = a / ab, mx = -a / ab, my = -bb / ab;
            var half = new PathD { new(qx + tx * big, qy + ty * big), new(qx - tx * big, qy - ty * big), new(qx - tx * big + mx * big, qy - ty * big + my * big), new(qx + tx * big + mx * big, qy + ty * big + my * big) };
            var clip = new ClipperD(digits);
            clip.AddSubject(paths);
            clip.AddClip(half);
            var tree = new PolyTreeD();
            clip.Execute(ClipType.Intersection, FillRule.EvenOdd, tree);
            // snap to the exact corners and cut points, so that neighbouring faces share their vertices
            var exact = f.Rings.SelectMany(r => r.Select((p, i) => (p, q: r[(i + 1) % r.Count]))).SelectMany(e => new[] { e.p, CutPoint(cutter, e.p, e.q) }).ToList();
            double snap = 10 * Math.Pow(10, -digits);
            foreach (var r in FlatRegion.FromTree(f.Plane, tree))
                kept.Add(new BrepFace(f.Plane, r.Loops.ConvertAll(l => l.ConvertAll(p => exact.MinBy(e => e.DistanceTo(p)) is var e && e.DistanceTo(p) <= snap ? e : p)), f.Reversed));
        }
        if (!cut || kept.Count == 0) return Array.Empty<Brep>();
        return new Brep(kept).Pieces();
    }

    static Point3d CutPoint(Plane cutter, Point3d p, Point3d q)
    {
        if (Key(q).CompareTo(Key(p)) < 0) (p, q) = (q, p);
        double dp = cutter.DistanceTo(p), dq = cutter.DistanceTo(q);
        return dp == dq || dp * dq > 0 ? p : p + (q - p) * (dp / (dp - dq));
    }

    /// <summary>The brep split into its connected parts (faces sharing an edge).</summary>
    Brep[] Pieces()
    {
        var part = Enumerable.Range(0, F.Count).ToArray();
        int Root(int i) => part[i] == i ? i : part[i] = Root(part[i]);
        var owner = new Dictionary<((long, long, long), (long, long, long)), int>();
        for (int fi = 0; fi < F.Count; fi++)
            foreach (var r in F[fi].Rings)
                for (int i = 0; i < r.Count; i++)
                {
                    var (ka, kb) = (Key(r[i]), Key(r[(i + 1) % r.Count]));
                    var k = ka.CompareTo(kb) < 0 ? (ka, kb) : (kb, ka);
                    if (owner.TryGetValue(k, out var o)) part[Root(o)] = Root(fi); else owner[k] = fi;
                }
        return Enumerable.Range(0, F.Count).GroupBy(Root).Select(g => new Brep(g.Select(i => F[i]).ToList())).ToArray();
    }
}
