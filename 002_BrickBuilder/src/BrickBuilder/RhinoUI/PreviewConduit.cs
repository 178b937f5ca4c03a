/*
 * Holds preview geometry for a brick wall and draws it through Rhino's display pipeline.
 * SetOutline builds closed bottom and top outline loops plus normal arrows, and SetBricks builds
 * two shaded meshes (cut pieces apart from the rest) with their edge lines. Both grow one shared
 * bounding box, which only Clear resets and which CalculateBoundingBox widens so the viewport does
 * not clip the preview. Meshes are drawn in PostDrawObjects, and lines, outlines and the caption
 * dot in DrawForeground so they overlay them. All input is 2D millimetres that WallInput.ToWorld
 * places in the model.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Rhino;
using Rhino.Display;
using Rhino.Geometry;
using BrickBuilder.Core;

namespace BrickBuilder.RhinoUI
{
    /// <summary>
    /// Temporary on-screen visualisation: the wall outline at the bottom and at the top height, direction arrows
    /// along the governing path, and the computed bricks drawn as flat-shaded prisms (cut pieces in their own colour)
    /// with their top and vertical edges.
    /// </summary>
    public sealed class PreviewConduit : DisplayConduit
    {
        private static readonly Color OutlineColor = Color.FromArgb(200, 40, 30);
        private static readonly Color EdgeColor = Color.FromArgb(70, 25, 20);

        private readonly List<Polyline> outline = new List<Polyline>();
        private readonly List<Line> arrows = new List<Line>();
        private readonly List<Line> edges = new List<Line>();
        private Mesh bricks;
        private Mesh cuts;
        private BoundingBox bbox = BoundingBox.Empty;
        public string Caption;
        public Point3d CaptionAt = Point3d.Unset;

        private readonly DisplayMaterial brickMat = new DisplayMaterial(Layers.BrickRed, 0);
        private readonly DisplayMaterial cutMat = new DisplayMaterial(Layers.CutOrange, 0);

        public void Clear()
        {
            outline.Clear(); arrows.Clear(); edges.Clear();
            bricks = null; cuts = null;
            bbox = BoundingBox.Empty;
            Caption = null;
            CaptionAt = Point3d.Unset;
        }

        public void SetOutline(WallInput w, List<List<V2>> loops, double topMm)
        {
            outline.Clear(); arrows.Clear();
            foreach (List<V2> loop in loops)
            {
                Polyline bottom = new Polyline(), top = new Polyline();
                foreach (V2 q in loop) { bottom.Add(w.ToWorld(q, 0)); top.Add(w.ToWorld(q, topMm)); }
                // Repeating the first point closes each loop so the polyline draws as a ring.
                if (bottom.Count > 0) { bottom.Add(bottom[0]); top.Add(top[0]); }
                outline.Add(bottom);
                outline.Add(top);
                bbox.Union(bottom.BoundingBox);
                bbox.Union(top.BoundingBox);
            }

            // direction arrows along the governing path, pointing along its normal at the base level
            WallPath path = w.PathLeft;
            double len = path.Length;
            // Roughly one arrow per 1500 mm, clamped to 1..8; a 5000 mm path gives 3 arrows, each
            // min(400, 833) = 400 mm long.
            int count = Math.Max(1, Math.Min(8, (int)(len / 1500)));
            double arrowLength = Math.Min(400, len / 6);
            double s = 0; int idx = 0;
            for (int i = 0; i < count; i++)
            {
                // Each arrow sits mid-way in an equal share of the length: for 5000 mm and 3
                // arrows the first lands at 833.3 mm.
                double ss = len * (i + 0.5) / count;
                // Because ss only increases, the walk resumes from the previous element; s holds
                // the length of the elements before idx, and the last element stops the walk.
                while (idx < path.Elems.Count - 1 && s + path.Elems[idx].Length < ss) { s += path.Elems[idx].Length; idx++; }
                Elem e = path.Elems[idx];
                // Clamped so rounding cannot push the offset outside the element.
                double o = Math.Max(0, Math.Min(e.Length, ss - s));
                V2 p = e.PointAt(o), nrm = e.NormalAt(o);
                Point3d tail = w.ToWorld(p, 0);
                Point3d tip = w.ToWorld(p + nrm * arrowLength, 0);
                arrows.Add(new Line(tail, tip));
                // arrow head
                V2 headbase = p + nrm * arrowLength;
                V2 tangent = e.TangentAt(o);
                // Barbs go back 30% of the arrow length and sideways 20% on each side of the tip.
                arrows.Add(new Line(tip, w.ToWorld(headbase - nrm * (arrowLength * 0.30) + tangent * (arrowLength * 0.20), 0)));
                arrows.Add(new Line(tip, w.ToWorld(headbase - nrm * (arrowLength * 0.30) - tangent * (arrowLength * 0.20), 0)));
            }
        }

        public void SetBricks(WallInput w, WallResult res)
        {
            edges.Clear();
            bricks = new Mesh();
            cuts = new Mesh();
            // A null result leaves empty meshes, which PostDrawObjects skips because they have no
            // faces.
            if (res == null) return;
            foreach (BrickPart p in res.Parts)
            {
                Mesh target = p.Kind == PieceKind.Cut ? cuts : bricks;
                AddPrism(target, w, p.Polygon, p.Z0, p.Z1);
            }
            // Normals are computed once after all prisms are added, for the flat shading.
            bricks.Normals.ComputeNormals();
            cuts.Normals.ComputeNormals();
            bbox.Union(bricks.GetBoundingBox(false));
            bbox.Union(cuts.GetBoundingBox(false));
        }

        private void AddPrism(Mesh m, WallInput w, List<V2> poly, double z0, double z1)
        {
            int K = poly.Count;
            if (K < 3) return;
            List<V2> p = new List<V2>(poly);
            // Counter-clockwise order makes the bottom cap face down and the top cap face up.
            if (Poly.SignedArea(p) < 0) p.Reverse();
            // Vertices are appended, so indices are offset by what earlier prisms already added.
            int baseIdx = m.Vertices.Count;
            foreach (V2 q in p) m.Vertices.Add(w.ToWorld(q, z0));
            foreach (V2 q in p) m.Vertices.Add(w.ToWorld(q, z1));
            // Each cap is fanned from the first vertex into K-2 triangles; the bottom uses
            // reversed winding.
            for (int i = 1; i + 1 < K; i++)
            {
                m.Faces.AddFace(baseIdx, baseIdx + i + 1, baseIdx + i);           // bottom
                m.Faces.AddFace(baseIdx + K, baseIdx + K + i, baseIdx + K + i + 1); // top
            }
            for (int i = 0; i < K; i++)
            {
                int j = (i + 1) % K;
                // One quad per side joins bottom vertex i to top vertex i.
                m.Faces.AddFace(baseIdx + i, baseIdx + j, baseIdx + K + j, baseIdx + K + i);
                // Only top and vertical edges are collected, not the bottom ones.
                edges.Add(new Line(m.Vertices[baseIdx + K + i], m.Vertices[baseIdx + K + j])); // top
                edges.Add(new Line(m.Vertices[baseIdx + i], m.Vertices[baseIdx + K + i]));     // corners
            }
        }

        protected override void CalculateBoundingBox(CalculateBoundingBoxEventArgs e)
        {
            if (bbox.IsValid)
            {
                BoundingBox b = bbox;
                // Padding of 2% of the diagonal, plus a tiny constant so a flat or point-sized box
                // still grows.
                b.Inflate(b.Diagonal.Length * 0.02 + 1e-06);
                e.IncludeBoundingBox(b);
            }
        }

        protected override void PostDrawObjects(DrawEventArgs e)
        {
            if (bricks != null && bricks.Faces.Count > 0) e.Display.DrawMeshShaded(bricks, brickMat);
            if (cuts != null && cuts.Faces.Count > 0) e.Display.DrawMeshShaded(cuts, cutMat);
        }

        protected override void DrawForeground(DrawEventArgs e)
        {
            if (edges.Count > 0) e.Display.DrawLines(edges, EdgeColor, 1);
            foreach (Polyline pl in outline) e.Display.DrawPolyline(pl, OutlineColor, 2);
            if (arrows.Count > 0) e.Display.DrawLines(arrows, OutlineColor, 3);
            // The dot needs both text and a set position.
            if (!string.IsNullOrEmpty(Caption) && CaptionAt.IsValid)
                e.Display.DrawDot(CaptionAt, Caption, OutlineColor, Color.White);
        }
    }
}
