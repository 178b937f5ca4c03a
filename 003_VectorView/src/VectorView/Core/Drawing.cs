using System.Diagnostics;
using Clipper2Lib;

namespace VectorView.Core
{
    /// <summary>
    /// The engine: turns faces and curves into the regions of a parallel view – the visible part of every face,
    /// the shadows from the sun on them, the visible parts of the curves – merged back per patch.
    /// </summary>
    public static class Drawing
    {
        public static DrawingResult Compute(IReadOnlyList<Face> faces, IReadOnlyList<V3[]> lines, V3 camDir, V3 camX, V3 camY,
                                            V3? sunDir, CoreOptions options, ProgressState progress, CancellationToken ct)
        {
            var watch = Stopwatch.StartNew();
            void Stage(string name) { progress.Fraction = 0; progress.Stage = name; }

            Stage("Preparing");
            var fr = new Frame(camDir, camX, camY, faces.SelectMany(f => f.Outer).Concat(lines.SelectMany(l => l)), options.Tolerance);
            var all = new List<ViewFace>(faces.Count);
            for (int i = 0; i < faces.Count; i++)
            {
                ct.ThrowIfCancellationRequested();
                all.Add(new ViewFace(faces[i], i, options.HiddenPatches.Contains(faces[i].Patch), fr));
                progress.Fraction = (i + 1.0) / faces.Count;
            }
            var inView = all.Where(f => f.InView).ToList();
            var grid = new BoxGrid(inView.Select(f => Region.Box(f.Box)).ToList());

            Stage("Hidden surfaces");
            HiddenSurfaces.Run(inView, grid, fr, progress, ct);

            if (sunDir.HasValue)
            {
                Stage("Shadows");
                Shadows.Run(all, sunDir.Value.Unit(), fr, progress, ct);
            }

            var result = new DrawingResult();
            if (options.Lines)
            {
                Stage("Curves");
                result.Lines = Curves.Run(lines, inView, grid, fr, progress, ct);
            }

            Stage("Merging");
            result.Faces = Merge(all.Where(f => !f.Hidden), f => f.Visible, fr, ct);
            progress.Fraction = 0.5;
            result.Shadows = Merge(all, f => f.Shadow, fr, ct);
            progress.Fraction = 1;
            result.Seconds = watch.Elapsed.TotalSeconds;
            return result;
        }

        /// <summary>
        /// Unites the regions of each patch: facets of one surface become one region with its holes. Rings thinner
        /// than the depth epsilon (cracks from rounding, slivers where faces meet at a slant) are dropped.
        /// </summary>
        private static List<Polygon> Merge(IEnumerable<ViewFace> faces, Func<ViewFace, Paths64> region, Frame fr, CancellationToken ct)
        {
            var res = new List<Polygon>();
            foreach (var patch in faces.Where(f => region(f).Count > 0).GroupBy(f => f.Src.Patch))
            {
                ct.ThrowIfCancellationRequested();
                var united = Clipper.Union(new Paths64(patch.SelectMany(region)), FillRule.NonZero);
                united.RemoveAll(r => 2 * Math.Abs(Clipper.Area(r)) < fr.Eps * fr.K * Perimeter(r));   // width ≈ 2·area / perimeter
                var c = new Clipper64 { PreserveCollinear = false };
                c.AddSubject(Clipper.SimplifyPaths(united, fr.Tol * fr.K));
                var tree = new PolyTree64();
                c.Execute(ClipType.Union, FillRule.NonZero, tree);
                Emit(tree, fr, res);
            }
            return res;
        }

        private static double Perimeter(Path64 r) =>
            r.Select((p, i) => Math.Sqrt(Clipper.DistanceSqr(p, r[(i + 1) % r.Count]))).Sum();

        /// <summary>Each outer ring below <paramref name="node"/> with its holes is one polygon; islands in holes follow as their own.</summary>
        private static void Emit(PolyPathBase node, Frame fr, List<Polygon> res)
        {
            foreach (PolyPath64 outer in node)
            {
                if (Math.Abs(Clipper.Area(outer.Polygon)) < fr.MinArea) continue;
                var poly = new Polygon { Outer = fr.Back(outer.Polygon) };
                res.Add(poly);
                foreach (PolyPath64 hole in outer)
                {
                    if (Math.Abs(Clipper.Area(hole.Polygon)) >= fr.MinArea) poly.Holes.Add(fr.Back(hole.Polygon));
                    Emit(hole, fr, res);
                }
            }
        }
    }
}
