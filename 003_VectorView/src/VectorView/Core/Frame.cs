using Clipper2Lib;

namespace VectorView.Core
{
    /// <summary>
    /// The view frame: unit axes, a reference point in the middle of the model, and the integer grid of the
    /// polygon work (K units per model unit; every vertex is rounded once, so shared edges stay identical).
    /// </summary>
    internal sealed class Frame
    {
        public const double EpsAng = 1e-6;           // |cos| below which a face counts as edge-on

        public readonly V3 X, Y, D, Origin;
        public readonly double Tol, K, Eps, MinArea;

        public Frame(V3 camDir, V3 camX, V3 camY, IEnumerable<V3> points, double tol)
        {
            D = camDir.Unit(); X = camX.Unit(); Y = camY.Unit();
            double x0 = double.MaxValue, y0 = x0, z0 = x0, x1 = double.MinValue, y1 = x1, z1 = x1;
            foreach (var p in points)
            {
                x0 = Math.Min(x0, p.X); y0 = Math.Min(y0, p.Y); z0 = Math.Min(z0, p.Z);
                x1 = Math.Max(x1, p.X); y1 = Math.Max(y1, p.Y); z1 = Math.Max(z1, p.Z);
            }
            var c = x0 <= x1 ? new V3((x0 + x1) / 2, (y0 + y1) / 2, (z0 + z1) / 2) : default;
            Tol = tol;
            K = 10 / tol;
            // on a grid point of the view, so the drawing lands on the same grid wherever the model lies
            Origin = X * (Math.Round(c.Dot(X) * K) / K) + Y * (Math.Round(c.Dot(Y) * K) / K) + D * c.Dot(D);
            Eps = 3 * tol;                           // depth and shadow epsilon
            MinArea = 100;                           // tol² in grid units
        }

        /// <summary>Depth along the view direction (larger = farther).</summary>
        public double Depth(V3 p) => (p - Origin).Dot(D);

        public Point64 Map(V3 p)
        {
            var r = p - Origin;
            return new Point64(r.Dot(X) * K, r.Dot(Y) * K);
        }

        public Path64 Map(IEnumerable<V3> ring) => new Path64(ring.Select(Map));

        /// <summary>Grid point back to view coordinates in model units.</summary>
        public (double x, double y) Back(Point64 p) => (p.X / K + Origin.Dot(X), p.Y / K + Origin.Dot(Y));

        public List<(double x, double y)> Back(Path64 path) => path.Select(Back).ToList();
    }
}
