/*
 * Provides 2D polygon helpers (half-plane clipping, area, point-in-polygon, distances, bounds,
 * line intersection) and a one-dimensional layout engine that places brick segments along a wall
 * line. Layout1D lays pattern runs forward and backward from anchors. Combine joins two runs at a
 * midpoint and fills the leftover gap through FillPieces and Split. NormStart and NormEnd trim or
 * extend a run against the wall ends, and ApplyKinks cuts the run at bend positions, recording
 * each kink's index in a segment's KS/KE. Every Layout1D method reads the shared fields J, Q,
 * Full, MinPiece, Tol and Standard, so these must be set before any call.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace BrickBuilder.Core;

/// <summary>Half-plane: keeps points with N·(p−P) ≥ 0 ("left" of P in direction N).</summary>
public struct HalfPlane
{
    /// <summary>
    /// P lies on the boundary line and N points to the kept side; N need not be unit length, so
    /// Eval is the signed distance scaled by |N|.
    /// </summary>
    public V2 P, N;
    public HalfPlane(V2 p, V2 n) { P = p; N = n; }
    public double Eval(V2 q) => V2.Dot(q - P, N);
    /// <summary>
    /// A zero normal counts as unset, because Eval would then return 0 for every point.
    /// </summary>
    public bool IsSet => N.X != 0 || N.Y != 0;
}

public static class Poly
{
    /// <summary>Sutherland–Hodgman clipping against a left half-plane; the polygon must be convex (or we accept a concave approximation).</summary>
    public static List<V2> Clip(IList<V2> poly, HalfPlane h)
    {
        var outp = new List<V2>(poly.Count + 2);
        // An empty input returns at once, which also avoids the modulo by zero on the next edge
        // index.
        if (poly.Count == 0) return outp;
        for (int i = 0; i < poly.Count; i++)
        {
            var a = poly[i];
            var b = poly[(i + 1) % poly.Count];
            double da = h.Eval(a), db = h.Eval(b);
            // The 1e-9 slack counts points lying on the line as inside, so a vertex on the
            // boundary is kept without adding a crossing point.
            bool ina = da >= -1e-9, inb = db >= -1e-9;
            if (ina) outp.Add(a);
            if (ina != inb)
            {
                // t is where Eval, interpolated linearly along the edge, reaches zero: da=2, db=-2
                // gives t=0.5, the midpoint. Because ina differs from inb, da never equals db, so
                // the divisor is nonzero.
                double t = da / (da - db);
                outp.Add(a + (b - a) * t);
            }
        }
        // A crossing point can coincide with a kept vertex, and Clean removes that duplicate.
        return Clean(outp);
    }

    public static List<V2> Clean(List<V2> p)
    {
        // Zero or one point is returned as the same list instance.
        if (p.Count < 2) return p;
        var r = new List<V2>(p.Count);
        foreach (var v in p)
        {
            // Consecutive points closer than 1e-6 collapse into one; afterwards trailing points
            // equal to the first are dropped so the ring does not close on itself.
            if (r.Count == 0 || (v - r[^1]).Length > 1e-6) r.Add(v);
        }
        while (r.Count > 1 && (r[0] - r[^1]).Length <= 1e-6) r.RemoveAt(r.Count - 1);
        return r;
    }

    /// <summary>
    /// Shoelace formula, positive for counterclockwise order. The square (0,0),(1,0),(1,1),(0,1)
    /// sums 0+1+1+0=2, giving 1; an empty list gives 0.
    /// </summary>
    public static double SignedArea(IList<V2> p)
    {
        double a = 0;
        for (int i = 0; i < p.Count; i++)
        {
            var q = p[i];
            var r = p[(i + 1) % p.Count];
            a += q.X * r.Y - r.X * q.Y;
        }
        return a * 0.5;
    }

    public static double Area(IList<V2> p) => Math.Abs(SignedArea(p));

    /// <summary>
    /// Even-odd ray cast toward +X: each edge straddling q's height that crosses the ray to the
    /// right flips the result. The straddle test guarantees a.Y≠b.Y before the division, and points
    /// exactly on an edge may land either side.
    /// </summary>
    public static bool Contains(IList<V2> p, V2 q)
    {
        bool inside = false;
        for (int i = 0, j = p.Count - 1; i < p.Count; j = i++)
        {
            var a = p[i];
            var b = p[j];
            if (((a.Y > q.Y) != (b.Y > q.Y)) &&
                (q.X < (b.X - a.X) * (q.Y - a.Y) / (b.Y - a.Y) + a.X))
                inside = !inside;
        }
        return inside;
    }

    public static double DistToSegment(V2 q, V2 a, V2 b)
    {
        var ab = b - a;
        double len2 = V2.Dot(ab, ab);
        // Projects q onto the segment and clamps t to [0,1]; a segment shorter than about 1e-6
        // uses t=0, measuring to a.
        double t = len2 > 1e-12 ? Math.Max(0, Math.Min(1, V2.Dot(q - a, ab) / len2)) : 0;
        return (a + ab * t - q).Length;
    }

    public static double DistToBoundary(IList<V2> p, V2 q)
    {
        // An empty polygon returns double.MaxValue; otherwise every edge, including the closing
        // one, is measured.
        double best = double.MaxValue;
        for (int i = 0; i < p.Count; i++)
            best = Math.Min(best, DistToSegment(q, p[i], p[(i + 1) % p.Count]));
        return best;
    }

    /// <summary>Intersection area of two convex polygons (CCW after orientation), via clipping.</summary>
    public static double ConvexIntersectionArea(IList<V2> a, IList<V2> b)
    {
        // Copies keep the callers' lists untouched, and reversing a negative-area input makes both
        // polygons counterclockwise so each edge of B yields a consistently oriented half-plane.
        var A = new List<V2>(a);
        if (SignedArea(a) < 0) A.Reverse();
        var B = new List<V2>(b);
        if (SignedArea(b) < 0) B.Reverse();
        // A is clipped by one half-plane per edge of B, stopping early once A has two or fewer
        // points and no area remains.
        for (int i = 0; i < B.Count && A.Count > 2; i++)
        {
            var u = B[i];
            var d = B[(i + 1) % B.Count] - u;
            var h = new HalfPlane(u, d.Left);
            A = Clip(A, h);
        }
        if (A.Count <= 2) return 0;
        return Area(A);
    }

    public static void Bounds(IList<V2> p, out V2 min, out V2 max)
    {
        // An empty input leaves min at MaxValue and max at MinValue, an inverted box.
        min = new V2(double.MaxValue, double.MaxValue);
        max = new V2(double.MinValue, double.MinValue);
        foreach (var q in p)
        {
            if (q.X < min.X) min.X = q.X;
            if (q.Y < min.Y) min.Y = q.Y;
            if (q.X > max.X) max.X = q.X;
            if (q.Y > max.Y) max.Y = q.Y;
        }
    }

    /// <summary>Intersection of two lines given as point+direction.</summary>
    public static bool LineLine(V2 p, V2 u, V2 q, V2 v, out V2 x)
    {
        double den = V2.Cross(u, v);
        // Parallel or nearly parallel lines give no unique point: x is set to p and false
        // returned.
        if (Math.Abs(den) < 1e-12) { x = p; return false; }
        // Solves p+u·t = q+v·s; crossing both sides with v removes s, giving t = (q−p)×v / (u×v).
        double t = V2.Cross(q - p, v) / den;
        x = p + u * t;
        return true;
    }
}

/// <summary>
/// Positions along one wall line: bricks of code lengths separated by uniform joints (head joint N).
/// Partial bricks (3/4, 1/2, 1/4) are cut at the positions that continue the pattern.
/// </summary>
internal sealed class Seg1(double a, double b, bool fill = false)
{
    public double A = a, B = b;
    public bool Fill = fill;
    /// <summary>
    /// -1 means no kink at that end; otherwise the value is the kink's index in the list passed to
    /// ApplyKinks.
    /// </summary>
    public int KS = -1, KE = -1;  // kink indices at start / end
    public double Len => B - A;
    public override string ToString() => string.Format(CultureInfo.InvariantCulture, "[{0:0.#},{1:0.#}]", A, B);
}

internal sealed class Layout1D
{
    /// <summary>
    /// Every piece length is measured without its joint; code c occupies c·Q including one joint J.
    /// </summary>
    public double J, Q, Full, MinPiece;
    public double Tol = 0.5;
    public double[] Standard;

    /// <summary>
    /// With Q=125 and J=10, code 2 gives 240 and code 1 gives 115.
    /// </summary>
    public double Len(double code) => code * Q - J;

    /// <summary>Pattern from anchor to the right until the position reaches <paramref name="until"/>.</summary>
    public List<Seg1> Forward(Pattern p, double anchor, double until)
    {
        var r = new List<Seg1>();
        // The prefix is laid once after the Start offset. Whole periods then repeat until x passes
        // until, so the last period may overrun it; the guard caps the loop at 200000 periods.
        double x = anchor + p.Start * Q;
        foreach (double c in p.Prefix)
        {
            double len = Len(c);
            r.Add(new Seg1(x, x + len));
            x += len + J;
        }
        // Without a period only the prefix is returned, however short it falls of until.
        if (p.Period.Length == 0) return r;
        for (int guard = 0; x < until && guard++ < 200000; )
        {
            foreach (double c in p.Period)
            {
                double len = Len(c);
                r.Add(new Seg1(x, x + len));
                x += len + J;
            }
        }
        return r;
    }

    /// <summary>Pattern ending at the anchor going to the left until the position reaches <paramref name="until"/>.</summary>
    public List<Seg1> Backward(Pattern p, double anchor, double until)
    {
        var r = new List<Seg1>();
        // Mirrors Forward, building pieces right to left; the reverse at the end returns them in
        // ascending order.
        double x = anchor - p.Start * Q;
        foreach (double c in p.Prefix)
        {
            double len = Len(c);
            r.Add(new Seg1(x - len, x));
            x -= len + J;
        }
        if (p.Period.Length > 0)
        {
            for (int guard = 0; x > until && guard++ < 200000; )
            {
                foreach (double c in p.Period)
                {
                    double len = Len(c);
                    r.Add(new Seg1(x - len, x));
                    x -= len + J;
                }
            }
        }
        r.Reverse();
        return r;
    }

    /// <summary>Splits a span longer than a full brick into equal pieces separated by joints.</summary>
    public List<Seg1> Split(double a, double b, bool fill)
    {
        var r = new List<Seg1>();
        double span = b - a;
        // A span within a full brick plus Tol stays one piece.
        if (span <= Full + Tol) { r.Add(new Seg1(a, b, fill)); return r; }
        // Uses the fewest pieces no longer than Full. With Full=240, J=10, span=600: 610/250=2.44
        // gives 3 pieces of (600−20)/3≈193.3. The 1e-9 keeps an exact ratio from rounding up to an
        // extra piece.
        int segs = (int)Math.Ceiling((span + J) / (Full + J) - 1e-9);
        double len = (span - (segs - 1) * J) / segs;
        double x = a;
        for (int i = 0; i < segs; i++)
        {
            r.Add(new Seg1(x, x + len, fill));
            x += len + J;
        }
        // Sets the last end exactly to b, overriding accumulated floating-point drift.
        r[^1].B = b; // snap exactly to the end
        return r;
    }

    /// <summary>Trims / extends the first pieces against the start wall and removes minimum-size pieces on that side.</summary>
    public void NormStart(List<Seg1> P, double r0)
    {
        // Pieces ending at or before the start wall are discarded first.
        P.RemoveAll(p => p.B <= r0 + Tol);
        if (P.Count == 0) return;
        // A piece overhanging the wall is cut back to r0 and becomes a fill piece.
        if (P[0].A < r0 - Tol)
        {
            P[0] = new Seg1(r0, P[0].B, true);
        }
        else if (P[0].A > r0 + Tol && P[0].A <= r0 + J + Tol)
        {
            // When extending a standard piece up to r0 would make it longer than Full, the run is
            // shifted instead. Piece k moves by d·(cnt−k)/cnt, so the first piece reaches r0 and
            // the gap d is spread as extra width over up to five joints.
            if (IsStandard(P[0].Len) && P[0].B - r0 > Full + Tol)
            {
                double d = P[0].A - r0;
                int cnt = Math.Min(5, P.Count);
                for (int k = 0; k < cnt; k++)
                {
                    double shift = d * (cnt - k) / cnt;
                    P[k] = new Seg1(P[k].A - shift, P[k].B - shift, P[k].Fill) { KS = P[k].KS, KE = P[k].KE };
                }
            }
            else
            {
                P[0] = new Seg1(r0, P[0].B, true);
            }
        }
        else if (P[0].A > r0 + J + Tol)           // fill a gap larger than one joint at the start
        {
            // gap is the free space left after keeping one joint before the first piece. A gap too
            // small for a piece is absorbed by re-splitting r0 up to the first piece's end; a
            // larger one gets its own fill pieces.
            double gap = P[0].A - J - r0;
            if (gap < MinPiece - Tol)
            {
                var f = Split(r0, P[0].B, true);
                P.RemoveAt(0);
                P.InsertRange(0, f);
            }
            else
            {
                P.InsertRange(0, Split(r0, r0 + gap, true));
            }
        }
        // A first piece still below MinPiece is merged with the second and the pair split evenly.
        if (P.Count > 1 && P[0].Len < MinPiece - Tol) // piece too small at the start – merge and split evenly
        {
            var f = Split(P[0].A, P[1].B, true);
            P.RemoveRange(0, 2);
            P.InsertRange(0, f);
        }
    }

    /// <summary>
    /// Mirror of NormStart for the end wall r1, with the shift spread over up to five pieces ending
    /// at the last one.
    /// </summary>
    public void NormEnd(List<Seg1> P, double r1)
    {
        P.RemoveAll(p => p.A >= r1 - Tol);
        if (P.Count == 0) return;
        int n = P.Count - 1;
        if (P[n].B > r1 + Tol) P[n] = new Seg1(P[n].A, r1, true);
        else if (P[n].B < r1 - Tol && P[n].B >= r1 - J - Tol)
        {
            if (IsStandard(P[n].Len) && r1 - P[n].A > Full + Tol)
            {
                double d = r1 - P[n].B;
                int cnt = Math.Min(5, P.Count);
                for (int k = 0; k < cnt; k++)
                {
                    double shift = d * (cnt - k) / cnt;
                    var p = P[n - k];
                    P[n - k] = new Seg1(p.A + shift, p.B + shift, p.Fill) { KS = p.KS, KE = p.KE };
                }
            }
            else
            {
                P[n] = new Seg1(P[n].A, r1, true);
            }
        }
        else if (P[n].B < r1 - J - Tol)
        {
            double gap = r1 - (P[n].B + J);
            if (gap < MinPiece - Tol)
            {
                var f = Split(P[n].A, r1, true);
                P.RemoveAt(n);
                P.AddRange(f);
            }
            else
            {
                P.AddRange(Split(r1 - gap, r1, true));
            }
        }
        // n is recomputed because the gap handling above may change the list length.
        n = P.Count - 1;
        if (n > 0 && P[n].Len < MinPiece - Tol)
        {
            var f = Split(P[n - 1].A, P[n].B, true);
            P.RemoveRange(n - 1, 2);
            P.AddRange(f);
        }
    }

    /// <summary>
    /// True when len matches code bricks' length within Tol.
    /// </summary>
    private bool IsCode(double len, int code) => Math.Abs(len - (code * Q - J)) <= Tol;

    public bool IsStandard(double len)
    {
        foreach (double s in Standard) if (Math.Abs(s - len) <= Tol) return true;
        return false;
    }

    public int NonStandard(List<Seg1> P)
    {
        int n = 0;
        foreach (var p in P) if (!IsStandard(p.Len)) n++;
        return n;
    }
    /// <summary>
    /// left keeps forward pieces up to the first one ending past mid or r1; right keeps backward
    /// pieces starting at or after mid and r0. The loop then drops neighbours or adds fill until
    /// exactly one joint separates the two sides, with guard capping it at 1000 rounds.
    /// </summary>
    public List<Seg1> Combine(List<Seg1> F, List<Seg1> Bk, double r0, double r1, double mid, bool mixed = false)
    {
        var left = new List<Seg1>();
        foreach (var p in F)
        {
            if (p.B > mid + Tol || p.B > r1 + Tol) break;
            left.Add(p);
        }
        var right = new List<Seg1>();
        foreach (var p in Bk)
        {
            if (p.A < mid - Tol || p.A < r0 - Tol) continue;
            right.Add(p);
        }
        var fill = new List<Seg1>();
        for (int guard = 0; guard < 1000; guard++)
        {
            // With a side empty, a virtual edge one joint beyond the wall stands in, so the joint
            // arithmetic still holds.
            double eL = left.Count > 0 ? left[^1].B : r0 - J;
            double sR = right.Count > 0 ? right[0].A : r1 + J;
            double gap = sR - eL;
            if (Math.Abs(gap - J) <= Tol) break;
            // piece is the room for filler once a joint is kept on each side.
            double piece = gap - 2 * J;
            // A lone code-1 filler is avoided: when the room is exactly one code 1 and a neighbour
            // exists, a neighbour is dropped instead.
            bool exactly = Math.Abs(piece - (Q - J)) <= Tol && (left.Count > 0 || right.Count > 0);
            // mixed bond: drop a neighbouring code-2 piece when the gap is exactly one code-2 piece
            if (mixed && Math.Abs(piece - (2 * Q - J)) <= Tol
                && (left.Count > 0 && IsCode(left[^1].Len, 2) || right.Count > 0 && IsCode(right[0].Len, 2)) && guard < 4)
            {
                if (left.Count > 0 && IsCode(left[^1].Len, 2)) left.RemoveAt(left.Count - 1);
                else right.RemoveAt(0);
                continue;
            }
            // the remaining span is large enough: fill it with cut pieces
            if (piece >= MinPiece - Tol && !exactly)
            {
                fill = FillPieces(eL + J, sR - J);
                break;
            }
            // exactly one code-1 piece would fit: drop a neighbour instead
            if (exactly)
            {
                // Drops from the left if right is empty, the left end is a code-2 piece, or left
                // holds at least as many pieces as right.
                if (left.Count > 0 && (right.Count == 0 || Math.Abs(left[^1].Len - (2 * Q - J)) <= Tol || left.Count >= right.Count))
                    left.RemoveAt(left.Count - 1);
                else
                    right.RemoveAt(0);
                continue;
            }
            // nothing left on either side: one filler piece across the gap, keeping a joint at each side
            if (left.Count == 0 && right.Count == 0)
            {
                if (piece > 1.0) fill.Add(new Seg1(eL + J, sR - J, true));
                break;
            }
            // Room too small for a piece but wider than a joint: drop a neighbour from the longer
            // side to widen it.
            if (left.Count >= right.Count) left.RemoveAt(left.Count - 1);
            else right.RemoveAt(0);
        }
        var combined = new List<Seg1>(left.Count + fill.Count + right.Count);
        combined.AddRange(left);
        combined.AddRange(fill);
        combined.AddRange(right);
        return combined;
    }


    public List<Seg1> FillPieces(double a, double b)
    {
        // count in course bricks + joint: L + J must be k·Q (exact, otherwise standard cut pieces would not fit joint-to-joint)
        double ex = (b - a + J) / Q;
        // Works only when L+J is a whole number k of modules within Tol; otherwise the span falls
        // back to even Split pieces.
        int k = (int)Math.Round(ex);
        if (k < 1 || Math.Abs(ex - k) * Q > Tol)
            return Split(a, b, true);
        int threes = 0, rem = k;
        // An odd k takes one code-3 piece (code 1 when k=1), and the rest becomes code-4 pieces
        // plus at most one code 2. k=11 gives [4,3,4]; k=6 gives [2,4]. The codes sum to k, so the
        // pieces and joints fill a..b exactly.
        if (rem % 2 == 1) { threes = rem >= 3 ? 3 : 1; rem -= threes; }
        int twoQ = rem / 4;
        int halves = (rem % 4) / 2;
        var pattern = new List<int>();
        for (int i = 0; i < twoQ; i++) pattern.Add(4);
        if (halves > 0) pattern.Insert(pattern.Count / 2, 2);
        if (threes > 0) pattern.Insert(pattern.Count / 2, threes);
        var pieces = new List<Seg1>();
        double x = a;
        foreach (int c in pattern)
        {
            double len = Len(c);
            pieces.Add(new Seg1(x, x + len, true));
            x += len + J;
        }
        // Snaps the end to b against floating-point drift.
        pieces[^1].B = b;
        return pieces;
    }

    /// <summary>Split the pattern at the kinks: a passing brick at a bend gets a cut at the auxiliary line, the joint beside it opens.</summary>
    public void ApplyKinks(List<Seg1> P, IList<double> kinks)
    {
        if (P.Count == 0) return;
        for (int ki = 0; ki < kinks.Count; ki++)
        {
            double sg = kinks[ki];
            // Kinks outside the run, or within Tol of its ends, are skipped.
            if (sg <= P[0].A + Tol || sg >= P[^1].B - Tol) continue;
            int want = P.FindIndex(p => p.A < sg && p.B > sg);
            if (want >= 0)
            {
                var p = P[want];
                // The crossing piece is cut into two fill pieces with a joint centred on the kink,
                // each keeping the kink mark of its outer end.
                var left = new Seg1(p.A, sg - J / 2, true) { KS = p.KS };
                var right = new Seg1(sg + J / 2, p.B, true) { KE = p.KE };
                P.RemoveAt(want); P.Insert(want, right); P.Insert(want, left);
                // piece too small: merge it into its neighbour instead (a sliver is unbuildable)
                if (left.Len < MinPiece && want > 0 && P[want - 1].KE < 0)
                {
                    var nb = new Seg1(P[want - 1].A, left.B, true) { KS = P[want - 1].KS };
                    P.RemoveRange(want - 1, 2); P.Insert(want - 1, nb);
                    want--;
                }
                if (right.Len < MinPiece && want + 2 < P.Count && P[want + 2].KS < 0)
                {
                    var nb = new Seg1(right.A, P[want + 2].B, true) { KE = P[want + 2].KE };
                    P.RemoveRange(want + 1, 2); P.Insert(want + 1, nb);
                }
                // Records the kink on the pieces on both sides of it.
                P[want].KE = ki; P[want + 1].KS = ki;
            }
            else
            {
                // no brick on the line (a gap, or a seam at the kink): joint on the line
                int gi = -1;
                for (int j = 0; j + 1 < P.Count; j++)
                    if (P[j].B <= sg && P[j + 1].A >= sg) { gi = j; break; }
                if (gi >= 0)
                {
                    // The neighbouring pieces' edges move so the joint sits centred on the kink;
                    // both become fill pieces and take the kink index.
                    P[gi].B = sg - J / 2; P[gi].KE = ki; P[gi].Fill = true;
                    P[gi + 1].A = sg + J / 2; P[gi + 1].KS = ki; P[gi + 1].Fill = true;
                }
            }
        }
    }
}
