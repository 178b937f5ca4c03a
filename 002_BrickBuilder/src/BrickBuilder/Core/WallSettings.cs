using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace BrickBuilder.Core;

/// <summary>Everything the user chooses for a wall; stored in the plug-in settings through <see cref="ToMap"/>.</summary>
public sealed class WallSettings
{
    private static readonly CultureInfo IC = CultureInfo.InvariantCulture;

    public string FormatName = "NF";
    public double L = 240, W = 115, H = 71;        // brick in mm
    public double HeadJoint = 10, BedJoint = 12.3;
    public BondType Bond = BondType.English;
    public int Thickness = 2;                      // 1..4 = ½, 1, 1½, 2 bricks
    public StretcherOffset Offset = StretcherOffset.Quarter;
    public int HeaderEvery = 6;
    public int WildSeed = 1;
    public bool SwapCourses;
    public EdgeKind Edge = EdgeKind.Outer;
    public bool Flip;                              // per curve, not stored
    public double HeightMm = 2500;
    public double MitreBelowDeg = 25;
    public OutputKind Output = OutputKind.Blocks;
    public bool Mortar;
    public double MortarRecess = 10;
    public bool CoursePlans;
    public int CoursePlanCount;                    // 0 = one bond cycle
    public bool Group = true;

    /// <summary>Brick module = (length + head joint) / 2.</summary>
    public double Module => (L + HeadJoint) / 2;
    public double CoursePitch => H + BedJoint;
    /// <summary>Height rounded to whole courses.</summary>
    public int Courses => (int)Math.Round(HeightMm / CoursePitch);
    public double RealHeight => Courses * CoursePitch;
    public double ThicknessMm => IsStretcherOnly(Bond) ? W : Thickness * Module - HeadJoint;
    /// <summary>Two widths plus a head joint make one length.</summary>
    public bool HeadersPossible => Math.Abs(2 * W + HeadJoint - L) <= 0.5;
    public string FormatLabel => $"{FormatName} {BrickFormat.Fmt(L)}×{BrickFormat.Fmt(W)}×{BrickFormat.Fmt(H)}";

    public WallSettings Clone() => (WallSettings)MemberwiseClone();

    /// <summary>Brings the choices into line: a bond the brick allows, a thickness the bond allows, values in range.</summary>
    public void Normalize()
    {
        HeadJoint = Math.Clamp(HeadJoint, 0, 50);
        BedJoint = Math.Clamp(BedJoint, 0, 50);
        MortarRecess = Math.Clamp(MortarRecess, 0, 30);
        CoursePlanCount = Math.Clamp(CoursePlanCount, 0, 50);
        if (!HeadersPossible && !IsStretcherOnly(Bond)) Bond = BondType.Stretcher;
        var allowed = AllowedThickness(Bond);
        if (!allowed.Contains(Thickness)) Thickness = allowed.Contains(2) ? 2 : allowed[0];
        if (HeaderEvery != 4 && HeaderEvery != 8) HeaderEvery = 6;
        if (WildSeed < 1) WildSeed = 1;
    }

    /// <summary>Takes a preset's size and its usual joints.</summary>
    public void ApplyFormat(BrickFormat f)
    {
        FormatName = f.Name;
        L = f.L; W = f.W; H = f.H;
        HeadJoint = f.HeadJoint;
        BedJoint = f.BedJoint;
    }

    // ------------------------------------------------------------ storing ---

    private static IEnumerable<FieldInfo> Stored() => typeof(WallSettings).GetFields().Where(f => f.Name != nameof(Flip));

    /// <summary>Every stored value (defaults included), invariant culture, enums by name.</summary>
    public Dictionary<string, string> ToMap() => Stored().ToDictionary(f => f.Name, f => Convert.ToString(f.GetValue(this), IC)!);

    /// <summary>Reads the keys present; missing keys and values that do not parse keep the current value.</summary>
    public void FromMap(Dictionary<string, string> m)
    {
        foreach (var f in Stored())
        {
            if (!m.TryGetValue(f.Name, out var v)) continue;
            var t = f.FieldType;
            object? x = t == typeof(string) ? (string.IsNullOrEmpty(v) ? null : v)
                : t.IsEnum ? (Enum.TryParse(t, v, true, out var e) && Enum.IsDefined(t, e!) ? e : null)
                : t == typeof(double) ? (double.TryParse(v, NumberStyles.Float, IC, out double d) && double.IsFinite(d) ? d : null)
                : t == typeof(int) ? (int.TryParse(v, NumberStyles.Integer, IC, out int i) ? i : null)
                : bool.TryParse(v, out bool b) ? b : null;
            if (x != null) f.SetValue(this, x);
        }
    }

    // ------------------------------------------------------------- bonds ---

    public static string BondName(BondType b) => b switch
    {
        BondType.Stretcher => "Stretcher bond",
        BondType.RakingStretcher => "Raking stretcher bond",
        BondType.Header => "Header bond",
        BondType.English => "English bond",
        BondType.EnglishCross => "English cross bond",
        BondType.Flemish => "Flemish bond",
        BondType.Monk => "Monk bond",
        BondType.Silesian => "Silesian bond",
        BondType.American => "American bond",
        BondType.Wild => "Wild bond",
        _ => "Stack bond",
    };

    public static string BondDescription(BondType b) => b switch
    {
        BondType.Stretcher => "only long sides, every course shifted by half a brick – half-brick walls and facing leaves.",
        BondType.RakingStretcher => "only long sides, every course shifted by a quarter (Offset Third: a third) – long diagonal joint lines.",
        BondType.Header => "only the ends visible, courses shifted by a quarter brick.",
        BondType.English => "a stretcher course, then a header course; the stretchers line up vertically.",
        BondType.EnglishCross => "like English bond, every second stretcher course shifted by half a brick; repeats after four courses and forms crosses.",
        BondType.Flemish => "header and stretcher alternate in every course, each header in the middle of a stretcher below.",
        BondType.Monk => "two stretchers and a header in every course; the header sits over the joint between two stretchers.",
        BondType.Silesian => "like Flemish bond with three stretchers between the headers.",
        BondType.American => "a header course after several stretcher courses (HeaderCourseEvery: every 4th, 6th or 8th course).",
        BondType.Wild => "headers and stretchers mixed irregularly by rules: never two headers side by side, at most four stretchers in a row.",
        _ => "every brick exactly above the one below – continuous vertical joints, only for facing leaves, not load-bearing.",
    };

    /// <summary>Bonds made of long sides only, one brick width thick.</summary>
    public static bool IsStretcherOnly(BondType b) =>
        b == BondType.Stretcher || b == BondType.RakingStretcher || b == BondType.Stack;

    /// <summary>Thickness codes a bond can be laid in (1..4 = ½, 1, 1½, 2 bricks).</summary>
    public static int[] AllowedThickness(BondType b) =>
        IsStretcherOnly(b) ? new[] { 1 }
        : b == BondType.English || b == BondType.EnglishCross ? new[] { 1, 2, 3, 4 }
        : new[] { 1, 2 };

    /// <summary>Option-list name of a thickness code.</summary>
    public static string ThicknessName(int n) => n switch
    {
        1 => "HalfBrick",
        2 => "OneBrick",
        3 => "OneAndHalfBrick",
        _ => "TwoBrick",
    };
}
