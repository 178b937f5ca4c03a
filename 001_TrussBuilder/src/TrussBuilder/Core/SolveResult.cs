namespace TrussBuilder.Core;

/// <summary>Outcome of a structural solve.</summary>
public sealed class SolveResult
{
    /// <summary>
    /// Ok and Error report success or failure of the solve.
    /// </summary>
    public bool Ok;
    public string Error;
    public double[] N;
    public double[] U;
    public bool[] Active;
    public double RAx, RAy, RBy;
}
