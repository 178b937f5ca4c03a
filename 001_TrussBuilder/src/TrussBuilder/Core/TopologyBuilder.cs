using System;
using System.Collections.Generic;
using System.Linq;

namespace TrussBuilder.Core;

/// <summary>
/// Generates the planar truss from the stations along the picked curve: one chord on the curve, the other
/// Depth above it (or below it when the curve is the top chord), shaped by the outline, and the web of the
/// chosen pattern between them. Verticals are vertical; the supports are the curve's end nodes.
/// </summary>
public static class TopologyBuilder
{
    /// <summary>The panel count corrected for the pattern and the outline, within 2–200; note says why.</summary>
    public static int AdjustPanels(TrussSettings s, int panels, out string? note)
    {
        note = null;
        // Clamp before the parity step: 200 is even, so the increment below never goes past 200
        // (199 becomes 200).
        int n = Math.Max(2, Math.Min(200, panels));
        // Every pattern except X-bracing is mirrored about midspan, and the gable ridge needs a
        // station at midspan, so an odd count goes up by one (7 becomes 8). X-bracing on other
        // outlines keeps an odd count.
        if (n % 2 == 1 && (s.Type != TrussType.XBraced || s.Shape == ChordShape.Gable))   // symmetric patterns, gable ridge
        {
            n++;
            // Names the pattern when the pattern forces the even count, otherwise the outline.
            string what = s.Type != TrussType.XBraced ? Loc.TypeName(s.Type) : Loc.ShapeName(s.Shape);
            note = string.Format(Loc.T("{0} needs an even number of panels – now {1}.", "{0} braucht eine gerade Anzahl Fächer – jetzt {1}."), what, n);
        }
        else if (n != panels)
            note = string.Format(Loc.T("Panels: 2 to 200 – now {0}.", "Fächer: 2 bis 200 – jetzt {0}."), n);
        return n;
    }

    /// <summary>Depth between the chord axes at the relative position xi (0…1) of the span.</summary>
    static double DepthAt(TrussSettings s, double xi)
    {
        // End depth is held within 0…Depth. Gable with Depth 2, EndDepth 0.5 at xi 0.25 gives 0.5
        // + 1.5·0.5 = 1.25. Parabolic reaches Depth at xi 0.5, and Mono reaches it at xi 1.
        double d = s.Depth, e = Math.Max(0, Math.Min(s.EndDepth, d));
        return s.Shape switch
        {
            ChordShape.Gable => e + (d - e) * (1 - Math.Abs(2 * xi - 1)),
            ChordShape.Mono => e + (d - e) * xi,
            ChordShape.Parabolic => e + (d - e) * 4 * xi * (1 - xi),
            _ => d
        };
    }

    /// <summary>
    /// Throws ArgumentException for fewer than two stations, no depth, or Warren with an odd panel
    /// count.
    /// </summary>
    public static TrussTopology Build(TrussSettings s, List<StationGeom> st)
    {
        int n = st.Count - 1;
        if (n < 1 || s.Depth <= 0) throw new ArgumentException(Loc.T("No truss: too few stations or no depth.", "Kein Fachwerk: zu wenige Stationen oder keine Höhe."));
        // Warren needs an even count so that both ends land on curve nodes: SupportB is c[n],
        // which is -1 at odd stations.
        bool bare = s.Type == TrussType.Warren;                    // diagonals only: chord nodes at every second station
        if (bare && n % 2 == 1) throw new ArgumentException(Loc.T("Warren needs an even number of panels.", "Strebenfachwerk braucht eine gerade Anzahl Fächer."));
        var t = new TrussTopology { Panels = n, SpanX = st[n].X - st[0].X };
        double side = s.Role == CurveRole.TopChord ? -1 : 1;      // the other chord is above (+) or below (−) the curve
        bool rods = s.Material == MaterialKind.Steel && s.DiagonalFamily == SteelFamily.Rod;

        TNode Node(double sAt, double x, double y, double zc, bool crossing = false)
        {
            var nd = new TNode { Id = t.Nodes.Count, S = sAt, X = x, Y = y, Offset = y - zc, Crossing = crossing };
            t.Nodes.Add(nd);
            return nd;
        }

        // chord nodes: c on the curve, o the other chord; -1 where a chord has no node at that station
        var c = new int[n + 1];
        var o = new int[n + 1];
        for (int i = 0; i <= n; i++)
        {
            // A span of zero would divide by zero, so every station then takes the end depth.
            double xi = t.SpanX > 0 ? (st[i].X - st[0].X) / t.SpanX : 0;
            double d = DepthAt(s, xi);
            t.MaxDepth = Math.Max(t.MaxDepth, d);
            bool hasC = !bare || i % 2 == 0, hasO = !bare || i % 2 == 1;
            c[i] = hasC ? Node(st[i].S, st[i].X, st[i].Zc, st[i].Zc).Id : -1;
            // A curve node must exist for the chords to share it. At odd Warren stations the
            // other-chord node is made even at zero depth.
            o[i] = !hasO ? -1
                : d < 1e-6 && hasC ? c[i]                                   // pointed end: the chords meet
                : Node(st[i].S, st[i].X, st[i].Zc + side * d, st[i].Zc).Id;
        }
        // top and bot alias c and o; they are not copies.
        int[] top = side > 0 ? o : c, bot = side > 0 ? c : o;
        t.SupportA = c[0];
        t.SupportB = c[n];
        // Distinct because pointed ends put the same node id in both arrays.
        t.TopChordNodes = top.Where(k => k >= 0).Distinct().ToList();

        var pairs = new HashSet<(int, int)>();
        // A member from a to b; none where the two nodes coincide or the pair is joined already.
        TMember? Member(int a, int b, MemberGroup g)
        {
            // The pair is stored as (min, max), so a–b and b–a count once. Null here is skipped by
            // Bar; the callers using ! pass distinct new nodes.
            if (a < 0 || b < 0 || a == b || !pairs.Add((Math.Min(a, b), Math.Max(a, b)))) return null;
            var na = t.Nodes[a]; var nb = t.Nodes[b];
            var m = new TMember { Id = t.Members.Count, A = a, B = b, Group = g, Length = Math.Sqrt((nb.X - na.X) * (nb.X - na.X) + (nb.Y - na.Y) * (nb.Y - na.Y)) };
            t.Members.Add(m);
            return m;
        }
        // A bar of members that run on in one straight line.
        void Bar(params TMember?[] ms)
        {
            // Members must be given head to tail: the node list is the first A followed by each
            // member's B.
            var list = ms.Where(m => m != null).Select(m => m!).ToList();
            if (list.Count == 0) return;
            var bar = new TBar { Id = t.Bars.Count, Group = list[0].Group, Length = list.Sum(m => m.Length) };
            bar.Nodes.Add(list[0].A);
            foreach (var m in list) { bar.Members.Add(m.Id); bar.Nodes.Add(m.B); }
            t.Bars.Add(bar);
        }

        // chords, one bar per member so that every kink of the curve or the outline is kept
        foreach (var (nodes, g) in new[] { (top, MemberGroup.TopChord), (bot, MemberGroup.BottomChord) })
        {
            var at = nodes.Where(k => k >= 0).ToList();
            // Warren chord members span two stations, because each chord has a node only at every
            // second station.
            for (int k = 0; k + 1 < at.Count; k++) Bar(Member(at[k], at[k + 1], g));
        }

        // verticals; K-truss: split at mid-height, where the two diagonals of the panel towards midspan start
        // (not at midspan and not at a pointed end). The mid node is not held sideways: out of plane the
        // vertical buckles over its full length.
        var mid = new int[n + 1];
        for (int i = 0; i <= n; i++)
        {
            mid[i] = -1;
            // No vertical for Warren or where the chords meet at a pointed end.
            if (bare || top[i] == bot[i]) continue;
            // The midspan vertical (2i == n) stays whole, because no K-diagonal starts there.
            if (s.Type == TrussType.KTruss && 2 * i != n)
            {
                var nb = t.Nodes[bot[i]]; var nt = t.Nodes[top[i]];
                mid[i] = Node(st[i].S, st[i].X, (nb.Y + nt.Y) / 2, st[i].Zc).Id;
                var v1 = Member(bot[i], mid[i], MemberGroup.Vertical)!; var v2 = Member(mid[i], top[i], MemberGroup.Vertical)!;
                // Both halves buckle out of plane over the whole vertical.
                v1.LOut = v2.LOut = v1.Length + v2.Length;
                Bar(v1, v2);
            }
            else Bar(Member(bot[i], top[i], MemberGroup.Vertical));
        }

        // diagonals, mirrored about the middle of the span
        for (int i = 0; i < n; i++)
        {
            bool left = 2 * i < n;
            int j = i + 1;
            switch (s.Type)
            {
                case TrussType.Pratt:          // falling towards the middle
                    Bar(left ? Member(top[i], bot[j], MemberGroup.Diagonal) : Member(bot[i], top[j], MemberGroup.Diagonal));
                    break;
                case TrussType.Howe:           // rising towards the middle
                    Bar(left ? Member(bot[i], top[j], MemberGroup.Diagonal) : Member(top[i], bot[j], MemberGroup.Diagonal));
                    break;
                case TrussType.Warren:
                case TrussType.WarrenVerticals:  // zig-zag: down on the curve at even stations
                    // Zig-zag between the curve at even stations and the other chord at odd ones.
                    // With verticals both nodes exist, so this picks the same alternation.
                    int a = i % 2 == 0 ? c[i] : o[i], b = j % 2 == 0 ? c[j] : o[j];
                    Bar(Member(a, b, MemberGroup.Diagonal));
                    break;
                case TrussType.KTruss:         // from the middle of a vertical to the top and bottom of the next one towards midspan
                    // Left panels start at the mid node of vertical i, right panels at vertical j,
                    // so the midspan vertical (mid = -1) is never a start. A pointed end has mid =
                    // -1, so Member returns null and no diagonal is made.
                    int k = left ? mid[i] : mid[j], to = left ? j : i;
                    Bar(Member(k, top[to], MemberGroup.Diagonal));
                    Bar(Member(k, bot[to], MemberGroup.Diagonal));
                    break;
                default:
                    Cross(i, j);
                    break;
            }
        }

        // X panel: two diagonals; rods cross freely, other sections are joined at the crossing,
        // where the one falling towards the middle runs through. Out of plane both buckle over their full length.
        void Cross(int i, int j)
        {
            bool left = 2 * i < n;
            int a1 = left ? top[i] : bot[i], b1 = left ? bot[j] : top[j];     // runs through
            int a2 = left ? bot[i] : top[i], b2 = left ? top[j] : bot[j];
            // A shared end node (pointed end) leaves no crossing to find.
            if (rods || a1 == a2 || b1 == b2)
            {
                Bar(Member(a1, b1, MemberGroup.Diagonal));
                Bar(Member(a2, b2, MemberGroup.Diagonal));
                return;
            }
            var p1 = t.Nodes[a1]; var q1 = t.Nodes[b1]; var p2 = t.Nodes[a2]; var q2 = t.Nodes[b2];
            double rx = q1.X - p1.X, ry = q1.Y - p1.Y, sx = q2.X - p2.X, sy = q2.Y - p2.Y;
            // Parameter along the through diagonal where the two lines meet (2D line
            // intersection).
            double u = ((p2.X - p1.X) * sy - (p2.Y - p1.Y) * sx) / (rx * sy - ry * sx);
            double x = p1.X + u * rx, y = p1.Y + u * ry;
            // f is the fraction of the panel width at the crossing; it interpolates S and Zc
            // between the two stations.
            double f = (x - st[i].X) / (st[j].X - st[i].X);
            int cr = Node(st[i].S + f * (st[j].S - st[i].S), x, y, st[i].Zc + f * (st[j].Zc - st[i].Zc), crossing: true).Id;
            double l1 = Math.Sqrt(rx * rx + ry * ry), l2 = Math.Sqrt(sx * sx + sy * sy);
            var h1 = Member(a1, cr, MemberGroup.Diagonal)!; var h2 = Member(cr, b1, MemberGroup.Diagonal)!;
            // Only the through diagonal is marked continuous; the other is split into two bars at
            // the crossing.
            h1.CrossContinuous = h2.CrossContinuous = true;
            h1.LOut = h2.LOut = l1;
            Bar(h1, h2);
            var h3 = Member(a2, cr, MemberGroup.Diagonal)!; var h4 = Member(cr, b2, MemberGroup.Diagonal)!;
            h3.LOut = h4.LOut = l2;
            Bar(h3);
            Bar(h4);
        }
        return t;
    }
}
