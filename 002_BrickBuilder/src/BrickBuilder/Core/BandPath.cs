/*
 * Offsets a run of elements into a band centreline that can be measured and sampled by arc length.
 * The constructor offsets each element by the depth and lengthens or shortens neighbours at every
 * mitre join so their ends meet on the bisecting plane through the join. It records each such
 * plane as a kink, stored as the two facing half-planes. For a loop, the segments, start lengths
 * and kinks are laid out twice, so any parameter wrapped into [0, 2·Length) lands on a stored
 * segment. Point, Tangent and PiecePoly all locate their segment through the same binary search
 * over the start lengths.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrickBuilder.Core;

/// A chain of elements with the joins between them.
internal sealed class Run
{
    public int Index;
    public readonly List<Elem> Elems = new List<Elem>();
    /// <summary>joins.Count == Elems.Count-1 (plus one more if Loop)</summary>
    public readonly List<JoinKind> Joins = new List<JoinKind>();
    public bool Loop;
    public int StartJ = -1, EndJ = -1;

    /// <summary>
    /// Uses the un-offset element lengths, so it generally differs from a BandPath's Length at any
    /// non-zero depth.
    /// </summary>
    public double RefLength => Elems.Sum(e => e.Length);
}

internal sealed class Junction
{
    public bool Corner;
    public double Theta;
    public V2 V;
    public int In = -1, Out = -1;
}

/// <summary>
/// A band's centreline: the run offset by <c>depth</c>, with the offset
/// elements extended to meet on the mitre plane at each mitre join.
/// </summary>
internal sealed class BandPath
{
    public readonly List<Elem> Segs = new List<Elem>();
    /// <summary>
    /// S0[i] is the arc length at which Segs[i] begins; the values rise with i, which SegIndex
    /// relies on.
    /// </summary>
    public readonly List<double> S0 = new List<double>();
    public sealed class Kink { public double S; public HalfPlane Before, After; }
    public readonly List<Kink> Kinks = new List<Kink>();
    public double Length;
    public bool Loop;
    public double Depth;

    public BandPath(Run run, double d)
    {
        Depth = d;
        Loop = run.Loop;
        var centres = run.Elems.Select(e => e.Offset(d)).ToList();
        int n = centres.Count;
        // Number of joins to visit: an open run of n elements has n - 1, while a loop also joins
        // the last element to the first.
        int m = run.Loop ? n : n - 1;
        var faceA = new HalfPlane?[n];
        var faceB = new HalfPlane?[n];
        for (int j = 0; j < m; j++)
        {
            if (run.Joins[j] != JoinKind.Mitre) continue;
            int a = j, b2 = (j + 1) % n;
            var p = run.Elems[a].End;
            // Unit bisector of the two tangents; the mitre plane passes through the un-offset join
            // point p with this as its normal.
            var t = (run.Elems[a].EndTangent + run.Elems[b2].StartTangent).Unit;
            // intersect centrelines on the mitre plane
            var ea = centres[a].End;
            // Moving the end by x along the end tangent puts it on the plane when Dot(ea - p, t) +
            // x·den = 0. A tangent nearly perpendicular to the bisector (den close to zero) leaves
            // the element unchanged.
            double den = V2.Dot(centres[a].EndTangent, t);
            if (Math.Abs(den) > 1e-9)
                centres[a] = centres[a].Extend(0, -V2.Dot(ea - p, t) / den);
            // The same solve for the following element, but moving its start backwards along its
            // start tangent, so the amount has the opposite sign.
            var sb = centres[b2].Start;
            double den2 = V2.Dot(centres[b2].StartTangent, t);
            if (Math.Abs(den2) > 1e-9)
                centres[b2] = centres[b2].Extend(V2.Dot(sb - p, t) / den2, 0);
            // The two half-planes face opposite ways across the same mitre plane; index a equals j
            // here.
            faceA[a] = new HalfPlane(p, -t);
            faceB[j] = new HalfPlane(p, t);
        }
        int reps = Loop ? 2 : 1;
        double s = 0;
        for (int rep = 0; rep < reps; rep++)
        {
            for (int i = 0; i < centres.Count; i++)
            {
                Segs.Add(centres[i]);
                S0.Add(s);
                s += centres[i].Length;
                // A kink's S is the arc length at the end of segment i. For an open path the last
                // segment is excluded, as its end has no following element.
                if (faceA[i] != null && (i < centres.Count - 1 || Loop))
                    Kinks.Add(new Kink { S = s, Before = faceA[i]!.Value, After = faceB[i]!.Value });
            }
            // Length is the single-pass length, even for a loop whose second copy runs to
            // 2·Length.
            if (rep == 0) Length = s;
        }
    }

    public int SegIndex(double s)
    {
        // Binary search for the last i with S0[i] <= s; for example, with S0 = {0, 10, 25} and s =
        // 12 it returns 1, and any s past the end gives the last index.
        int lo = 0, hi = Segs.Count - 1;
        if (s <= S0[0]) return 0;
        while (lo < hi) { int mid = (lo + hi + 1) / 2; if (S0[mid] <= s) lo = mid; else hi = mid - 1; }
        return lo;
    }

    private double Wrap(double s)
    {
        if (!Loop) return s;
        double w = 2 * Length;
        // Reduces a loop parameter into [0, 2·Length); for example, with Length 10, s = -3 becomes
        // 17, which lies in the second copy.
        s %= w; if (s < 0) s += w;
        return s;
    }

    public V2 Point(double s)
    {
        s = Wrap(s);
        // Open paths are extended linearly along the end tangents beyond [0, Length], so s = -5
        // gives the point five units behind the start.
        if (!Loop && s < 0) { var e0 = Segs[0]; return e0.Start + e0.StartTangent * s; }
        var last = Segs[^1];
        if (!Loop && s > Length) return last.End + last.EndTangent * (s - Length);
        int i = SegIndex(s);
        // Clamped so that rounding at a segment's far end never evaluates past its length.
        return Segs[i].PointAt(Math.Min(s - S0[i], Segs[i].Length));
    }

    public V2 Tangent(double s)
    {
        s = Wrap(s);
        if (!Loop && s < 0) return Segs[0].StartTangent;
        if (!Loop && s > Length) return Segs[^1].EndTangent;
        int i = SegIndex(s);
        return Segs[i].TangentAt(Math.Min(s - S0[i], Segs[i].Length));
    }

    /// <summary>Rectangle over an s-range within one element, offsets measured from centreline.</summary>
    private List<V2> RectInSeg(int i, double a, double b, double o0, double o1)
    {
        var el = Segs[i];
        double la = a - S0[i], lb = b - S0[i];
        // A line keeps one normal along its whole length, so the offset edges are parallel to the
        // element. Any other element is approximated by a rectangle on the tangent at the midpoint
        // of the range.
        if (el is LineElem)
        {
            var p0 = el.PointAt(la); var p1 = el.PointAt(lb);
            var nrm = el.NormalAt(0);
            return new List<V2> { p0 + nrm * o0, p1 + nrm * o0, p1 + nrm * o1, p0 + nrm * o1 };
        }
        double lm = (la + lb) / 2, half = (lb - la) / 2;
        var c = el.PointAt(lm);
        var tg = el.TangentAt(lm);
        var L = tg.Left;
        return new List<V2>
        {
            c - tg * half + L * o0, c + tg * half + L * o0,
            c + tg * half + L * o1, c - tg * half + L * o1
        };
    }

    private int SegFor(double s)
    {
        // Open paths clamp to the first or last segment, matching Point's extrapolation; loops
        // wrap first.
        if (!Loop && s < 0) return 0;
        if (!Loop && s > Length) return Segs.Count - 1;
        return SegIndex(Loop ? Wrap(s) : s);
    }

    /// <summary>
    /// Face polygon for a run piece between two band kinks, with <paramref name="joint"/> gap. The
    /// rectangle in the element at the piece's middle is extended past each given kink and clipped
    /// by that kink's plane, moved by half a joint.
    /// </summary>
    public List<V2> PiecePoly(double a, double b, double o0, double o1, int ks, int ke, double joint)
    {
        // Extra length added beyond each end that has a kink, so the rectangle reaches past the
        // mitre plane before clipping. For example, o0 = -100 and o1 = 0 give a margin of 250.
        double margin = 2 * (Math.Abs(o0) + Math.Abs(o1)) + 50;
        // A negative kink index means that end has no kink and is cut square at the exact
        // parameter.
        double a2 = ks >= 0 ? a - margin : a;
        double b2 = ke >= 0 ? b + margin : b;
        var poly = RectInSeg(SegFor((a + b) / 2), a2, b2, o0, o1);
        if (ks >= 0)
        {
            var h = Kinks[ks].After;
            // The clip plane is shifted by half the joint along its own normal, so two pieces
            // meeting at a kink are separated by one full joint.
            poly = Poly.Clip(poly, new HalfPlane(h.P + h.N * (joint / 2), h.N));
        }
        if (ke >= 0)
        {
            var h = Kinks[ke].Before;
            poly = Poly.Clip(poly, new HalfPlane(h.P + h.N * (joint / 2), h.N));
        }
        return poly;
    }

    public List<double> KinkPositions => Kinks.Select(k => k.S).ToList();

    /// Arc parameter where <paramref name="h"/> crosses the start tangent line at offset
    /// <paramref name="o"/>.
    public double StartCross(HalfPlane h, double o)
    {
        var e = Segs[0];
        var t = e.StartTangent;
        var v = e.Start + t.Left * o;
        double d = V2.Dot(t, h.N);
        // A tangent parallel to the boundary has no crossing and yields 0; otherwise the result
        // can be negative, meaning the crossing lies before the start.
        return Math.Abs(d) < 1e-9 ? 0 : -h.Eval(v) / d;
    }

    public double EndCross(HalfPlane h, double o)
    {
        var e = Segs[^1];
        var t = e.EndTangent;
        var v = e.End + t.Left * o;
        double d = V2.Dot(t, h.N);
        // Measured back from Length, so a result above Length lies beyond the end; a parallel
        // boundary yields Length.
        return Math.Abs(d) < 1e-9 ? Length : Length - h.Eval(v) / d;
    }
}
