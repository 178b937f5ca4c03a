/*
 * Turns a finished DesignResult into a list of plain-text report lines. It uses a planar-truss
 * layout or a space-frame layout depending on whether r.Space is set. All text passes through Loc,
 * so the current language flag decides both the wording and the decimal separators. Member groups
 * are printed as fixed-width columns, warnings are de-duplicated and capped, and the list is
 * framed by identical rule lines at the top and bottom.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TrussBuilder.Core;

/// <summary>Preliminary-design report as plain text.</summary>
public static class Report
{
    /// <summary>
    /// Non-finite utilisation values print as a dash instead of "∞" or "NaN".
    /// </summary>
    public static string Eta(double v) => double.IsInfinity(v) || double.IsNaN(v) ? "—" : Loc.F(v, 2);

    public static List<string> Lines(DesignResult r)
    {
        var s = r.Settings;
        var lines = new List<string>();
        bool steel = s.Material == MaterialKind.Steel;

        // A non-null Space hands the whole report to the space-frame layout, and none of the
        // planar lines below are produced.
        if (r.Space != null) return SpaceLines(r);

        lines.Add("──────────────────────────────────────────────────────────────");
        lines.Add(Loc.T("TrussBuilder – preliminary design (not a substitute for structural verification)", "TrussBuilder – Vorbemessung (ersetzt keinen statischen Nachweis)"));
        lines.Add($"{(steel ? Loc.T("Steel ", "Stahl ") + SteelMat.Name(s.SteelGrade) : Loc.T("Timber ", "Holz ") + TimberMat.Get(s.TimberGrade).Name)}, {Loc.TypeName(s.Type)}, {Loc.ShapeName(s.Shape)}");
        // The span/depth ratio divides by Max(0.01, depth), so a zero depth gives span/0.01
        // instead of a division by zero. For example, span 20 m and depth 2 m prints l/10.0.
        lines.Add(string.Format(Loc.T("Span {0} m, depth {1} m (l/{2}), {3} panels", "Spannweite {0} m, Höhe {1} m (l/{2}), {3} Fächer"),
            Loc.F(r.Topo.SpanX, 2), Loc.F(r.Topo.MaxDepth, 2), Loc.F(r.Topo.SpanX / Math.Max(0.01, r.Topo.MaxDepth), 1), r.Topo.Panels));
        lines.Add(string.Format(Loc.T("Loads: g = {0} kN/m², q = {1} kN/m², spacing {2} m → q_d = {3} kN/m (+ self-weight {4} kN)",
            "Lasten: g = {0} kN/m², q = {1} kN/m², Abstand {2} m → q_d = {3} kN/m (+ Eigengewicht {4} kN)"),
            Loc.F(s.Gk, 2), Loc.F(s.Qk, 2), Loc.F(s.Spacing, 2), Loc.F(r.QdLine, 1), Loc.F(r.SelfWeightKN, 1)));
        lines.Add(string.Format(Loc.T("Support reactions (ULS): A = {0} kN, B = {1} kN", "Auflagerkräfte (GZT): A = {0} kN, B = {1} kN"), Loc.F(r.RA, 1), Loc.F(r.RB, 1)));
        // The header widths match the padded columns below: 14 characters for the group, 16 for
        // the section and 7 for each force.
        lines.Add(Loc.T("Group          Section          N_t,max   N_c,max    η", "Gruppe         Profil           N_t,max   N_c,max    η"));
        foreach (var g in r.Groups)
        {
            // Groups flagged as not present are skipped rather than printed as rows of zeros.
            if (!g.Present) continue;
            // Steel groups show the profile name unchanged. Timber groups show the name as a b/h
            // size in millimetres.
            string sec = steel ? g.Name : Loc.T("b/h ", "b/h ") + g.Name + " mm";
            // Forces below 0.5 kN in magnitude print as 0, so a tiny value such as −0.3 does not
            // format as "-0". Rows changed by hand get a "manual" tag.
            lines.Add($"{Loc.GroupName(g.Group),-14} {sec,-16} {Loc.F(Math.Abs(g.NmaxT) < 0.5 ? 0 : g.NmaxT, 0),7} kN {Loc.F(Math.Abs(g.NmaxC) < 0.5 ? 0 : g.NmaxC, 0),7} kN  {Eta(g.Eta)}{(g.Overridden ? Loc.T("  (manual)", "  (manuell)") : "")}");
        }
        // The achieved l/w ratio divides by Max(1, w), so a deflection under 1 mm counts as 1 mm:
        // span 20 m with w = 0.4 mm prints l/20000. The tick or cross compares w with the limit
        // directly.
        lines.Add(string.Format(Loc.T("Deflection w = {0} mm ≤ {1} mm (l/{2}){3}; camber approx. {4} mm", "Durchbiegung w = {0} mm ≤ {1} mm (l/{2}){3}; Überhöhung ca. {4} mm"),
            Loc.F(r.Deflection, 0), Loc.F(r.DeflectionLimit, 0), Loc.F(r.Topo.SpanX * 1000 / Math.Max(1, r.Deflection), 0), r.Deflection <= r.DeflectionLimit ? " ✓" : " ✗", Loc.F(r.Camber, 0)));

        if (steel)
            lines.Add(string.Format(Loc.T("Steel weight approx. {0} kg (+ approx. 10 % for joints), gusset plates t = {1} mm", "Stahlgewicht ca. {0} kg (+ ca. 10 % Anschlüsse), Knotenbleche t = {1} mm"), Loc.F(r.TotalSteelKg, 0), Loc.F(r.PlateT, 0)));
        else
            lines.Add(string.Format(Loc.T("Timber volume approx. {0} m³, slotted-in plates t = {1} mm, dowels (Stabdübel) Ø {2} mm", "Holzvolumen ca. {0} m³, Schlitzbleche t = {1} mm, Stabdübel Ø {2} mm"), Loc.F(r.TotalTimberM3, 2), Loc.F(r.PlateT, 0), DowelDiameters(r)));

        // Distinct runs before Take(8), so repeated warnings do not use up the cap of eight lines.
        foreach (var w in r.Warnings.Distinct().Take(8)) lines.Add("! " + w);
        lines.Add(Loc.T("Assumptions: pinned joints, loads on top-chord nodes, top chord laterally braced, kmod/γ per EC. Check joints and stability separately.",
            "Annahmen: gelenkige Knoten, Lasten in den Obergurtknoten, Obergurt seitlich gehalten, Teilsicherheiten nach EC. Knoten und Stabilität separat nachweisen."));
        lines.Add("──────────────────────────────────────────────────────────────");
        return lines;
    }

    static List<string> SpaceLines(DesignResult r)
    {
        var s = r.Settings; var t = r.Space!;
        var lines = new List<string>();
        lines.Add("──────────────────────────────────────────────────────────────");
        lines.Add(Loc.T("TrussBuilder – space frame, preliminary design (not a substitute for structural verification)", "TrussBuilder – Raumfachwerk, Vorbemessung (ersetzt keinen statischen Nachweis)"));
        lines.Add(string.Format(Loc.T("{0} x {1} m, {2} x {3} modules ({4} x {5} m), depth {6} m, {7}, supports: {8}",
            "{0} x {1} m, {2} x {3} Module ({4} x {5} m), Höhe {6} m, {7}, Auflager: {8}"),
            Loc.F(t.Lx, 2), Loc.F(t.Ly, 2), t.Nx, t.Ny, Loc.F(t.Lx / t.Nx, 2), Loc.F(t.Ly / t.Ny, 2), Loc.F(t.Depth, 2),
            s.SpaceType == SpaceType.Offset ? Loc.T("offset (pyramids)", "versetzt (Pyramiden)") : Loc.T("orthogonal grid", "orthogonaler Rost"),
            s.SpaceSupport == SpaceSupport.Edges ? Loc.T("all edge nodes", "alle Randknoten") : Loc.T("4 corners", "4 Ecken")));
        // In this layout QdLine is printed as an area load in kN/m² and RA as the total load in
        // kN. These fields mean something different from what they mean in the planar report.
        lines.Add(string.Format(Loc.T("Steel {0}, CHS tubes with ball nodes. Loads g = {1}, q = {2} kN/m² → q_d = {3} kN/m², total {4} kN",
            "Stahl {0}, Rundrohre mit Kugelknoten. Lasten g = {1}, q = {2} kN/m² → q_d = {3} kN/m², gesamt {4} kN"),
            SteelMat.Name(s.SteelGrade), Loc.F(s.Gk, 2), Loc.F(s.Qk, 2), Loc.F(r.QdLine, 2), Loc.F(r.RA, 0)));
        lines.Add(Loc.T("Group          Section          N_t,max   N_c,max    η", "Gruppe         Profil           N_t,max   N_c,max    η"));
        foreach (var g in r.Groups)
        {
            if (!g.Present) continue;
            lines.Add($"{Loc.GroupName(g.Group),-14} {g.Name,-16} {Loc.F(Math.Abs(g.NmaxT) < 0.5 ? 0 : g.NmaxT, 0),7} kN {Loc.F(Math.Abs(g.NmaxC) < 0.5 ? 0 : g.NmaxC, 0),7} kN  {Eta(g.Eta)}{(g.Overridden ? Loc.T("  (manual)", "  (manuell)") : "")}");
        }
        lines.Add(string.Format(Loc.T("Ball nodes Ø {0} mm (max. bolt {1}, 10.9), {2} nodes", "Kugelknoten Ø {0} mm (max. Bolzen {1}, 10.9), {2} Knoten"),
            Loc.F(r.BallDiameter, 0), r.BoltMax, t.Nodes.Count));
        lines.Add(string.Format(Loc.T("Deflection w = {0} mm ≤ {1} mm{2}; camber approx. {3} mm", "Durchbiegung w = {0} mm ≤ {1} mm{2}; Überhöhung ca. {3} mm"),
            Loc.F(r.Deflection, 0), Loc.F(r.DeflectionLimit, 0), r.Deflection <= r.DeflectionLimit ? " ✓" : " ✗", Loc.F(r.Camber, 0)));
        // Weight per square metre divides by the plan area, floored at 1e-6 so that a zero area
        // does not divide by zero.
        lines.Add(string.Format(Loc.T("Steel weight approx. {0} kg ({1} kg/m²) incl. balls", "Stahlgewicht ca. {0} kg ({1} kg/m²) inkl. Kugeln"),
            Loc.F(r.TotalSteelKg, 0), Loc.F(r.TotalSteelKg / Math.Max(1e-6, t.Lx * t.Ly), 1)));
        // Space-frame reports cap warnings at six lines instead of eight.
        foreach (var w in r.Warnings.Distinct().Take(6)) lines.Add("! " + w);
        lines.Add(Loc.T("Assumptions: pinned joints, loads at the top nodes, member buckling length = system length. Check nodes, supports and stability separately.",
            "Annahmen: gelenkige Knoten, Lasten in den Obergurtknoten, Knicklänge = Systemlänge. Knoten, Auflager und Stabilität separat nachweisen."));
        lines.Add("──────────────────────────────────────────────────────────────");
        return lines;
    }

    /// <summary>
    /// Collects the dowel diameters from all timber joints, sorted and de-duplicated by the
    /// SortedSet. It joins them with slashes, e.g. "12/16/20", and returns a dash when there are
    /// none.
    /// </summary>
    static string DowelDiameters(DesignResult r)
    {
        var ds = new SortedSet<double>();
        // TimberJointA and TimberJointB are read together, so B must be non-null whenever A is.
        // Individual null entries are skipped.
        if (r.TimberJointA != null) foreach (var j in r.TimberJointA.Concat(r.TimberJointB!)) if (j != null) ds.Add(j.D);
        foreach (var j in r.ChordNodeDowels.Values) ds.Add(j.D);
        // The "0" format rounds to whole millimetres, so two distinct diameters such as 12.0 and
        // 12.4 both print as "12".
        return ds.Count == 0 ? "—" : string.Join("/", ds.Select(d => d.ToString("0")));
    }
}
