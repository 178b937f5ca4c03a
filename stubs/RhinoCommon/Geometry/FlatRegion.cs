// Stand-in for Rhino's RhinoCommon (Rhino.Geometry): planar regions (outer loop and holes) and their
// polygon work through Clipper2. Internal machinery of the stand-in.
using Clipper2Lib;

namespace Rhino.Geometry;

/// <summary>A planar region: loops in a plane, the outer one counter-clockwise about the normal, holes clockwise.</summary>
internal sealed class FlatRegion
{
    public Plane Plane;
    public List<List<Point3d>> Loops = new();

    public static int Digits(double tol) => Math.Clamp((int)Math.Ceiling(-Math.Log10(tol > 0 ? tol : 1e-6)) + 2, 2, 8);

    public static PathD ToPath(Plane pl, IEnumerable<Point3d> pts)
    {
        var path = new PathD(pts.Select(p => { var l = pl.Local(p); return new PointD(l.X, l.Y); }));
        if (path.Count > 1 && path[0] == path[^1]) path.RemoveAt(path.Count - 1);
        return path;
    }

    public static List<Point3d> FromPath(Plane pl, PathD path, bool close)
    {
        var pts = path.Select(p => pl.PointAt(p.x, p.y)).ToList();
        if (close && pts.Count > 0) pts.Add(pts[0]);
        return pts;
    }

    /// <summary>Open loop (closing point dropped) of a closed polyline.</summary>
    public static List<Point3d> Open(List<Point3d> pts)
    {
        var l = new List<Point3d>(pts);
        if (l.Count > 1 && l[0].DistanceTo(l[^1]) <= 1e-9) l.RemoveAt(l.Count - 1);
        return l;
    }

    public static Vector3d Newell(IList<Point3d> pts)
    {
        var n = Vector3d.Zero;
        for (int i = 0; i < pts.Count; i++)
        {
            Point3d p = pts[i], q = pts[(i + 1) % pts.Count];
            n += new Vector3d((p.Y - q.Y) * (p.Z + q.Z), (p.Z - q.Z) * (p.X + q.X), (p.X - q.X) * (p.Y + q.Y));
        }
        return n;
    }

    /// <summary>Loop oriented counter-clockwise (outer) or clockwise (hole) about the plane normal.</summary>
    public static List<Point3d> Oriented(Plane pl, List<Point3d> loop, bool ccw)
    {
        var l = new List<Point3d>(loop);
        if (Newell(l) * pl.ZAxis > 0 != ccw) l.Reverse();
        return l;
    }

    /// <summary>Closed planar curves sorted into regions: a loop inside an odd number of others is a hole of the nearest one.</summary>
    public static List<FlatRegion> Nest(IEnumerable<Curve> curves, double tol)
    {
        var loops = new List<(Plane pl, List<Point3d> pts, double area)>();
        foreach (var c in curves)
        {
            if (c == null || !c.IsClosed || !c.TryGetPlane(out var pl, Math.Max(tol, 1e-9))) continue;
            var pts = Open(c.Facet());
            pl = new Plane(pl.Origin, Newell(pts));
            loops.Add((pl, pts, Math.Abs(Clipper.Area(ToPath(pl, pts)))));
        }
        var order = Enumerable.Range(0, loops.Count).OrderByDescending(i => loops[i].area).ToList();
        var regions = new List<FlatRegion>();
        var regionOf = new Dictionary<int, FlatRegion>();
        foreach (int i in order)
        {
            var (pl, pts, area) = loops[i];
            var containers = order.TakeWhile(j => j != i).Where(j =>
            {
                var pj = loops[j].pl;
                return Math.Abs(pj.ZAxis * pl.ZAxis) > 1 - 1e-9 && pts.All(p => Math.Abs(pj.DistanceTo(p)) <= Math.Max(tol, 1e-9))
                    && Clipper.PointInPolygon(ToPath(pj, new[] { pts[0] })[0], ToPath(pj, loops[j].pts)) != PointInPolygonResult.IsOutside;
            }).ToList();
            if (containers.Count % 2 == 1 && regionOf.TryGetValue(containers[^1], out var parent))
            {
                parent.Loops.Add(Oriented(parent.Plane, pts, false));
                continue;
            }
            var r = new FlatRegion { Plane = pl, Loops = { Oriented(pl, pts, true) } };
            regions.Add(r);
            regionOf[i] = r;
        }
        return regions;
    }

    /// <summary>24 points round a circle, counter-clockwise about the plane normal.</summary>
    public static List<Point3d> Ring(Plane pl, double r) =>
        Enumerable.Range(0, 24).Select(k => pl.PointAt(r * Math.Cos(k * Math.PI / 12), r * Math.Sin(k * Math.PI / 12))).ToList();

    /// <summary>Regions back from a Clipper polytree: each outer path with its holes; islands inside holes start new regions.</summary>
    public static List<FlatRegion> FromTree(Plane pl, PolyPathD node, List<FlatRegion>? into = null)
    {
        into ??= new List<FlatRegion>();
        for (int i = 0; i < node.Count; i++)
        {
            var outer = node[i];
            var r = new FlatRegion { Plane = pl, Loops = { Oriented(pl, FromPath(pl, outer.Polygon, false), true) } };
            for (int k = 0; k < outer.Count; k++)
            {
                var hole = outer[k];
                r.Loops.Add(Oriented(pl, FromPath(pl, hole.Polygon, false), false));
                FromTree(pl, hole, into);
            }
            into.Add(r);
        }
        return into;
    }
}
