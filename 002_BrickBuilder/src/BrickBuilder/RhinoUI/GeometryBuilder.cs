/*
 * Turns a computed wall layout into Rhino document objects: one block instance or capped extrusion
 * per brick piece, then an optional mortar body, optional flattened course plans and an optional
 * group. Build is the only entry point. It walks res.Parts, asks Layers for the target layers and
 * adds each object. It records every new id in the shared ids list so that the final group can
 * take in everything created, including the mortar and plan objects. Block definitions are reused
 * through blockCache within a run and through a lookup by name in the document across runs.
 */
using BrickBuilder.Core;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace BrickBuilder.RhinoUI
{
    /// <summary>
    /// Used once per wall: ids, blockCache and BrickCount build up over a single Build call, so
    /// calling Build again on the same instance adds to them.
    /// </summary>
    public sealed class GeometryBuilder
    {
        readonly RhinoDoc doc;
        readonly WallInput w;
        readonly WallSettings s;
        readonly WallResult res;
        /// <summary>
        /// Ids of every object this builder adds (bricks, mortar, plan curves, hatches, lines,
        /// captions), used to group the whole wall at the end.
        /// </summary>
        readonly List<Guid> ids = new List<Guid>();
        /// <summary>
        /// Maps a block name to its definition index, or to -1 when the box could not be built, so
        /// each brick size is looked up or created only once per run.
        /// </summary>
        readonly Dictionary<string, int> blockCache = new Dictionary<string, int>();
        /// <summary>
        /// All number formatting goes through the invariant culture, so user strings and block
        /// names use '.' as the decimal sign on every system.
        /// </summary>
        static readonly CultureInfo IC = CultureInfo.InvariantCulture;

        public GeometryBuilder(RhinoDoc doc, WallInput w, WallSettings s, WallResult res)
        {
            this.doc = doc; this.w = w; this.s = s; this.res = res;
        }

        /// <summary>
        /// Counts only brick pieces that were added successfully; mortar, plan and caption objects
        /// go into ids but not into this count.
        /// </summary>
        public int BrickCount { get; private set; }

        public void Build()
        {
            int lBrick = Layers.Get(doc, Layers.Kind.Bricks);
            int lCut = Layers.Get(doc, Layers.Kind.CutBricks);

            // Each part gets its layer and user text before the geometry is chosen, so blocks and
            // solids carry the same attributes.
            foreach (var p in res.Parts)
            {
                bool cut = p.Kind == PieceKind.Cut;
                var attr = new ObjectAttributes { LayerIndex = cut ? lCut : lBrick };
                // Course indices are zero-based in the layout and stored one-based, so part.Course
                // 0 is shown as "1".
                attr.SetUserString("BrickBuilder.Course", (p.Course + 1).ToString(IC));
                attr.SetUserString("BrickBuilder.Piece", PieceName(p.Kind));
                attr.SetUserString("BrickBuilder.Size", Dims(p));
                attr.SetUserString("BrickBuilder.Bond", WallSettings.BondName(s.Bond));

                // Guid.Empty doubles as a marker for the case where no instance was placed.
                Guid gid = Guid.Empty;
                // Block instance for rectangular bricks (light even for thousands of bricks)
                if (s.Output == OutputKind.Blocks && p.TryGetRect(
                        out var pos, out var xDir, out double lx, out double ly))
                {
                    // The height passed in is the part's own thickness Z1 - Z0. A negative index
                    // means no block could be made for this size, and the part falls through to a
                    // solid.
                    int idef = BlockFor(lx, ly, p.Z1 - p.Z0, p.Kind);
                    if (idef >= 0)
                    {
                        // The block box is drawn from the origin into +x and +y, so pos is the
                        // corner it grows from. The y axis is the left normal of xDir, which keeps
                        // the frame right-handed, and the box extends to that side.
                        Point3d o = w.ToWorld(pos, p.Z0);
                        Vector3d x = w.DirToWorld(xDir), y = w.DirToWorld(xDir.Left);
                        var plane = new Plane(o, x, y);
                        var xform = Transform.PlaneToPlane(Plane.WorldXY, plane);
                        gid = doc.Objects.AddInstanceObject(idef, xform, attr);
                    }
                }
                // Reached when the output is solids, when the part is not a rectangle, when no
                // block definition exists, or when adding the instance failed; the part is then
                // added as an extruded prism of its polygon.
                if (gid == Guid.Empty)
                {
                    var brep = Prism(p.Polygon, p.Z0, p.Z1);
                    if (brep != null) gid = doc.Objects.AddExtrusion(brep, attr);
                }
                if (gid != Guid.Empty) { ids.Add(gid); BrickCount++; }
            }

            if (s.Mortar && res.Mortar.Count > 0) AddMortar();
            if (s.CoursePlans) AddCoursePlans();

            // The group name carries the current time of day as HHmmss, so walls built in
            // different seconds get different group names.
            if (s.Group && ids.Count > 0)
            {
                string group = "BrickBuilder wall " + DateTime.Now.ToString("HHmmss", IC);
                doc.Groups.Add(group, ids);
            }
        }

        /// <summary>
        /// Gives the readable piece name stored as user text and used in block descriptions; any
        /// kind not listed, including Cut, reads "Cut to fit".
        /// </summary>
        public static string PieceName(PieceKind k)
        {
            switch (k)
            {
                case PieceKind.Full: return "Full brick";
                case PieceKind.ThreeQuarter: return "Three-quarter bat";
                case PieceKind.Half: return "Half bat";
                case PieceKind.Quarter: return "Quarter bat";
                case PieceKind.Closer: return "Closer (cut lengthwise)";
                default: return "Cut to fit";
            }
        }

        /// <summary>
        /// Uses Long and Short from the part and the thickness from its Z range, each with at most
        /// one decimal; for example 177.5, 115 and 71 give "177.5 × 115 × 71 mm".
        /// </summary>
        static string Dims(BrickPart p)
            => string.Format(IC, "{0:0.#} × {1:0.#} × {2:0.#} mm", p.Long, p.Short, p.Z1 - p.Z0);

        /// <summary>
        /// The name holds the format name and the three sizes with up to two decimals, so bricks of
        /// equal size share one definition; for example "BrickBuilder NF 240x115x71". The kind is
        /// used only for the description of a newly created definition.
        /// </summary>
        int BlockFor(double lx, double ly, double h, PieceKind kind)
        {
            string name = string.Format(IC, "BrickBuilder {0} {1:0.##}x{2:0.##}x{3:0.##}", s.FormatName, lx, ly, h);
            // Scaled walls get their own definitions because the box is sized by 1 / w.K. The ':'
            // in the scale text is replaced by '-' before it goes into the name.
            if (w.Scaled) name += " at " + w.ScaleText.Replace(":", "-");
            if (blockCache.TryGetValue(name, out int cached)) return cached;
            var existing = doc.InstanceDefinitions.Find(name);
            // A definition that already exists in the document under this name is reused, as long
            // as it is not deleted.
            if (existing != null && !existing.IsDeleted) { blockCache[name] = existing.Index; return existing.Index; }

            // Layout sizes are divided by w.K in the same way as in Prism and AddMortar, so
            // instances line up with solid bricks.
            double u = 1.0 / w.K;
            var box = new Box(Plane.WorldXY,
                new Interval(0, lx * u), new Interval(0, ly * u), new Interval(0, h * u));
            var brep = Extrusion.CreateBoxExtrusion(box, true);
            // The failure is cached as -1, so later parts of the same size skip straight to the
            // solid fallback.
            if (brep == null) { blockCache[name] = -1; return -1; }

            // Block geometry takes colour, material and plot colour from the instance,
            // so per-instance attributes apply.
            var attr = new ObjectAttributes { ColorSource = ObjectColorSource.ColorFromParent, MaterialSource = ObjectMaterialSource.MaterialFromParent, PlotColorSource = ObjectPlotColorSource.PlotColorFromParent };
            int idef = doc.InstanceDefinitions.Add(name, PieceName(kind) + " – BrickBuilder",
                Point3d.Origin, new GeometryBase[] { brep }, new[] { attr });
            blockCache[name] = idef;
            return idef;
        }

        Extrusion Prism(List<V2> poly, double z0, double z1)
        {
            // Works on a copy, so reversing the winding does not change the part's own polygon.
            var p = new List<V2>(poly);
            // A negative signed area is reversed to give a counter-clockwise ring before the
            // profile curve is built.
            if (Poly.SignedArea(p) < 0) p.Reverse();
            var pl = new Polyline(p.Select(q => w.ToWorld(q, z0)));
            // Repeating the first point closes the polyline, which the extrusion profile needs.
            pl.Add(pl[0]);
            var curve = new PolylineCurve(pl);
            var plane = new Plane(w.ToWorld(p[0], z0), w.Plane.XAxis, w.Plane.YAxis);
            var e = Extrusion.Create(curve, plane, (z1 - z0) / w.K, capped: true);
            if (e == null) return null;
            // If the extrusion path points against the wall plane's Z axis, the extrusion is
            // rebuilt with the height negated, so every prism rises from Z0 toward Z1 in world
            // space.
            if ((e.PathEnd - e.PathStart) * w.Plane.ZAxis < 0)
                e = Extrusion.Create(curve, plane, -(z1 - z0) / w.K, capped: true);
            return e;
        }

        // ---------------- Mortar ----------------

        void AddMortar()
        {
            int lMortar = Layers.Get(doc, Layers.Kind.Mortar);
            double tol = doc.ModelAbsoluteTolerance;
            var curves = new List<Curve>();
            foreach (var ring in res.Mortar)
            {
                // Rings with fewer than three points cannot bound an area and are skipped.
                if (ring.Count < 3) continue;
                var pl = new Polyline(ring.Select(q => w.ToWorld(q, 0)));
                pl.Add(pl[0]);
                curves.Add(new PolylineCurve(pl));
            }
            if (curves.Count == 0) return;

            // The mortar is extruded from layout height 0 up to the wall top minus the recess; for
            // example TopZ 1000 with a 10 mm recess gives a body 990 units high before scaling by
            // w.K.
            double mortarHeight = res.TopZ - s.MortarRecess;
            try
            {
                // All rings are passed together, so a ring lying inside another can become a hole
                // in the same planar face rather than a separate body.
                var faces = Brep.CreatePlanarBreps(curves, tol);
                if (faces == null) return;
                foreach (var face in faces)
                {
                    // The extrusion axis starts at the middle of the face's parameter domain and
                    // runs along the wall plane's Z axis; only its direction and length matter to
                    // CreateExtrusion.
                    var near = face.Faces[0].PointAt(face.Faces[0].Domain(0).Mid, face.Faces[0].Domain(1).Mid);
                    var axis = new LineCurve(near, near + w.Plane.ZAxis * (mortarHeight / w.K));
                    var b = face.Faces[0].CreateExtrusion(axis, true);
                    if (b == null) continue;
                    var attr = new ObjectAttributes { LayerIndex = lMortar };
                    attr.SetUserString("BrickBuilder.Part", "Mortar body (joints recessed " + s.MortarRecess.ToString("0.#", IC) + " mm)");
                    var gid = doc.Objects.AddBrep(b, attr);
                    if (gid != Guid.Empty) ids.Add(gid);
                }
            }
            catch { /* planar mortar plate is a nice-to-have */ }
        }

        // ---------------- Course plans ----------------

        void AddCoursePlans()
        {
            int lPlan = Layers.Get(doc, Layers.Kind.CoursePlans);
            // A positive CoursePlanCount is used as given; otherwise one bond cycle, with at least
            // two courses. The result is then capped by the courses actually built. For example a
            // count of 0, a cycle of 4 and 3 built courses gives 3 plans.
            int courses = s.CoursePlanCount > 0 ? s.CoursePlanCount : Math.Max(2, res.CycleCourses);
            courses = Math.Min(courses, res.BuiltCourses);

            double minX = double.MaxValue, maxX = double.MinValue, minY = double.MaxValue, maxY = double.MinValue;
            foreach (var ring in res.Outline)
                foreach (var q in ring) { minX = Math.Min(minX, q.X); maxX = Math.Max(maxX, q.X); minY = Math.Min(minY, q.Y); maxY = Math.Max(maxY, q.Y); }
            // An empty outline leaves minX at MaxValue, above maxX, so no plans are drawn.
            if (minX > maxX) return;
            double width = maxX - minX, height = maxY - minY;
            // The space between plans is a quarter of the larger outline extent, but at least
            // 1000; an outline 8000 wide gives a gap of 2000.
            double gap = Math.Max(1000.0, Math.Max(width, height) * 0.25);
            // A hatch index of -1 turns off the solid fills; the pattern lookup is guarded, so a
            // failure only loses the fills.
            int hatch = -1;
            try
            {
                var pat = doc.HatchPatterns.FindName("Solid");
                hatch = pat != null ? pat.Index : -1;
            }
            catch { hatch = -1; }
            double tol = doc.ModelAbsoluteTolerance;
            // The caption height is 4 % of the larger extent, clamped to 60–250; an extent of 3000
            // gives 120.
            double textHeight = Math.Max(60.0, Math.Min(250.0, Math.Max(width, height) * 0.04));

            for (int c = 0; c < courses; c++)
            {
                // Plan c is shifted by (width + gap) × (c + 1) along layout X, so the first plan
                // already sits clear of the wall footprint and each later one sits one step
                // further on.
                var off = new V2(maxX - minX + gap, 0) * (c + 1);
                foreach (var part in res.Parts.Where(p => p.Course == c))
                {
                    var pl = new Polyline(part.Polygon.Select(q => w.ToWorld(q + off, 0)));
                    pl.Add(pl[0]);
                    var curve = new PolylineCurve(pl);
                    var attr = new ObjectAttributes { LayerIndex = lPlan };
                    var gid = doc.Objects.AddCurve(curve, attr);
                    if (gid != Guid.Empty) ids.Add(gid);

                    if (hatch >= 0)
                    {
                        try
                        {
                            // Hatch.Create is called with rotation 0, scale 1 and the model
                            // tolerance. Fill colours are set per object, red for full and bat
                            // pieces and orange for cut pieces, whatever the layer colour is.
                            var hs = Hatch.Create(curve, hatch, 0.0, 1.0, tol);
                            if (hs != null)
                                foreach (var h in hs)
                                {
                                    var ha = new ObjectAttributes { LayerIndex = lPlan,
                                        ColorSource = ObjectColorSource.ColorFromObject,
                                        ObjectColor = part.Kind == PieceKind.Cut ? Layers.CutOrange : Layers.BrickRed };
                                    var hid = doc.Objects.AddHatch(h, ha);
                                    if (hid != Guid.Empty) ids.Add(hid);
                                }
                        }
                        catch { /* fill is cosmetic */ }
                    }
                    // cross mark on bats and cut pieces
                    if (part.Kind != PieceKind.Full)
                    {
                        // The cross joins opposite corners. For a four-point rectangle, n / 2 = 2
                        // and (n / 2 + 1) % n = 3, which gives the diagonals 0–2 and 1–3. With
                        // fewer than four points only the first line is drawn.
                        var poly = part.Polygon;
                        int n = poly.Count;
                        var attrL = new ObjectAttributes { LayerIndex = lPlan };
                        var l1 = new Line(w.ToWorld(poly[0] + off, 0), w.ToWorld(poly[n / 2] + off, 0));
                        var g1 = doc.Objects.AddLine(l1, attrL);
                        if (g1 != Guid.Empty) ids.Add(g1);
                        if (n >= 4)
                        {
                            var l2 = new Line(w.ToWorld(poly[1] + off, 0), w.ToWorld(poly[(n / 2 + 1) % n] + off, 0));
                            var g2 = doc.Objects.AddLine(l2, attrL);
                            if (g2 != Guid.Empty) ids.Add(g2);
                        }
                    }
                }
                // caption
                string kind = c < res.CourseNames.Count ? res.CourseNames[c] : "";
                string caption = string.Format(IC, "Course {0} – {1}", c + 1, kind);
                // The caption sits above the plan's top edge at 1.2 text heights, at the same
                // offset as the plan.
                var cp = w.ToWorld(new V2(minX, maxY + textHeight * 1.2) + off, 0);
                AddText(caption, cp, textHeight / w.K, lPlan);
            }
        }

        /// <summary>
        /// Text lies in the wall plane, uses the current dimension style and is sized in scaled
        /// units by the caller. Any failure is swallowed, so a missing label never stops the build.
        /// </summary>
        void AddText(string text, Point3d at, double height, int layer)
        {
            try
            {
                var plane = new Plane(at, w.Plane.XAxis, w.Plane.YAxis);
                var te = TextEntity.Create(text, plane, doc.DimStyles.Current, false, 0, 0);
                if (te == null) return;
                te.TextHeight = height;
                var attr = new ObjectAttributes { LayerIndex = layer };
                var gid = doc.Objects.AddText(te, attr);
                if (gid != Guid.Empty) ids.Add(gid);
            }
            catch { /* labels are nice-to-have */ }
        }
    }
}
