namespace VectorView.Core
{
    /// <summary>True-length scale of a parallel view.</summary>
    public static class Scale
    {
        /// <summary>
        /// sqrt(1.5) = 1.2247 for an exact isometric direction (every world axis shown at sqrt(2/3)),
        /// exactly 1.0 for any other direction.
        /// </summary>
        public static double TrueLengthFactor(V3 camDir)
        {
            double l = camDir.Length, c = 1 / Math.Sqrt(3);
            if (l < 1e-12) return 1.0;
            bool iso = Math.Abs(Math.Abs(camDir.X / l) - c) < 1e-6
                    && Math.Abs(Math.Abs(camDir.Y / l) - c) < 1e-6
                    && Math.Abs(Math.Abs(camDir.Z / l) - c) < 1e-6;
            return iso ? Math.Sqrt(1.5) : 1.0;
        }
    }
}
