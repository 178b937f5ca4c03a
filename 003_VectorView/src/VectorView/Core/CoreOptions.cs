namespace VectorView.Core
{
    /// <summary>Settings of one engine run.</summary>
    public sealed class CoreOptions
    {
        /// <summary>Model tolerance: depth epsilon, polygon precision, smallest region kept.</summary>
        public double Tolerance { get; set; } = 0.001;

        /// <summary>Also compute the visible parts of the curves.</summary>
        public bool Lines { get; set; }

        /// <summary>Patches that receive shadows and hide what lies behind them, but are not drawn (the ground plate).</summary>
        public HashSet<int> HiddenPatches { get; set; } = new HashSet<int>();
    }
}
