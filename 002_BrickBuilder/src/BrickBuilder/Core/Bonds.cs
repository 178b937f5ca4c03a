/*
 * Builds the course layouts for each bond type, expressed as joint patterns in units where a whole
 * length is 4 and a half is 2. Get picks a builder from the wall settings and passes the wall
 * thickness to it. Most builders use the thickness to choose the band layout, while English, whose
 * thicker walls use several bands per course, and American, which also takes a header interval,
 * branch on it more. Each BondDef lists one cycle of courses, and each CourseDef carries one
 * through pattern and one butt pattern per band, with flags such as Tied, Stack, Wild and
 * StartOnly. WildSequence separately produces a seeded run of whole and half lengths.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrickBuilder.Core;

/// <summary>
/// Joint positions along a course: a start, an optional prefix of
/// lengths, then a repeating period.
/// </summary>
public sealed class Pattern
{
    public double Start;
    /// <summary>
    /// Read as joints at Start, then at each running sum of Prefix, then stepping by Period
    /// repeatedly; for example, P(0, {3}, 2) gives 0, 3, 5, 7 and so on.
    /// </summary>
    public double[] Prefix, Period;
    public Pattern(double start, double[]? prefix, double[] period)
    { Start = start; Prefix = prefix ?? Array.Empty<double>(); Period = period; }

    public static Pattern P(double start, double[]? prefix, params double[] period)
        => new Pattern(start, prefix, period);
}

public sealed class CourseDef
{
    public string Name;
    public int[] Bands;
    public Pattern[] Through;     // one per band
    /// <summary>Defaults to <see cref="Through"/> when not given.</summary>
    public Pattern[] Butt;
    /// <summary>
    /// Set to true on stretcher-type courses and false on header courses in English bonds and true
    /// for Stack; left null by every other bond.
    /// </summary>
    public bool? Role;
    public CourseDef(string name, int[] bands, Pattern[] through, Pattern[]? butt, bool? role)
    { Name = name; Bands = bands; Through = through; Butt = butt ?? through; Role = role; }
}

public sealed class BondDef
{
    /// <summary>One full cycle of courses (or, for Stack, one course).</summary>
    public CourseDef[] States;
    public bool Tied;
    public bool StartOnly;
    public bool Wild;
    public bool Stack;
    public double TargetOverlapQ = 1.0;
    public BondDef() { }
}

public static class Bonds
{
    private static readonly double[] None = Array.Empty<double>();

    /// <summary>
    /// Stretcher bond: a single course with half offset, or a raking offset
    /// stepping over 3 or 4 courses.
    /// </summary>
    private static BondDef Stretcher(StretcherOffset off)
    {
        if (off == StretcherOffset.Half)
        {
            var d = new BondDef();
            { d.TargetOverlapQ = 2.0; d.States = new[] {
                new CourseDef("Stretcher course", new[] { 1 },
                    new[] { Pattern.P(0, None, 4.0) },
                    new[] { Pattern.P(2, None, 4.0) }, null) }; }
            return d;
        }
        int n = off == StretcherOffset.Third ? 3 : 4;
        double step = 4.0 / n;
        var states = new List<CourseDef>();
        for (int j = 0; j < n; j++)
        {
            // Each course steps the start by 4/n, shifted down by 4 so it sits at or below zero.
            // For a third offset, step = 4/3 gives starts -4, -2.667 and -1.333; for a quarter,
            // they are -4, -3, -2 and -1.
            var p = Pattern.P((j * step) % 4 - 4, None, 4.0);
            states.Add(new CourseDef("Stretcher course " + (j + 1), new[] { 1 }, new[] { p }, new[] { p }, null));
        }
        // TargetOverlapQ equals the step, so a quarter rake asks for an overlap of 1 unit.
        return new BondDef { States = states.ToArray(), StartOnly = true, TargetOverlapQ = step };
    }

    private static BondDef Header(int n)
    {
        var b = new BondDef();
        b.States = new[] {
            new CourseDef("Header course", new[] { n == 1 ? 1 : 2 },
                new[] { Pattern.P(0, new[] { 3.0 }, 2.0) },
                new[] { Pattern.P(0, None, 2.0) }, null) };
        return b;
    }

    private static BondDef English(int n, bool cross)
    {
        var s1 = Pattern.P(0, new[] { 3.0 }, 4.0);
        var s2 = Pattern.P(0, new[] { 3.0, 2.0 }, 4.0);
        var h = Pattern.P(0, None, 2.0);
        var hw = Pattern.P(0, new[] { 3.0 }, 2.0);
        var pat = Pattern.P(0, None, 4.0);
        CourseDef st1, st2, hd;
        switch (n)
        {
            case 1:
                st1 = new CourseDef("Stretcher course", new[] { 1 }, new[] { s1 }, null, true);
                st2 = new CourseDef("Stretcher course (shifted)", new[] { 1 }, new[] { s2 }, null, true);
                hd = new CourseDef("Header course", new[] { 1 }, new[] { h }, null, false);
                break;
            case 2:
                st1 = new CourseDef("Stretcher course", new[] { 2 }, new[] { s1 }, null, true);
                st2 = new CourseDef("Stretcher course (shifted)", new[] { 2 }, new[] { s2 }, null, true);
                hd = new CourseDef("Header course", new[] { 2 }, new[] { h }, null, false);
                break;
            case 3:
                // Three-band walls put the stretchers on band 1 with a header-width pattern on
                // band 2, and the header course lists the bands in the reverse order.
                st1 = new CourseDef("Stretcher course", new[] { 1, 2 }, new[] { s1, hw }, null, true);
                st2 = new CourseDef("Stretcher course (shifted)", new[] { 1, 2 }, new[] { s2, hw }, null, true);
                hd = new CourseDef("Header course", new[] { 2, 1 }, new[] { h, pat }, null, false);
                break;
            default:
                st1 = new CourseDef("Stretcher course", new[] { 1, 2, 1 }, new[] { s1, hw, s1 }, null, true);
                st2 = new CourseDef("Stretcher course (shifted)", new[] { 1, 2, 1 }, new[] { s2, hw, s2 }, null, true);
                hd = new CourseDef("Header course", new[] { 2, 2 }, new[] { h, h }, null, false);
                break;
        }
        var b = new BondDef { Tied = true };
        // The cross variant alternates the plain and shifted stretcher courses between header
        // courses, making a four-course cycle instead of two.
        b.States = cross ? new[] { st1, hd, st2, hd } : new[] { st1, hd };
        return b;
    }

    private static BondDef Flemish(int n)
    {
        return HeaderBetween(n, new[] { 4.0, 2.0 }, "Flemish course");
    }

    private static BondDef HeaderBetween(int n, double[] period, string name)
    {
        // A single-band wall starts its butt pattern at 2 with a 1-unit prefix; thicker walls use
        // band 2 and move the prefix onto the through pattern instead.
        var st = n == 1
            ? new CourseDef(name, new[] { 1 }, new[] { Pattern.P(0, None, period) },
                new[] { Pattern.P(2, new[] { 1.0 }, period) }, null)
            : new CourseDef(name, new[] { 2 }, new[] { Pattern.P(0, new[] { 2.0, 1.0 }, period) },
                new[] { Pattern.P(0, None, period) }, null);
        return new BondDef { States = new[] { st } };
    }

    private static BondDef Monk(int n)
    {
        var p = new[] { 4.0, 4.0, 2.0 };
        // The through pattern starts at -1, so its first joint falls one unit before the course
        // start.
        var st = new CourseDef("Monk course", new[] { n == 1 ? 1 : 2 },
            new[] { Pattern.P(-1, None, p) }, new[] { Pattern.P(0, None, p) }, null);
        return new BondDef { States = new[] { st } };
    }

    private static BondDef American(int n, int every)
    {
        // Gives one header course followed by every - 1 stretcher courses; an interval of 1
        // produces a cycle with the header course alone.
        int h = n == 1 ? 1 : 2, s = every - 1;
        var states = new List<CourseDef>();
        states.Add(new CourseDef("Header course", new[] { h },
            new[] { Pattern.P(0, new[] { 3.0 }, 2.0) }, new[] { Pattern.P(-1, None, 2.0) }, null));
        for (int j = 0; j < s; j++)
            states.Add(new CourseDef("Stretcher course", new[] { h },
                new[] { Pattern.P(0, None, 4.0) }, new[] { Pattern.P(2, None, 4.0) }, null));
        return new BondDef { States = states.ToArray() };
    }

    private static BondDef Stack()
    {
        return new BondDef
        {
            States = new[] {
                new CourseDef("Stack course", new[] { 1 },
                    new[] { Pattern.P(0, None, 4.0) }, new[] { Pattern.P(2, None, 4.0) }, true) },
            Tied = true,
            Stack = true,
            TargetOverlapQ = 0,
        };
    }

    public static BondDef Get(WallSettings s)
    {
        int n = s.Thickness;
        switch (s.Bond)
        {
            case BondType.Stretcher: return Stretcher(StretcherOffset.Half);
            // A half offset would give an ordinary non-raking course, so raking with a half offset
            // is mapped to a quarter.
            case BondType.RakingStretcher: return Stretcher(s.Offset == StretcherOffset.Half ? StretcherOffset.Quarter : s.Offset);
            case BondType.Silesian: return HeaderBetween(n, new[] { 4.0, 4.0, 4.0, 2.0 }, "Silesian course");
            case BondType.American: return American(n, s.HeaderEvery);
            // Uses the Flemish whole-and-half period, and the only difference is the Wild flag set
            // on the result.
            case BondType.Wild: { var b = HeaderBetween(n, new[] { 4.0, 2.0 }, "Wild course"); b.Wild = true; return b; }
            case BondType.Stack: return Stack();
            case BondType.Header: return Header(n);
            case BondType.English: return English(n, false);
            case BondType.EnglishCross: return English(n, true);
            case BondType.Flemish: return Flemish(n);
            case BondType.Monk: return Monk(n);
            default: throw new ArgumentException("Unknown bond");
        }
    }

    private static double[] A(params double[] x) => x;

    /// <summary>
    /// Deterministic pseudo-random sequence of whole (4) and half (2) lengths:
    /// it starts whole, never has two halves in a row and at most four wholes in a row.
    /// </summary>
    public static double[] WildSequence(int seed, int count)
    {
        // Seeding makes the output repeatable for a given seed, and a count of 0 returns an empty
        // array.
        var r = new Random(seed);
        var seq = new List<double>(count);
        int run = 0; bool first = true;
        while (seq.Count < count)
        {
            // first is true at the start and after every half, which forces a whole there, so two
            // halves never meet. Once run reaches 4 wholes a half is forced. Otherwise a half
            // comes with chance 0.25 after at most one whole and 0.45 after more.
            bool half = first ? false
                : run >= 4 ? true
                : r.NextDouble() < (run <= 1 ? 0.25 : 0.45);
            seq.Add(half ? 2.0 : 4.0);
            if (half) { run = 0; first = true; } else { run++; first = false; }
        }
        return seq.ToArray();
    }
}
