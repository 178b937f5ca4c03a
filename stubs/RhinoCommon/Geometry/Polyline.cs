// Stand-in for Rhino's RhinoCommon (Rhino.Geometry): Polyline, a list of points.
using System.Collections;

namespace Rhino.Geometry;

public class Polyline : IEnumerable<Point3d>
{
    internal readonly List<Point3d> Pts;
    public Polyline() { Pts = new List<Point3d>(); }
    public Polyline(int initialCapacity) { Pts = new List<Point3d>(initialCapacity); }
    public Polyline(IEnumerable<Point3d> collection) { Pts = new List<Point3d>(collection); }

    public void Add(Point3d item) => Pts.Add(item);
    public int Count => Pts.Count;
    public Point3d this[int index] => Pts[index];
    public bool IsClosed => Pts.Count > 3 && Pts[0].DistanceTo(Pts[^1]) <= 1e-12;
    public BoundingBox BoundingBox => new(Pts);

    /// <summary>Removes vertices whose removal moves the polyline by at most <paramref name="tolerance"/>; returns how many went.</summary>
    public int ReduceSegments(double tolerance)
    {
        int removed = 0;
        for (int i = 1; i + 1 < Pts.Count;)
        {
            if (Curve.SegDistance(Pts[i - 1], Pts[i + 1], Pts[i]) <= tolerance) { Pts.RemoveAt(i); removed++; }
            else i++;
        }
        return removed;
    }

    public PolylineCurve ToPolylineCurve() => new(Pts);
    public NurbsCurve ToNurbsCurve() => new(Pts);

    public IEnumerator<Point3d> GetEnumerator() => Pts.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
