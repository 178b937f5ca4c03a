/*
 * Sizes a space grid shell built from circular hollow sections in four member groups. Run solves
 * the factored load case, re-picks each group's tube from SteelDesign.Rank, and repeats until a
 * round changes nothing or ten rounds pass; Equalize can force the two chord groups onto one
 * section. It then checks deflection under unfactored loads and steps groups up the catalog,
 * re-solves the governing case and fills the per-group results. Finally it sizes the node balls
 * and the connecting rod. Override supplies user sections that the loops keep, and SelfWeight
 * feeds member and ball weight into every solve.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TrussBuilder.Core;

/// <summary>Berechnet eine räumliche Gitterschale: 3D-Tragwerksmodell, Bemessung, Verbindungen, BoM.</summary>
public static class SpaceDesigner
{
    /// <summary>
    /// Ball diameters in mm, ascending, because the ball is sized by taking the first entry that
    /// reaches the required size.
    /// </summary>
    static readonly double[] BallSeries = { 110, 130, 155, 180, 210, 250, 300, 350, 400, 450 };

    public static DesignResult Run(TrussSettings s, SpaceTopology t)
    {
        var r = new DesignResult { Settings = s, Space = t };
        // Groups without members stay not Present, so they are skipped in sizing and left out of
        // every aggregate below.
        for (int g = 0; g < 4; g++) r.Groups[g] = new GroupResult { Group = (MemberGroup)g, Present = t.Members.Any(m => (int)m.Group == g) };
        var load = LoadSpec.Get(s.Load, s.Gk, s.Qk);
        // Design line load is 1.35 Gk + 1.5 Qk; for example, Gk 2 and Qk 3 give 2.7 + 4.5 = 7.2.
        r.GLine = s.Gk; r.QLine = s.Qk; r.QdLine = 1.35 * s.Gk + 1.5 * s.Qk;
        int ne = t.Members.Count, nn = t.Nodes.Count;

        var family = SteelFamily.CHS; var catalog = SteelCatalog.Get(family);
        var sec = new SteelSection[4];
        // Sizing starts from catalog[0], the lightest CHS, because Get sorts by mass per metre.
        for (int g = 0; g < 4; g++) if (r.Groups[g].Present) sec[g] = Override(s, g) ?? catalog[0];

        // kombinierter Lastfall für die Bemessung
        var N = new double[ne];
        SolveResult3D? sol = null;
        // Forces depend on EA and therefore on the chosen sections, so sizing is repeated; if ten
        // rounds never settle, the last picks are kept.
        for (int it = 0; it < 10; it++)
        {
            sol = SolveCase(t, sec, r.QdLine, 1.35);
            if (!sol.Ok) { r.Error = sol.Error; return r; }
            N = sol.N;
            bool ch = false;
            for (int g = 0; g < 4; g++)
            {
                if (!r.Groups[g].Present) continue;
                var ov = Override(s, g);
                var ranked = SteelDesign.Rank(family, s.SteelGrade, Demands(t, g, N));
                // The pick is the first candidate in Rank's order with Eta ≤ 1; otherwise it is
                // the least utilised one, with an infinite Eta sorted as 1e9. Comparison by
                // reference works because the catalog caches one instance per section.
                var pick = ov ?? (ranked.FirstOrDefault(c => c.Eta <= 1.0)?.Steel
                                  ?? ranked.OrderBy(c => double.IsInfinity(c.Eta) ? 1e9 : c.Eta).First().Steel);
                if (!ReferenceEquals(pick, sec[g])) { sec[g] = pick; ch = true; }
            }
            ch |= Equalize(s, r, sec);
            // Even when nothing changes in the first round, one more round runs before the loop
            // can stop.
            if (!ch && it > 0) break;
        }

        // ---- Gebrauchstauglichkeit (Durchbiegung) – Zuschlag falls nötig ----
        double span = s.SpaceSupport == SpaceSupport.Corners ? Math.Max(t.Lx, t.Ly) : Math.Min(t.Lx, t.Ly);
        // The limit is in mm: span in m × 1000 / 250 for roofs, otherwise / 300; for example, a 12
        // m roof gives 48 mm.
        r.DeflectionLimit = span * 1000.0 / (load.IsRoof ? 250 : 300);
        for (int iter = 0; iter < 30; iter++)
        {
            // The G case carries full self weight and the Q case none, so the sum of their
            // displacements covers each load exactly once.
            var g1 = SolveCase(t, sec, s.Gk, 1.0);
            var q1 = SolveCase(t, sec, s.Qk, 0.0);
            if (!g1.Ok || !q1.Ok) break;
            double win = 0, camb = 0;
            for (int n = 0; n < nn; n++)
            {
                // Index 3n+2 is the vertical component; downward is negative, so it is negated and
                // scaled by 1000 into the limit's mm.
                win = Math.Max(win, -(g1.U[3 * n + 2] + q1.U[3 * n + 2]) * 1000.0);
                camb = Math.Max(camb, -g1.U[3 * n + 2] * 1000.0);
            }
            r.Deflection = win; r.Camber = camb;
            if (win <= r.DeflectionLimit) break;
            bool ch = false;
            for (int g = 0; g < 4; g++)
            {
                // Groups that are absent or overridden, and group index 2, are never enlarged
                // here.
                if (!r.Groups[g].Present || Override(s, g) != null || g == 2) continue;
                int cur = catalog.IndexOf(sec[g]);
                // Takes the next heavier catalog entry whose area exceeds the current one by more
                // than 5 % and which passes the c/t check; for example, 1000 mm² needs over 1050
                // mm².
                var next = catalog.Skip(cur + 1).FirstOrDefault(x => x.P.A > sec[g].P.A * 1.05 && x.CompressionOk(s.SteelGrade));
                if (next != null) { sec[g] = next; ch = true; }
            }
            // If no group can grow, the loop ends with a warning and leaves the deflection over
            // the limit.
            if (!ch) { r.Warnings.Add(Loc.T("Deflection limit exceeded – increase the depth.", "Durchbiegung überschritten – Höhe vergrößern.")); break; }
        }

        // Auswertung des bemessenden Lastfalls
        sol = SolveCase(t, sec, r.QdLine, 1.35);
        // The final sections get a fresh solve, because the deflection loop may have changed them
        // after the last design solve.
        if (!sol.Ok) { r.Error = sol.Error; return r; }
        r.N = sol.N; r.NGov = sol.N;
        r.Eta = new double[ne];
        r.SelfWeightKN = SelfWeight(t, sec).Sum();
        double areaLoad = 0; for (int n = 0; n < nn; n++) areaLoad += t.Trib[n] * r.QdLine;
        // The whole reaction goes to RA: tributary area load plus 1.35 × self weight, including
        // the ball allowance.
        r.RA = areaLoad + 1.35 * r.SelfWeightKN; r.RB = 0;

        // Stabe pro Gruppe
        for (int g = 0; g < 4; g++)
        {
            var gr = r.Groups[g];
            if (!gr.Present) continue;
            var mem = t.Members.Where(m => (int)m.Group == g).ToList();
            var dems = Demands(t, g, r.N);
            gr.Steel = sec[g]; gr.Name = sec[g].Name; gr.Shape = sec[g].Shape; gr.Overridden = Override(s, g) != null;
            foreach (var z in dems) r.Eta[z.Member] = SteelDesign.Utilization(sec[g], s.SteelGrade, z);
            gr.Eta = mem.Max(m => r.Eta[m.Id]);
            // Both extremes are clamped at zero, so a group that is only in compression reports
            // NmaxT = 0.
            gr.NmaxT = Math.Max(0, mem.Max(m => r.N[m.Id]));
            gr.NmaxC = Math.Min(0, mem.Min(m => r.N[m.Id]));
            gr.Length = mem.Sum(m => m.Length);
            gr.Mass = sec[g].MassPerM * gr.Length;
            var ranked = SteelDesign.Rank(family, s.SteelGrade, dems);
            gr.Alternatives = ranked.Where(c => c.Eta <= 1.0).Take(12).ToList();
            // The chosen section is always listed, first, even when it is over-utilised or lies
            // beyond the first 12 candidates.
            if (!gr.Alternatives.Any(c => c.Steel == sec[g]))
                gr.Alternatives.Insert(0, ranked.First(c => c.Steel == sec[g]));
        }

        // ---- Verbindung: Kugel dimensionieren ----
        double dMax = r.Groups.Where(x => x.Present).Max(x => x.Steel.D);
        // For example, dMax 168.3 gives 1.25 × 168.3 + 30 = 240.4 mm and a 250 mm ball; the small
        // tolerance lets an exact match count.
        double need = Math.Max(110.0, 1.25 * dMax + 30.0);
        r.BallDiameter = BallSeries.FirstOrDefault(v => v >= need - 1e-6);
        // FirstOrDefault returns 0 when the need exceeds 450 mm, so the largest ball is used
        // instead.
        if (r.BallDiameter <= 0) r.BallDiameter = BallSeries.Last();

        // Schaft je nach Last
        double nMax = r.N.Select(Math.Abs).DefaultIfEmpty(0).Max();
        var rods = SteelCatalog.Get(SteelFamily.Rod);
        // The rod capacity is 900 × AsThread / GammaM2 / 1000 (kN); the lightest rod that carries
        // the largest absolute member force is chosen, otherwise the biggest rod.
        var rod = rods.FirstOrDefault(x => 900 * x.AsThread / SteelMat.GammaM2 / 1000.0 >= nMax) ?? rods.Last();
        r.BoltMax = rod.Name;
        r.BallMassKg = BallMass(r.BallDiameter) * nn;
        r.TotalSteelKg = r.Groups.Where(x => x.Present).Sum(x => x.Mass) + r.BallMassKg;
        // The factor 1.0001 keeps rounding from failing a deflection that sits exactly at the
        // limit.
        r.Ok = r.Groups.Where(x => x.Present).All(x => x.Eta <= 1.0) && r.Deflection <= r.DeflectionLimit * 1.0001;
        if (r.Groups.Any(x => x.Present && x.Eta > 1.0))
        {
            r.Hint = Loc.T("No tube is sufficient – increase the depth, add supports (edges instead of corners) or use S355.",
                           "Kein Rohr reicht – Höhe vergrößern, mehr Auflager (Ränder statt Ecken) oder S355 wählen.");
            r.Warnings.Add(r.Hint);
        }
        return r;
    }

    /// <summary>Masse einer Knotenkugel [kg] aus dem Durchmesser [mm] (70 % einer Vollkugel).</summary>
    static double BallMass(double dMm) => Math.PI / 6.0 * Math.Pow(dMm / 1000.0, 3) * SteelMat.Density * 0.7;

    /// <summary>Vom Benutzer gewähltes Querschnittsmaß. Stabgruppen sind CHS – andere Typen werden ignoriert.</summary>
    static SteelSection? Override(TrussSettings s, int group)
    {
        string nm = s.SectionOverride[group];
        if (string.IsNullOrEmpty(nm)) return null;
        var sc = SteelCatalog.Find(nm);
        // Only CHS names count; unknown names or other families return null, and the group is then
        // sized automatically.
        return sc is { Family: SteelFamily.CHS } ? sc : null;
    }

    /// <summary>Ober- und Untergurt erhalten dasselbe Profil: das vorgegebene oder sonst das schwerere der beiden.</summary>
    static bool Equalize(TrussSettings s, DesignResult r, SteelSection[] sec)
    {
        // Returns false, meaning no change, when equalising is off or either chord group is
        // absent.
        if (!s.EqualChords || !r.Groups[0].Present || !r.Groups[1].Present) return false;
        var ov0 = Override(s, 0); var ov1 = Override(s, 1);
        // When both chords are fixed by the user, they are left as given even if they differ.
        if (ov0 != null && ov1 != null) return false;
        var pick = ov0 ?? ov1 ?? (sec[0].MassPerM >= sec[1].MassPerM ? sec[0] : sec[1]);
        // The result feeds the design loop's change flag, so a forced swap triggers another round.
        bool ch = !ReferenceEquals(sec[0], pick) || !ReferenceEquals(sec[1], pick);
        sec[0] = pick; sec[1] = pick;
        return ch;
    }

    /// <summary>
    /// Buckling lengths in and out of plane are both the full member length.
    /// </summary>
    static List<Demand> Demands(SpaceTopology t, int g, double[] N) =>
        t.Members.Where(m => (int)m.Group == g).Select(m => new Demand { Member = m.Id, N = N[m.Id], LIn = m.Length, LOut = m.Length }).ToList();

    static double[] SelfWeight(SpaceTopology t, SteelSection[] sec)
    {
        var w = new double[t.Nodes.Count];
        foreach (var m in t.Members)
        {
            // kg/m × m × 0.00981 gives kN; half of each member's weight goes to each end node,
            // plus 5 %.
            double q = sec[(int)m.Group].MassPerM * m.Length * 0.00981 * 1.05 / 2.0;
            w[m.A] += q; w[m.B] += q;         // 5 % für Anschlussbleche/Schrauben
        }
        // Every node gets the weight of a 150 mm ball, independent of the BallDiameter picked
        // later.
        double wb = BallMass(150) * 0.00981;
        for (int n = 0; n < w.Length; n++) w[n] += wb;    // Kugel + Schrauben ≈ 150 mm
        return w;
    }

    static SolveResult3D SolveCase(SpaceTopology t, SteelSection[] sec, double area, double swFactor)
    {
        // E × A / 1000, with A from the member group's section.
        var EA = t.Members.Select(m => SteelMat.E * sec[(int)m.Group].P.A / 1000.0).ToArray();
        var sw = SelfWeight(t, sec);
        var Q = new double[t.Nodes.Count];
        // Loads point down (negative): area load × tributary area plus swFactor × self weight; for
        // example, 7.2 × 4 gives 28.8 before self weight.
        for (int n = 0; n < Q.Length; n++) Q[n] = -area * t.Trib[n] - swFactor * sw[n];
        return Solver3D.Solve(t, EA, Q);
    }
}
