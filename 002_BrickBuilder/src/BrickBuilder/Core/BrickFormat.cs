/*
 * Describes a brick unit by its length, width and height plus head and bed joint thicknesses, and
 * keeps a fixed table of named presets. Presets are looked up by name, and a format's size is
 * printed with invariant-culture numbers.
 */
using System;
using System.Globalization;
using System.Linq;

namespace BrickBuilder.Core;

public sealed class BrickFormat
{
    public string Name;
    public double L, W, H;      // unit dims in mm: length along bond, width across wall, height
    public double HeadJoint;
    public double BedJoint;
    public string Note;

    public BrickFormat(string name, double l, double w, double h, double head, double bed, string note)
    {
        Name = name;
        L = l;
        W = w;
        H = h;
        HeadJoint = head;
        BedJoint = bed;
        Note = note;
    }

    public static readonly BrickFormat[] Presets =
    [
        new("NF", 240, 115, 71, 10, 12.3, "German normal format, 12 courses per metre"),
        new("DF", 240, 115, 52, 10, 10.5, "German thin format, 16 courses per metre"),
        new("2DF", 240, 115, 113, 10, 12, "German double thin format, 8 courses per metre"),
        new("RF", 240, 115, 61, 10, 10.5, "German imperial format"),
        new("WF", 210, 100, 50, 10, 12.5, "Waal format (NL/DE facing brick)"),
        new("WDF", 210, 100, 65, 10, 12, "Waal thick format"),
        new("UK", 215, 102.5, 65, 10, 10, "British standard brick"),
        new("US", 193.7, 92.1, 57.2, 9.5, 9.5, "US modular brick (3 courses = 8 in)"),
        new("LF", 490, 115, 52, 10, 10.5, "Long format (stretcher bond only)"),
    ];

    /// <summary>
    /// Returns null when no preset matches. The comparison ignores case, so "nf" finds NF, and if
    /// two presets shared a name the first in the table would win.
    /// </summary>
    public static BrickFormat Find(string name) =>
        Presets.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));

    public override string ToString() =>
        string.Format(CultureInfo.InvariantCulture, "{0} {1}×{2}×{3} mm", Name, Fmt(L), Fmt(W), Fmt(H));

    /// <summary>
    /// Values within 1e-6 of a whole number print with no decimals, and others print with at most
    /// one decimal: 240 gives "240", 102.5 gives "102.5", and 9.46 would give "9.5".
    /// </summary>
    public static string Fmt(double v) =>
        v.ToString(Math.Abs(v - Math.Round(v)) < 1e-6 ? "0" : "0.#", CultureInfo.InvariantCulture);
}
