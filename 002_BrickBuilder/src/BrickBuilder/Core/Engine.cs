/*
 * Lays out a brick wall along a 2D path. The path is split into runs at sharp corners, each course
 * is divided into bands across the thickness, and each band is filled along its centre line from
 * bond patterns chosen per run end (through or butt). Build first fixes per-run course parity or
 * per-junction phase (AssignRoles). It then picks, course by course, piece positions that keep
 * head joints away from those of the course below, and emits clipped polygons. Finally it tallies
 * piece kinds, volume, outlines and warnings. The previous course's joints are held in a grid
 * index so each new joint checks only nearby ones.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace BrickBuilder.Core;

public sealed class Engine
{
    private readonly WallSettings S;
    private readonly WallPath P;
    private readonly BondDef bond;
    /// <summary>
    /// Derived once in the constructor: M is the module, Q half of it, J the head joint, T the
    /// thickness, Lf is S.L, Hs is a module less one joint, Wb is the width of a code-1 band.
    /// </summary>
    private readonly double M, Q, J, T, Lf, Wb, Hs, minPiece;
    private readonly bool bandsFromRef;
    private readonly Layout1D L1;
    private readonly List<Run> runs = new();
    private readonly List<Junction> juncs = new();
    /// <summary>
    /// Keyed by run index and centre offset, so every course that lays the same band reuses one
    /// BandPath.
    /// </summary>
    private readonly Dictionary<string, BandPath> bandCache = new();
    private readonly List<string> warnings = new();
    /// <summary>
    /// Filled by AssignRoles with corners whose two runs share a tied role on course 0; a non-empty
    /// set gives a warning for non-stack bonds.
    /// </summary>
    private readonly HashSet<int> conflictJunctions = new();
    private int[] runParity;            // tied bonds
    /// <summary>
    /// Indexed by junction number; a 0/1 phase that is added to the course number to decide through
    /// or butt at that end.
    /// </summary>
    private int[] xJ;                   // regular bond: offset per junction
    public Engine(WallPath pathWallLeft, WallSettings s)
    {
        // Normalization happens before any derived value below is read.
        S = s.Clone(); S.Normalize();
        P = pathWallLeft;
        if (P.Elems.Count == 0) throw new BrickException("The curve is empty.");
        bond = Bonds.Get(S);
        // With Module 125 and HeadJoint 10: Q = 62.5 and Hs = 115, and the standard lengths below
        // become 52.5, 115, 177.5 and 240.
        J = S.HeadJoint; M = S.Module; Q = M / 2;
        Lf = S.L; Hs = M - J;
        // Stretcher-only bonds use the brick width for code-1 bands; other bonds use a module less
        // a joint.
        Wb = WallSettings.IsStretcherOnly(S.Bond) ? S.W : Hs;
        T = S.ThicknessMm;
        // With the outer edge, band offsets are measured from the reference line; otherwise
        // BandRanges mirrors them across the thickness.
        bandsFromRef = S.Edge == EdgeKind.Outer;
        // Smallest piece: 18% of the brick length but at least 30, capped one below the quarter
        // length Q - J, then floored at 15. For Lf = 240, Q = 62.5, J = 10: min(max(43.2, 30),
        // 51.5) = 43.2.
        minPiece = Math.Min(Math.Max(0.18 * Lf, 30), Q - J - 1);
        if (minPiece < 15) minPiece = 15;
        // These are the same four lengths Classify treats as quarter, half, three-quarter and
        // full.
        L1 = new Layout1D { J = J, Q = Q, Full = Lf, MinPiece = minPiece,
                            Standard = new[] { Q - J, 2 * Q - J, 3 * Q - J, 4 * Q - J } };
        // Runs and junctions must exist before AssignRoles or Build, which index arrays by run and
        // junction number.
        SplitRuns();
    }

    // ------------------------------------------------------- run splitting ---

    private void SplitRuns()
    {
        var E = P.Elems; int n = E.Count;
        // Converted to radians so it compares directly with V2.Angle.
        double mitre = S.MitreBelowDeg * Math.PI / 180.0;

        (bool brk, JoinKind kind, double theta) Sharp(int i, int k)
        {
            // Under 0.5° the join is smooth, under MitreBelowDeg it is mitred inside one run, and
            // anything larger splits the runs at a corner; over 170° the path is rejected.
            double th = V2.Angle(E[i].EndTangent, E[k].StartTangent);
            double a = Math.Abs(th);
            if (a > 170.0 * Math.PI / 180.0) throw new BrickException($"The curve folds back on itself (a corner sharper than 10°).");
            if (a < 0.5 * Math.PI / 180.0) return (false, JoinKind.Smooth, th);
            if (a < mitre) return (false, JoinKind.Mitre, th);
            return (true, JoinKind.Mitre, th);          // treat as a corner
        }

        // An open path gets a non-corner junction at each end, so every run has both a StartJ and
        // an EndJ even without corners.
        if (!P.Closed)
        {
            var run = new Run { Index = 0 };
            runs.Add(run);
            juncs.Add(new Junction { Corner = false, Out = 0, V = E[0].Start });
            run.StartJ = 0;
            for (int i = 0; i < n; i++)
            {
                run.Elems.Add(E[i]);
                if (i + 1 < n)
                {
                    var (brk, kind, th) = Sharp(i, i + 1);
                    if (brk)
                    {
                        // The corner links the finished run (In) to the next run index (Out),
                        // which is created right after.
                        var jn = new Junction { Corner = true, In = run.Index, Out = run.Index + 1, Theta = th, V = E[i].End };
                        juncs.Add(jn);
                        run.EndJ = juncs.Count - 1;
                        run = new Run { Index = runs.Count, StartJ = juncs.Count - 1 };
                        runs.Add(run);
                    }
                    else run.Joins.Add(kind);
                }
            }
            // The closing end junction has no following run.
            juncs.Add(new Junction { Corner = false, In = run.Index, V = E[n - 1].End });
            run.EndJ = juncs.Count - 1;
        }
        else
        {
            // On a closed path the join after the last element wraps to the first, so n elements
            // give n joins.
            var bkind = new (bool brk, JoinKind kind, double theta)[n];
            for (int i = 0; i < n; i++)
                bkind[i] = Sharp(i, (i + 1) % n);
            int start = Array.FindIndex(bkind, b => b.brk);
            // With no corner, the whole loop is one run with Loop set and no junctions; it is laid
            // from a seam instead of end planes.
            if (start < 0)
            {
                var run = new Run { Index = 0, Loop = true };
                for (int i = 0; i < n; i++) { run.Elems.Add(E[i]); run.Joins.Add(bkind[i].kind); }
                runs.Add(run);
            }
            else
            {
                // create junctions at corners, in order starting after the first corner
                int first = (start + 1) % n;
                // Starting just after a corner means the walk ends on that corner. The last run is
                // therefore closed, and there are as many runs as junctions.
                Run cur = null;
                for (int r = 0; r < n; r++)
                {
                    int i = (first + r) % n;                    // walk from `first`, wrap once
                    if (cur == null) { cur = new Run { Index = runs.Count }; runs.Add(cur); }
                    cur.Elems.Add(E[i]);
                    if (bkind[i].brk)
                    {
                        juncs.Add(new Junction
                        {
                            Corner = true, In = cur.Index,
                            Theta = bkind[i].theta, V = E[i].End
                        });
                        // Junction t always ends run t. After the walk, run t + 1 (mod the run
                        // count) takes it as StartJ, and the junction's Out points there.
                        cur.EndJ = juncs.Count - 1;
                        cur = null;
                    }
                    else cur.Joins.Add(bkind[i].kind);
                }
                // wire Out links around the loop
                for (int t = 0; t < juncs.Count; t++) { int nx = (t + 1) % runs.Count; juncs[t].Out = nx; runs[nx].StartJ = t; }
            }
        }
    }

    // ------------------------------------------------- bond roles per course ---

    private BandPath Band(Run r, double d)
    {
        // The round-trip format keeps distinct offsets from sharing a cache entry.
        string key = r.Index + ":" + d.ToString("R", CultureInfo.InvariantCulture);
        if (!bandCache.TryGetValue(key, out var bp)) bandCache[key] = bp = new BandPath(r, d);
        return bp;
    }

    /// <summary>Bands across the wall thickness for one course state.</summary>
    private List<BandRange> BandRanges(CourseDef cd)
    {
        var list = new List<BandRange>();
        double d = 0;
        foreach (int code in cd.Bands)
        {
            // Code-1 bands are Wb wide and all others 2M - J, with one joint between bands. With
            // Wb = 115, M = 125, J = 10 and codes [1, 2] this gives [0, 115] and [125, 365].
            double w = code == 1 ? Wb : 2 * M - J;
            list.Add(new BandRange { V0 = d, V1 = d + w, Code = code });
            d += w + J;
        }
        if (!bandsFromRef)                                   // inner edge: mirror across the thickness
            for (int i = 0; i < list.Count; i++)
            {
                var b = list[i];
                // Mirroring keeps the widths but measures from the other face: with T = 365, [0,
                // 115] becomes [250, 365].
                list[i] = new BandRange { V0 = T - b.V1, V1 = T - b.V0, Code = b.Code };
            }
        return list;
    }

    /// <summary>Half-plane past a run end, used to trim pieces at an open end or a corner.</summary>
    private HalfPlane EndPlane(Run r, bool atStart, bool through)
    {
        int ji = atStart ? r.StartJ : r.EndJ;
        // Open ends and non-corner junctions get a plane through the run's end point; the end
        // tangent is negated so the two planes point opposite ways.
        if (ji < 0 || !juncs[ji].Corner)
            return atStart
                ? new HalfPlane(r.Elems[0].Start, r.Elems[0].StartTangent)
                : new HalfPlane(r.Elems[^1].End, -r.Elems[^1].EndTangent);
        var j = juncs[ji];
        var adj = runs[atStart ? j.In : j.Out];
        // At a corner the plane follows the other run's tangent at the corner point, shifted
        // across that run by d.
        V2 tIn = atStart ? adj.Elems[^1].EndTangent : adj.Elems[0].StartTangent;      // tangent arriving
        V2 lin = tIn.Left;
        double sign = j.Theta >= 0 ? 1 : -1;
        // A through end's plane lies on face 0 or T of the adjacent run, depending on turn
        // direction. A butt end's plane lies one joint outside the other face (T + J or -J).
        double d = through ? (sign > 0 ? 0 : T) : (sign > 0 ? T + J : -J);
        return new HalfPlane(j.V + lin * d,
                             lin * sign);
    }

    private bool IsCorner(int jIdx) => jIdx >= 0 && juncs[jIdx].Corner;

    /// <summary>One band through a course, with its plane extent and endpoint patterns.</summary>
    private BandJob MakeJob(Run r, CourseDef cd, int bandIdx, BandRange br, bool startThrough, bool endThrough, int course)
    {
        var j = new BandJob { Br = br };
        // Each band is laid along its own centre line, and O0 and O1 are its edges as offsets from
        // that line.
        j.Bp = Band(r, br.Mid);
        j.O0 = -br.W / 2; j.O1 = br.W / 2;
        j.PS = startThrough ? cd.Through[bandIdx] : cd.Butt[bandIdx];
        j.PE = endThrough ? cd.Through[bandIdx] : cd.Butt[bandIdx];
        if (bond.Wild)
        {
            // Wild bonds swap in a seeded sequence with one entry per Q plus 60 spare. The seed
            // varies with course, run and band, and the end pattern uses seed + 7, so a given
            // WildSeed repeats the same result.
            int len = (int)(j.Bp.Length / Q) + 60;
            int seed = S.WildSeed * 7919 + course * 104729 + r.Index * 1299709 + bandIdx * 15485863;
            j.PS = new Pattern(j.PS.Start, j.PS.Prefix, Bonds.WildSequence(seed, len));
            j.PE = new Pattern(j.PE.Start, j.PE.Prefix, Bonds.WildSequence(seed + 7, len));
        }
        // Loops have no end planes; LoopLayout starts from a seam instead.
        if (r.Loop) return j;
        j.StartPlane = EndPlane(r, true, startThrough);
        j.EndPlane = EndPlane(r, false, endThrough);
        // The extent takes the earlier start crossing and the later end crossing of the two edges.
        // The range then covers the whole bevelled end, and Emit's clipping trims the excess.
        j.R0 = Math.Min(j.Bp.StartCross(j.StartPlane, j.O0), j.Bp.StartCross(j.StartPlane, j.O1));
        j.R1 = Math.Max(j.Bp.EndCross(j.EndPlane, j.O0), j.Bp.EndCross(j.EndPlane, j.O1));
        if (IsCorner(r.StartJ))
        {
            // The anchor is where the wall face (offset 0 or T) crosses the through plane, so
            // every band at this corner measures its pattern from the same face line.
            var plane = EndPlane(r, true, true);                         // the bevel plane itself
            double edge = juncs[r.StartJ].Theta >= 0 ? 0 : T;
            j.AnchorS = j.Bp.StartCross(plane, edge - br.Mid);
            // A butt end at a corner adds an extra joint just before R0 in JointPositions.
            j.StartButtCorner = !startThrough;
        }
        else j.AnchorS = j.R0;
        if (IsCorner(r.EndJ))
        {
            var plane = EndPlane(r, false, true);
            double edge = juncs[r.EndJ].Theta >= 0 ? 0 : T;
            j.AnchorE = j.Bp.EndCross(plane, edge - br.Mid);
            j.EndButtCorner = !endThrough;
        }
        else j.AnchorE = j.R1;
        return j;
    }

    /// <summary>Course state and through/butt flags at both ends of a run.</summary>
    private (int state, bool startThrough, bool endThrough) Roles(int c, Run r)
    {
        int ns = bond.States.Length;
        int sw = S.SwapCourses ? 1 : 0;
        // Loops have no junctions. Tied bonds take both roles from the course state; others
        // alternate through and butt each course, with SwapCourses shifting that alternation but
        // not the state index.
        if (r.Loop)
        {
            if (bond.Tied)
            {
                int state = c + sw;
                var cd = bond.States[Mod(state, ns)];
                return (Mod(state, ns), cd.Role!.Value, cd.Role!.Value);
            }
            {
                // non-tied bonds: alternate by course
                bool thr = Mod(c + sw, 2) == 0;
                return (Mod(c, ns), thr, thr);
            }
        }

        if (bond.Tied)
        {
            // Both ends start with the run's own tied role for this course.
            bool at_start = TiedRole(c, r.Index);
            bool at_end = TiedRole(c, r.Index);

            // At a start corner where the previous run has the same role, this run
            // takes the other role there.
            if (IsCorner(r.StartJ))
            {
                var cin = juncs[r.StartJ];
                bool inRole = TiedRole(c, cin.In);
                // Only the start role flips, so the two runs meeting at this corner differ there.
                if (inRole == at_start) at_start = !inRole;
            }

            // The state is shifted by the run's parity, which puts consecutive runs one course out
            // of step.
            return (Mod(c + runParity[r.Index], ns), at_start, at_end);
        }

        // Non-tied bonds: through / butt depends on the junction offset and on the
        // course parity.
        bool sT = Mod(c + xJ[r.StartJ], 2) == 1;
        // With xJ = 0 at both ends, course 0 gives butt at the start and through at the end, and
        // course 1 the reverse; a 1 at a junction swaps that end's cycle.
        bool eT = Mod(c + xJ[r.EndJ], 2) == 0;
        return (Mod(c, ns), sT, eT);
    }

    private bool TiedRole(int c, int run)
    {
        int ns = bond.States.Length;
        return bond.States[Mod(c + runParity[run], ns)].Role!.Value;
    }

    /// <summary>
    /// Non-negative remainder: Mod(-1, 4) = 3, where plain % gives -1.
    /// </summary>
    private static int Mod(int a, int m) { int r = a % m; return r < 0 ? r + m : r; }

    /// <summary>Precompute run-to-course parity (tied) or per-junction offset (regular).</summary>
    private void AssignRoles()
    {
        int sw = S.SwapCourses ? 1 : 0;
        // Filled for every bond, since TiedRole reads it.
        runParity = new int[runs.Count];

        // Run r is offset by r+sw courses.
        for (int r = 0; r < runs.Count; r++) runParity[r] = r + sw;

        if (bond.Tied)
        {
            // corners where both runs have the same role conflict
            for (int k = 0; k < juncs.Count; k++)
            {
                var j = juncs[k];
                // The check uses course 0 only, comparing the roles of the runs on both sides of
                // each corner.
                if (j.Corner && TiedRole(0, j.In) == TiedRole(0, j.Out)) conflictJunctions.Add(k);
            }
            if (conflictJunctions.Count > 0 && !bond.Stack)
                warnings.Add("A closed wall with an odd number of corners cannot keep the bond at every " +
                             "corner – one corner uses cut bricks instead.");
            return;
        }

        // Regular bond: per-junction offset between 0 and 1.
        xJ = new int[Math.Max(1, juncs.Count)];
        // The array has at least one entry even without junctions. A single loop keeps all phases
        // at 0, since Roles does not read xJ for loops.
        if (runs.Count == 1 && runs[0].Loop) return;
        int nrun = runs.Count;
        // The costed cycle must repeat both the state and the through/butt parity: 2 states give 2
        // courses, 3 states give 6.
        int period = bond.States.Length % 2 == 0 ? bond.States.Length : bond.States.Length * 2;
        // Cost table: cost of run r with start/end phase on course 0.
        var cost = new double[nrun, 2, 2];
        // Each run is costed for all four start/end phase pairs before the search.
        for (int r = 0; r < nrun; r++)
            for (int s = 0; s < 2; s++)
                for (int e = 0; e < 2; e++)
                    cost[r, s, e] = RunCost(runs[r], s, e, period);

        bool closed = P.Closed;
        double best = double.MaxValue;
        int[] bestSeq = null;
        // A closed path tries both phases for the wrap-around junction and forces the chain to end
        // in the same phase. An open path runs once with both start phases free.
        int firstStates = closed ? 2 : 1;
        for (int fs = 0; fs < firstStates; fs++)
        {
            // Viterbi over the junction phases (wraps if closed)
            var D = new double[nrun + 1, 2];
            var from = new int[nrun + 1, 2];
            // D[r, s] is the least cost of runs 0 to r - 1 with junction r in phase s; MaxValue
            // marks an unreachable state.
            for (int s = 0; s < 2; s++) D[0, s] = closed && s != fs ? double.MaxValue : 0;
            for (int r = 0; r < nrun; r++)
                for (int s = 0; s < 2; s++)
                {
                    D[r + 1, s] = double.MaxValue;
                    for (int ps = 0; ps < 2; ps++)
                    {
                        if (D[r, ps] == double.MaxValue) continue;
                        double v = D[r, ps] + cost[r, ps, s];
                        // Ties within 1e-9 keep the earlier predecessor, so phase 0 wins equal
                        // costs.
                        if (v < D[r + 1, s] - 1e-9) { D[r + 1, s] = v; from[r + 1, s] = ps; }
                    }
                }
            // An open path takes the cheaper final phase, 0 on a tie.
            int last = closed ? fs : (D[nrun, 0] <= D[nrun, 1] ? 0 : 1);
            if (D[nrun, last] < best)
            {
                best = D[nrun, last];
                var seq = new int[nrun + 1]; seq[nrun] = last;
                // The phases are traced back from the last junction to the first through the
                // stored predecessors.
                for (int r = nrun; r > 0; r--) seq[r - 1] = from[r, seq[r]];
                bestSeq = seq;
            }
        }
        for (int r = 0; r < nrun; r++)
        {
            // seq[r] is the phase of run r's start junction and seq[r + 1] that of its end, each
            // flipped when SwapCourses is set. On a closed path seq[nrun] equals seq[0], which
            // matches their shared junction.
            xJ[runs[r].StartJ] = bestSeq[r] ^ sw;
            xJ[runs[r].EndJ] = bestSeq[r + 1] ^ sw;
        }
    }

    /// <summary>Cost of one wall run under a given start/end butt phase on course 0.</summary>
    private double RunCost(Run r, int xs, int xe, int period)
    {
        double cost = 0;
        for (int cc = 0; cc < period; cc++)
        {
            bool sT = Mod(cc + xs, 2) == 1, eT = Mod(cc + xe, 2) == 0;
            var cd = bond.States[Mod(cc, bond.States.Length)];
            var bands = BandRanges(cd);
            for (int bi = 0; bi < bands.Count; bi++)
            {
                var job = MakeJob(r, cd, bi, bands[bi], sT, eT, cc);
                var segs = Layout(job, (job.R0 + job.R1) / 2);
                // Each band adds its non-standard measure plus 0.2 per fill piece, laid at the
                // band midpoint only.
                cost += L1.NonStandard(segs) + 0.2 * segs.Count(p => p.Fill);
            }
        }
        return cost;
    }

    // ------------------------------------------------------ building a course ---

    /// <summary>Lays out one band and bends the pieces at its kinks.</summary>
    private List<Seg1> Layout(BandJob job, double mid)
    {
        var list = Layout0(job, mid);
        if (job.Bp.Kinks.Count > 0) L1.ApplyKinks(list, job.Bp.KinkPositions);
        return list;
    }

    private List<Seg1> Layout0(BandJob job, double mid)
    {
        double r0 = job.R0, r1 = job.R1;
        // Under 1 mm nothing is laid; a range shorter than a minimum piece plus a joint becomes a
        // single fill piece.
        if (r1 - r0 < 1) return new List<Seg1>();
        if (r1 - r0 < minPiece + J) return new List<Seg1> { new(r0, r1, true) };
        // The forward pattern runs two lengths past r1, and the backward one two lengths before
        // r0, so each covers the whole range before Combine joins them at mid.
        var l1 = L1.Forward(job.PS, job.AnchorS, r1 + 2 * Lf);
        L1.NormStart(l1, r0);
        if (bond.StartOnly) { L1.NormEnd(l1, r1); return l1; }
        var l2 = L1.Backward(job.PE, job.AnchorE, r0 - 2 * Lf);
        L1.NormEnd(l2, r1);
        bool mixed = job.PS.Period.Contains(2) && job.PS.Period.Contains(4);
        return L1.Combine(l1, l2, r0, r1, mid, mixed);
    }

    private List<Seg1> LoopLayout(BandJob job, double seam)
    {
        // The last J of the loop is left for the closing joint at the seam, which JointPositions
        // places at pcs[^1].B + J / 2.
        double r0 = seam, r1 = seam + job.Bp.Length - J;
        var pcs = L1.Forward(job.PS, r0, r1 + 2 * Lf);
        L1.NormStart(pcs, r0);
        L1.NormEnd(pcs, r1);
        if (job.Bp.Kinks.Count > 0) L1.ApplyKinks(pcs, job.Bp.KinkPositions);
        return pcs;
    }

    /// <summary>Joint positions along the band: between-brick joints, plus the two end joints.</summary>
    private IEnumerable<double> JointPositions(List<Seg1> pcs, BandJob job, bool loop)
    {
        // Each joint sits midway in the gap between neighbouring pieces.
        for (int i = 0; i + 1 < pcs.Count; i++) yield return (pcs[i].B + pcs[i + 1].A) / 2;
        if (pcs.Count == 0) yield break;
        if (loop) { yield return pcs[^1].B + J / 2; yield break; }
        if (job.StartButtCorner) yield return job.R0 - J / 2;
        if (job.EndButtCorner) yield return job.R1 + J / 2;
    }

    private JointSeg MakeJoint(BandJob job, double s, int run)
    {
        // The joint is a segment across the band at s, from edge O0 to edge O1 along the left
        // normal.
        var p = job.Bp.Point(s);
        var tg = job.Bp.Tangent(s);
        var lin = tg.Left;
        return new JointSeg
        {
            A = p + lin * job.O0, B = p + lin * job.O1, U = tg, Run = run
        };
    }

    /// <summary>Distance between two joints measured across the axis; infinite if they do not overlap.</summary>
    private static double JointDistance(JointSeg a, JointSeg b)
    {
        // Joints whose directions differ by more than about 37° (|cos| < 0.8) never count as
        // overlapping.
        if (Math.Abs(V2.Dot(a.U, b.U)) < 0.8) return double.MaxValue;
        var lin = a.U.Left;
        V2 mid = a.Mid;
        double a0 = V2.Dot(a.A - mid, lin), a1 = V2.Dot(a.B - mid, lin);
        double b0 = V2.Dot(b.A - mid, lin), b1 = V2.Dot(b.B - mid, lin);
        double lo = Math.Max(Math.Min(a0, a1), Math.Min(b0, b1));
        double hi = Math.Min(Math.Max(a0, a1), Math.Max(b0, b1));
        // Less than 2 mm of shared extent across a's axis means the joints do not sit over one
        // another.
        if (hi - lo < 2) return double.MaxValue;
        // Otherwise the result is the midpoint gap along a's direction; joints 60 apart along the
        // wall give 60, whatever their offset across it.
        return Math.Abs(V2.Dot(b.Mid - mid, a.U));
    }

    private static double MinDistance(JointSeg j, JointIndex prev)
    {
        double d = double.MaxValue;
        if (prev == null) return d;
        foreach (var o in prev.Near(j.Mid))
        {
            // Kink joints are skipped both here and in Build's check of the new course.
            if (o.Kink) continue;
            d = Math.Min(d, JointDistance(j, o));
        }
        return d;
    }

    // ------------------------------------------------------------- building ---

    public WallResult Build(int maxCourses = int.MaxValue, bool withChecks = true)
    {
        // This must run before the course loop, because Roles reads runParity and xJ.
        AssignRoles();
        // OverlapLimit is 40 or 0.4 of the brick height, whichever is larger: H = 65 gives 40 and
        // H = 200 gives 80.
        var res = new WallResult
        {
            Courses = S.Courses,
            Pitch = S.CoursePitch,
            TopZ = S.Courses * S.CoursePitch,
            Thickness = T,
            BedJoint = S.BedJoint,
            BrickHeight = S.H,
            OverlapLimit = Math.Max(40.0, 0.4 * S.H)
        };

        int ns = bond.States.Length;
        res.CycleCourses = bond.Tied ? ns : (ns % 2 == 0 ? ns : ns * 2);
        if (res.CycleCourses < 2) res.CycleCourses = 2;

        // maxCourses limits the courses built, while res.Courses still reports the full count.
        int todo = Math.Min(S.Courses, maxCourses);
        res.BuiltCourses = todo;
        JointIndex prev = null;
        var nonStd = new HashSet<int>();

        for (int c = 0; c < todo; c++)
        {
            // Cells are 2Lf + 2T wide. Near searches the 3×3 block around a point, so any earlier
            // joint within one cell width is found.
            var cur = new JointIndex(2 * Lf + 2 * T);
            double z0 = S.BedJoint + c * S.CoursePitch, z1 = z0 + S.H;
            string def = null;
            foreach (var r in runs)
            {
                var (state, sT, eT) = Roles(c, r);
                var cd = bond.States[state];
                // The course name comes from the first run's state.
                def ??= cd.Name;
                var bands = BandRanges(cd);
                for (int bi = 0; bi < bands.Count; bi++)
                {
                    var job = MakeJob(r, cd, bi, bands[bi], sT, eT, c);
                    // Loops choose a seam, and other runs a split point; both are scored against
                    // the course below.
                    List<Seg1> pcs = r.Loop ? ChooseSeam(job, prev, c, r.Index)
                                            : ChooseMid(job, prev, r.Index);
                    // Any fill piece of non-standard length marks its run for the module warning.
                    if (pcs.Any(p => p.Fill && !L1.IsStandard(p.Len))) nonStd.Add(r.Index);
                    foreach (var p in pcs) Emit(res, job, p, c, r, bi, z0, z1);
                    var kinks = job.Bp.Kinks.Count > 0 ? job.Bp.KinkPositions : null;
                    foreach (double s in JointPositions(pcs, job, r.Loop))
                    {
                        var joint = MakeJoint(job, s, r.Index);
                        // A joint within 1 mm of a kink is flagged and left out of the overlap
                        // checks.
                        if (kinks != null && kinks.Any(k => Math.Abs(k - s) < 1))
                            joint.Kink = true;
                        cur.Add(joint);
                    }
                }
            }
            res.CourseNames.Add(def);
            if (withChecks && prev != null)
                foreach (var j in cur.All)
                {
                    if (j.Kink) continue;
                    double d = MinDistance(j, prev);
                    if (d < res.MinOverlap) res.MinOverlap = d;
                    // A joint is weak when it falls more than 0.5 mm under OverlapLimit. All weak
                    // joints are counted, but only the first 200 positions are stored.
                    if (d < res.OverlapLimit - 0.5)
                    {
                        res.WeakJoints++;
                        if (res.WeakAt.Count < 200) res.WeakAt.Add((c, j.Mid, d));
                    }
                }
            // Only the course directly below is compared.
            prev = cur;
        }

        foreach (PieceKind k in Enum.GetValues(typeof(PieceKind))) res.Counts[k] = 0;
        double vol = 0;
        foreach (var p in res.Parts) { res.Counts[p.Kind]++; vol += Poly.Area(p.Polygon) * (p.Z1 - p.Z0); }
        // Total part volume divided by one brick's L × W × H.
        res.BrickEquivalent = vol / (S.L * S.W * S.H);
        // Outline errors become warnings, so the brick layout is still returned.
        try
        {
            res.Outline.AddRange(Outline(0, T, 0));
            // The mortar outline is inset by MortarRecess on both faces and at open ends, and only
            // built when the two insets leave some width.
            if (S.MortarRecess * 2 < T)
                res.Mortar.AddRange(Outline(S.MortarRecess, T - S.MortarRecess, S.MortarRecess));
        }
        catch (Exception ex) { warnings.Add("Could not build the wall outline: " + ex.Message); }
        if (T > 2 * M && runs.Any(r => r.Elems.Any(e => e is ArcElem)))
            warnings.Add("Curved walls thicker than one brick cannot keep the bond exactly across the " +
                "thickness – consider a one-brick or half-brick wall for curves.");
        if (nonStd.Count > 0)
            warnings.Add($"{nonStd.Count} of {runs.Count} wall segment(s) are not a multiple of the brick " +
                $"module ({Fmt(M)} mm) – cut bricks are placed near the middle of those segments.");
        res.Warnings.AddRange(warnings);
        res.Info.Add($"{runs.Count} segment(s), {juncs.Count(j => j.Corner)} corner(s), " +
                     $"wall thickness {Fmt(T)} mm");
        return res;
    }

    private static string Fmt(double v) => v.ToString("0.#", CultureInfo.InvariantCulture);

    private List<Seg1> ChooseMid(BandJob job, JointIndex prev, int run)
    {
        double mid = (job.R0 + job.R1) / 2;
        if (bond.StartOnly)
        {
            // Start-only bonds: also try finishing 1..12 quarter modules short of the end
            // with whole bricks laid back from the end, and keep the best scoring layout.
            var best0 = Layout(job, mid);
            if (prev == null) return best0;
            var best = best0;
            double bsc = Score(best0, job, prev, run, job.R1, 0, false, true);
            for (int up = 1; up <= 12; up++)
            {
                // m moves back one Q per step and stops once less than a brick length would remain
                // after R0.
                double m = job.R1 - up * Q;
                if (m < job.R0 + Lf) break;
                var pcs = LayoutBoth(job, m);
                double sc = Score(pcs, job, prev, run, m, up, false, true);
                // A candidate replaces the current best only with a strictly better score.
                if (sc > bsc + 1e-9) { bsc = sc; best = pcs; }
            }
            return best;
        }
        var pcs0 = Layout(job, mid);
        // Without a course below or any fill piece there is nothing to improve, so the midpoint
        // layout is kept.
        if (prev == null || !pcs0.Any(p => p.Fill)) return pcs0;
        var bestP = pcs0;
        double best2 = Score(pcs0, job, prev, run, mid, 0, false, false);
        for (int k = -12; k <= 12; k++)
        {
            if (k == 0) continue;
            double m = mid + k * Q;
            // Shifts of up to 12 Q either way, skipped when the split point would fall within Lf
            // of either end.
            if (m < job.R0 + Lf || m > job.R1 - Lf) continue;
            var pcs = Layout(job, m);
            double sc = Score(pcs, job, prev, run, m, k);
            if (sc > best2 + 1e-9) { best2 = sc; bestP = pcs; }
        }
        return bestP;
    }

    /// <summary>Start pattern laid forward, whole bricks laid back from the end, combined at mid.</summary>
    private List<Seg1> LayoutBoth(BandJob job, double mid)
    {
        double r0 = job.R0, r1 = job.R1;
        var l1 = L1.Forward(job.PS, job.AnchorS, r1 + 2 * Lf);
        L1.NormStart(l1, r0);
        // The end is laid back from exactly R1 with a fixed pattern instead of the band's end
        // pattern.
        var l2 = L1.Backward(Pattern.P(0, null, 4), r1, r0 - 2 * Lf);
        L1.NormEnd(l2, r1);
        var segs = L1.Combine(l1, l2, r0, r1, mid, false);
        if (job.Bp.Kinks.Count > 0) L1.ApplyKinks(segs, job.Bp.KinkPositions);
        return segs;
    }

    private List<Seg1> ChooseSeam(BandJob job, JointIndex prev, int c, int run)
    {
        // Q is scaled by band length over the run's RefLength, so a band on a larger radius shifts
        // its seam proportionally; Math.Max keeps the divisor at least 1.
        double std = Q * job.Bp.Length / Math.Max(1, runs[run].RefLength);
        List<Seg1> best = null;
        double bestScore = double.MinValue;
        for (int k = 0; k < 8; k++)
        {
            double seam = k * std;
            var pcs = LoopLayout(job, seam);
            // The first course takes seam 0 without scoring.
            if (prev == null) return pcs;
            double sc = Score(pcs, job, prev, run, seam, k, true);
            if (sc > bestScore + 1e-9) { bestScore = sc; best = pcs; }
        }
        return best;
    }

    /// <summary>Score a candidate course position (larger is better): joint clearance first,
    /// then fewer non-standard pieces, then a small shift.</summary>
    private double Score(List<Seg1> pcs, BandJob job, JointIndex prev, int run, double mid, int k,
        bool loop = false, bool all = false)
    {
        // d starts at 4Q but is capped at 2Q, so a layout with no checked joints scores clearance
        // 2Q.
        double d = 4 * Q;
        for (int i = 0; i + 1 < pcs.Count; i++)
        {
            double s = (pcs[i].B + pcs[i + 1].A) / 2;
            // Unless loop or all is set, only joints within 3Lf of mid are checked.
            if (!(loop || all) && Math.Abs(s - mid) > 3 * Lf) continue;
            d = Math.Min(d, MinDistance(MakeJoint(job, s, run), prev));
        }
        if (loop && pcs.Count > 0)
            d = Math.Min(d, MinDistance(MakeJoint(job, pcs[^1].B + J / 2, run), prev));
        d = Math.Min(d, 2 * Q);
        // Clearance dominates: each mm is worth 1000, each unit of non-standard measure 10, and
        // each shift step 1. A clearance of 80 with 2 units at k = 3 scores 80000 - 20 - 3 =
        // 79977.
        return d * 1000 - L1.NonStandard(pcs) * 10 - Math.Abs(k);
    }

    /// <summary>Add one brick part (clipped at any open corners) of a course stretch.</summary>
    private void Emit(WallResult res, BandJob job, Seg1 p, int course, Run r, int band, double z0, double z1)
    {
        double along = p.Len;
        // Pieces of 0.5 mm or less are dropped.
        if (along <= 0.5) return;
        // A code-2 band longer than one header width splits into two bricks across it.
        var bands = new List<(double V0, double V1)>();
        // A 240-wide code-2 band with Hs = 115 gives parts [V0, V0 + 115] and [V1 - 115, V1],
        // leaving a 10 mm joint between them.
        if (job.Br.Code == 2 && along > Hs + L1.Tol)
        {
            bands.Add((job.Br.V0, job.Br.V0 + Hs));
            bands.Add((job.Br.V1 - Hs, job.Br.V1));
        }
        else bands.Add((job.Br.V0, job.Br.V1));
        foreach (var (V0, V1) in bands)
        {
            double bo0 = V0 - job.Br.Mid, bo1 = V1 - job.Br.Mid, across = V1 - V0;
            bool kinked = p.KS >= 0 || p.KE >= 0;
            var poly = job.Bp.PiecePoly(p.A, p.B, bo0, bo1, p.KS, p.KE, J);
            if (!r.Loop)
            {
                // The end planes are skipped for loops; the end plane is applied only if the start
                // clip left a polygon.
                poly = Poly.Clip(poly, job.StartPlane);
                if (poly.Count > 2) poly = Poly.Clip(poly, job.EndPlane);
            }
            if (poly.Count < 3) continue;
            double area = Poly.Area(poly);
            if (area < 1.0) continue;
            double expected = along * across;
            // A part counts as clipped when bent at a kink, not four-cornered, or off its along ×
            // across area by more than 1 mm² or 0.01%.
            bool clipped = kinked || poly.Count != 4
                || Math.Abs(area - expected) > Math.Max(1.0, expected * 1e-4);
            var part = new BrickPart
            {
                Course = course, Run = r.Index, Band = band, Polygon = poly,
                Z0 = z0, Z1 = z1, Along = along, Across = across, Clipped = clipped, Fill = p.Fill
            };
            part.Kind = clipped ? PieceKind.Cut : Classify(along, across);
            res.Parts.Add(part);
        }
    }

    private PieceKind Classify(double along, double across)
    {
        // The shorter side is compared against widths and the longer against lengths, each within
        // 1 mm. With M = 125, J = 10: 240 × 115 is Full, 177.5 × 115 ThreeQuarter and 115 × 115
        // Half.
        double a = Math.Min(along, across), b = Math.Max(along, across), tol = 1.0;
        double q = Q - J, h3 = 2 * Q - J, q3 = 3 * Q - J, f = 4 * Q - J;
        bool Eq(double x, double y) => Math.Abs(x - y) <= tol;
        if (Eq(a, Wb) || Eq(a, Hs))                 // full width
        {
            if (Eq(b, f)) return PieceKind.Full;
            if (Eq(b, q3)) return PieceKind.ThreeQuarter;
            if (Eq(b, h3) || Eq(b, Wb)) return PieceKind.Half;
        }
        // With the same numbers, 52.5 × 115 is a Quarter and 52.5 × 240 a Closer.
        if (Eq(a, q) && (Eq(b, Wb) || Eq(b, Hs))) return PieceKind.Quarter;
        if (Eq(a, q) && Eq(b, f)) return PieceKind.Closer;
        return PieceKind.Cut;
    }

    // -------------------------------------------------------------- outline ---

    /// <summary>Outline of the wall: two offset chains plus the end faces, cleaned up at corners.</summary>
    public List<List<V2>> Outline(double vA, double vB, double endInset)
    {
        var A = OffsetChain(vA);
        var B = OffsetChain(vB);
        var outer = new List<List<V2>>();
        if (P.Closed) { outer.Add(A); outer.Add(B); }
        else
        {
            // inset the end faces
            V2 t0 = P.Elems[0].StartTangent, t1 = P.Elems[^1].EndTangent;
            // Ends move inwards along the path by endInset: 0 for the wall outline and
            // MortarRecess for the mortar.
            A[0] += t0 * endInset; B[0] += t0 * endInset;
            A[^1] -= t1 * endInset; B[^1] -= t1 * endInset;
            var poly = new List<V2>(A);
            // Appending B in reverse makes one polygon that goes out along one face and back along
            // the other.
            for (int i = B.Count - 1; i >= 0; i--) poly.Add(B[i]);
            outer.Add(poly);
        }
        return outer;
    }

    private List<V2> OffsetChain(double d)
    {
        var chain = new List<List<V2>>();
        foreach (var e in P.Elems)
        {
            var oe = e.Offset(d);
            var pts = new List<V2>();
            if (oe is ArcElem a)
            {
                // Arcs are sampled at 72 segments per full turn, at least 2: a 90° sweep gives 18.
                int n = Math.Max(2, (int)Math.Ceiling(Math.Abs(a.Sweep) / (2 * Math.PI) * 72));
                for (int i = 0; i <= n; i++) pts.Add(oe.PointAt(oe.Length * i / n));
            }
            else { pts.Add(oe.Start); pts.Add(oe.End); }
            chain.Add(pts);
        }
        int n2 = chain.Count;
        // join neighbours by intersecting their tangents (corner cleanup)
        for (int i = 0; i + 1 < n2 || (P.Closed && i < n2); i++)
        {
            // Neighbouring offset pieces meet at the intersection of their end segments, which
            // closes gaps or trims overlaps at corners; closed paths also join last to first.
            var A = chain[i]; var B = chain[(i + 1) % n2];
            var la = A[^1]; var ea = B[0];
            // Pieces that already meet need no corner fix.
            if ((la - ea).Length < 1e-6) continue;
            var t1 = (la - A[^2]).Unit; var t2 = (B[1] - ea).Unit;
            if (Poly.LineLine(la, t1, ea, t2, out var X)) { A[^1] = X; B[0] = X; }
        }
        var flat = new List<V2>();
        for (int i = 0; i < n2; i++)
        {
            var ch = chain[i];
            for (int k = 0; k < ch.Count; k++)
            {
                // Points shared by consecutive pieces are added once.
                if (flat.Count > 0 && (flat[^1] - ch[k]).Length < 1e-6) continue;
                flat.Add(ch[k]);
            }
        }
        // On a closed path a last point repeating the first is dropped.
        if (P.Closed && flat.Count > 1 && (flat[0] - flat[^1]).Length < 1e-6) flat.RemoveAt(flat.Count - 1);
        return flat;
    }

    // -------------------------------------------------------- helper types ---

    private struct BandRange
    {
        public double V0, V1; public int Code;
        public double Mid => (V0 + V1) / 2;
        public double W => V1 - V0;
    }

    private sealed class BandJob
    {
        public BandPath Bp;
        public BandRange Br;
        public double O0, O1;
        public HalfPlane StartPlane, EndPlane;
        public double R0, R1, AnchorS, AnchorE;
        public bool StartButtCorner, EndButtCorner;
        public Pattern PS, PE;
    }

    /// <summary>Grid that finds the nearest earlier joint for a given joint.</summary>
    private sealed class JointIndex
    {
        private readonly double cell;
        private readonly Dictionary<long, List<JointSeg>> map = new();
        public readonly List<JointSeg> All = new();
        public JointIndex(double cell) { this.cell = cell; }
        /// <summary>
        /// ix fills the high 32 bits and iy the low 32, so negative cell indices do not collide
        /// with positive ones.
        /// </summary>
        private long Key(int ix, int iy) => ((long)ix << 32) ^ (uint)iy;
        public void Add(JointSeg j)
        {
            All.Add(j);
            var m = j.Mid;
            // Math.Floor puts negative coordinates in the correct cell, where a plain cast would
            // round toward zero.
            long k = Key((int)Math.Floor(m.X / cell), (int)Math.Floor(m.Y / cell));
            if (!map.TryGetValue(k, out var l)) map[k] = l = new List<JointSeg>();
            l.Add(j);
        }
        public IEnumerable<JointSeg> Near(V2 p)
        {
            int ix = (int)Math.Floor(p.X / cell), iy = (int)Math.Floor(p.Y / cell);
            for (int dx = -1; dx <= 1; dx++)
                for (int dy = -1; dy <= 1; dy++)
                    if (map.TryGetValue(Key(ix + dx, iy + dy), out var l))
                        foreach (var j in l) yield return j;
        }
    }
}
