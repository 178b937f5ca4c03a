/*
 * PreviewConduit keeps display geometry for Rhino to draw: Set builds coloured stick lines, and
 * SetSolids builds shaded meshes merged by colour plus darker edge curves. Both clear every list
 * first and repeat the geometry once per offset vector. Rhino then reads the stored box in
 * CalculateBoundingBox and draws in PostDrawObjects and DrawForeground. RectFrame turns four
 * picked corners into an origin, unit side axes and a metre scale. Corners4 and Check produce and
 * validate the four corners that the constructor indexes as c[0], c[1] and c[3].
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rhino;
using Rhino.Display;
using Rhino.Geometry;
using TrussBuilder.Core;

namespace TrussBuilder.RhinoUI
{
    /// <summary>
    /// Live preview while a truss geometry command is running: chords and web members of the
    /// current topology drawn in the model, plus every parallel copy (offset X / Y), plus the
    /// support positions.
    /// </summary>
    public sealed class PreviewConduit : DisplayConduit
    {
        /// <summary>
        /// Members of the TopChord and BottomChord groups go to chords, all other groups go to
        /// webs, and each list is drawn with its own colour and width.
        /// </summary>
        readonly List<Line> chords = new List<Line>();
        readonly List<Line> webs = new List<Line>();
        readonly List<Point3d> supports = new List<Point3d>();
        readonly List<Tuple<Mesh, DisplayMaterial>> meshes = new List<Tuple<Mesh, DisplayMaterial>>();
        readonly List<Tuple<Curve, Color>> edges = new List<Tuple<Curve, Color>>();
        /// <summary>
        /// Holds the union of everything added, inflated slightly; while it stays Empty,
        /// CalculateBoundingBox adds nothing.
        /// </summary>
        BoundingBox bbox = BoundingBox.Empty;
        static readonly Color ChordColor = Color.FromArgb(200, 30, 60);
        static readonly Color WebColor = Color.FromArgb(120, 20, 40);
        public string Caption;
        /// <summary>
        /// While Unset, DrawForeground shows no caption dot; SetSupports or SetSupportPoints
        /// assigns it.
        /// </summary>
        public Point3d CaptionAt = Point3d.Unset;

        /// <summary>
        /// A null or empty list becomes a single zero offset, so the geometry is drawn once in
        /// place. A non-empty list is used as given, so the untranslated geometry appears only if
        /// it contains a zero vector.
        /// </summary>
        static IEnumerable<Vector3d> Offsets(IList<Vector3d> copies)
        {
            if (copies != null && copies.Count > 0) return copies;
            return new List<Vector3d> { Vector3d.Zero };
        }

        /// <summary>
        /// Appends without clearing, so callers clear supports first; a negative index means that
        /// support is absent. The caption sits midway between the first and last support, at the
        /// highest node's Z: supports at x=0 and x=10 with the top node at z=3 give (5, y, 3).
        /// </summary>
        void SetSupports(TrussTopology t, Point3d[] pts)
        {
            if (t.SupportA >= 0) supports.Add(pts[t.SupportA]);
            if (t.SupportB >= 0) supports.Add(pts[t.SupportB]);
            if (supports.Count > 0)
            { var top = pts.OrderByDescending(p => p.Z).First(); CaptionAt = new Point3d((supports[0].X + supports[supports.Count - 1].X) / 2, (supports[0].Y + supports[supports.Count - 1].Y) / 2, top.Z); }
        }

        /// <summary>Show the solved truss – a lightweight line stick diagram for the preview.</summary>
        public void Set(TrussTopology t, CurveFrame cf, IList<Vector3d> copies)
        {
            // Clearing everything lets a switch from the solid preview back to sticks leave no
            // stale meshes or edges.
            chords.Clear(); webs.Clear(); supports.Clear(); meshes.Clear(); edges.Clear(); bbox = BoundingBox.Empty;
            if (t == null || cf == null) return;
            // Node positions are computed once through the frame and shared by every offset copy;
            // member indices A and B index this array.
            var pts = new Point3d[t.Nodes.Count];
            for (int i = 0; i < pts.Length; i++) pts[i] = cf.NodePoint(t.Nodes[i]);
            foreach (var o in Offsets(copies))
                foreach (var m in t.Members)
                {
                    var ln = new Line(pts[m.A] + o, pts[m.B] + o);
                    if (m.Group == MemberGroup.BottomChord || m.Group == MemberGroup.TopChord) chords.Add(ln); else webs.Add(ln);
                    bbox.Union(ln.BoundingBox);
                }
            SetSupports(t, pts);
            // Adds 2% of the diagonal plus a tiny constant: a 50-unit diagonal grows by about 1.0
            // on each side.
            bbox.Inflate(bbox.Diagonal.Length * 0.02 + 1e-6);
        }

        /// <summary>
        /// Subtracts 70 from each channel, clamped at 0, and the result is opaque: (200,30,60)
        /// becomes (130,0,0).
        /// </summary>
        static Color Darker(Color c) => Color.FromArgb(Math.Max(0, c.R - 70), Math.Max(0, c.G - 70), Math.Max(0, c.B - 70));

        /// <summary>Show the built solids in shaded colours plus their edges.</summary>
        public void SetSolids(TrussTopology t, CurveFrame cf, List<Tuple<GeometryBase, System.Drawing.Color>> items, IList<Vector3d> copies)
        {
            chords.Clear(); webs.Clear(); supports.Clear(); meshes.Clear(); edges.Clear(); bbox = BoundingBox.Empty;
            // With no solids, falls back to the stick diagram.
            if (items == null || items.Count == 0) { Set(t, cf, copies); return; }
            var mp = MeshingParameters.FastRenderMesh;
            // All meshes of one colour are appended into a single mesh, so each colour needs only
            // one material and one draw call.
            var byColor = new Dictionary<Color, Mesh>();
            var edgeCurves = new List<Tuple<Curve, Color>>();   // (curve, edge colour)
            foreach (var it in items)
            {
                var gm = it.Item1 as Mesh;
                if (gm != null)
                {
                    Mesh dst;
                    if (!byColor.TryGetValue(it.Item2, out dst)) byColor[it.Item2] = dst = new Mesh();
                    dst.Append(gm);
                }
                else if (it.Item1 is Brep b)
                {
                    Mesh[] msh = null;
                    // If meshing throws or returns null, the Brep gets no shading, but its edges
                    // are still collected below.
                    try { msh = Mesh.CreateFromBrep(b, mp); } catch { msh = null; }
                    if (msh != null)
                    {
                        Mesh dst2;
                        if (!byColor.TryGetValue(it.Item2, out dst2)) byColor[it.Item2] = dst2 = new Mesh();
                        foreach (var mm2 in msh) dst2.Append(mm2);
                    }
                    var edgeCol = Darker(it.Item2);
                    // Only Breps get outlines; items that are already meshes are drawn shaded
                    // only.
                    foreach (var e in b.Edges) { var cv = e.DuplicateCurve(); if (cv != null) edgeCurves.Add(Tuple.Create(cv, edgeCol)); }
                }
            }
            foreach (var o in Offsets(copies))
            {
                var xf = Transform.Translation(o);
                foreach (var kv in byColor)
                {
                    // Duplicating for each offset keeps the merged source mesh untranslated for
                    // the next offset.
                    var m = kv.Value.DuplicateMesh();
                    if (!o.IsZero) m.Transform(xf);
                    // Normals are recomputed after appending and moving so that shading is
                    // correct.
                    m.Normals.ComputeNormals(); m.Compact();
                    var mat = new DisplayMaterial(kv.Key);
                    meshes.Add(Tuple.Create(m, mat));
                    bbox.Union(m.GetBoundingBox(false));
                }
                foreach (var ecv in edgeCurves)
                {
                    var cv = ecv.Item1;
                    // The zero offset reuses the original curve; other offsets get translated
                    // copies.
                    if (!o.IsZero) { cv = cv.DuplicateCurve(); cv.Transform(xf); }
                    edges.Add(Tuple.Create(cv, ecv.Item2));
                }
            }
            if (t != null && cf != null)
            {
                var pts = new Point3d[t.Nodes.Count];
                for (int i = 0; i < pts.Length; i++) pts[i] = cf.NodePoint(t.Nodes[i]);
                SetSupports(t, pts);
            }
            bbox.Inflate(bbox.Diagonal.Length * 0.02 + 1e-6);
        }

        /// <summary>Override the support markers / caption position.</summary>
        public void SetSupportPoints(IEnumerable<Point3d> pts, Point3d captionAt)
        {
            supports.Clear();
            supports.AddRange(pts);
            CaptionAt = captionAt;
        }

        protected override void CalculateBoundingBox(CalculateBoundingBoxEventArgs e)
        {
            if (bbox.IsValid) e.IncludeBoundingBox(bbox);
        }

        protected override void PostDrawObjects(DrawEventArgs e)
        {
            // Shaded solids and edges are drawn with the scene objects, while lines, supports and
            // caption come later in the foreground pass.
            foreach (var m in meshes) e.Display.DrawMeshShaded(m.Item1, m.Item2);
            foreach (var cv in edges) e.Display.DrawCurve(cv.Item1, cv.Item2, 1);
        }

        protected override void DrawForeground(DrawEventArgs e)
        {
            if (webs.Count > 0) e.Display.DrawLines(webs, WebColor, 2);
            // Chords are drawn after the webs and wider, so they sit on top where the two overlap.
            if (chords.Count > 0) e.Display.DrawLines(chords, ChordColor, 4);
            foreach (var s in supports) e.Display.DrawPoint(s, PointStyle.Triangle, 9, ChordColor);
            if (!string.IsNullOrEmpty(Caption) && CaptionAt.IsValid) e.Display.DrawDot(CaptionAt, Caption, ChordColor, Color.White);
        }
    }

    /// <summary>Rectangle frame: corner points + the model axes along its sides.</summary>
    public sealed class RectFrame
    {
        public readonly Point3d Origin;
        public readonly Vector3d X;        // world axes along the rectangle sides
        public readonly Vector3d Y;
        /// <summary>
        /// ToM converts model units to metres and folds in spanScale; FromM is its inverse. In a
        /// millimetre document with scale 1, ToM is 0.001, so a 12000 mm side gives LxM = 12.
        /// </summary>
        public readonly double ToM;
        public readonly double FromM;
        public readonly double LxM;
        public readonly double LyM;
        public readonly Point3d[] Corners;

        public RectFrame(Point3d[] c, RhinoDoc doc, double spanScale = 1.0)
        {
            Corners = c;
            Origin = c[0];
            var ex = c[1] - c[0];
            var ey = c[3] - c[0];
            // A spanScale of zero or less is treated as 1.
            ToM = RhinoMath.UnitScale(doc.ModelUnitSystem, UnitSystem.Meters) * (spanScale > 0 ? spanScale : 1.0);
            FromM = 1.0 / ToM;
            LxM = ex.Length * ToM;
            LyM = ey.Length * ToM;
            ex.Unitize(); ey.Unitize();
            // When the corners run clockwise seen from above, the axes and lengths are swapped so
            // that X×Y points up. Example: c0=(0,0), c1=(0,5), c3=(10,0) give X=(1,0) with length
            // 10 and Y=(0,1) with length 5.
            if (Vector3d.CrossProduct(ex, ey).Z < 0) { var t = ex; ex = ey; ey = t; var td = LxM; LxM = LyM; LyM = td; Origin = c[0]; }
            X = ex; Y = ey;
        }

        /// <summary>Model point (x→span, y→transverse, z→up, metres) → world point.</summary>
        public Point3d ToModel(double xm, double ym, double zm)
        {
            // Metres are scaled back to model units; z follows world Z, which matches X×Y only
            // because Check requires a horizontal rectangle.
            return Origin + X * (xm * FromM) + Y * (ym * FromM) + Vector3d.ZAxis * (zm * FromM);
        }

        /// <summary>
        /// Normalises a picked curve into 4 corners: a closed polyline (or a curve converted to one)
        /// that reduces to 4 corners. Returns null on success, else an error.
        /// </summary>
        public static string Corners4(Curve c, out Point3d[] corners)
        {
            corners = null;
            if (c == null || !c.IsClosed) return "Please pick a closed rectangle.";
            Polyline pl;
            if (!c.TryGetPolyline(out pl))
            {
                // Curves that are not already polylines are first converted to a polyline curve.
                var poly = c.ToPolyline(0, 0, 0.1, 0, 0, 0, 0, 0, true);
                if (poly == null || !poly.TryGetPolyline(out pl)) return "Please pick a rectangle (a closed polyline with 4 corners).";
            }
            // Merging collinear points lets a rectangle drawn with extra points along its sides
            // reduce to its corners.
            pl.ReduceSegments(1e-6);
            // A closed polyline of 5 points has 4 distinct corners, because the last point repeats
            // the first.
            if (pl.IsClosed && pl.Count == 5) corners = new[] { pl[0], pl[1], pl[2], pl[3] };
            else return "Please pick a rectangle (a closed polyline with 4 corners).";
            return Check(corners);
        }

        /// <summary>Null when the 4 corners form a usable horizontal rectangle, else the inline error.</summary>
        public static string Check(Point3d[] c)
        {
            if (c == null || c.Length != 4) return "Please pick a rectangle.";
            var ex = c[1] - c[0];
            var ey = c[3] - c[0];
            if (ex.Length <= 0 || ey.Length <= 0) return "The rectangle has no area.";
            var n = Vector3d.CrossProduct(ex, ey);
            n.Unitize();
            // A threshold of 0.999 allows the plane normal to tilt up to about 2.6° from vertical.
            if (Math.Abs(n.Z) < 0.999) return "The rectangle must be horizontal – draw it in the Top view.";
            ex.Unitize(); ey.Unitize();
            // A dot product of at most 0.02 means the angle at c[0] lies within about 1.15° of
            // 90°; only this corner is measured.
            if (Math.Abs(ex * ey) > 0.02) return "The corners are not right-angled – please use a rectangle.";
            return null;
        }
    }
}
