using System.Collections.Generic;

namespace TrussBuilder.Core;

public sealed class DowelJoint
{
    public double D;            // mm
    public int Rows, Cols;      // a₂ rows × a₁ spacings along field
    public double A1, A2, A3, A4;   // EC5 §8.5.1 spacings and distances, mm
    public double CapacityKN;
    public bool Ok;
    public double KserPerDowel;
    public double T1, T2;       // timber thicknesses beside the slots; T2 outer parts (0 if single plate)
    public double PlateT;       // gusset plate thickness

    private const double SlotClearanceC = 2;

    /// <summary>Plate centre offsets ±(T2/2 + (p+2)/2) (only when Plates == 2).</summary>
    public double[] PlateOffsets => Plates != 2
        ? new double[] { 0 }
        : new[] { -(T2 / 2 + (PlateT + SlotClearanceC) / 2), +(T2 / 2 + (PlateT + SlotClearanceC) / 2) };

    public int Count => Rows * Cols;
    public int Plates = 1;       // 1 single plate | 2 plates

    /// <summary>Length of the dowel field along the member: A3 + (Cols−1)A1 + 2d, same for one or two plates.</summary>
    public double FieldLength => A3 + (Cols - 1) * A1 + 2 * D;
}

public static class TimberDesign
{
    public const double SlotClearance = 2;

    /// <summary>Characteristic dowel embedment strength in a member at grain angle α (EC5 §8.5.1):
    /// f_h,0,k=0.082(1−0.01d)ρ_k; k90=1.35+0.015d; f_h,α,k=f_h,0,k/(k90·sin²α+cos²α).</summary>
    public static double FhAlpha(double rhoK, double d, double alphaRad)
    {
        double fh0 = 0.082 * (1 - 0.01 * d) * rhoK;
        double k90 = 1.35 + 0.015 * d;
        double s = System.Math.Sin(alphaRad), c = System.Math.Cos(alphaRad);
        return fh0 / (k90 * s * s + c * c);
    }

    /// <summary>Dowel capacity per shear plane Fv,Rk for a slotted-in steel plate (EC5 §8.2.3).
    /// fh embedment, t1 timber thickness, fu dowel steel fu,k, d dowel Ø.
    /// Fv,Rk = min(a1, a2, a3) where a1=fh·t1·d, a2=fh·t1·d·(√(2+4M/fh·d·t1²)−1),
    /// a3=2.3·√(M·fh·d); M=0.3·fu·d^2.6 (My,Rk, d in mm).</summary>
    public static double FvRkCentralPlate(double fh, double t1, double d, double fu = 360)
    {
        double m = 0.3 * fu * System.Math.Pow(d, 2.6);
        double a1 = fh * t1 * d, a2 = fh * t1 * d * (System.Math.Sqrt(2 + 4 * m / (fh * d * t1 * t1)) - 1), a3 = 2.3 * System.Math.Sqrt(m * fh * d);
        return System.Math.Min(a1, System.Math.Min(a2, a3));
    }

    /// <summary>Dowelled joint design (EC5 §8.5.1.2). Member width b, depth h;
    /// gusset thickness tp sets the slot width (clearance 1 mm/side). Single plate preferred;
    /// two plates tried when a single plate is insufficient and b ≥ 180 mm, the stronger one returned.</summary>
    public static DowelJoint Dowels(TimberMat m, double kmod, double b, double h, double tp,
        double N_kN, double alphaDeg, int maxCols, int plates = 0)
    {
        // Plates 1 or 2 forces that layout; any other value selects automatically.
        if (plates == 1 || plates == 2) return DowelsN(m, kmod, b, h, tp, N_kN, alphaDeg, maxCols, plates);
        var one = DowelsN(m, kmod, b, h, tp, N_kN, alphaDeg, maxCols, 1);
        // Below 180 mm width no second plate is tried, even if one plate fails.
        if (one.Ok || b < 180) return one;
        var two = DowelsN(m, kmod, b, h, tp, N_kN, alphaDeg, maxCols, 2);
        // If neither layout passes, the one with the higher capacity is returned.
        return two.Ok || two.CapacityKN > one.CapacityKN ? two : one;
    }

    static DowelJoint DowelsN(TimberMat m, double kmod, double b, double h, double tp,
        double N_kN, double alphaDeg, int maxCols, int plates)
    {
        double alphaRad = alphaDeg * System.Math.PI / 180;   // grain axial (0) → chord (90) per angled node
        double plateClear = tp + SlotClearance;   // slot width per plate ~ plate + 1 mm per side
        double t1, t2 = 0;
        if (plates == 2)
        {
            // Example: b = 200, tp = 8 → slot 10 mm, t1 = t2 = (200 − 20) / 3 = 60 mm.
            t1 = (b - 2 * plateClear) / 3;   // central reduced so stack fits
            t2 = t1;
        }
        else
            t1 = (b - plateClear) / 2;
        DowelJoint? best = null, smallest = null;
        // dowel steel fu,k = 360 N/mm².
        const double dowelFu = 360;
        foreach (var d in DowelDiameters)
        {
            // A diameter is skipped when the side timber is thinner than 2.5d.
            if (t1 < 2.5 * d) continue;
            // Spacing along the field grows with |cos α|: 5d at α = 0, 3d at 90°.
            double a1 = (3 + 2 * System.Math.Abs(System.Math.Cos(alphaRad))) * d;
            double a2 = 3 * d, a3 = System.Math.Max(7 * d, 80), a4 = System.Math.Max((2 + 2 * System.Math.Sin(alphaRad)) * d, 3 * d);
            // member depth must hold both edge distances a4
            double hMin = 2 * a4;
            if (h < hMin) continue;
            // Example: h = 200, d = 12, α = 0 → a4 = 36, floor(128 / 36) + 1 = 4 rows. The 1e-9
            // keeps exact fits from rounding down.
            int maxRows = (int)System.Math.Floor((h - 2 * a4) / a2 + 1e-9) + 1;
            // Clamped to 1–10 rows.
            maxRows = System.Math.Max(1, System.Math.Min(maxRows, 10));
            double fh1 = FhAlpha(m.RhoK, d, alphaRad);   // embedment strength at grain angle
            double fvDowel;
            if (plates == 2)
            {
                // 108 = 0.3 × 360, the same yield moment as inside FvRkCentralPlate.
                double mK = 108 * System.Math.Pow(d, 2.6);
                double fvCentral = FvRkCentralPlate(fh1, t1, d, dowelFu);
                double a1Out = 1.15 * System.Math.Sqrt(2 * mK * fh1 * d);
                double fvOuter = System.Math.Min(0.5 * fh1 * t2 * d, a1Out);   // sym: 0.5·fh·t2·d ≤ 1.15·√(2·Mk·fh·d)
                // Each dowel crosses two central and two outer shear planes.
                fvDowel = 2 * fvCentral + 2 * fvOuter;   // central(2) + outer(2), per dowel Fv,Rk
            }
            else
                fvDowel = 2 * FvRkCentralPlate(fh1, t1, d, dowelFu);   // 2 shear planes; Fv,Rk is per dowel per EC5 §8.2.3
            double fvd = kmod * fvDowel / TimberMat.GammaM;
            double kser = 2 * plates * 2 * System.Math.Pow(m.RhoMean, 1.5) * d / 23;
            DowelJoint? rowBest = null;
            for (int c = 1; c <= maxCols; c++)
            {
                // Effective count along the grain. Example: c = 3, a1 = 5d → min(3, 2.69 × 0.788)
                // ≈ 2.12.
                double nef = System.Math.Min(c, System.Math.Pow(c, 0.9) * System.Math.Pow(a1 / (13 * d), 0.25));
                // Rows count fully; fvd is in N, so /1000 gives kN.
                double cap = maxRows * nef * fvd / 1000.0;
                rowBest = new DowelJoint { D = d, Rows = maxRows, Cols = c, A1 = a1, A2 = a2, A3 = a3, A4 = a4, CapacityKN = cap, Ok = cap >= System.Math.Abs(N_kN), KserPerDowel = kser, Plates = plates, T1 = t1, T2 = t2, PlateT = tp };
                // Stops at the first column count that carries |N|, so the fewest columns win.
                if (rowBest.Ok) break;
            }
            if (rowBest is null) continue;
            // Among passing diameters the shortest field wins; on a tie the earlier, smaller
            // diameter stays.
            if (rowBest.Ok) { if (best is null || rowBest.FieldLength < best.FieldLength - 1e-6) best = rowBest; }
            else if (smallest is null || rowBest.CapacityKN > smallest.CapacityKN) smallest = rowBest;
        }
        // Reached only when every diameter is skipped; CapacityKN stays 0 and Ok is false.
        return best ?? smallest ?? new DowelJoint { D = 12, Rows = 1, Cols = 1, A1 = 60, A2 = 36, A3 = 84, A4 = 36, T1 = t1, T2 = t2, PlateT = tp, Ok = false, Plates = plates };
    }

    public static double NetWidth(double b, double tp, int plates)
        => System.Math.Max(10, b - System.Math.Max(1, plates) * (tp + SlotClearance));   // net width for the active plates (at least one slot)

    /// <summary>Timber member utilization: net-area tension, buckling and net-area compression,
    /// slenderness limits 250 (tension) and 150 (compression).</summary>
    public static double MemberUtil(TimberMat m, double kmod, double b, double h, Demand d, double aNet)
    {
        double A = b * h, N = d.Inactive ? 0 : d.N;
        double fc = kmod * m.Fc0k / TimberMat.GammaM, ft = kmod * m.Ft0k / TimberMat.GammaM;
        double lamIn = d.LIn * 1000 / (h / System.Math.Sqrt(12));    // in-plane, about the depth
        double lamOut = d.LOut * 1000 / (b / System.Math.Sqrt(12));  // out-of-plane, about the width
        double lam = System.Math.Max(lamIn, lamOut);
        if (N >= 0)
        {
            if (lam > 250) return double.PositiveInfinity;
            // Tension uses the net area; aNet must be positive.
            return N * 1000 / aNet / ft;
        }
        if (lam > 150) return double.PositiveInfinity;
        double kc = Kc(m, lam);
        // Compression takes the worse of buckling on the gross area and crushing on the net area.
        return System.Math.Max(-N * 1000 / A / (kc * fc), -N * 1000 / aNet / fc);
    }

    /// <summary>EC5 §6.3.2 buckling factor kc: λ_rel=(λ/π)·√(fc0k/E0.05),
    /// β_c from the material, kc=1/(k+√(k²−λ_rel²)), 1.0 for λ_rel ≤ 0.3.</summary>
    public static double Kc(TimberMat m, double lambda)
    {
        double lr = lambda / System.Math.PI * System.Math.Sqrt(m.Fc0k / m.E005);
        if (lr <= 0.3) return 1;
        double k = 0.5 * (1 + m.BetaC * (lr - 0.3) + lr * lr);
        return 1 / (k + System.Math.Sqrt(System.Math.Max(0, k * k - lr * lr)));
    }

    /// <summary>Width ladder per grade.</summary>
    public static double[] Widths(TimberGrade g) => g != TimberGrade.C24
        ? new double[] { 100, 120, 140, 160, 180, 200, 220, 240, 260, 280 }
        : new double[] { 100, 120, 140, 160, 180, 200, 240 };

    /// <summary>Depth ladder: C24 80–280 mm; other grades 80–2000 mm in 40 mm steps.</summary>
    public static double[] Heights(TimberGrade g)
    {
        if (g == TimberGrade.C24) return new double[] { 80, 100, 120, 140, 160, 180, 200, 220, 240, 260, 280 };
        var h = new List<double>();
        // 80 to 2000 in 40 mm steps gives 49 depths.
        for (double x = 80; x <= 2000; x += 40) h.Add(x);
        return h.ToArray();
    }

    public static readonly double[] DowelDiameters = { 12, 16, 20, 24 };
}
