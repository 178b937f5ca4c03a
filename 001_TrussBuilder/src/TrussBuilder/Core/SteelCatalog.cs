/*
 * Holds steel section records and a catalog that builds them per family from the dimension tables
 * below. Build yields sections lazily, Finish computes properties through SectionShape.Props, and
 * Get sorts the result by mass, then depth, and caches it under a lock. Find looks up a name
 * across all families, and ShapeWithGap rebuilds a double-angle shape with another gap.
 * CompressionOk applies c/t limits scaled by SteelMat.Eps.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace TrussBuilder.Core;

public enum SteelFamily
{
    HEA, HEB, IPE, SHS, RHS, CHS, DoubleAngle, Rod
}

public sealed class SteelSection
{
    public string Name = null!;
    public SteelFamily Family;
    public double H, B, Tw, Tf, R, T, D;   // mm
    public double AsThread;                // mm² Spannungsquerschnitt Gewinde
    public SectionShape Shape;
    public SectionProps P;            // mm², mm⁴
    public double AlphaIn, AlphaOut;  // Imperfektionsbeiwerte

    /// <summary>
    /// The area in mm² becomes m² through 1e-6 before it is multiplied by Density.
    /// </summary>
    public double MassPerM => P.A * 1e-6 * SteelMat.Density;     // kg/m
    /// <summary>Querschnittshöhe in der Tragebene [mm].</summary>
    public double DepthInPlane => Shape.Depth;
    /// <summary>Querschnittsbreite quer zur Tragebene [mm].</summary>
    public double WidthOutOfPlane => Shape.Width;
    public bool IsHollow => Family is SteelFamily.SHS or SteelFamily.RHS or SteelFamily.CHS;
    public bool IsI => Family is SteelFamily.HEA or SteelFamily.HEB or SteelFamily.IPE;

    /// <summary>EN 1993-1-1 Grenz-c/t für reine Druckbeanspruchung.</summary>
    public bool CompressionOk(SteelGrade g)
    {
        double e = SteelMat.Eps(g);
        switch (Family)
        {
            case SteelFamily.HEA or SteelFamily.HEB or SteelFamily.IPE:
                // dw is the straight web depth and cf the flange outstand; for HEA 200, dw = 190 −
                // 20 − 36 = 134 and 134 / 6.5 ≈ 20.6, while cf = (200 − 6.5 − 36) / 2 = 78.75 and
                // 78.75 / 10 ≈ 7.9.
                double dw = H - 2 * Tf - 2 * R, cf = (B - Tw - 2 * R) / 2;
                return dw / Tw <= 42 * e && cf / Tf <= 14 * e;
            case SteelFamily.SHS or SteelFamily.RHS:
                // The flat width is taken as the larger outer side minus 3T.
                return (Math.Max(H, B) - 3 * T) / T <= 42 * e;
            case SteelFamily.CHS:
                // For example, CHS 168.3x5 has D/T = 33.7, compared with 90ε².
                return D / T <= 90 * e * e;
            case SteelFamily.DoubleAngle:
                return B / T <= 15 * e;
            default:
                // Rods and any other family fail, so they never pass as compression members.
                return false;
        }
    }

    public override string ToString() => Name;
}

/// <summary>Profilkatalog je Typ (Maße in mm).</summary>
public static class SteelCatalog
{
    /// <summary>
    /// This gap is built into catalog double-angle shapes; ShapeWithGap recomputes the shape for
    /// other gaps.
    /// </summary>
    public const double DefaultGap = 10.0;

    /// <summary>
    /// Get returns the same cached list instance on each call, so sections from one family can be
    /// compared by reference, and changing the list changes it for every caller.
    /// </summary>
    static readonly Dictionary<SteelFamily, List<SteelSection>> cache = new Dictionary<SteelFamily, List<SteelSection>>();
    static readonly object lk = new object();

    // h, b, tw, tf, r [mm]
    static readonly double[,] HEA = {
        { 96,100,5,8,12},{114,120,5,8,12},{133,140,5.5,8.5,12},{152,160,6,9,15},{171,180,6,9.5,15},
        {190,200,6.5,10,18},{210,220,7,11,18},{230,240,7.5,12,21},{250,260,7.5,12.5,24},{270,280,8,13,24},
        {290,300,8.5,14,27},{310,300,9,15.5,27},{330,300,9.5,16.5,27},{350,300,10,17.5,27},{390,300,11,19,27},
        {440,300,11.5,21,27},{490,300,12,23,27},{540,300,12.5,24,27},{590,300,13,25,27}};
    /// <summary>
    /// Designations for the HEA rows, matched by index, because the first column holds the real
    /// height rather than the name.
    /// </summary>
    static readonly int[] HEAn = {100,120,140,160,180,200,220,240,260,280,300,320,340,360,400,450,500,550,600};
    static readonly double[,] HEB = {
        {100,100,6,10,12},{120,120,6.5,11,12},{140,140,7,12,12},{160,160,8,13,15},{180,180,8.5,14,15},
        {200,200,9,15,18},{220,220,9.5,16,18},{240,240,10,17,21},{260,260,10,17.5,24},{280,280,10.5,18,24},
        {300,300,11,19,27},{320,300,11.5,20.5,27},{340,300,12,21.5,27},{360,300,12.5,22.5,27},{400,300,13.5,24,27},
        {450,300,14,26,27},{500,300,14.5,28,27},{550,300,15,29,27},{600,300,15.5,30,27}};
    static readonly double[,] IPE = {
        {80,46,3.8,5.2,5},{100,55,4.1,5.7,7},{120,64,4.4,6.3,7},{140,73,4.7,6.9,7},{160,82,5,7.4,9},
        {180,91,5.3,8,9},{200,100,5.6,8.5,12},{220,110,5.9,9.2,12},{240,120,6.2,9.8,15},{270,135,6.6,10.2,15},
        {300,150,7.1,10.7,15},{330,160,7.5,11.5,18},{360,170,8,12.7,18},{400,180,8.6,13.5,21},
        {450,190,9.4,14.6,21},{500,200,10.2,16,21},{550,210,11.1,17.2,24},{600,220,12,19,24}};
    // b, t [mm]
    static readonly Tuple<double, double[]>[] SHS = {
        T(40,3,4), T(50,3,4,5), T(60,3,4,5), T(70,4,5), T(80,4,5,6.3), T(90,4,5,6.3),
        T(100,4,5,6.3,8,10), T(120,5,6.3,8,10), T(140,5,6.3,8,10), T(150,5,6.3,8,10),
        T(160,6.3,8,10,12.5), T(180,6.3,8,10,12.5), T(200,6.3,8,10,12.5,16), T(220,8,10,12.5),
        T(250,8,10,12.5,16), T(260,8,10,12.5), T(300,10,12.5,16), T(350,12.5,16), T(400,12.5,16) };
    /// <summary>
    /// Each entry is height, width, then the available wall thicknesses.
    /// </summary>
    static readonly Tuple<double, double, double[]>[] RHS = {
        T2(80,40,3,4),T2(100,50,4,5),T2(100,60,4,5),T2(120,60,4,5,6.3),T2(120,80,5,6.3),
        T2(140,80,5,6.3,8),T2(150,100,5,6.3,8),T2(160,80,5,6.3,8),T2(180,100,6.3,8,10),
        T2(200,100,6.3,8,10),T2(200,120,6.3,8,10),T2(250,150,8,10,12.5),T2(300,200,8,10,12.5),
        T2(400,200,10,12.5,16) };
    /// <summary>
    /// Each entry is an outer diameter followed by its wall thicknesses; each pair becomes one
    /// section.
    /// </summary>
    static readonly Tuple<double, double[]>[] CHS = {
        T(42.4,3.2,4),T(48.3,3.2,4,5),T(60.3,3.2,4,5),T(76.1,3.2,4,5),T(88.9,4,5,6.3),
        T(101.6,4,5,6.3),T(114.3,4,5,6.3),T(139.7,5,6.3,8),T(168.3,5,6.3,8,10),T(193.7,6.3,8,10),
        T(219.1,6.3,8,10,12.5),T(244.5,8,10,12.5),T(273,8,10,12.5),T(323.9,8,10,12.5),
        T(355.6,10,12.5,16),T(406.4,10,12.5,16) };
    /// <summary>
    /// Each row is leg, thickness and root radius, as read in Build.
    /// </summary>
    static readonly double[,] ANG = {
        {40,4,6},{50,5,7},{50,6,7},{60,6,8},{60,8,8},{70,7,9},{80,8,10},{80,10,10},{90,9,11},
        {100,10,12},{100,12,12},{120,12,13},{120,15,13},{150,15,16},{160,15,17},{180,18,18},{200,20,18},
        {200,24,18}};
    /// <summary>
    /// Each row is nominal diameter and thread stress area in mm².
    /// </summary>
    static readonly double[,] ROD = {
        {12, 84.3},{16,157},{20,245},{24,353},{27,459},{30,561},{36,817},{42,1121},{48,1473},{56,2030},{64,2676}};

    /// <summary>
    /// Up to one decimal in invariant culture, so 100 gives "100", 6.3 gives "6.3" and 42.4 gives
    /// "42.4", whatever the UI locale.
    /// </summary>
    static string N(double v) => v.ToString("0.#", CultureInfo.InvariantCulture);
    static Tuple<double, double[]> T(double a, params double[] t) => Tuple.Create(a, t);
    static Tuple<double, double, double[]> T2(double a, double b, params double[] t) => Tuple.Create(a, b, t);

    public static List<SteelSection> Get(SteelFamily f)
    {
        lock (lk)
        {
            if (cache.TryGetValue(f, out var l)) return l;
            // Sorting by mass makes index order mean "next heavier", which the sizing code relies
            // on through catalog[0] and Skip.
            l = Build(f).OrderBy(s => s.MassPerM).ThenBy(s => s.DepthInPlane).ToList();
            cache[f] = l; return l;
        }
    }

    /// <summary>Profil nach Name in allen Reihen suchen (z. B. für Stabgruppen-Vorbelegung).</summary>
    public static SteelSection? Find(string name)
    {
        // Families are searched in enum order and the first case-insensitive match wins; the first
        // call builds every family.
        if (string.IsNullOrEmpty(name)) return null;
        foreach (SteelFamily f in Enum.GetValues(typeof(SteelFamily)))
            foreach (var s in Get(f))
                if (string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase)) return s;
        return null;
    }

    /// <summary>
    /// This is an iterator, so sections are created only when Get enumerates them.
    /// </summary>
    static IEnumerable<SteelSection> Build(SteelFamily f)
    {
        switch (f)
        {
            case SteelFamily.HEA:
                for (int i = 0; i < HEAn.Length; i++) yield return MakeI("HEA " + HEAn[i], f, HEA, i);
                break;
            case SteelFamily.HEB:
                for (int i = 0; i < HEB.GetLength(0); i++) yield return MakeI("HEB " + N(HEB[i, 0]), f, HEB, i);
                break;
            case SteelFamily.IPE:
                for (int i = 0; i < IPE.GetLength(0); i++) yield return MakeI("IPE " + N(IPE[i, 0]), f, IPE, i);
                break;
            case SteelFamily.SHS:
                // Each size yields one section per listed thickness.
                foreach (var e in SHS) foreach (var t in e.Item2)
                    yield return Finish(new SteelSection { Name = "SHS " + N(e.Item1) + "x" + N(t), Family = f,
                        H = e.Item1, B = e.Item1, T = t, Shape = SectionShape.RectTube(e.Item1, e.Item1, t), AlphaIn = 0.21, AlphaOut = 0.21 });
                break;
            case SteelFamily.RHS:
                foreach (var e in RHS) foreach (var t in e.Item3)
                    yield return Finish(new SteelSection { Name = "RHS " + N(e.Item1) + "x" + N(e.Item2) + "x" + N(t), Family = f,
                        H = e.Item1, B = e.Item2, T = t, Shape = SectionShape.RectTube(e.Item2, e.Item1, t), AlphaIn = 0.21, AlphaOut = 0.21 });
                break;
            case SteelFamily.CHS:
                foreach (var e in CHS) foreach (var t in e.Item2)
                    yield return Finish(new SteelSection { Name = "CHS " + N(e.Item1) + "x" + N(t), Family = f,
                        D = e.Item1, H = e.Item1, B = e.Item1, T = t, Shape = SectionShape.CircTube(e.Item1, t), AlphaIn = 0.21, AlphaOut = 0.21 });
                break;
            case SteelFamily.DoubleAngle:
                for (int i = 0; i < ANG.GetLength(0); i++)
                {
                    double leg = ANG[i, 0], th = ANG[i, 1], rad = ANG[i, 2];
                    yield return Finish(new SteelSection { Name = "2L " + N(leg) + "x" + N(th), Family = f,
                        B = leg, H = leg, T = th, R = rad, Shape = SectionShape.DoubleAngle(leg, th, rad, DefaultGap), AlphaIn = 0.34, AlphaOut = 0.34 });
                }
                break;
            case SteelFamily.Rod:
                for (int i = 0; i < ROD.GetLength(0); i++)
                {
                    double d = ROD[i, 0];
                    // Rods carry AsThread, which the SpaceDesigner rod capacity check uses.
                    yield return Finish(new SteelSection { Name = "M" + N(d), Family = f,
                        D = d, H = d, B = d, AsThread = ROD[i, 1], Shape = SectionShape.SolidCircle(d), AlphaIn = 0.49, AlphaOut = 0.49 });
                }
                break;
        }
    }

    static SteelSection MakeI(string name, SteelFamily f, double[,] t, int i)
    {
        double h = t[i, 0], b = t[i, 1], tw = t[i, 2], tf = t[i, 3], r = t[i, 4];
        var s = new SteelSection { Name = name, Family = f, H = h, B = b, Tw = tw, Tf = tf, R = r,
            Shape = SectionShape.ISection(h, b, tw, tf, r) };
        // Knicklinien je nach Verhältnis h/b
        if (h / b > 1.2) { s.AlphaIn = 0.21; s.AlphaOut = 0.34; } else { s.AlphaIn = 0.34; s.AlphaOut = 0.49; }
        return Finish(s);
    }

    /// <summary>
    /// Properties must be set before Get sorts, because MassPerM reads P.A.
    /// </summary>
    static SteelSection Finish(SteelSection s) { s.P = s.Shape.Props(); return s; }

    /// <summary>Wenn der Spalt im Projekt anders ist als der Katalog-Standard, Querschnitt mit neuem Spalt berechnen.</summary>
    public static SectionShape ShapeWithGap(SteelSection s, double gap)
    {
        // Other families have no gap, so their stored shape is returned unchanged.
        if (s.Family != SteelFamily.DoubleAngle) return s.Shape;
        return SectionShape.DoubleAngle(s.B, s.T, s.R, gap);
    }
}
