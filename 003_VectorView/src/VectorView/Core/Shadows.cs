using Clipper2Lib;

namespace VectorView.Core
{
    /// <summary>
    /// Shadows: a visible face turned away from the sun is in shadow as a whole; on a lit face, every other face
    /// (except hidden patches) casts the part of it between the face's plane and the sun, projected along the
    /// sunlight onto that plane and clipped to the face's visible region.
    /// </summary>
    internal static class Shadows
    {
        public static void Run(List<ViewFace> faces, V3 s, Frame fr, ProgressState progress, CancellationToken ct)
        {
            var sx = (Math.Abs(s.Z) < 0.9 ? new V3(0, 0, 1) : new V3(1, 0, 0)).Cross(s).Unit();
            var sy = s.Cross(sx);
            var casters = faces.Where(f => !f.Hidden).ToList();
            var grid = new BoxGrid(casters.Select(c => SunBox(c, sx, sy)).ToList());
            var receivers = faces.Where(f => f.Visible.Count > 0).ToList();
            for (int i = 0; i < receivers.Count; i++)
            {
                ct.ThrowIfCancellationRequested();
                var r = receivers[i];
                if (r.Side.Dot(s) > -Frame.EpsAng) r.Shadow = r.Visible;      // turned away from the sun, or grazed
                else
                {
                    var images = new Paths64();
                    double plane = r.Side.Dot(r.Src.Outer[0]);
                    foreach (int j in grid.Query(SunBox(r, sx, sy)))
                        if (casters[j] != r && !Acne(r, casters[j])) images.AddRange(Cast(casters[j], r.Side, plane, s, fr));
                    if (images.Count > 0)
                        r.Shadow = Region.Clean(Clipper.Intersect(r.Visible, images, FillRule.NonZero), fr.MinArea);
                }
                progress.Fraction = (i + 1.0) / receivers.Count;
            }
        }

        /// <summary>Image in the view of c's part upstream of the plane n·p = plane, cast along s onto that plane.</summary>
        private static Paths64 Cast(ViewFace c, V3 n, double plane, V3 s, Frame fr)
        {
            var rings = new List<Path64>();
            foreach (var ring in c.Rings)
            {
                var part = Upstream(ring, n, plane + fr.Eps);
                if (part.Count < 3) { if (rings.Count == 0) break; continue; }
                rings.Add(fr.Map(part.Select(p => p + s * ((plane - n.Dot(p)) / s.Dot(n)))));
            }
            return Region.Oriented(rings);
        }

        /// <summary>The part of a closed ring where n·p ≥ h (Sutherland–Hodgman).</summary>
        private static List<V3> Upstream(V3[] ring, V3 n, double h)
        {
            var res = new List<V3>();
            for (int i = 0; i < ring.Length; i++)
            {
                V3 p = ring[i], q = ring[(i + 1) % ring.Length];
                double dp = n.Dot(p) - h, dq = n.Dot(q) - h;
                if (dp >= 0) res.Add(p);
                if ((dp >= 0) != (dq >= 0)) res.Add(p + (q - p) * (dp / (dp - dq)));
            }
            return res;
        }

        /// <summary>Facets of one smooth patch next to each other and almost coplanar do not shade each other.</summary>
        private static bool Acne(ViewFace r, ViewFace c) =>
            c.Src.Patch == r.Src.Patch && Math.Abs(c.N.Dot(r.N)) > Math.Cos(5 * Math.PI / 180)
            && c.Src.Outer.Any(p => r.Src.Outer.Contains(p));

        /// <summary>Box of the face seen along the sunlight.</summary>
        private static (double, double, double, double) SunBox(ViewFace f, V3 sx, V3 sy) =>
            (f.Src.Outer.Min(p => p.Dot(sx)), f.Src.Outer.Min(p => p.Dot(sy)), f.Src.Outer.Max(p => p.Dot(sx)), f.Src.Outer.Max(p => p.Dot(sy)));
    }
}
