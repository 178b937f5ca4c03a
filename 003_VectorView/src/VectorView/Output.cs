/*
 * Writes a computed drawing as Rhino objects on its own layers. Faces and shadows get solid
 * hatches and closed boundary polylines, and lines become open polylines. Every 2D point passes
 * through the caller's xf mapping to 3D. Layers are created on demand, either nested under a root
 * layer or as flat top-level names. ExportDwg runs Write against a headless millimetre document,
 * saves that document as DWG and disposes it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Rhino;
using Rhino.DocObjects;
using Rhino.FileIO;
using Rhino.Geometry;
using VectorView.Core;

namespace VectorView
{
    /// <summary>Output as document objects on layers, or as a DWG file through a helper document.</summary>
    public static class Output
    {
        public const string Root = "VectorView";

        public sealed class LayerSet
        {
            /// <summary>
            /// Layer indices, not ids, as returned by EnsureLayer.
            /// </summary>
            public int Faces, Shadow, Lines, FacesFill, ShadowFill;
        }

        /// <summary>
        /// Nested layers under the root, each coloured from the settings.
        /// </summary>
        public static LayerSet ModelLayers(RhinoDoc doc, VvSettings s) => new LayerSet
        {
            Faces = EnsureLayer(doc, Root + "::Faces", s.LineFaces),
            Shadow = EnsureLayer(doc, Root + "::Shadows", s.LineShadow),
            Lines = EnsureLayer(doc, Root + "::Lines", s.LineCurves),
            FacesFill = EnsureLayer(doc, Root + "::Faces_Fill", s.FillFaces),
            ShadowFill = EnsureLayer(doc, Root + "::Shadows_Fill", s.FillShadow),
        };

        /// <summary>
        /// Flat top-level layer names joined with an underscore, used by ExportDwg.
        /// </summary>
        public static LayerSet FlatLayers(RhinoDoc doc, VvSettings s) => new LayerSet
        {
            FacesFill = EnsureLayer(doc, Root + "_Faces_Fill", s.FillFaces),
            ShadowFill = EnsureLayer(doc, Root + "_Shadows_Fill", s.FillShadow),
            Faces = EnsureLayer(doc, Root + "_Faces", s.LineFaces),
            Shadow = EnsureLayer(doc, Root + "_Shadows", s.LineShadow),
            Lines = EnsureLayer(doc, Root + "_Lines", s.LineCurves),
        };

        /// <summary>
        /// Returns the existing index if the full path is found. Otherwise it walks the path
        /// segments and creates each missing level under the previous one. For "VectorView::Faces",
        /// it finds or creates "VectorView", then creates "Faces" with that parent. Only the last
        /// level gets the colour.
        /// </summary>
        public static int EnsureLayer(RhinoDoc doc, string fullPath, System.Drawing.Color color)
        {
            int existing = doc.Layers.FindByFullPath(fullPath, -1);
            if (existing >= 0) return existing;
            var parent = Guid.Empty;
            var parts = fullPath.Split(new[] { "::" }, StringSplitOptions.None);
            string cum = "";
            foreach (var part in parts)
            {
                cum = cum.Length == 0 ? part : cum + "::" + part;
                int idx = doc.Layers.FindByFullPath(cum, -1);
                if (idx < 0)
                {
                    var layer = new Layer { Name = part };
                    if (parent != Guid.Empty) layer.ParentLayerId = parent;
                    if (cum == fullPath) layer.Color = color;
                    idx = doc.Layers.Add(layer);
                }
                // The id of this level becomes the parent of the next segment.
                parent = doc.Layers[idx].Id;
            }
            return doc.Layers.FindByFullPath(fullPath, -1);
        }

        private static ObjectAttributes Attr(int layer, int displayOrder = 0)
        {
            var a = new ObjectAttributes { LayerIndex = layer };
            // A display order of 0 leaves the attribute at its default.
            if (displayOrder != 0) a.DisplayOrder = displayOrder;
            return a;
        }

        /// <summary>Closed polyline; coordinates via the supplied XY→3D mapping.</summary>
        private static PolylineCurve Ring(List<(double x, double y)> pts, Func<double, double, Point3d> xf)
        {
            // Fewer than three points gives null. The ring is closed by repeating the first point,
            // so n points give n+1 vertices.
            if (pts == null || pts.Count < 3) return null;
            var pl = new Polyline(pts.Count + 1);
            foreach (var q in pts) pl.Add(xf(q.x, q.y));
            pl.Add(pl[0]);
            return new PolylineCurve(pl);
        }

        private static int SolidPattern(RhinoDoc doc)
        {
            // Reuses a pattern named "Solid" if the document has one, otherwise adds the default
            // solid pattern.
            var solid = doc.HatchPatterns.FindName("Solid");
            if (solid != null) return solid.Index;
            return doc.HatchPatterns.Add(HatchPattern.Defaults.Solid);
        }

        /// <summary>
        /// Writes the drawing. Fills first (bottom-most), boundaries on top.
        /// Returns the ids of the added objects; <paramref name="failedHatches"/> counts fills that had to fall back to the outer ring.
        /// </summary>
        public static List<Guid> Write(RhinoDoc doc, DrawingResult r, Func<double, double, Point3d> xf,
                                       LayerSet layers, VvSettings s, double tol, out int failedHatches)
        {
            var ids = new List<Guid>();
            failedHatches = 0;

            // Fills are written first with negative display orders: face fills at -2 and shadow
            // fills at -1. Shadow fills therefore sit above face fills, and both sit below the
            // boundary curves at the default order.
            if (s.Hatches)
            {
                int pattern = SolidPattern(doc);
                foreach (var (list, layer, order) in new[] {
                    (r.Faces, layers.FacesFill, -2),
                    (r.Shadows, layers.ShadowFill, -1) })
                {
                    var attr = Attr(layer, order);
                    foreach (var poly in list)
                    {
                        var curves = new List<Curve>();
                        var outer = Ring(poly.Outer, xf);
                        if (outer == null) continue;
                        curves.Add(outer);
                        foreach (var h in poly.Holes) { var c = Ring(h, xf); if (c != null) curves.Add(c); }

                        // Builds one hatch from the outer ring and its holes. If that fails and
                        // holes exist, the hatch is retried with the outer ring alone and counted
                        // in failedHatches. A failure with only the outer ring adds nothing and is
                        // not counted.
                        var hs = Hatch.Create(curves, pattern, 0, 1, tol);
                        if ((hs == null || hs.Length == 0) && curves.Count > 1)
                        {
                            failedHatches++;
                            hs = Hatch.Create(new List<Curve> { outer }, pattern, 0, 1, tol);
                        }
                        // Hatch.Create can return several hatches, and each one is added.
                        if (hs != null) foreach (var h in hs) AddId(doc.Objects.AddHatch(h, attr), ids);
                    }
                }
            }

            // Face boundaries are always written, outer ring and holes alike, while shadow
            // outlines depend on the ShadowOutlines setting.
            var la = Attr(layers.Faces);
            foreach (var poly in r.Faces)
            {
                var c = Ring(poly.Outer, xf);
                if (c != null) AddId(doc.Objects.AddCurve(c, la), ids);
                foreach (var h in poly.Holes) { var hc = Ring(h, xf); if (hc != null) AddId(doc.Objects.AddCurve(hc, la), ids); }
            }

            if (s.ShadowOutlines)
            {
                var sa = Attr(layers.Shadow);
                foreach (var poly in r.Shadows)
                {
                    var c = Ring(poly.Outer, xf);
                    if (c != null) AddId(doc.Objects.AddCurve(c, sa), ids);
                    foreach (var h in poly.Holes) { var hc = Ring(h, xf); if (hc != null) AddId(doc.Objects.AddCurve(hc, sa), ids); }
                }
            }

            var ca = Attr(layers.Lines);
            foreach (var poly in r.Lines)
            {
                // Lines stay open, and entries with fewer than two points are skipped.
                if (poly.Count < 2) continue;
                var pl = new Polyline(poly.Count);
                foreach (var q in poly) pl.Add(xf(q.x, q.y));
                AddId(doc.Objects.AddPolyline(pl, ca), ids);
            }
            return ids;
        }

        /// <summary>
        /// Writes the drawing into a DWG file through a headless helper document in millimetres.
        /// </summary>
        public static bool ExportDwg(string path, DrawingResult r, Func<double, double, Point3d> xfMm,
                                     VvSettings s, out int count, out string message)
        {
            count = 0;
            message = "";
            RhinoDoc tmp = null;
            // The helper document is disposed in finally on every path, including a failed
            // creation or an exception. An exception's message is returned as the failure text.
            try
            {
                tmp = RhinoDoc.CreateHeadless(null);
                if (tmp == null) { message = "Could not create the helper document."; return false; }
                tmp.ModelUnitSystem = UnitSystem.Millimeters;
                // A tolerance of 0.01 mm, the same value passed to Write for hatch creation.
                tmp.ModelAbsoluteTolerance = 0.01;
                var layers = FlatLayers(tmp, s);
                // The failed hatch count is discarded here, and count reports the objects actually
                // added.
                var ids = Write(tmp, r, xfMm, layers, s, 0.01, out _);
                count = ids.Count;

                var opt = new FileDwgWriteOptions();
                // The version is parsed from the settings text, and a name that does not parse
                // leaves the default version.
                if (Enum.TryParse(s.DwgVersion, out FileDwgWriteOptions.AutocadVersion v)) opt.Version = v;
                opt.UseLWPolylines = true;
                opt.ExportPolylinesAs = FileDwgWriteOptions.ExportPolylineMode.LWPolyline;
                opt.ExportLinesAs = FileDwgWriteOptions.ExportLineMode.Polyline;
                opt.Flatten = FileDwgWriteOptions.FlattenMode.No;
                opt.ColorMethod = FileDwgWriteOptions.ColorMethodType.ACIByLayer;
                opt.Simplify = false;

                bool ok = FileDwg.Write(path, tmp, opt);
                // If the direct DWG writer fails, the same options are retried through the
                // document's export as a dictionary.
                if (!ok) ok = tmp.Export(path, opt.ToDictionary());          // fallback path
                if (!ok) message = "Rhino could not write the DWG.";
                // Success also requires that the file exists afterwards.
                return ok && File.Exists(path);
            }
            catch (Exception ex) { message = ex.Message; return false; }
            finally { tmp?.Dispose(); }
        }

        /// <summary>
        /// An empty Guid means the add failed, and such ids are left out of the list.
        /// </summary>
        private static void AddId(Guid g, List<Guid> ids) { if (g != Guid.Empty) ids.Add(g); }
    }
}
