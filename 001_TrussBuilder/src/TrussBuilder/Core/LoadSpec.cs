namespace TrussBuilder.Core;

/// <summary>What a load preset means for the design: roof or floor (deflection limit l/250 or l/300),
/// kmod of the full load case (snow short-term 0.9, use load medium-term 0.8) and ψ2 of the
/// variable load for creep (snow 0, residential/office 0.3, EN 1990). Custom loads count as a floor.</summary>
public sealed class LoadSpec
{
    public bool IsRoof;
    public double KmodQ;
    public double Psi2;

    /// <summary>
    /// gk and qk do not affect the result; only the preset decides.
    /// </summary>
    public static LoadSpec Get(LoadPreset p, double gk, double qk) =>
        p is LoadPreset.RoofLight or LoadPreset.RoofHeavy
            ? new LoadSpec { IsRoof = true, KmodQ = 0.9, Psi2 = 0.0 }
            : new LoadSpec { IsRoof = false, KmodQ = 0.8, Psi2 = 0.3 };
}
