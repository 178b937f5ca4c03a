/*
 * Curves hides the parts of each input polyline that lie behind faces. Visible maps one segment
 * onto the grid, gathers occluding regions from the faces the BoxGrid offers, and subtracts them
 * with a Clipper open-path difference. It returns the pieces ordered along the segment. Run then
 * joins pieces that continue each other into chains and maps them back to view coordinates.
 */
using Clipper2Lib;

namespace VectorView.Core
{
    /// <summary>Hidden-line removal for the curves: each segment less the parts of faces in front of it.</summary>
    internal static class Curves
    {
        public static List<List<(double x, double y)>> Run(IReadOnlyList<V3[]> lines, List<ViewFace> faces, BoxGrid grid,
                                                           Frame fr, ProgressState progress, CancellationToken ct)
        {
            var res = new List<List<(double x, double y)>>();
            // Chains with fewer than two points are dropped.
            void Emit(Path64 chain) { if (chain != null && chain.Count >= 2) res.Add(fr.Back(chain)); }
            for (int l = 0; l < lines.Count; l++)
            {
                ct.ThrowIfCancellationRequested();
                var pts = lines[l];
                Path64 chain = null;
                for (int i = 0; i + 1 < pts.Length; i++)
                    foreach (var piece in Visible(pts[i], pts[i + 1], faces, grid, fr))
                    {
                        // A piece extends the chain only when its start equals the chain's end
                        // exactly. Any gap starts a new chain.
                        if (chain != null && chain[chain.Count - 1] == piece[0]) chain.AddRange(piece.Skip(1));
                        else { Emit(chain); chain = piece; }
                    }
                Emit(chain);
                progress.Fraction = (l + 1.0) / lines.Count;
            }
            return res;
        }

        /// <summary>Visible pieces of segment p→q in order along it; none when it is seen end-on.</summary>
        private static IEnumerable<Path64> Visible(V3 p, V3 q, List<ViewFace> faces, BoxGrid grid, Frame fr)
        {
            Point64 a = fr.Map(p), b = fr.Map(q);
            double ex = b.X - a.X, ey = b.Y - a.Y, l2 = ex * ex + ey * ey;
            if (Math.Sqrt(l2) < fr.Tol * fr.K) return Array.Empty<Path64>();
            double eps = 10 * fr.Tol;                // curves lying on a surface stay visible
            double w0 = fr.Depth(p), w1 = fr.Depth(q);
            // la, lb and lc give the segment's depth as a linear function of grid position along
            // its direction. For w0 = 0, w1 = 10, a = (0,0) and b = (100,0): la = 10·100/10000 =
            // 0.1, lc = 0, and depth at x = 50 is 5.
            double la = (w1 - w0) * ex / l2, lb = (w1 - w0) * ey / l2, lc = w0 - la * a.X - lb * a.Y;   // segment depth, extended
            var box = new Rect64(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Max(a.X, b.X), Math.Max(a.Y, b.Y));
            var occ = new Paths64();
            foreach (int j in grid.Query(Region.Box(box)))
            {
                var f = faces[j];
                // A face that is nowhere in front of the segment by more than eps cannot cover it.
                if (f.WMin >= Math.Max(w0, w1) - eps) continue;
                // A face in front everywhere covers with its whole projection.
                if (f.WMax < Math.Min(w0, w1) - eps) { occ.AddRange(f.Proj); continue; }
                // Adding eps to gc means a face must be more than eps in front to hide the curve.
                Region.AddBelow(f.Proj, Region.Overlap(box, f.Box), f.A - la, f.B - lb, f.C - lc + eps, occ);
            }
            var seg = new Path64 { a, b };
            if (occ.Count == 0) return new[] { seg };
            var c = new Clipper64();
            c.AddOpenSubject(new Paths64 { seg });
            c.AddClip(occ);
            Paths64 closed = new Paths64(), open = new Paths64();
            c.Execute(ClipType.Difference, FillRule.NonZero, closed, open);
            foreach (var piece in open)
                if ((piece[piece.Count - 1].X - piece[0].X) * ex + (piece[piece.Count - 1].Y - piece[0].Y) * ey < 0) piece.Reverse();
            // Pieces are sorted by where they start along a→b, so Run can chain them in order.
            return open.OrderBy(piece => (piece[0].X - a.X) * ex + (piece[0].Y - a.Y) * ey);
        }
    }
}
