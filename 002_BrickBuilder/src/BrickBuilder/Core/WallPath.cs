/*
 * Models a wall line as a chain of straight and circular-arc elements, each parametrised by
 * distance s from 0 at its start to Length at its end. Offset, Reversed and Extend never change an
 * element and always return a new one, so paths built from them leave their source untouched.
 * WallPath builds chains from point lists, reverses them, sums length and turning, and samples
 * points for the signed area.
 */
using System;
using System.Collections.Generic;

namespace BrickBuilder.Core;

/// <summary>One element of a wall line: a straight run or a circular arc (the two primitives allowed for building walls).</summary>
public abstract class Elem
{
    public abstract double Length { get; }
    public abstract V2 PointAt(double s);
    public abstract V2 TangentAt(double s);
    public V2 NormalAt(double s) => TangentAt(s).Left;
    public abstract Elem Offset(double d);            // d > 0: to the left of the direction of travel
    public abstract Elem Reversed();
    public abstract Elem Extend(double ds0, double ds1); // continue the line beyond the start and the end

    public V2 Start => PointAt(0);
    public V2 End => PointAt(Length);
    public V2 StartTangent => TangentAt(0);
    public V2 EndTangent => TangentAt(Length);
}

public sealed class LineElem : Elem
{
    public readonly V2 A, B;
    private readonly V2 u;
    private readonly double len;

    public LineElem(V2 a, V2 b)
    {
        A = a;
        B = b;
        // Length and direction are fixed once here, so PointAt(s) walks s along u from A and
        // PointAt(len) lands on B.
        len = (b - a).Length;
        u = (b - a).Unit;
    }

    public override double Length => len;
    public override V2 PointAt(double s) => A + u * s;
    public override V2 TangentAt(double s) => u;
    public override Elem Offset(double d) { var n = u.Left * d; return new LineElem(A + n, B + n); }
    public override Elem Reversed() => new LineElem(B, A);
    /// <summary>
    /// Both ends move along the same direction: a 3-long line extended by (1, 2) becomes 6 long.
    /// </summary>
    public override Elem Extend(double ds0, double ds1) => new LineElem(A - u * ds0, B + u * ds1);
}

public sealed class ArcElem : Elem
{
    public readonly V2 C;
    public readonly double R;
    public readonly double A0;    // start angle (rad)
    public readonly double Sweep; // signed sweep (rad); >0 counter-clockwise

    public ArcElem(V2 c, double r, double a0, double sweep)
    {
        C = c;
        R = r;
        A0 = a0;
        Sweep = sweep;
    }

    /// <summary>
    /// Converts the unsigned distance s into a signed angle step; a zero sweep counts as
    /// counter-clockwise.
    /// </summary>
    private double Dir => Sweep >= 0 ? 1 : -1;
    public override double Length => Math.Abs(Sweep) * R;
    /// <summary>
    /// Example: A0 = 0, Sweep = -π/2, R = 2 gives Length π, and AngleAt(π) = -π/2, so the end point
    /// is C + (0, -2).
    /// </summary>
    public double AngleAt(double s) => A0 + Dir * s / R;

    public override V2 PointAt(double s)
    {
        double a = AngleAt(s);
        return C + new V2(Math.Cos(a), Math.Sin(a)) * R;
    }

    public override V2 TangentAt(double s)
    {
        double a = AngleAt(s);
        return Sweep >= 0 ? new V2(-Math.Sin(a), Math.Cos(a)) : new V2(Math.Sin(a), -Math.Cos(a));
    }

    public override Elem Offset(double d)
    {
        // On a counter-clockwise arc the left side faces the centre, so a positive d shrinks the
        // radius: with R = 5 and d = 0.2, a counter-clockwise arc gives 4.8 and a clockwise one
        // gives 5.2.
        double r = Sweep >= 0 ? R - d : R + d; // outside of a clockwise arc = larger radius
        if (r <= 1e-6) throw new BrickException("The curve has an arc whose radius is smaller than the wall thickness.");
        return new ArcElem(C, r, A0, Sweep);
    }

    /// <summary>
    /// Starts at the old end angle and sweeps back, tracing the same points in the opposite order.
    /// </summary>
    public override Elem Reversed() => new ArcElem(C, R, A0 + Sweep, -Sweep);
    public override Elem Extend(double ds0, double ds1)
    {
        // Pulls the start angle back by ds0/R in the direction of travel and grows the sweep by
        // (ds0+ds1)/R while keeping its sign. With R = 2 and ds0 = ds1 = 1 on a counter-clockwise
        // arc, A0 drops by 0.5 and Sweep grows by 1.
        double a0 = A0 - Dir * ds0 / R;
        double sw = Sweep + Dir * (ds0 + ds1) / R;
        return new ArcElem(C, R, a0, sw);
    }
}

public class BrickException(string m) : Exception(m);

/// <summary>
/// An ordered chain of lines and arcs describing the centre-line of a wall (in metres / world units).
/// </summary>
public sealed class WallPath
{
    public readonly List<Elem> Elems = [];
    public bool Closed;

    public WallPath() { }
    public WallPath(IEnumerable<Elem> elems, bool closed)
    {
        Elems.AddRange(elems);
        Closed = closed;
    }

    /// <summary>
    /// Segments shorter than 1e-6 are dropped, and a closing segment is added only when the first
    /// and last points differ.
    /// </summary>
    public static WallPath FromPolyline(IList<V2> pts, bool closed)
    {
        var w = new WallPath { Closed = closed };
        int n = pts.Count;
        for (int i = 0; i + 1 < n; i++)
            if ((pts[i + 1] - pts[i]).Length > 1e-6) w.Elems.Add(new LineElem(pts[i], pts[i + 1]));
        if (closed && (pts[0] - pts[n - 1]).Length > 1e-6)
            w.Elems.Add(new LineElem(pts[n - 1], pts[0]));
        return w;
    }

    public WallPath Reversed()
    {
        var w = new WallPath { Closed = Closed };
        // Reversing both the order and each element makes the chain run from the old end back to
        // the old start.
        for (int i = Elems.Count - 1; i >= 0; i--) w.Elems.Add(Elems[i].Reversed());
        return w;
    }

    public double Length
    {
        get
        {
            double s = 0;
            foreach (var e in Elems) s += e.Length;
            return s;
        }
    }

    /// <summary>Total turning (rad, signed) along the line; a full circle is ±2π.</summary>
    public double TotalTurning()
    {
        double t = 0;
        for (int i = 0; i < Elems.Count; i++)
        {
            var e = Elems[i];
            if (e is ArcElem a) t += a.Sweep;
            // Besides arc sweeps, the corner at each joint adds V2.Angle between one element's end
            // tangent and the next element's start tangent. A closed path also counts the joint
            // from the last element back to the first.
            if (i + 1 < Elems.Count)
                t += V2.Angle(e.EndTangent, Elems[i + 1].StartTangent);
            else if (Closed)
                t += V2.Angle(e.EndTangent, Elems[0].StartTangent);
        }
        return t;
    }

    /// <summary>Signed area of the polygon traced by the line, with arc elements sampled.</summary>
    public double SignedArea() => Poly.SignedArea(Sample(32));

    public List<V2> Sample(int arcSegs)
    {
        var pts = new List<V2>();
        foreach (var e in Elems)
        {
            if (e is ArcElem a)
            {
                // The point count scales arcSegs by the fraction of a full turn, rounds up, adds
                // one and is at least 2. For example, arcSegs 32 with sweep π/2 gives 9 points at
                // s = 0 to 8/9 of Length, leaving the end point to the next element.
                int segs = Math.Max(2, (int)Math.Ceiling(arcSegs * Math.Abs(a.Sweep) / (2 * Math.PI)) + 1);
                for (int i = 0; i < segs; i++) pts.Add(e.PointAt(e.Length * i / segs));
            }
            else pts.Add(e.Start);
        }
        // Only open chains add the final endpoint, because on a closed chain it would repeat the
        // first point.
        if (!Closed && Elems.Count > 0) pts.Add(Elems[^1].End);
        return pts;
    }
}
