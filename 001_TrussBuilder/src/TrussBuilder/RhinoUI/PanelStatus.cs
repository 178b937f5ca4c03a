/*
 * Puts plug-in geometry on per-kind child layers under one root layer, and builds the one-line
 * panel texts and the result card from the model, the selection, the settings and a design result.
 * Layers.Get finds or creates the root layer first and then the child layer, returning the index
 * the caller assigns objects to. PanelStatus turns document units, the current selection, the
 * remembered settings, the load inputs and a DesignResult into StatusLine values, each a text plus
 * a Tone. Selection keeps its last answer in two static fields keyed on the document, the
 * selection and a few settings, so repeated refreshes with unchanged input reuse it. All numbers
 * are formatted with the invariant culture through F, N0 and M.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using TrussBuilder.Core;

namespace TrussBuilder.RhinoUI
{
    // ====================== Layers ======================
    public static class Layers
    {
        /// <summary>
        /// Every child layer is looked up by the full path Root + "::" + its name, so this string
        /// is also part of each child's path.
        /// </summary>
        public const string Root = "TrussBuilder";
        /// <summary>
        /// Kind2Index casts these values to int, so the declaration order fixes the numbers it
        /// returns; reordering or inserting values changes them.
        /// </summary>
        public enum Kind
        {
            Axes, TopChord, BottomChord, Verticals, Diagonals,
            Plates, Fasteners, Labels, Nodes, Supports,
            DiagonalsRising, DiagonalsFalling
        }

        /// <summary>
        /// The child layer is found again by this name, so if a different name comes back on a
        /// later call, Get does not find the earlier layer and creates a new child beside it.
        /// </summary>
        static string Name(Kind k) => k switch
        {
            Kind.Axes => Loc.T("System lines", "Systemlinien"),
            Kind.TopChord => Loc.T("Top chord", "Obergurt"),
            Kind.BottomChord => Loc.T("Bottom chord", "Untergurt"),
            Kind.Verticals => Loc.T("Verticals", "Pfosten"),
            Kind.Diagonals => Loc.T("Diagonals", "Streben"),
            Kind.Plates => Loc.T("Plates", "Knotenbleche"),
            Kind.Fasteners => Loc.T("Fasteners", "Verbindungsmittel"),
            Kind.Nodes => Loc.T("Nodes", "Knoten"),
            Kind.DiagonalsRising => "Diagonals rising",
            Kind.DiagonalsFalling => "Diagonals falling",
            Kind.Supports => Loc.T("Supports", "Auflager"),
            _ => Loc.T("Labels", "Beschriftung")
        };
        /// <summary>
        /// Used only when a child layer is first created; a layer that already exists keeps its
        /// colour. Member kinds fall to the last arm, which picks the colour by material.
        /// </summary>
        static Color ColorOf(Kind k, MaterialKind m) => k switch
        {
            // System lines: blue.
            Kind.Axes => Color.FromArgb(90, 140, 200),
            // Plates: grey, distinct from the red steel members.
            Kind.Plates => Color.FromArgb(95, 95, 100),
            // Fasteners: near black.
            Kind.Fasteners => Color.FromArgb(40, 40, 40),
            Kind.Nodes => Color.FromArgb(70, 70, 75),
            Kind.Supports => Color.FromArgb(70, 70, 75),
            Kind.Labels => Color.FromArgb(0, 0, 0),
            _ => m == MaterialKind.Steel ? Color.FromArgb(200, 30, 60) : Color.FromArgb(196, 150, 100)
        };

        /// <summary>Layer index by member group.</summary>
        public static int Kind2Index(MemberGroup g) => g switch
        {
            MemberGroup.TopChord => (int)Kind.TopChord,
            MemberGroup.BottomChord => (int)Kind.BottomChord,
            MemberGroup.Vertical => (int)Kind.Verticals,
            _ => (int)Kind.Diagonals
        };

        /// <summary>
        /// Returns a layer index for kind k, creating the root and then the child layer on first
        /// use. The root must exist first because the child is parented to its Id.
        /// </summary>
        public static int Get(RhinoDoc doc, Kind k, MaterialKind m)
        {
            // FindByFullPath returns a negative index when no layer has that path, which triggers
            // creation.
            int rootIdx = doc.Layers.FindByFullPath(Root, -1);
            if (rootIdx < 0)
            {
                var root = new Rhino.DocObjects.Layer { Name = Root, Color = Color.FromArgb(200, 30, 60) };
                rootIdx = doc.Layers.Add(root);
            }
            var parent = doc.Layers[rootIdx];
            string full = Root + "::" + Name(k);
            int ch = doc.Layers.FindByFullPath(full, -1);
            // An existing child is returned whatever m is, so the material only affects the colour
            // of a layer at the moment it is created.
            if (ch >= 0) return ch;
            var child = new Rhino.DocObjects.Layer { Name = Name(k), Color = ColorOf(k, m), ParentLayerId = parent.Id };
            ch = doc.Layers.Add(child);
            // If Add fails and returns a negative index, the current layer is returned instead, so
            // callers always receive an index they can use.
            return ch < 0 ? doc.Layers.CurrentLayerIndex : ch;
        }
    }

    // ====================== status text for the panel ======================

    public struct StatusLine
    {
        /// <summary>
        /// Text is shown as is; Tone tells the panel how to present it (Ok, Warn or Neutral as used
        /// below).
        /// </summary>
        public string Text;
        public Tone Tone;
        public StatusLine(string text, Tone tone) { Text = text; Tone = tone; }
    }

    public static class PanelStatus
    {
        /// <summary>
        /// Starts empty; every computed key contains the "|" separators, so the first call can
        /// never match and always computes a description.
        /// </summary>
        static string _selKey = "";
        static StatusLine _selCache;

        /// <summary>
        /// Fixed decimals, invariant culture: F(2.4751, 2) gives "2.48".
        /// </summary>
        static string F(double v, int d) => v.ToString("F" + d, Inv);
        /// <summary>
        /// Whole number with thousands groups, the comma separators replaced by narrow no-break
        /// spaces: 12345.6 becomes "12,346" and then "12 346".
        /// </summary>
        static string N0(double v) => v.ToString("#,0", Inv).Replace(",", "\u202F");
        /// <summary>
        /// Metres with two decimals: 1.6667 gives "1.67 m".
        /// </summary>
        static string M(double v) => F(v, 2) + " m";

        // -------------------------------------------------------- units line
        public static StatusLine Units(RhinoDoc doc)
        {
            // Without a document no units can be read; this is the only case that warns about a
            // missing model.
            if (doc == null) return new StatusLine("No model open.", Tone.Warn);
            var sys = doc.ModelUnitSystem;
            // Unset units are reported as a warning while the text says 1 unit counts as 1 m.
            if (sys == UnitSystem.None)
                return new StatusLine(
                    "No units set – 1 unit is treated as 1 m. Set the units in Document Properties ▸ Units.",
                    Tone.Warn);
            // Number of model units in one metre. In a millimetre file this is 1000, so the 20 m
            // span is 20000, which is at least 100 and is shown as "20 000"; in feet it is about
            // 65.617, shown with up to three decimals.
            double scale = RhinoMath.UnitScale(UnitSystem.Meters, sys);
            double span = 20 * scale;
            string shown = span >= 100 ? N0(span) : span.ToString("0.###", Inv);
            return new StatusLine(
                sys + " – a 20 m span is a line " + shown + " units long.",
                Tone.Ok);
        }

        // -------------------------------------------- selection description
        //
        // What the selection is and what it would build.
        public static StatusLine Selection(RhinoDoc doc, TrussSettings s)
        {
            // Returns the same neutral dash for a missing document as for a failed read below, so
            // the panel shows a placeholder rather than an error.
            if (doc == null) return new StatusLine("—", Tone.Neutral);
            List<RhinoObject> sel;
            // The two false arguments are passed to GetSelectedObjects unchanged; any exception
            // while reading the selection falls back to the dash.
            try { sel = doc.Objects.GetSelectedObjects(false, false).ToList(); }
            catch { return new StatusLine("—", Tone.Neutral); }

            // An empty selection is answered before the cache is consulted, so it is never stored
            // as the cached key.
            if (sel.Count == 0)
                return new StatusLine(
                    "Nothing selected. Select a line (truss) or a rectangle (space frame) before clicking a button – or pick it when the command asks.",
                    Tone.Neutral);

            // The cache key compares only the document, the count, the first and last object
            // serials, the unit system, the material and the space-frame support. When none of
            // these differ, the earlier text is returned, even if other settings or the geometry
            // itself changed.
            string key = doc.RuntimeSerialNumber + "|" + sel.Count + "|" + sel[0].RuntimeSerialNumber + "|" +
                         sel[sel.Count - 1].RuntimeSerialNumber + "|" + (int)doc.ModelUnitSystem + "|" +
                         (int)s.Material + "|" + (int)s.SpaceSupport;
            // Cache hit: skips DescribeSelection, which divides curves and computes
            // recommendations.
            if (key == _selKey) return _selCache;
            StatusLine r;
            try { r = DescribeSelection(doc, s, sel); }
            catch (Exception ex) { r = new StatusLine("Could not read the selection (" + ex.Message + ").", Tone.Warn); }
            _selKey = key; _selCache = r;
            return r;
        }

        /// <summary>
        /// Decides in order: plug-in objects first, then more than one object, then non-curves,
        /// then closed curves as space-frame rectangles, and finally open curves as truss spans.
        /// </summary>
        static StatusLine DescribeSelection(RhinoDoc doc, TrussSettings s, List<RhinoObject> sel)
        {
            // Objects created by this plug-in carry a group or part user string.
            var ours = sel.Where(o => o.Attributes.GetUserString("Truss.Group") != null ||
                                      o.Attributes.GetUserString("Truss.Part") != null).ToList();
            // Plug-in objects take precedence, even when the selection also contains other
            // objects.
            if (ours.Count > 0) return DescribeOurs(sel, ours);

            if (sel.Count > 1)
                return new StatusLine(
                    sel.Count + " objects selected – select exactly one line or rectangle, or nothing and pick it during the command.",
                    Tone.Warn);
            RhinoObject one = sel[0];
            Curve c = one.Geometry as Curve;
            if (c == null)
                return new StatusLine(
                    "A " + Describe(one) + " is selected. TrussBuilder needs a line, polyline or curve (truss) or a closed rectangle (space frame).",
                    Tone.Warn);

            // Factor from model units to metres, for example 0.001 in a millimetre file, applied
            // to curve lengths below.
            double fu = RhinoMath.UnitScale(doc.ModelUnitSystem, UnitSystem.Meters);

            // A closed curve is read as the rectangle of a space frame.
            if (c.IsClosed)
            {
                Point3d[] R;
                // Corners4 returns null on success and fills R with the corners; otherwise the
                // returned text explains why the curve is not a usable rectangle.
                string bad = RectFrame.Corners4(c, out R);
                if (bad != null)
                    return new StatusLine("Closed curve: " + bad + " A truss needs an open curve.", Tone.Warn);
                var rf = new RectFrame(R, doc, 1.0);
                double Lx = rf.LxM, Ly = rf.LyM;
                // Only the longer side is checked against 2–150 m; outside that range the text
                // points at the units instead of giving a recommendation.
                if (Math.Max(Lx, Ly) < 2 || Math.Max(Lx, Ly) > 150)
                    return new StatusLine(
                        $"Rectangle {F(Lx, 3)} × {F(Ly, 3)} m – unusual for a space frame. Check the units; TrussBuilder will ask which size you mean.",
                        Tone.Warn);
                bool edges = s.SpaceSupport == SpaceSupport.Edges;
                double h = SpaceBuilder.RecommendedDepth(Lx, Ly, s.SpaceSupport);
                // Grid module is 1.4 × depth clamped to 0.8–4.0 m. With h = 1.0 m the module is
                // 1.4 m, so Lx = 12 m gives round(8.57) = 9 modules of 1.33 m.
                double module = Math.Max(0.8, Math.Min(4.0, 1.4 * h));
                int nx = Math.Max(1, (int)Math.Round(Lx / module));
                int ny = Math.Max(1, (int)Math.Round(Ly / module));
                // Depth for the other support type, so the text can compare both options.
                double hOther = SpaceBuilder.RecommendedDepth(Lx, Ly, edges ? SpaceSupport.Corners : SpaceSupport.Edges);
                return new StatusLine(
                    $"Rectangle {F(Lx, 2)} × {F(Ly, 2)} m ({N0(Lx * Ly)} m²) → space frame. {(edges ? "Supported on all edges" : "Supported at 4 corners")}: depth ≈ {M(h)} ({(edges ? "shorter side/20" : "longer side/15")}), grid ≈ {nx} × {ny} modules of {F(Lx / nx, 2)} m. {(edges ? "With 4 corner supports" : "With edge supports")}: depth ≈ {M(hOther)}.",
                    Tone.Ok);
            }

            // Validate returns null when the open curve is usable; any other value is shown as the
            // warning.
            string why = CurveFrame.Validate(c, doc);
            if (why != null) return new StatusLine(why, Tone.Warn);

            // linN is the length along the curve in metres and horN its length in plan; the
            // recommendation is based on the plan span.
            double linN = c.GetLength() * fu, horN = HorizontalLength(c) * fu;
            if (linN < 2 || linN > 150)
                return new StatusLine("Curve " + linN.ToString("0.###", Inv) + " m long – unusual for a truss. In a millimetre file a 20 m span is 20000. TrussBuilder will ask which span you mean.",
                                      Tone.Warn);

            bool steel = s.Material == MaterialKind.Steel;
            // Steel uses depth l/15 to l/10 with l/12 suggested; timber uses l/12 to l/8 with l/10
            // suggested.
            double depDen = steel ? 15 : 12;           // depth range l/depDen – l/depMin
            double depMin = steel ? 10 : 8;
            double depSug = steel ? 12 : 10;           // suggested depth l/depSug
            double depth = horN / depSug;
            // Since depth = horN / depSug, for any positive span this rounds to depSug itself,
            // giving 12 panels for steel and 10 for timber.
            int panels = Math.Max(2, (int)Math.Round(horN / depth));
            // Odd counts are made even before the count is clamped to 2–60.
            if (panels % 2 == 1) panels++;
            panels = Math.Max(2, Math.Min(60, panels));

            // Called a curve only when its length exceeds the plan span by more than 1 %, as with
            // an arch or a sloped line.
            string span = Math.Abs(linN - horN) > 0.01 * horN
                ? $"Curve, span {M(horN)} (length {M(linN)})"
                : "Line, span " + M(horN);
            // Example, 24 m steel span: "depth 1.60–2.40 m (l/15–l/10), suggested 2.00 m with 12
            // panels of 2.00 m".
            return new StatusLine(
                span + " → " + (steel ? "steel" : "timber") +
                " truss: depth " + F(horN / depDen, 2) + "–" + M(horN / depMin) + " (l/" + depDen + "–l/" + depMin + ")" +
                ", suggested " + M(depth) + " with " + panels + " panels of " + M(horN / panels) + ".",
                Tone.Ok);
        }

        /// <summary>Describes a selection that contains objects created by
        /// this plug-in; members carry their section, force and utilisation
        /// as user strings.</summary>
        static StatusLine DescribeOurs(List<RhinoObject> sel, List<RhinoObject> ours)
        {
            // Only members carry a section string; system lines, plates and fasteners are counted
            // among the rest.
            var sections = ours.Where(o => o.Attributes.GetUserString("Truss.Section") != null).ToList();
            // The detailed line is given only when the selection is exactly one member.
            if (sel.Count == 1 && sections.Count == 1)
            {
                RhinoObject o = sections[0];
                var a = o.Attributes;
                // Num gives NaN for a missing or unreadable value, which leaves out the force part
                // and shows η as a dash.
                double n = Num(a.GetUserString("Truss.N_Ed_kN")), eta = Num(a.GetUserString("Truss.Utilization"));
                // A negative axial force is labelled compression, zero or positive tension.
                string force = double.IsNaN(n) ? "" : $" · N = {F(n, 0)} kN ({(n < 0 ? "compression" : "tension")})";
                string dir = a.GetUserString("Truss.Direction");
                // Warns only when a utilisation was read and exceeds 1.
                return new StatusLine(
                    "TrussBuilder member: " + a.GetUserString("Truss.Group") + " " + a.GetUserString("Truss.Section") + " " + (a.GetUserString("Truss.Material") ?? "") + " · " +
                    (a.GetUserString("Truss.Length_mm") ?? "?") + " mm" + force + " · η " + (double.IsNaN(eta) ? "—" : F(eta, 2)) +
                    (string.IsNullOrEmpty(dir) ? "" : " · diagonal " + dir),
                    double.IsNaN(eta) || eta <= 1 ? Tone.Ok : Tone.Warn);
            }
            // Aggregates over all selected members: highest η, summed steel mass and summed timber
            // volume.
            double eta2 = 0, kg = 0, m3 = 0;
            foreach (RhinoObject o in sections)
            {
                double e = Num(o.Attributes.GetUserString("Truss.Utilization"));
                // Unreadable values and values of 50 or more are left out of the maximum.
                if (!double.IsNaN(e) && e < 50) eta2 = Math.Max(eta2, e);
                double k = Num(o.Attributes.GetUserString("Truss.Mass_kg")); if (!double.IsNaN(k)) kg += k;
                double v = Num(o.Attributes.GetUserString("Truss.Volume_m3")); if (!double.IsNaN(v)) m3 += v;
            }
            // Plug-in objects but no members: only a count is given.
            if (sections.Count == 0)
                return new StatusLine(ours.Count + " TrussBuilder objects selected (system lines, plates or fasteners).", Tone.Neutral);
            // Any positive summed steel mass is reported as steel; otherwise the timber volume is
            // shown, which is 0.00 m³ when none was read.
            var mass = kg > 0
                ? "approx. " + N0(kg) + " kg steel in the members"
                : "approx. " + F(m3, 2) + " m³ timber";
            // The bracketed count is every selected object that is not a member, including any
            // non-plug-in objects.
            return new StatusLine(
                "TrussBuilder objects selected: " + sections.Count + " members (+ " + (sel.Count - sections.Count) + " lines, plates, fasteners) · highest η " + F(eta2, 2) + " · " + mass + ".",
                eta2 > 1 ? Tone.Warn : Tone.Ok);
        }

        static double Num(string v)
        {
            double x;
            // Parsed with the invariant culture and float style, so "1.25" and "1e3" are read
            // regardless of the user's locale; null or bad input gives NaN.
            return v != null && double.TryParse(v, System.Globalization.NumberStyles.Float, Inv, out x) ? x : double.NaN;
        }

        /// <summary>
        /// Plan length of the curve: 128 parameter steps, summing each step's XY distance and
        /// ignoring Z. A line from (0,0,0) to (20,0,2) gives 20, while its length is about 20.1.
        /// </summary>
        static double HorizontalLength(Curve c)
        {
            double[] pts = c.DivideByCount(128, true);
            // If division fails, the XY distance between the end points is used instead.
            if (pts == null || pts.Length < 2)
            {
                Point3d a = c.PointAtStart, b = c.PointAtEnd;
                return Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y));
            }
            double sum = 0;
            Point3d prev = c.PointAt(pts[0]);
            for (int i = 1; i < pts.Length; i++)
            {
                Point3d p = c.PointAt(pts[i]);
                sum += Math.Sqrt((p.X - prev.X) * (p.X - prev.X) + (p.Y - prev.Y) * (p.Y - prev.Y));
                prev = p;
            }
            return sum;
        }

        /// <summary>
        /// Readable noun for a non-curve selection, used in the "A … is selected" warning.
        /// </summary>
        static string Describe(RhinoObject o)
        {
            switch (o.ObjectType)
            {
                case ObjectType.Brep: return "polysurface";
                case ObjectType.Surface: return "surface";
                case ObjectType.Extrusion: return "extrusion";
                case ObjectType.Mesh: return "mesh";
                case ObjectType.SubD: return "SubD";
                case ObjectType.Point: return "point";
                case ObjectType.InstanceReference: return "block";
                case ObjectType.Annotation: return "text or dimension";
                case ObjectType.TextDot: return "text dot";
                // Other object types use their enum name in lower case.
                default: return o.ObjectType.ToString().ToLowerInvariant();
            }
        }

        // ------------------------------------------------ settings remembered
        public static StatusLine Remembered(TrussSettings s)
        {
            // Summarises the settings the next build will use; the space frame and the two truss
            // materials each have their own wording.
            if (s.Kind == StructureKind.Space)
            {
                string outSpc = s.Detail == DetailLevel.Axes ? "axes only"
                    : (s.Detail == DetailLevel.Members ? "tubes only" : "tubes + ball nodes");
                return new StatusLine(
                    "Space frame · " + SteelMat.Name(s.SteelGrade) + " tubes · " +
                    (s.SpaceType == SpaceType.Offset ? "offset pyramids" : "orthogonal grid") + " · " +
                    (s.SpaceSupport == SpaceSupport.Edges ? "supported on all edges" : "supported at 4 corners") + " · " +
                    "rectangle = " + (s.RectIsTop ? "top" : "bottom") + " layer · output: " + outSpc + ".",
                    Tone.Neutral);
            }
            string outText = s.Detail == DetailLevel.Axes ? "system lines only"
                : (s.Detail == DetailLevel.Members ? "members" : "members + joints");
            string shape = Loc.ShapeName(s.Shape).ToLowerInvariant();
            string type = Loc.TypeName(s.Type);
            if (s.Material == MaterialKind.Steel)
            {
                // Warren trusses have no vertical family in the text, so that part is left out.
                bool warren = s.Type == TrussType.Warren;
                return new StatusLine(
                    "Steel truss · " + SteelMat.Name(s.SteelGrade) + " · " + type + " · " + shape +
                    " · chords " + Loc.FamilyName(s.ChordFamily) + ", " +
                    (warren ? "" : "verticals " + Loc.FamilyName(s.VerticalFamily) + ", ") +
                    "diagonals " + Loc.FamilyName(s.DiagonalFamily) +
                    " · top chord held at " + (s.Bracing == LateralBracing.EveryNode ? "every node" : "every second node") +
                    " · output: " + outText + ".",
                    Tone.Neutral);
            }
            var tm = TimberMat.Get(s.TimberGrade);
            // A timber width of zero or less is shown as "automatic".
            return new StatusLine(
                "Timber truss · " + tm.Name + " " + (tm.Glulam ? "glulam" : "solid timber") + " · " + type + " · " + shape +
                " · member width " + (s.TimberWidth > 0 ? s.TimberWidth + " mm" : "automatic") +
                " · top chord held at " + (s.Bracing == LateralBracing.EveryNode ? "every node" : "every second node") +
                " · output: " + outText + ".",
                Tone.Neutral);
        }

        // ------------------------------------------------------ load budget
        public static StatusLine Loads(TrussSettings s)
        {
            // Design load 1.35·g + 1.5·q. With g = 1.0 and q = 0.75 this is 2.475, shown as "2.48"
            // kN/m²; at 5 m spacing each truss carries 12.4 kN/m.
            double ed = 1.35 * s.Gk + 1.5 * s.Qk;
            // The kg/m² hint multiplies g by 100.
            string table = Loc.LoadName(s.Load) + ": build-up g = " + F(s.Gk, 2) + " kN/m² (≈ "
                         + N0(s.Gk * 100) + " kg/m²), snow/use q = " + F(s.Qk, 2) + " kN/m²";
            if (s.Kind == StructureKind.Space)
                return new StatusLine(table + " → " + F(ed, 2) + " kN/m² over the whole rectangle (1.35·g + 1.5·q, safety factors included) plus self-weight.", Tone.Neutral);
            return new StatusLine(table + ", trusses " + M(s.Spacing) + " apart → each truss carries " +
                                  F(ed * s.Spacing, 1) + " kN/m (= (1.35 × " + F(s.Gk, 2) + " + 1.5 × " + F(s.Qk, 2) + ") × " + F(s.Spacing, 2) + ", safety factors included) plus its own weight.", Tone.Neutral);
        }

        // -------------------------------------------- result readout for the card
        public sealed class ResultSummary
        {
            public string Title;
            public StatusLine Strength;      // worst utilisation and where it is
            public StatusLine Deflection;    // deflection vs limit + camber
            public StatusLine Quantity;      // steel / timber amounts
            public string Grain;             // diagonal directions, timber only
            public string Created;           // creation time
            /// <summary>
            /// Filled by Summarise with one row per group that is present in the result.
            /// </summary>
            public List<GroupRow> Groups = new List<GroupRow>();
        }
        /// <summary>
        /// Every field is already formatted text for the card; Over marks a group with η above 1 or
        /// infinite.
        /// </summary>
        public sealed class GroupRow
        {
            public string Group, Section, Force, Eta;
            public bool Over;
        }

        /// <summary>
        /// Builds the result card: a title and quantity line that differ between space frame and
        /// truss, then rows per group, the worst utilisation and the deflection check.
        /// </summary>
        public static ResultSummary Summarise(DesignResult r, DateTime time)
        {
            // No result gives no card; callers must handle null.
            if (r == null) return null;
            TrussSettings s = r.Settings;
            var o = new ResultSummary
            {
                Created = "Created at " + time.ToString("HH:mm", Inv) + " – the report is also in the command history."
            };
            bool steel = s.Material == MaterialKind.Steel;
            // Used here only to choose between the roof and floor deflection limit text.
            LoadSpec load = LoadSpec.Get(s.Load, s.Gk, s.Qk);

            if (r.Space != null)
            {
                SpaceTopology sp = r.Space;
                o.Title = "Space frame " + F(sp.Lx, 2) + " × " + F(sp.Ly, 2) + " m · " +
                          SteelMat.Name(s.SteelGrade) + " tubes · " +
                          (s.SpaceType == SpaceType.Offset ? "offset pyramids" : "orthogonal grid") +
                          " · depth " + M(sp.Depth) + " · " + sp.Nx + " × " + sp.Ny + " modules · " +
                          (s.SpaceSupport == SpaceSupport.Edges ? "edge supports" : "4 corner supports");
                // Floors the area at 1e-6 so a degenerate rectangle does not divide by zero in the
                // kg/m² figure.
                double qArea = Math.Max(1e-6, sp.Lx * sp.Ly);
                o.Quantity = new StatusLine(
                    "Steel approx. " + N0(r.TotalSteelKg) + " kg = " + F(r.TotalSteelKg / qArea, 1) +
                    " kg/m² incl. " + sp.Nodes.Count + " ball nodes Ø " + F(r.BallDiameter, 0) +
                    " mm (largest bolt " + r.BoltMax + ", grade 10.9).",
                    Tone.Neutral);
            }
            else
            {
                TrussTopology topo = r.Topo;
                string matName = steel ? "Steel truss " + SteelMat.Name(s.SteelGrade)
                                       : "Timber truss " + TimberMat.Get(s.TimberGrade).Name;
                // The depth is floored at 0.01 m for the l/… ratio, so a zero depth does not
                // divide by zero.
                o.Title = matName + " · " + Loc.TypeName(s.Type) +
                          " · span " + M(topo.SpanX) + " · depth " + M(topo.MaxDepth) + " (l/" +
                          F(topo.SpanX / Math.Max(0.01, topo.MaxDepth), 0) + ") · " + topo.Panels + " panels" + (s.Count > 1 ? " · " + s.Count + " trusses" : "");
                if (steel)
                    o.Quantity = new StatusLine(
                        "Steel approx. " + N0(r.TotalSteelKg) + " kg per truss (" + F(r.TotalSteelKg / Math.Max(0.1, topo.SpanX), 0) + " kg/m) + approx. 10 % for joints · gusset plates " + F(r.PlateT, 0) + " mm.",
                        Tone.Neutral);
                else
                {
                    // Distinct dowel diameters, sorted and shown joined by "/", for example
                    // "12/16". The B joint list is added only when the A list exists.
                    var dowels = new SortedSet<double>();
                    if (r.TimberJointA != null) foreach (var dj in r.TimberJointA.Concat(r.TimberJointB)) if (dj != null) dowels.Add(dj.D);
                    foreach (var dj in r.ChordNodeDowels.Values) dowels.Add(dj.D);
                    o.Quantity = new StatusLine(
                        "Timber approx. " + F(r.TotalTimberM3, 2) + " m³ per truss · all members " + F(r.TimberWidth, 0) + " mm wide · " +
                        r.PlateCount + " slotted-in steel plate" + (r.PlateCount > 1 ? "s" : "") + " " +
                        F(r.PlateT, 0) + " mm per joint · dowels Ø " + (dowels.Count == 0 ? "—" : string.Join("/", dowels.Select((d => d.ToString("0", Inv))))) + " mm.",
                        Tone.Neutral);
                    // The grain hint is produced only for timber trusses.
                    o.Grain = GrainText(topo);
                }
            }

            // One row per group present.
            var groups = r.Groups.Where(g => g.Present).ToList();
            foreach (GroupResult g in groups)
            {
                o.Groups.Add(new GroupRow
                {
                    Group = Loc.GroupName(g.Group),
                    Section = (steel ? g.Name : g.Name + " mm") + (g.Overridden ? " *" : ""),
                    Force = ForceText(g),
                    Eta = Report.Eta(g.Eta),
                    Over = g.Eta > 1 || double.IsInfinity(g.Eta)
                });
            }

            // Infinite η sorts as 99 so it ranks above finite values; the first element is the
            // worst group, or null if none is present.
            GroupResult worst = groups.OrderByDescending(g => double.IsInfinity(g.Eta) ? 99 : g.Eta).FirstOrDefault();
            if (worst != null && (worst.Eta > 1 || double.IsInfinity(worst.Eta)))
                o.Strength = new StatusLine(
                    Loc.GroupName(worst.Group) + " over-utilised (η " + Report.Eta(worst.Eta) + "). " +
                    (r.Hint ?? "Increase the depth, reduce the spacing or choose a stronger grade."),
                    Tone.Warn);
            else if (worst != null)
                o.Strength = new StatusLine(
                    "All members OK – highest utilisation η " + Report.Eta(worst.Eta) + " (" + Loc.GroupName(worst.Group).ToLowerInvariant() + ").",
                    Tone.Ok);
            else o.Strength = new StatusLine("—", Tone.Neutral);

            // The small tolerance lets a deflection equal to the limit pass despite rounding: with
            // an 80 mm limit, up to 80.008 mm counts as OK.
            bool defOk = r.Deflection <= r.DeflectionLimit * 1.0001;
            o.Deflection = new StatusLine(
                "Deflection " + F(r.Deflection, 0) + " mm – limit " + F(r.DeflectionLimit, 0) + " mm (span/" + (load.IsRoof ? 250 : 300) + ", " + (load.IsRoof ? "roof" : "floor") + ")" +
                (steel ? "" : ", incl. creep and joint slip") + ". Suggested camber approx. " + F(r.Camber, 0) + " mm (= deflection under permanent load)." + (defOk ? "" : " Too much – increase the depth."),
                defOk ? Tone.Ok : Tone.Warn);
            return o;
        }

        /// <summary>
        /// Forces under 0.5 kN in magnitude are treated as zero, so NmaxT = 12.4 with NmaxC = −0.3
        /// gives "+12 kN" and both near zero give "0 kN".
        /// </summary>
        static string ForceText(GroupResult g)
        {
            double t = Math.Abs(g.NmaxT) < 0.5 ? 0 : g.NmaxT, c = Math.Abs(g.NmaxC) < 0.5 ? 0 : g.NmaxC;
            if (t > 0 && c < 0) return "+" + F(t, 0) + " / " + F(c, 0) + " kN";
            if (t > 0) return "+" + F(t, 0) + " kN";
            if (c < 0) return F(c, 0) + " kN";
            return "0 kN";
        }

        /// <summary>Wood-grain hint: the two diagonal families run at
        /// different angles to the horizontal and one texture image needs
        /// both rotations.</summary>
        static string GrainText(TrussTopology t)
        {
            // Angle of each diagonal to the horizontal, 0..90 deg. Members
            // rising left->right (dx*dy > 0) and falling ones are collected
            // separately.
            var rising = new List<double>();
            // Members with dx·dy of zero or less, including purely vertical or horizontal ones,
            // end up in this list.
            var falling = new List<double>();
            foreach (TMember m in t.Members)
            {
                if (m.Group != MemberGroup.Diagonal) continue;
                TNode A = t.Nodes[m.A], B = t.Nodes[m.B];
                double dx = B.X - A.X, dy = B.Y - A.Y;
                // Zero-length diagonals have no direction and are skipped.
                if (Math.Abs(dx) < 1e-9 && Math.Abs(dy) < 1e-9) continue;
                // Absolute values keep the angle between 0 and 90 degrees whichever end is A.
                double ang = Math.Atan2(Math.Abs(dy), Math.Abs(dx)) * 180.0 / Math.PI;
                if (dx * dy > 0) rising.Add(ang); else falling.Add(ang);
            }
            Func<List<double>, string> range = l =>
            {
                if (l.Count == 0) return "none";
                double lo = l.Min(), hi = l.Max();
                // A spread under 1.5° is shown as one mean: 38.2 and 39.0 give "≈ 39°"; otherwise
                // a range such as "35–42°".
                return hi - lo < 1.5 ? "≈ " + F((lo + hi) / 2, 0) + "°" : F(lo, 0) + "–" + F(hi, 0) + "°";
            };
            return $"Diagonals rising {range(rising)}, falling {range(falling)} to the horizontal. Rotate the wood texture on the two layers by these angles (in opposite directions) – see \"Rendering timber\".";
        }

        /// <summary>
        /// Invariant culture so that formatted numbers always use "." as the decimal point,
        /// matching what Num parses back from user strings.
        /// </summary>
        static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;
    }
}
