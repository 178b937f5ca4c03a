/*
 * Sizes steel truss members: Utilization rates one catalogue section against one Demand (axial
 * force plus in- and out-of-plane free lengths), using Chi for compression buckling. Rank scores
 * every section of a family by its worst ratio over all demands. A ratio of positive infinity
 * marks a section that fails a slenderness, rod or compression-class check outright.
 */
using System.Collections.Generic;

namespace TrussBuilder.Core;

public sealed class Demand
{
    public int Member;
    public double N;            // kN, negative = compression
    public double LIn, LOut;    // free lengths in/out of plane, m
    public bool Inactive;       // inactive member — axial force taken as zero
}

public sealed class Candidate
{
    public string? Name;
    public double Eta;
    public SteelSection? Steel;
    public double B, H;         // plank (timber)
    public double Weight;
}

public static class SteelDesign
{
    /// <summary>Buckling reduction χ with plateau λ̄ ≤ 0.2 and imperfection factor α, capped at 1.</summary>
    public static double Chi(double lambdaBar, double alpha)
    {
        if (lambdaBar <= 0.2) return 1;
        double k = 0.5 * (1 + alpha * (lambdaBar - 0.2) + lambdaBar * lambdaBar);
        // Max(0, …) keeps the square root real; e.g. λ̄ = 1 and α = 0.34 give k = 1.136 and χ ≈
        // 0.597.
        return System.Math.Min(1, 1 / (k + System.Math.Sqrt(System.Math.Max(0, k * k - lambdaBar * lambdaBar))));
    }

    /// <summary>Utilization of one candidate for one demand.</summary>
    public static double Utilization(SteelSection s, SteelGrade g, Demand d)
    {
        double fy = SteelMat.Fy(g), fu = SteelMat.Fu(g), A = s.P.A;
        // Inactive members are rated at zero force, so only the tension slenderness limit can
        // reject them.
        double N = d.Inactive ? 0 : d.N;
        if (s.Family == SteelFamily.Rod)
        {
            // Rods take no compression; small negatives down to −0.05 kN still count as tension.
            if (N < -0.05) return double.PositiveInfinity;
            double nb = System.Math.Min(A * fy / SteelMat.GammaM0, 0.9 * s.AsThread * fu / SteelMat.GammaM2) / 1000.0;
            return System.Math.Max(0, N) / nb;
        }
        // slenderness limits: tension ≤ 350, compression ≤ 200.
        double ri = d.LIn * 1000 / s.P.IIn, ro = d.LOut * 1000 / s.P.IOut;
        // The larger of the in-plane and out-of-plane slenderness is checked against the limits.
        double L = System.Math.Max(ri, ro);
        if (N >= -0.05)
        {
            if (L > 350) return double.PositiveInfinity;
            return System.Math.Max(0, N) / (A * fy / SteelMat.GammaM0 / 1000.0);
        }
        if (!s.CompressionOk(g) || L > 200) return double.PositiveInfinity;
        // Reference slenderness is 93.9ε, and λ̄ is each axis's slenderness divided by it; the
        // smaller χ of the two axes governs.
        double ls = 93.9 * SteelMat.Eps(g);
        double nb2 = System.Math.Min(Chi(ri / ls, s.AlphaIn), Chi(ro / ls, s.AlphaOut)) * A * fy / SteelMat.GammaM1 / 1000.0;
        return -N / nb2;
    }

    public static List<Candidate> Rank(SteelFamily fam, SteelGrade g, IList<Demand> ds)
    {
        var list = new List<Candidate>();
        foreach (var s in SteelCatalog.Get(fam))
        {
            double eta = 0;
            // Because eta starts at zero, an empty demand list gives every section η = 0.
            foreach (var d in ds) eta = System.Math.Max(eta, Utilization(s, g, d));
            list.Add(new Candidate { Name = s.Name, Eta = eta, Steel = s, Weight = s.MassPerM });
        }
        return list;
    }
}
