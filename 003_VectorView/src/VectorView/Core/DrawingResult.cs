namespace VectorView.Core
{
    /// <summary>The drawing in view coordinates (model units, before the true-length scale).</summary>
    public sealed class DrawingResult
    {
        /// <summary>Visible regions, one per patch piece; pairwise disjoint.</summary>
        public List<Polygon> Faces = new List<Polygon>();
        /// <summary>Shadow regions, each inside the visible regions (hidden patches included).</summary>
        public List<Polygon> Shadows = new List<Polygon>();
        /// <summary>Visible parts of the curves, open polylines.</summary>
        public List<List<(double x, double y)>> Lines = new List<List<(double x, double y)>>();
        public bool Cancelled;
        public double Seconds;

        /// <summary>Bounding box of every emitted point; zeros when the drawing is empty.</summary>
        public void Bounds(out double minX, out double minY, out double maxX, out double maxY)
        {
            minX = minY = double.MaxValue;
            maxX = maxY = double.MinValue;
            var rings = Faces.Concat(Shadows).SelectMany(p => p.Holes.Prepend(p.Outer)).Concat(Lines);
            foreach (var (x, y) in rings.SelectMany(r => r))
            {
                minX = Math.Min(minX, x); minY = Math.Min(minY, y);
                maxX = Math.Max(maxX, x); maxY = Math.Max(maxY, y);
            }
            if (minX > maxX) minX = minY = maxX = maxY = 0;
        }
    }
}
