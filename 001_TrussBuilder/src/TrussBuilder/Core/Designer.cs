/*
 * Sizes a planar truss in steel or timber. Each pass builds member axial stiffness and self-weight
 * from the current sections, solves the factored load case, derives a governing force per member
 * and re-picks a section per member group until a pass changes nothing. A deflection loop then
 * enlarges the chords, a post-check loop re-solves and upsizes any group that no longer passes,
 * and a final pass writes forces, utilisations, joints, quantities and warnings into DesignResult.
 * The arrays sec, hh, ngov and the values width and plateT are shared and changed by the helpers
 * across these stages. Group index g is the MemberGroup cast to int; indices 0 and 1 are treated
 * as the two chords and 2 and 3 as web groups.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TrussBuilder.Core;

/// <summary>
/// Sizing loop: analyse → design members → joints → account for the self-weight → check deflection.
/// </summary>
public static class Designer
{
    /// <summary>
    /// Runs four stages in a fixed order: sizing (at most 10 passes), deflection (at most 40
    /// passes), post-check (at most 4 iterations) and a final evaluation. A solver failure in
    /// sizing or in the final stage sets Error and returns the partly filled result at once.
    /// </summary>
    public static DesignResult Run(TrussSettings s, TrussTopology t)
    {
        // A group counts as present only if at least one member belongs to it. Every later loop
        // skips absent groups, so their sec and hh entries keep their starting values.
        var r = new DesignResult { Settings = s, Topo = t };
        for (int g = 0; g < 4; g++)
        {
            r.Groups[g] = new GroupResult
            {
                Group = (MemberGroup)g,
                Present = t.Members.Any(m => (int)m.Group == g),
            };
        }

        // Area loads become line loads by multiplying with the truss spacing. Example: Gk 1.0, Qk
        // 0.75 and spacing 5 give GLine 5, QLine 3.75 and QdLine 1.35·5 + 1.5·3.75 = 12.375.
        LoadSpec ld = LoadSpec.Get(s.Load, s.Gk, s.Qk);
        double a = s.Spacing;
        r.GLine = s.Gk * a;
        r.QLine = s.Qk * a;
        r.QdLine = 1.35 * r.GLine + 1.5 * r.QLine;
        // The member checks use the kmod of the variable load. Governing rescales the
        // permanent-only timber case to this kmod.
        r.Kmod = ld.KmodQ;
        bool steel = s.Material == MaterialKind.Steel;

        int nm = t.Members.Count, nc = t.Nodes.Count;
        // Buckling lengths: in plane the member length; out of plane the chord panel length
        // (doubled unless fully braced) or the member's own out-of-plane length.
        var lin = new double[nm];
        var lout = new double[nm];
        foreach (var m in t.Members)
        {
            lin[m.Id] = m.Length;
            bool chord = m.Group is MemberGroup.TopChord or MemberGroup.BottomChord;
            // Chords buckle out of plane over one member length when braced at every node,
            // otherwise over two; a 2.5 chord member gets 5.0. Web members use their own LOut when
            // it is positive, otherwise their length.
            lout[m.Id] = chord ? m.Length * ((s.Bracing == LateralBracing.EveryNode) ? 1d : 2d) : (m.LOut > 0 ? m.LOut : m.Length);
        }

        // Tension-only rods
        var tOnly = new bool[nm];
        // Only steel members of the Rod family are marked tension-only. The flag array is indexed
        // by member Id.
        if (steel)
            for (int i = 0; i < nm; i++)
                tOnly[t.Members[i].Id] = s.FamilyOf(t.Members[i].Group) == SteelFamily.Rod;
        // Tributary lengths depend only on geometry, so they are computed once and reused by every
        // SolveCase call.
        var trib = Tributary(t, t.TopChordNodes);           // the load goes to the top chord nodes

        var sec = new SteelSection[4];
        // Starting values: width 140 unless fixed in the settings, heights 200 for groups 0 and 1
        // and 140 for groups 2 and 3, and a 10 plate.
        double width = s.TimberWidth > 0 ? s.TimberWidth : 140;
        var hh = new double[] { 200, 200, 140, 140 };
        double plateT = 10;
        TimberMat mat = TimberMat.Get(s.TimberGrade);

        for (int g = 0; g < 4; g++)
        {
            if (!r.Groups[g].Present) continue;
            // Steel starts from the override or from the first catalogue entry of the group's
            // family. Timber starts from an override height when one parses.
            if (steel)
                sec[g] = Override(s, g) ?? SteelCatalog.Get(s.FamilyOf((MemberGroup)g))[0];
            else if (TryTimberOverride(s, g, out double ovH))
                hh[g] = ovH;
        }

        // s1 stays null for steel, and Governing then takes the s2 forces directly.
        SolveResult s2 = null, s1 = null;
        var ngov = new double[nm];
        bool fixedWidth = s.TimberWidth > 0;

        for (int pass = 0; pass < 10; pass++)
        {
            // Joints are passed as null here, so no dowel slip softens the members during sizing.
            Stiffness(t, steel, sec, mat, width, hh, null, out double[] ea, out double[] swg);

            s2 = SolveCase(t, ea, trib, r.QdLine, swg, 1.35, tOnly);
            if (!s2.Ok) { r.Error = s2.Error; return r; }
            if (!steel)
            {
                // Timber also solves the permanent load alone, 1.35·G with factored self-weight,
                // because it may govern under the permanent kmod.
                s1 = SolveCase(t, ea, trib, 1.35 * r.GLine, swg, 1.35, tOnly);
                if (!s1.Ok) { r.Error = s1.Error; return r; }
            }
            Governing(t, s2, s1, steel, r.Kmod, ngov);

            bool changed = false;
            if (steel)
            {
                for (int g = 0; g < 4; g++)
                {
                    if (!r.Groups[g].Present) continue;
                    var demands = Demands(t, g, ngov, lin, lout, s2.Active);
                    var ranked = SteelDesign.Rank(s.FamilyOf((MemberGroup)g), s.SteelGrade, demands);
                    // Selection order is the override, then the first ranked candidate with η ≤ 1,
                    // and failing that the least utilised one. Infinite η is mapped to 1e9 so
                    // OrderBy still gives a finite order.
                    var pick = Override(s, g) ?? ranked.FirstOrDefault(c => c.Eta <= 1.0)?.Steel
                               ?? ranked.OrderBy(c => double.IsInfinity(c.Eta) ? 1e9 : c.Eta).First().Steel;
                    // A change is detected by object identity, so catalogue entries must be the
                    // same instances on every call.
                    if (!ReferenceEquals(pick, sec[g])) { sec[g] = pick; changed = true; }
                }

                // A hollow web has to fit into a hollow chord – otherwise it could not be welded.
                changed |= EnforceHollowWidths(s, r, sec, t, ngov, lin, lout, s2.Active);

                // Equalising runs after the hollow-width check, so a chord widened for a web can
                // become the shared section of both chords.
                changed |= EqualizeSteelChords(s, r, sec);
            }
            else
            {
                double bNew = width;
                double[] hNew;
                // The width search also returns the matching heights, so hNew is always assigned
                // on both branches.
                if (!fixedWidth && pass < 3)
                    bNew = ChooseWidth(s, r, t, mat, plateT, ngov, lin, lout, out hNew);
                else
                    hNew = ChooseHeights(s, r, t, mat, width, plateT, ngov, lin, lout, out _);

                // The 0.1 tolerance keeps rounding noise from counting as a change and prolonging
                // the loop.
                if (Math.Abs(bNew - width) > 0.1) { width = bNew; changed = true; }
                for (int g = 0; g < 4; g++)
                {
                    if (r.Groups[g].Present && Math.Abs(hNew[g] - hh[g]) > 0.1) { hh[g] = hNew[g]; changed = true; }
                }

                if (pass >= 3) fixedWidth = true;

                // The plate thickness depends on the current width, heights and forces, so it is
                // recomputed after every resize.
                double plNew = TimberPlate(t, mat, r.Kmod, width, hh, plateT, ngov);
                if (Math.Abs(plNew - plateT) > 0.1) { plateT = plNew; changed = true; }
            }

            // The pass > 0 condition forces at least a second analysis, which runs with the
            // sections picked in the first pass.
            if (!changed && pass > 0) break;
        }

        // TimberWidthWork caps the timber chord growth in UpsizeChords at four times this width.
        r.TimberWidthWork = width;
        if (!steel)
        {
            // Joints are sized with an automatic plate count (0). The largest count found, at
            // least 1, becomes PlateCountWork, which HeightCandidates uses for net widths.
            TimberJoints(t, mat, r.Kmod, width, hh, plateT, ngov, out var jaW, out var jbW, 0);
            int pl = 1;
            foreach (var jw in jaW.Concat(jbW)) if (jw != null) pl = Math.Max(pl, jw.Plates);
            r.PlateCountWork = pl;
        }

        // --- Deflection check loop (l/250 for roofs, l/300 otherwise) ---
        r.DeflectionLimit = r.Topo.SpanX * 1000.0 / (ld.IsRoof ? 250.0 : 300.0);
        // Limit = SpanX·1000 / 250 for roofs, otherwise / 300; SpanX 12 gives 48 or 40. Each pass
        // re-solves with the current chords and stops once the result is within the limit.
        for (int pass = 0; pass < 40; pass++)
        {
            DowelJoint[] jaA = null, jbA = null;
            // Joints are rebuilt each pass so the slip stiffness follows the enlarged chords.
            if (!steel) TimberJoints(t, mat, r.Kmod, width, hh, plateT, ngov, out jaA, out jbA, 0);
            Stiffness(t, steel, sec, mat, width, hh, steel ? null : new DowelJoint[][] { jaA, jbA }, out var kaG, out var swG);

            // The permanent case carries self-weight at factor 1.0. The variable case uses factor
            // 0 so that self-weight is not counted twice.
            var sG = SolveCase(t, kaG, trib, r.GLine, swG, 1.0, tOnly);
            var sQ = SolveCase(t, kaG, trib, r.QLine, swG, 0.0, tOnly);
            // On a solver failure the loop stops and keeps Deflection and Camber from the previous
            // pass.
            if (!sG.Ok || !sQ.Ok) break;
            // Timber scales permanent deflection by 1.6 and variable deflection by 1 + ψ2·Kdef to
            // cover creep. Steel uses 1.0 for both.
            double fG = steel ? 1.0 : 1.6;
            double fQ = steel ? 1.0 : 1.0 + ld.Psi2 * TimberMat.Kdef;

            double dAbs = 0, dCb = 0;
            for (int i = 0; i < nc; i++)
            {
                // U holds x and y per node, so index 2i+1 is the vertical displacement and a
                // downward value is negative. Scaling by 1000 matches the limit, which is built
                // from SpanX·1000. Camber is the unfactored permanent deflection alone.
                dAbs = Math.Max(dAbs, -(sG.U[2 * i + 1] * fG + sQ.U[2 * i + 1] * fQ) * 1000);
                dCb = Math.Max(dCb, -sG.U[2 * i + 1] * 1000);
            }
            r.Deflection = dAbs; r.Camber = dCb;
            if (dAbs <= r.DeflectionLimit) break;

            // When no chord can grow any further, a single warning is added and the loop ends with
            // the limit still exceeded.
            if (!UpsizeChords(s, r, sec, hh, steel)) { r.Warnings.Add(Loc.T("Deflection limit exceeded and chords cannot be increased further - increase the depth.", "Durchbiegung überschritten, Gurte nicht weiter vergrößerbar – Systemhöhe erhöhen.")); break; }
        }
        // --- Post-check: re-analyse with the current sections and upsize what no longer passes ---
        for (int iter = 0; iter < 4; iter++)
        {
            // The post-check re-solves without joint slip, as in sizing, so that upsizing from the
            // deflection loop redistributes forces before the groups are rechecked.
            Stiffness(t, steel, sec, mat, width, hh, null, out var ea, out var sw);
            var s2x = SolveCase(t, ea, trib, r.QdLine, sw, 1.35, tOnly);
            if (!s2x.Ok) break;
            var s1x = steel ? null : SolveCase(t, ea, trib, 1.35 * r.GLine, sw, 1.35, tOnly);
            Governing(t, s2x, s1x, steel, r.Kmod, ngov);
            bool changed = false;

            for (int g = 0; g < 4; g++)
            {
                if (!r.Groups[g].Present) continue;
                var demands = Demands(t, g, ngov, lin, lout, s2x.Active);
                if (steel)
                {
                    // Overridden steel groups are never changed by the post-check.
                    if (Override(s, g) != null) continue;
                    var ranked = SteelDesign.Rank(s.FamilyOf((MemberGroup)g), s.SteelGrade, demands);
                    var cur = ranked.FirstOrDefault(c => ReferenceEquals(c.Steel, sec[g]));
                    // A section that still passes is kept. Otherwise the first passing candidate
                    // that is at least as heavy is taken, so this loop never lightens a group. If
                    // none passes, the group stays as it is.
                    if (cur != null && cur.Eta <= 1.0) continue;
                    var better = ranked.FirstOrDefault(c => c.Eta <= 1.0 && c.Steel.MassPerM >= sec[g].MassPerM - 1e-9);
                    if (better != null) { sec[g] = better.Steel; changed = true; }
                }
                else
                {
                    // The current height is kept if it is among the passing heights. Otherwise the
                    // next passing height not below it is taken.
                    if (TryTimberOverride(s, g, out _)) continue;
                    var cands = HeightCandidates(s, r, t, mat, width, plateT, g, ngov, lin, lout, 30);
                    if (cands.Any(a => Math.Abs(a.H - hh[g]) < 0.1)) continue;
                    var next = cands.FirstOrDefault(a => a.H >= hh[g] - 0.1);
                    if (next != null) { hh[g] = next.H; changed = true; }
                }
            }

            if (steel) changed |= EqualizeSteelChords(s, r, sec);
            else
            {
                // EqualizeTimberChords returns nothing, so a copy of the heights is compared
                // afterwards to detect a change.
                var hPrev = (double[])hh.Clone();
                EqualizeTimberChords(s, r, hh);
                if (!hPrev.SequenceEqual(hh)) changed = true;
                double plx = TimberPlate(t, mat, r.Kmod, width, hh, plateT, ngov);
                if (Math.Abs(plx - plateT) > 0.1) { plateT = plx; changed = true; }
            }
            if (!changed) break;
        }

        // --- Final check set: etas, self-weight, joints --------------------------
        {
            // The final analysis also runs without joint slip, so forces and utilisations come
            // from the same model used for sizing.
            Stiffness(t, steel, sec, mat, width, hh, null, out var ea, out var sw);
            s2 = SolveCase(t, ea, trib, r.QdLine, sw, 1.35, tOnly);
            if (!s2.Ok) { r.Error = s2.Error; return r; }
            if (!steel) s1 = SolveCase(t, ea, trib, 1.35 * r.GLine, sw, 1.35, tOnly);
            Governing(t, s2, s1, steel, r.Kmod, ngov);
            r.SelfWeightKN = 0;
            // The self-weight total includes the 1.10 allowance built into Stiffness.
            foreach (var m in t.Members) r.SelfWeightKN += sw[m.Id] * m.Length;
            r.N = s2.N;
            r.NGov = ngov;
            r.Active = s2.Active;
            r.RA = s2.RAy;
            r.RB = s2.RBy;
            r.TimberWidth = width;
            r.PlateT = plateT;
            r.Eta = new double[nm];

            if (!steel)
            {
                // The first joint pass uses automatic plate counts. Its maximum, together with
                // PlateCountWork, sets one common count, and the second pass re-sizes every joint
                // with that count.
                TimberJoints(t, mat, r.Kmod, width, hh, plateT, ngov, out r.TimberJointA, out r.TimberJointB, 0);
                int pc = Math.Max(1, r.PlateCountWork);
                foreach (var j in r.TimberJointA.Concat(r.TimberJointB)) if (j != null) pc = Math.Max(pc, j.Plates);
                r.PlateCount = pc;
                TimberJoints(t, mat, r.Kmod, width, hh, plateT, ngov, out r.TimberJointA, out r.TimberJointB, pc);
            }

            for (int g = 0; g < 4; g++)
            {
                var gr = r.Groups[g];
                if (!gr.Present) continue;
                var mems = t.Members.Where(m => (int)m.Group == g).ToList();
                gr.Length = mems.Sum(m => m.Length);
                // The extremes are clamped at zero, so a group with only compression reports NmaxT
                // = 0 and a group with only tension reports NmaxC = 0.
                gr.NmaxT = Math.Max(0, mems.Max(m => r.N[m.Id]));
                gr.NmaxC = Math.Min(0, mems.Min(m => r.N[m.Id]));
                var demands = Demands(t, g, ngov, lin, lout, r.Active);

                if (steel)
                {
                    gr.Steel = sec[g];
                    gr.Name = sec[g].Name;
                    gr.Shape = sec[g].Shape;
                    gr.Overridden = Override(s, g) != null;
                    foreach (var d in demands) r.Eta[d.Member] = SteelDesign.Utilization(sec[g], s.SteelGrade, d);
                    gr.Mass = sec[g].MassPerM * gr.Length;
                    var ranked = SteelDesign.Rank(s.FamilyOf((MemberGroup)g), s.SteelGrade, demands);
                    // Alternatives are up to 12 passing candidates in ranked order. The chosen
                    // section is put in front when it is not among them, for example when it fails
                    // or was overridden.
                    gr.Alternatives = ranked.Where(c => c.Eta <= 1.0).Take(12).ToList();
                    if (!gr.Alternatives.Any(c => ReferenceEquals(c.Steel, sec[g])))
                        gr.Alternatives.Insert(0, ranked.First(c => ReferenceEquals(c.Steel, sec[g])));
                }
                else
                {
                    gr.B = width;
                    gr.H = hh[g];
                    // The name is width/height without decimals, e.g. 140/200.
                    gr.Name = $"{width:0}/{hh[g]:0}";
                    gr.Shape = SectionShape.SolidRect(width, hh[g]);
                    gr.Overridden = TryTimberOverride(s, g, out _);
                    foreach (var d in demands)
                    {
                        // The utilisation uses the net area after dowel holes. A failed joint at
                        // the member's A end lifts η to at least 1.01 so that the group reports as
                        // failing.
                        double An = NetArea(t, d.Member, width, hh[g], plateT, r.TimberJointA, r.TimberJointB);
                        r.Eta[d.Member] = TimberDesign.MemberUtil(mat, r.Kmod, width, hh[g], d, An);
                        if (r.TimberJointA != null && r.TimberJointA[d.Member] != null && !r.TimberJointA[d.Member].Ok)
                            r.Eta[d.Member] = Math.Max(r.Eta[d.Member], 1.01);
                    }
                    // Volume is width·height·1e-6 times the group length; a 140/200 section gives
                    // 0.028 per unit length.
                    gr.Volume = width * hh[g] * 1e-6 * gr.Length;
                    gr.Alternatives = HeightAlternatives(s, r, t, mat, width, plateT, g, ngov, lin, lout);
                }
                // A group's η is the largest η of its members.
                gr.Eta = mems.Max(m => r.Eta[m.Id]);
            }
        }

        // Joints are designed only after the sections are final, because they use the final forces
        // r.N and r.NGov.
        if (steel) SteelJoints(s, r, sec);
        else ChordDowels(t, mat, r, width, hh, plateT, r.PlateCount);

        r.TotalSteelKg = r.Groups.Where(x => x.Present).Sum(x => x.Mass);
        r.TotalTimberM3 = r.Groups.Where(x => x.Present).Sum(x => x.Volume);
        // The result is Ok only when every present group has η ≤ 1 and the deflection is within
        // the limit, with a relative tolerance of 1e-4.
        r.Ok = r.Groups.Where(x => x.Present).All(x => x.Eta <= 1.0) && r.Deflection <= r.DeflectionLimit * 1.0001;

        if (r.Groups.Any(x => x.Present && x.Eta > 1.0))
        {
            r.Warnings.Add(Loc.T("At least one member group is over-utilised (η > 1).", "Mindestens eine Stabgruppe ist überlastet (η > 1)."));
            r.Hint = Hint(s, r);
            r.Warnings.Add(r.Hint);
        }
        return r;
    }

    /// <summary>
    /// A concrete suggestion on how to improve the design.
    /// </summary>
    private static string Hint(TrussSettings s, DesignResult r)
    {
        // The advice is chosen by material and, for timber, by grade. Any material other than
        // timber gets the steel advice.
        if (s.Material == MaterialKind.Timber && s.TimberGrade == TimberGrade.C24)
            return Loc.T("Solid timber C24 (max. 240/280 mm) is not enough – choose glulam GL24h or GL28h.", "Vollholz C24 (max. 240/280 mm) reicht nicht – Brettschichtholz GL24h oder GL28h wählen.");
        if (s.Material == MaterialKind.Timber)
            return Loc.T("No timber section is sufficient – increase the depth (towards l/8), reduce the truss spacing, use GL28h or steel.", "Kein Holzquerschnitt reicht – Systemhöhe erhöhen (Richtung l/8), Trägerabstand verringern, GL28h oder Stahl wählen.");
        return Loc.T("No section of this family is sufficient – choose a heavier family (e.g. HEB), S355 or a larger depth.", "Keine Profilgröße dieser Reihe reicht – schwerere Reihe (z. B. HEB), S355 oder größere Systemhöhe wählen.");
    }

    /// <summary>
    /// An override name counts only if the catalogue finds it and its family matches the group's
    /// family; otherwise null, meaning automatic sizing. An override from the wrong family is
    /// silently ignored.
    /// </summary>
    private static SteelSection Override(TrussSettings s, int g)
    {
        string name = s.SectionOverride[g];
        if (string.IsNullOrEmpty(name)) return null;
        var sec = SteelCatalog.Find(name);
        if (sec == null || sec.Family != s.FamilyOf((MemberGroup)g)) return null;
        return sec;
    }

    /// <summary>
    /// The height must parse with invariant culture and be at least 40. "220" gives true and 220,
    /// while "30" is rejected. "220,5" is rejected because Float style does not allow a comma.
    /// </summary>
    private static bool TryTimberOverride(TrussSettings s, int g, out double h)
    {
        h = 0;
        string v = s.SectionOverride[g];
        return !string.IsNullOrEmpty(v) && double.TryParse(v, System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out h) && h >= 40;
    }

    // ------------------------------------------------------------------
    /// <summary>Tributary length of each node on the loaded chord.</summary>
    public static double[] Tributary(TrussTopology t, IList<int> loaded)
    {
        // Each loaded node gets half the distance to each neighbour, and the outer nodes reach to
        // the supports. With supports at 0 and 12 and loaded nodes at 0, 4, 8 and 12, the result
        // is 2, 4, 4, 2, which sums to the span. Max(0, …) guards nodes that lie beyond a support.
        var trib = new double[t.Nodes.Count];
        if (loaded.Count == 0) return trib;
        var nodes = loaded.OrderBy(i => t.Nodes[i].X).ToList();
        double xl = Math.Min(t.Nodes[t.SupportA].X, t.Nodes[t.SupportB].X);
        double xr = Math.Max(t.Nodes[t.SupportA].X, t.Nodes[t.SupportB].X);
        for (int i = 0; i < nodes.Count; i++)
        {
            double lo = i == 0 ? xl : (t.Nodes[nodes[i - 1]].X + t.Nodes[nodes[i]].X) / 2;
            double hi = i == nodes.Count - 1 ? xr : (t.Nodes[nodes[i]].X + t.Nodes[nodes[i + 1]].X) / 2;
            trib[nodes[i]] += Math.Max(0, hi - lo);
        }
        return trib;
    }

    // ------------------------------------------------------------------
    private static void Stiffness(TrussTopology t, bool steel, SteelSection[] sec, TimberMat tm,
        double b, double[] h, DowelJoint[][] joints, out double[] EA, out double[] sw)
    {
        int nm = t.Members.Count;
        EA = new double[nm];
        sw = new double[nm];
        foreach (var m in t.Members)
        {
            int g = (int)m.Group;
            if (steel)
            {
                EA[m.Id] = SteelMat.E * sec[g].P.A / 1000.0;
                sw[m.Id] = sec[g].MassPerM * 0.00981 * 1.10;
            }
            else
            {
                double a = b * h[g];
                double ea = tm.E0mean * a / 1000.0;
                // Only the first joint array is checked for null, so both ends' arrays must be
                // given together.
                if (joints != null && joints[0] != null)
                {
                    // Dowel joints soften each member → slip springs in series with the member
                    double d = m.Length / ea;
                    foreach (var j in new[] { joints[0][m.Id], joints[1][m.Id] })
                        if (j != null) d += 1.0 / Math.Max(1, j.Count * j.KserPerDowel);
                    ea = m.Length / d;
                }
                EA[m.Id] = ea;
                sw[m.Id] = tm.RhoMean * a * 1e-6 * 0.00981 * 1.10;
            }
        }
    }

    private static SolveResult SolveCase(TrussTopology t, double[] EA, double[] trib, double line,
        double[] sw, double swFactor, bool[] tOnly)
    {
        // Builds nodal loads: the line load times each node's tributary length, plus half of each
        // member's factored self-weight at both ends. The tension-only flags go to the solver only
        // when at least one member has them.
        int nc = t.Nodes.Count;
        var fx = new double[nc];
        var fy = new double[nc];
        for (int i = 0; i < nc; i++) fy[i] = -line * trib[i];
        foreach (var m in t.Members)
        {
            // Self-weight goes to the end nodes: g·L/2 per member
            double half = sw[m.Id] * m.Length * swFactor / 2.0;
            fy[m.A] -= half;
            fy[m.B] -= half;
        }
        return Solver2D.Solve(t, EA, fx, fy, tOnly.Any(x => x) ? tOnly : null);
    }

    /// <summary>
    /// For timber, the permanent-only force is scaled by kmodQ/KmodPermanent and kept if its
    /// magnitude is larger, sign included. Example: s2 = −100, s1 = −70 and a ratio of 1.5 give
    /// −105, which governs; s1 = −60 gives −90 and −100 is kept.
    /// </summary>
    private static void Governing(TrussTopology t, SolveResult s2, SolveResult s1, bool steel,
        double kmodQ, double[] NGov)
    {
        foreach (var m in t.Members)
        {
            double a = s2.N[m.Id];
            if (steel || s1 == null) { NGov[m.Id] = a; continue; }
            double mod = s1.N[m.Id] * kmodQ / TimberMat.KmodPermanent;
            NGov[m.Id] = Math.Abs(mod) > Math.Abs(a) ? mod : a;
        }
    }

    /// <summary>
    /// Builds one demand per member of group g. A member is inactive only when an active array is
    /// given and its entry is false, for example a slack tension-only rod.
    /// </summary>
    private static List<Demand> Demands(TrussTopology t, int g, double[] N, double[] lin, double[] lout,
        bool[] active)
    {
        var list = new List<Demand>();
        foreach (var m in t.Members)
            if ((int)m.Group == g)
                list.Add(new Demand
                {
                    Member = m.Id,
                    N = N[m.Id],
                    LIn = lin[m.Id],
                    LOut = lout[m.Id],
                    Inactive = active != null && !active[m.Id],
                });
        return list;
    }

    /// <summary>
    /// A hollow web member must be flush with the hollow chord (it is welded all around) –
    /// otherwise "Auto" could step into a chord narrower than the web.
    /// </summary>
    private static bool EnforceHollowWidths(TrussSettings s, DesignResult r, SteelSection[] sec,
        TrussTopology t, double[] N, double[] lin, double[] lout, bool[] active)
    {
        // Finds the widest hollow web section in groups 2–3. Each hollow chord in groups 0–1 that
        // is narrower moves to the first ranked passing section at least that wide. If no section
        // passes, the chord is left unchanged.
        bool changed = false;
        double webW = 0;
        for (int g = 2; g < 4; g++)
            if (r.Groups[g].Present && sec[g] != null && sec[g].IsHollow)
                webW = Math.Max(webW, sec[g].WidthOutOfPlane);
        if (webW <= 0) return false;

        for (int g = 0; g < 2; g++)
        {
            if (!r.Groups[g].Present || sec[g] == null || !sec[g].IsHollow) continue;
            if (Override(s, g) != null) continue;                  // user override wins
            if (sec[g].WidthOutOfPlane >= webW) continue;

            var demands = Demands(t, g, N, lin, lout, active);
            var ranked = SteelDesign.Rank(s.FamilyOf((MemberGroup)g), s.SteelGrade, demands);
            var pick = ranked.FirstOrDefault(c => c.Eta <= 1.0 && c.Steel.WidthOutOfPlane >= webW);
            if (pick != null && !ReferenceEquals(pick.Steel, sec[g]))
            {
                sec[g] = pick.Steel;
                changed = true;
            }
        }
        return changed;
    }

    /// <summary>If "Equal chords" is on, top and bottom chord get the same (heavier) section.</summary>
    private static bool EqualizeSteelChords(TrussSettings s, DesignResult r, SteelSection[] sec)
    {
        // If one chord is overridden, its section goes to both. Otherwise the heavier section per
        // metre goes to both, and on a tie group 0's section wins.
        if (!s.EqualChords || !r.Groups[0].Present || !r.Groups[1].Present) return false;
        var o0 = Override(s, 0);
        var o1 = Override(s, 1);
        if (o0 != null && o1 != null) return false;            // both chords pinned by the user – respect it
        var pick = o0 ?? o1
            ?? (sec[0].MassPerM >= sec[1].MassPerM ? sec[0] : sec[1]);
        bool changed = !ReferenceEquals(sec[0], pick) || !ReferenceEquals(sec[1], pick);
        sec[0] = pick; sec[1] = pick;
        return changed;
    }

    private static void EqualizeTimberChords(TrussSettings s, DesignResult r, double[] h)
    {
        // Follows the same rule with heights: one override wins, two overrides leave both as they
        // are, and otherwise the greater height is used.
        if (!s.EqualChords || !r.Groups[0].Present || !r.Groups[1].Present) return;
        bool o0 = TryTimberOverride(s, 0, out double v0);
        bool o1 = TryTimberOverride(s, 1, out double v1);
        if (o0 && o1) return;
        double pick = o0 ? v0 : o1 ? v1 : Math.Max(h[0], h[1]);
        h[0] = pick; h[1] = pick;
    }

    /// <summary>
    /// Moves each non-overridden chord one step up. Steel takes the next catalogue entry after the
    /// current one with more than 5% extra area that also passes CompressionOk. Timber takes the
    /// next standard height above the current one, up to 4·TimberWidthWork. Returns true if any
    /// chord changed.
    /// </summary>
    private static bool UpsizeChords(TrussSettings s, DesignResult r, SteelSection[] sec, double[] hh, bool steel)
    {
        bool changed = false;
        for (int g = 0; g < 2; g++)
        {
            if (!r.Groups[g].Present) continue;
            if (steel)
            {
                if (Override(s, g) != null) continue;
                var list = SteelCatalog.Get(s.FamilyOf((MemberGroup)g));
                int i = list.IndexOf(sec[g]);
                // If the current section is missing from the list, IndexOf gives −1 and the search
                // starts at the first entry.
                var next = list.Skip(i + 1).FirstOrDefault(x => x.P.A > sec[g].P.A * 1.05
                                                               && x.CompressionOk(s.SteelGrade));
                if (next != null) { sec[g] = next; changed = true; }
            }
            else
            {
                if (TryTimberOverride(s, g, out _)) continue;
                double hNext = TimberDesign.Heights(s.TimberGrade).FirstOrDefault(x => x > hh[g] + 0.1
                                                                                      && x <= 4 * r.TimberWidthWork + 0.1);
                // FirstOrDefault on doubles yields 0 when no height qualifies, so 0 means the
                // chord stays as it is.
                if (hNext > 0) { hh[g] = hNext; changed = true; }
            }
        }
        return changed;
    }

    // --- Joints --------------------------------------------------------------
    private static void SteelJoints(TrussSettings s, DesignResult r, SteelSection[] sec)
    {
        var t = r.Topo;
        int nm = t.Members.Count;
        r.SteelJointA = new SteelJoint[nm];
        r.SteelJointB = new SteelJoint[nm];
        double fy = SteelMat.Fy(s.SteelGrade), fu = SteelMat.Fu(s.SteelGrade);
        double[] plates = { 10, 12, 15, 20, 25, 30, 40 };
        double plate = 10;
        for (int pass = 0; pass < 3; pass++)
        {
            // The required thickness starts at 10, so the plate is never thinner than 10.
            double need = 10;
            foreach (var m in t.Members)
            {
                if (m.Group == MemberGroup.TopChord || m.Group == MemberGroup.BottomChord) continue;
                var sw = sec[(int)m.Group];
                foreach (int end in new[] { m.A, m.B })
                {
                    var host = HostAt(t, end, m);
                    if (host == null) continue;
                    var sh = sec[(int)host.Group];
                    var j = new SteelJoint { HostNode = end };
                    double Nkn = Math.Abs(r.N[m.Id]);
                    double depA = sw.DepthInPlane;
                    if (sw.Family == SteelFamily.Rod)
                    {
                        j.Type = SteelJointType.GussetPinned;
                        j.Lc = 3.0 * sw.D; j.BoltD = sw.D;
                    }
                    else if (sw.Family == SteelFamily.DoubleAngle)
                    {
                        j.Type = SteelJointType.GussetBolted;
                        // The bolt diameter follows the angle leg width: up to 60 gives 16, up to
                        // 100 gives 20, otherwise 24. The smallest of the shear, plate bearing and
                        // angle bearing resistances sets the bolt count.
                        double d = sw.B <= 60 ? 16 : sw.B <= 100 ? 20 : 24;
                        double fv = d == 16 ? 157 : d == 20 ? 245 : 353;
                        double Rv = 960.0 * fv / SteelMat.GammaM2;
                        double Rt = 1.75 * fu * d * plate / SteelMat.GammaM2;
                        double Rb = 3.5 * fu * d * sw.T / SteelMat.GammaM2;
                        double rp = Math.Min(Rv, Math.Min(Rt, Rb)) / 1000.0;
                        // Example: 150 kN at a resistance of 60 per bolt gives ceil(2.5) = 3
                        // bolts, at least 2. With d 20 the connection length is 2·3·20 + 80 = 200.
                        j.Bolts = Math.Max(2, (int)Math.Ceiling(Nkn / rp));
                        j.BoltD = d;
                        j.Lc = (j.Bolts - 1) * 3 * d + 4.0 * d;
                    }
                    else if (sh.IsHollow && sw.IsHollow)
                    {
                        j.Type = SteelJointType.Welded; j.Lc = 0;
                    }
                    else
                    {
                        j.Type = SteelJointType.GussetSlotted;
                        j.Lc = Math.Max(150, 1.5 * depA);
                    }

                    if (end == m.A) r.SteelJointA[m.Id] = j; else r.SteelJointB[m.Id] = j;
                    if (j.Type == SteelJointType.Welded) continue;
                    // The force spreads at 30° on each side over the connection length. Example:
                    // depth 100 and Lc 200 give 100 + 2·200·tan30° ≈ 331. The required thickness
                    // is then N/(Leff·fy).
                    double Leff = j.Type == SteelJointType.GussetPinned
                        ? 2.5 * sw.D
                        : depA + 2 * j.Lc * Math.Tan(30 * Math.PI / 180);
                    double tNeed = Nkn * 1000 / (Leff * fy);
                    need = Math.Max(need, tNeed);
                }
            }
            // Rounds up to the next listed plate; a need beyond 40 takes 40.
            double pick = plates.FirstOrDefault(p => p >= need - 1e-6);
            if (pick == 0) pick = plates.Last();
            if (Math.Abs(pick - plate) < 1e-6) break;
            plate = pick;
        }
        r.PlateT = plate;
    }

    /// <summary>The member a web is framed into at a node (null where there is none).</summary>
    public static TMember HostAt(TrussTopology t, int node, TMember web)
    {
        if (t.Nodes[node].Crossing)
        {
            if (web.CrossContinuous) return null;          // continuous member at an X crossing
            return t.MembersAt(node).FirstOrDefault(m => m.CrossContinuous);
        }
        TMember best = null;
        int bestPrio = 99;
        foreach (var m in t.MembersAt(node))
        {
            if (m.Id == web.Id) continue;
            // Chords take priority; a diagonal may also be framed into a vertical.
            int prio = m.Group == MemberGroup.TopChord || m.Group == MemberGroup.BottomChord ? 0
                : m.Group == MemberGroup.Vertical && web.Group == MemberGroup.Diagonal ? 1
                : 9;
            if (prio < bestPrio) { bestPrio = prio; best = m; }
        }
        return bestPrio > 1 ? null : best;
    }

    // --- Timber joints (per-joint dowel concept) ----------------------
    /// <summary>Net cross-section: gross minus the holes of the dowel joints at both ends.</summary>
    private static double NetArea(TrussTopology t, int member, double b, double h, double tp,
        DowelJoint[] ja, DowelJoint[] jb)
    {
        // Uses the end with the larger rows·diameter product for the holes and the larger plate
        // count for the width. Chords without web joints assume 16 dowels with rows from the
        // height; h 200 gives floor(104/48)+1 = 3 rows and a net height of 200 − 3·17 = 149. The
        // net height never drops below 10.
        int rows = 0, plates = 1;
        double d = 0;
        foreach (var j in new[] { ja?[member], jb?[member] })
        {
            if (j == null) continue;
            if (j.Rows * j.D > rows * d) { rows = j.Rows; d = j.D; }
            plates = Math.Max(plates, j.Plates);
        }
        double bn = TimberDesign.NetWidth(b, tp, plates);
        var m = t.Members[member];
        if (rows == 0 && (m.Group == MemberGroup.TopChord || m.Group == MemberGroup.BottomChord))
        {
            d = 16;
            rows = Math.Max(1, Math.Min(3, (int)Math.Floor((h - 6 * d) / (3 * d)) + 1));
        }
        return bn * Math.Max(10, h - rows * (d + 1));
    }

    /// <summary>
    /// Each group takes its first passing height, else the best-effort height, else min(4b, largest
    /// standard height). The returned volume adds 1000·η for every group with no passing height, so
    /// widths that leave groups failing score badly. The chords are then equalised, and each
    /// group's volume is doubled when its height exceeds 2b.
    /// </summary>
    private static double[] ChooseHeights(TrussSettings s, DesignResult r, TrussTopology t, TimberMat tm,
        double b, double tp, double[] N, double[] lin, double[] lout, out double volume)
    {
        var hh = new double[4];
        volume = 0;
        for (int g = 0; g < 4; g++)
        {
            if (!r.Groups[g].Present) continue;
            if (TryTimberOverride(s, g, out double ov)) { hh[g] = ov; continue; }
            var ok = HeightCandidates(s, r, t, tm, b, tp, g, N, lin, lout, 1, out var best).FirstOrDefault();
            hh[g] = ok?.H
                    ?? best?.H
                    ?? Math.Min(4.0 * b, TimberDesign.Heights(s.TimberGrade).Last());
            if (ok == null) volume += 1000.0 * (best != null && !double.IsInfinity(best.Eta) ? best.Eta : 1000.0);
        }
        EqualizeTimberChords(s, r, hh);
        for (int g = 0; g < 4; g++)
        {
            if (!r.Groups[g].Present) continue;
            double len = t.Members.Where(m => (int)m.Group == g).Sum(m => m.Length);
            double vv = b * hh[g] * 1e-6 * len;
            volume += hh[g] > 2 * b + 0.1 ? 2 * vv : vv;     // penalise sections deeper than 2·b
        }
        return hh;
    }

    /// <summary>Outer loop: pick the member width so the total timber volume is minimal over the standard widths.</summary>
    private static double ChooseWidth(TrussSettings s, DesignResult r, TrussTopology t, TimberMat tm,
        double tp, double[] N, double[] lin, double[] lout, out double[] heights)
    {
        // Tries every standard width and keeps the one with the lowest score. A later width must
        // beat the best by more than 2% to replace it, so near-ties go to the earlier width in the
        // list.
        double best = 0; double bestVol = double.MaxValue; heights = null;
        foreach (double b in TimberDesign.Widths(s.TimberGrade))
        {
            var hh = ChooseHeights(s, r, t, tm, b, tp, N, lin, lout, out double volume);
            if (volume < bestVol * 0.98) { bestVol = volume; best = b; heights = hh; }
        }
        return best;
    }

    /// <summary>Standard heights that pass the check for the given group.</summary>
    private static List<Candidate> HeightCandidates(TrussSettings s, DesignResult r, TrussTopology t,
        TimberMat tm, double b, double tp, int g, double[] N, double[] lin, double[] lout, int max)
        => HeightCandidates(s, r, t, tm, b, tp, g, N, lin, lout, max, out _);

    /// <summary>
    /// Pass 0 looks at heights up to 2b, and pass 1 up to 4b only if pass 0 found none. Webs skip
    /// heights below 0.5b and chords below 0.75b. Each candidate's η is the worst over the group's
    /// members, and the list stops after max passing heights. bestEffort is the lowest-η height
    /// seen in pass 1, whether it passes or not.
    /// </summary>
    private static List<Candidate> HeightCandidates(TrussSettings s, DesignResult r, TrussTopology t,
        TimberMat tm, double b, double tp, int g, double[] N, double[] lin, double[] lout, int max,
        out Candidate bestEffort)
    {
        var list = new List<Candidate>();
        bestEffort = null;
        bool isChord = g < 2;
        var demands = Demands(t, g, N, lin, lout, null);
        for (int pass = 0; pass < 2 && list.Count == 0; pass++)   // pass 0: h ≤ 2·b, pass 1: up to 4·b
        foreach (double h in TimberDesign.Heights(s.TimberGrade))
        {
            if (h < 0.5 * b && !isChord) continue;
            if (isChord && h < b * 0.75) continue;
            if (h > (pass == 0 ? 2 : 4) * b + 0.1) break;
            double worst = 0;
            foreach (var d in demands)
            {
                double An;
                if (!isChord)
                {
                    // For webs, the end joint is sized for each force. A failing joint adds its
                    // force/capacity ratio to the utilisation, and its rows and plates reduce the
                    // net area.
                    var dw = TimberDesign.Dowels(tm, r.Kmod, b, h, tp, Math.Abs(d.N), 0, 6, r.PlateCountWork);
                    An = TimberDesign.NetWidth(b, tp, dw.Plates) * Math.Max(10, h - dw.Rows * (dw.D + 1));
                    if (!dw.Ok) worst = Math.Max(worst, Math.Abs(d.N) / Math.Max(1e-6, dw.CapacityKN));
                }
                else
                {
                    // Chords assume rows of 16 dowels derived from the height. The plate count is
                    // PlateCountWork, or 2 when it is 0 and b ≥ 180.
                    double dd = 16;
                    int rr = Math.Max(1, Math.Min(3, (int)Math.Floor((h - 6 * dd) / (3 * dd)) + 1));
                    An = TimberDesign.NetWidth(b, tp, r.PlateCountWork > 0 ? r.PlateCountWork
                                                                           : (b >= 180 ? 2 : 1))
                         * Math.Max(10, h - rr * (dd + 1));
                }
                worst = Math.Max(worst, TimberDesign.MemberUtil(tm, r.Kmod, b, h, d, An));
            }
            var cand = new Candidate { Name = $"{b:0}/{h:0}", B = b, H = h, Eta = worst, Weight = b * h / 100.0 };
            if (pass == 1 && (bestEffort == null || worst < bestEffort.Eta)) bestEffort = cand;
            if (worst > 1.0) continue;
            list.Add(cand);
            if (list.Count >= max) break;
        }
        return list;
    }

    private static List<Candidate> HeightAlternatives(TrussSettings s, DesignResult r, TrussTopology t,
        TimberMat tm, double b, double tp, int g, double[] N, double[] lin, double[] lout)
    {
        // Lists up to 10 passing heights. The current height is put in front with η = NaN when it
        // does not pass or is not among them.
        var list = HeightCandidates(s, r, t, tm, b, tp, g, N, lin, lout, 10);
        var cur = r.Groups[g];
        if (!list.Any(c => Math.Abs(c.H - cur.H) < 0.1))
            list.Insert(0, new Candidate { Name = cur.Name, B = b, H = cur.H, Eta = double.NaN, Weight = b * cur.H / 100.0 });
        return list;
    }

    /// <summary>Per-joint dowel sizing at both ends of every non-chord member.</summary>
    private static void TimberJoints(TrussTopology t, TimberMat tm, double kmod, double b, double[] hh,
        double tp, double[] N, out DowelJoint[] ja, out DowelJoint[] jb, int plates = 0)
    {
        // Only web members get joints, and only at ends that have a host; chord entries stay null.
        // All joints are sized with force |N|, angle 0 and the given plate count, where 0 lets
        // Dowels choose.
        int nm = t.Members.Count;
        ja = new DowelJoint[nm];
        jb = new DowelJoint[nm];
        foreach (var m in t.Members)
        {
            if (m.Group == MemberGroup.TopChord || m.Group == MemberGroup.BottomChord) continue;
            double h = hh[(int)m.Group];
            foreach (int end in new[] { m.A, m.B })
            {
                if (HostAt(t, end, m) == null) continue;
                var dow = TimberDesign.Dowels(tm, kmod, b, h, tp, Math.Abs(N[m.Id]), 0, 6, plates);
                if (end == m.A) ja[m.Id] = dow; else jb[m.Id] = dow;
            }
        }
    }

    /// <summary>Steel plate thickness for the timber dowel joints.</summary>
    private static double TimberPlate(TrussTopology t, TimberMat tm, double kmod, double b, double[] hh,
        double tp, double[] N)
    {
        // The plate must carry the member force over its net width, N/(plates·bNet·fy), and the
        // per-dowel bearing Rp·γM2/(1.75·fu·d). Example: 100 kN, 2 plates, H 200, 2 rows of d 12
        // give bNet 154 and about 1.4 required, so the minimum of 8 applies. A need above 20 takes
        // 20.
        TimberJoints(t, tm, kmod, b, hh, tp, N, out var ja, out var jb, 0);
        double[] plates = { 8, 10, 12, 15, 20 };
        double fy = 235, fu = 360;
        double need = 8;
        foreach (var m in t.Members)
        {
            foreach (var j in new[] { ja[m.Id], jb[m.Id] })
            {
                if (j == null) continue;
                double H = hh[(int)m.Group];
                double bNet = Math.Max(20, H - 20 - j.Rows * (j.D + 1));
                need = Math.Max(need, Math.Abs(N[m.Id]) * 1000 / (j.Plates * bNet * fy));
                double Rp = j.CapacityKN * 1000 / Math.Max(1, j.Rows * j.Cols) / j.Plates;
                need = Math.Max(need, Rp * SteelMat.GammaM2 / (1.75 * fu * j.D));
            }
        }
        double pick = plates.FirstOrDefault(p => p >= need - 1e-6);
        return pick > 0 ? pick : plates.Last();
    }

    private static void ChordDowels(TrussTopology t, TimberMat tm, DesignResult r, double b, double[] hh,
        double tp, int plates)
    {
        // Each node takes as its host member the host of the last web listed there. The web forces
        // are resolved along their directions away from the node, and their resultant's angle to
        // the host is folded into 0–90°. Example: one web at 45° carrying 50 gives a resultant of
        // 50 at 45°. The dowels are sized for at least 1 kN, and a warning is added when they
        // fail.
        foreach (var n in t.Nodes)
        {
            TMember chord = null;
            var webs = new List<TMember>();
            foreach (var m in t.MembersAt(n.Id))
                if (m.Group == MemberGroup.Vertical || m.Group == MemberGroup.Diagonal)
                {
                    var p = HostAt(t, n.Id, m);
                    if (p != null)
                    {
                        chord = p; webs.Add(m);
                    }
                }
            if (webs.Count == 0 || chord == null) continue;
            double fx = 0, fy = 0;
            foreach (var wb in webs)
            {
                var o = t.Nodes[t.Other(wb, n.Id)];
                double dx = o.X - n.X, dy = o.Y - n.Y, L = Math.Sqrt(dx * dx + dy * dy);
                double N = r.NGov[wb.Id];
                fx += N * dx / L;
                fy += N * dy / L;
            }
            var o2 = t.Nodes[t.Other(chord, n.Id)];
            double dcx = o2.X - n.X, dcy = o2.Y - n.Y, Lc = Math.Sqrt(dcx * dcx + dcy * dcy);
            double Nu = Math.Sqrt(fx * fx + fy * fy);
            double ang = Nu > 1e-9
                ? Math.Acos(Math.Min(1, Math.Abs((fx * dcx + fy * dcy) / (Nu * Lc)))) * 180 / Math.PI
                : 0;
            double h = hh[(int)chord.Group];
            var dj = TimberDesign.Dowels(tm, r.Kmod, b, h, tp, Math.Max(Nu, 1), ang, 10, plates);
            r.ChordNodeDowels[n.Id] = dj;
            if (!dj.Ok)
                r.Warnings.Add(Loc.T($"Chord joint at node {n.Id}: dowels not sufficient ({Nu:0} kN) - increase chord depth.", $"Gurtanschluss Knoten {n.Id}: Stabdübel reichen nicht ({Nu:0} kN) – Gurthöhe erhöhen."));
        }
    }
}
