/*
 * Builds the text summary for a wall result: a title with bond and format, dimensions, joint
 * sizes, piece counts by kind, an order estimate, an overlap or stack-bond note, then warnings and
 * the optional caller note.
 */
using System.Collections.Generic;
using System.Globalization;

namespace BrickBuilder.Core;

public static class Report
{
    /// <summary>
    /// Every number is formatted with the invariant culture, so decimal points and grouping do not
    /// depend on the machine's locale.
    /// </summary>
    static readonly CultureInfo IC = CultureInfo.InvariantCulture;

    /// <summary>
    /// Values within 0.05 of a whole number print without decimals (10.02 → "10 mm"), others with
    /// one (11.5 → "11.5 mm").
    /// </summary>
    static string Mm(double v) => v.ToString(System.Math.Abs(v - System.Math.Round(v)) < 0.05 ? "0" : "0.#", IC) + " mm";
    /// <summary>
    /// Millimetres shown as metres with two decimals: 2400 → "2.40 m".
    /// </summary>
    static string M(double mm) => (mm / 1000.0).ToString("0.00", IC) + " m";

    public static List<string> Lines(WallSettings s, WallResult r, double refLengthMm, string note)
    {
        var lines = new List<string>
        {
            $"BrickBuilder – {WallSettings.BondName(s.Bond)}, {s.FormatLabel} mm"
        };
        lines.Add(string.Create(IC, $"Wall: {M(refLengthMm)} long (curve), {Mm(r.Thickness)} thick, {r.Courses} courses × {Mm(r.Pitch)} = {M(r.TopZ)} high"));
        lines.Add($"Joints: head {Mm(s.HeadJoint)}, bed {Mm(s.BedJoint)} · module {Mm(s.Module)}");
        int n = r.Parts.Count;
        var parts = new List<string>();
        // Kinds missing from Counts or with zero count are left out of the breakdown.
        void Cnt(PieceKind k, string name)
        {
            if (r.Counts.TryGetValue(k, out int c) && c > 0) parts.Add(c.ToString("N0", IC) + " " + name);
        }
        Cnt(PieceKind.Full, "full");
        Cnt(PieceKind.ThreeQuarter, "¾ bats");
        Cnt(PieceKind.Half, "½ bats");
        Cnt(PieceKind.Quarter, "¼ bats");
        Cnt(PieceKind.Closer, "closers");
        Cnt(PieceKind.Cut, "cut to fit");
        lines.Add($"Pieces: {n.ToString("N0", IC)} ({string.Join(", ", parts)})");
        // Rounds the volume-based brick equivalent up to a whole brick.
        lines.Add($"Bricks to order: ≈ {System.Math.Ceiling(r.BrickEquivalent).ToString("N0", IC)} by volume, plus 3–5 % for cutting and breakage");
        // Stack bond gets a fixed note; other bonds get an overlap line only when MinOverlap has
        // been lowered below double.MaxValue.
        if (s.Bond == BondType.Stack)
        {
            lines.Add("Stack bond: the vertical joints run straight through all courses by design – use bed joint reinforcement; not a load-bearing bond.");
        }
        else if (r.MinOverlap < double.MaxValue)
        {
            string ov = r.WeakJoints == 0
                ? $"Overlap of joints: at least {Mm(r.MinOverlap)} everywhere (required ≥ {Mm(r.OverlapLimit)})."
                : string.Create(IC, $"Overlap of joints: {r.WeakJoints} joint(s) overlap less than {Mm(r.OverlapLimit)} (smallest {Mm(r.MinOverlap)}) – mostly at oblique corners, curves or cut pieces.");
            lines.Add(ov);
        }
        // Warnings come first, then the caller's note, each prefixed with "Note: ".
        foreach (string w in r.Warnings) lines.Add("Note: " + w);
        if (!string.IsNullOrEmpty(note)) lines.Add("Note: " + note);
        return lines;
    }
}
