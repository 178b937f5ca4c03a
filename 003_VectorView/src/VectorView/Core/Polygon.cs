namespace VectorView.Core
{
    /// <summary>One region of the drawing in view coordinates: outer ring and holes, first point not repeated.</summary>
    public sealed class Polygon
    {
        public List<(double x, double y)> Outer = new List<(double x, double y)>();
        public List<List<(double x, double y)>> Holes = new List<List<(double x, double y)>>();
    }
}
