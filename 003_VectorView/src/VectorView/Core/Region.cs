using Clipper2Lib;

namespace VectorView.Core
{
    /// <summary>Small polygon helpers on the integer view grid.</summary>
    internal static class Region
    {
        /// <summary>Rings as one region for NonZero filling: the first (outer) positive, the others (holes) negative.</summary>
        public static Paths64 Oriented(IEnumerable<Path64> rings)
        {
            var res = new Paths64();
            foreach (var r in rings)
            {
                if ((Clipper.Area(r) > 0) != (res.Count == 0)) r.Reverse();
                res.Add(r);
            }
            return res;
        }

        /// <summary>Drops slivers smaller than <paramref name="minArea"/>.</summary>
        public static Paths64 Clean(Paths64 paths, double minArea)
        {
            paths.RemoveAll(p => Math.Abs(Clipper.Area(p)) < minArea);
            return paths;
        }

        public static (double x0, double y0, double x1, double y1) Box(Rect64 r) => (r.left, r.top, r.right, r.bottom);

        public static Rect64 Overlap(Rect64 a, Rect64 b) =>
            new Rect64(Math.Max(a.left, b.left), Math.Max(a.top, b.top), Math.Min(a.right, b.right), Math.Min(a.bottom, b.bottom));

        /// <summary>
        /// Adds to <paramref name="to"/> the part of <paramref name="shape"/> within rectangle <paramref name="r"/> where
        /// g = ga·X + gb·Y + gc is negative: all of the shape when g is negative over the whole rectangle.
        /// </summary>
        public static void AddBelow(Paths64 shape, Rect64 r, double ga, double gb, double gc, Paths64 to)
        {
            var corners = new[] { new Point64(r.left - 2, r.top - 2), new Point64(r.right + 2, r.top - 2),
                                  new Point64(r.right + 2, r.bottom + 2), new Point64(r.left - 2, r.bottom + 2) };
            double G(Point64 p) => ga * p.X + gb * p.Y + gc;
            int below = corners.Count(p => G(p) < 0);
            if (below == 0) return;
            if (below == 4) { to.AddRange(shape); return; }
            var half = new Path64();                 // the rectangle cut by the line g = 0
            for (int i = 0; i < 4; i++)
            {
                Point64 p = corners[i], q = corners[(i + 1) % 4];
                double gp = G(p), gq = G(q);
                if (gp < 0) half.Add(p);
                if ((gp < 0) != (gq < 0))
                {
                    double t = gp / (gp - gq);
                    half.Add(new Point64(p.X + t * (q.X - p.X), p.Y + t * (q.Y - p.Y)));
                }
            }
            to.AddRange(Clipper.Intersect(shape, new Paths64 { half }, FillRule.NonZero));
        }
    }
}
