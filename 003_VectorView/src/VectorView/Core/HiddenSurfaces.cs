using Clipper2Lib;

namespace VectorView.Core
{
    /// <summary>Hidden-surface removal: each face's projection less everything that lies in front of it.</summary>
    internal static class HiddenSurfaces
    {
        public static void Run(List<ViewFace> faces, BoxGrid grid, Frame fr, ProgressState progress, CancellationToken ct)
        {
            for (int i = 0; i < faces.Count; i++)
            {
                ct.ThrowIfCancellationRequested();
                var a = faces[i];
                var occ = new Paths64();
                foreach (int j in grid.Query(Region.Box(a.Box)))
                    if (j != i) Cover(a, faces[j], fr.Eps, occ);
                a.Visible = occ.Count == 0 ? a.Proj : Region.Clean(Clipper.Difference(a.Proj, occ, FillRule.NonZero), fr.MinArea);
                progress.Fraction = (i + 1.0) / faces.Count;
            }
        }

        /// <summary>
        /// Adds the part of b's projection where b lies in front of a; faces passing through each other are split
        /// along their line of intersection. Coplanar overlap goes to a normal face over a hidden patch (a marking
        /// on the ground plate), else to the lower index.
        /// </summary>
        private static void Cover(ViewFace a, ViewFace b, double eps, Paths64 occ)
        {
            bool bWins = a.Src.Patch != b.Src.Patch && (a.Hidden != b.Hidden ? a.Hidden : b.Index < a.Index);
            double t = bWins ? eps : -eps;           // b covers a where wB − wA < t
            if (b.WMin - a.WMax >= t) return;
            if (b.WMax - a.WMin < t) { occ.AddRange(b.Proj); return; }
            Region.AddBelow(b.Proj, Region.Overlap(a.Box, b.Box), b.A - a.A, b.B - a.B, b.C - a.C - t, occ);
        }
    }
}
