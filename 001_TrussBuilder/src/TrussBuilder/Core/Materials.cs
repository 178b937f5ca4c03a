/*
 * Supplies material constants for the design checks. Steel strengths depend only on the grade, and
 * any grade other than S355 gets the S235 values. Timber values come from a fixed grade table,
 * built as a new object on each lookup. Callers combine these strengths with the partial factors
 * defined next to them.
 */
using System;

namespace TrussBuilder.Core;

/// <summary>Structural steel S235/S355 per EN 1993 with the usual partial factors.</summary>
public static class SteelMat
{
    public const double E = 210000;          // MPa
    public const double Density = 7850;      // kg/m³
    public const double GammaM0 = 1.00;      // section resistance
    public const double GammaM1 = 1.10;      // member buckling
    public const double GammaM2 = 1.25;      // net section at bolt holes

    public static double Fy(SteelGrade g) => g == SteelGrade.S355 ? 355 : 235;
    public static double Fu(SteelGrade g) => g == SteelGrade.S355 ? 490 : 360;
    /// <summary>
    /// Slenderness factor sqrt(235/fy): 1.0 for S235 and about 0.81 for S355.
    /// </summary>
    public static double Eps(SteelGrade g) => Math.Sqrt(235.0 / Fy(g));
    public static string Name(SteelGrade g) => g.ToString();
}

/// <summary>Solid and glued-laminated timber grades with EN 1995 design factors.</summary>
public sealed class TimberMat
{
    public string Name;
    public double Fc0k, Ft0k, E0mean, E005, RhoK, RhoMean, BetaC;
    public bool Glulam;

    public const double GammaM = 1.30;
    public const double KmodPermanent = 0.60;
    public const double Kdef = 0.60;

    /// <summary>
    /// Returns a new instance on every call, so mutating the result does not affect later lookups.
    /// Any grade other than C24 or GL28h yields the GL24h values.
    /// </summary>
    public static TimberMat Get(TimberGrade g) => g switch
    {
        TimberGrade.C24 => new() { Name = "C24", Fc0k = 21, Ft0k = 14.5, E0mean = 11000, E005 = 7400, RhoK = 350, RhoMean = 420, BetaC = 0.20, Glulam = false },
        TimberGrade.GL28h => new() { Name = "GL28h", Fc0k = 28, Ft0k = 22.3, E0mean = 12600, E005 = 10500, RhoK = 425, RhoMean = 460, BetaC = 0.10, Glulam = true },
        _ => new() { Name = "GL24h", Fc0k = 24, Ft0k = 19.2, E0mean = 11500, E005 = 9600, RhoK = 385, RhoMean = 420, BetaC = 0.10, Glulam = true }
    };
}
