/*
 * Builds Rhino geometry for a designed truss (member solids, joint plates, fasteners, axes and
 * labels) and adds it to the document as one named group per placed copy. The constructor caches
 * node points and plane normals. BuildItems then fills a shared item list, and it always calls
 * ComputeEnds first, because the web bars and both joint builders read the per-end cut data that
 * ComputeEnds stores. Build commits that list through Commit, while PreviewItems returns only the
 * loose geometry with its colours. Each bar is built inside its own try block and a failure is
 * logged, so one bad bar does not stop the others.
 */
namespace TrussBuilder.RhinoUI;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Rhino;
using Rhino.Geometry;
using TrussBuilder.Core;
using BrepColor = System.Tuple<Rhino.Geometry.GeometryBase, System.Drawing.Color>;

/// <summary>
/// Turns a DesignResult into 3D geometry: trimmed member solids, gusset or
/// slotted-in plates, fasteners, axes and labels, then places the result as
/// many times as requested (spacing running in the truss plane's normal).
/// </summary>
public sealed class GeometryBuilder
{
    static readonly System.Drawing.Color SteelColor = System.Drawing.Color.FromArgb(200, 30, 60);
    static readonly System.Drawing.Color TimberColor = System.Drawing.Color.FromArgb(196, 150, 100);
    static readonly System.Drawing.Color PlateColor = System.Drawing.Color.FromArgb(95, 95, 100);
    static readonly System.Drawing.Color FastenerColor = System.Drawing.Color.FromArgb(45, 45, 45);

    readonly RhinoDoc doc;
    readonly CurveFrame cf;
    readonly DesignResult r;
    readonly TrussSettings s;
    readonly TrussTopology t;
    readonly double mm;                      // millimetre -> model unit
    readonly double tol;
    readonly bool steel;
    readonly bool preview;
    /// <summary>
    /// Node positions in model units, filled in the order of t.Nodes; the rest of the class indexes
    /// P and PN by node id.
    /// </summary>
    readonly Point3d[] P;
    /// <summary>
    /// Truss plane normal at each node, taken at the node's station S along the curve frame.
    /// </summary>
    readonly Vector3d[] PN;

    /// <summary>
    /// A pending output object: either loose geometry in Geo, or a block instance when IdefIndex
    /// &gt;= 0, placed by Xf, with Geo left null.
    /// </summary>
    sealed class Item { public GeometryBase Geo; public Layers.Kind Layer; public System.Drawing.Color Color;
        public string Name; public Dictionary<string, string> Text;
        public int IdefIndex = -1; public Transform Xf = Transform.Identity; }   // blocks stay blocks

    /// <summary>
    /// Cut data for one end of a web bar. E points from this node to the bar's far node, and N is
    /// the plane normal. Off is the cut distance along V from the node. AxisCut and AxisFar are
    /// where the cut line meets the bar axis and the bar's farther edge, measured along E. Cut is
    /// true only when a host was found; otherwise the frame and distances stay zero.
    /// </summary>
    sealed class EndInfo
    {
        public int Node;
        public TMember Host;
        public Vector3d E, U, V, N;
        public double Off, AxisCut, AxisFar, Half, HostHalf;
        public bool Cut;
        public int Prio;
    }

    /// <summary>
    /// Indexed by bar Id; entries for chord bars stay null because ComputeEnds skips chords.
    /// </summary>
    EndInfo[] endStart, endEnd;
    readonly List<Item> items = new();
    /// <summary>
    /// Ids of every object Commit adds, across all placed copies.
    /// </summary>
    public readonly List<Guid> Created = new();

    public GeometryBuilder(RhinoDoc doc, CurveFrame cf, DesignResult r, bool preview = false)
    {
        this.doc = doc; this.cf = cf; this.r = r; this.s = r.Settings; this.t = r.Topo;
        this.preview = preview;          // preview: no axes, labels or fastener blocks
        // Lengths measured in millimetres are multiplied by mm throughout; tol is used for
        // trimming, capping and curve unions.
        mm = 0.001 * cf.FromM; tol = doc.ModelAbsoluteTolerance;
        steel = s.Material == MaterialKind.Steel;
        P = new Point3d[t.Nodes.Count]; PN = new Vector3d[t.Nodes.Count];
        for (int i = 0; i < P.Length; i++)
        {
            P[i] = cf.NodePoint(t.Nodes[i]);
            PN[i] = cf.PlaneNormalAtM(t.Nodes[i].S);
        }
    }

    // ---------------- geometry construction ----------------

    public int Build()
    {
        // Uses the detail level from the settings; the return value is the number of document
        // objects Commit added.
        BuildItems(s.Detail);
        return Commit();
    }

    /// <summary>
    /// The built geometry as plain (geometry, colour) pairs, without adding
    /// it to the Rhino document. This drives the live preview.
    /// </summary>
    public List<BrepColor> PreviewItems(DetailLevel detail)
    {
        BuildItems(detail);
        // Block items have no Geo, so bolts and dowels never appear in the preview list.
        return items.Where(i => i.Geo != null).Select(i => Tuple.Create(i.Geo, i.Color)).ToList();
    }

    void BuildItems(DetailLevel detail)
    {
        // Cleared so that repeated preview calls do not pile up items from earlier builds.
        items.Clear();
        // Always runs, even at axes-only detail, because endStart and endEnd must exist before any
        // bar or joint is built.
        ComputeEnds();
        if (!preview) AddAxes();
        if (detail != DetailLevel.Axes)
        {
            foreach (var bar in t.Bars)
            {
                try
                {
                    if (IsChord(bar.Group)) AddChordBar(bar); else AddWebBar(bar);
                }
                catch (Exception ex) { RhinoApp.WriteLine("TrussBuilder: bar " + bar.Id + ": " + ex.Message); }
            }
        }
        if (detail == DetailLevel.Full)
        {
            // A single exception here drops every remaining joint, unlike the per-bar handling
            // above.
            try { if (steel) AddSteelJoints(); else AddTimberJoints(); }
            catch (Exception ex) { if (!preview) RhinoApp.WriteLine("TrussBuilder: joints: " + ex.Message); }
        }
        if (s.Labels && !preview) AddLabels();
    }


    static bool IsChord(MemberGroup g) => g == MemberGroup.TopChord || g == MemberGroup.BottomChord;

    SectionShape ShapeOf(MemberGroup g)
    {
        var gr = r.G(g);
        // Double angles are rebuilt with a gap taken from the plate thickness; every other group
        // uses its stored shape.
        if (steel && gr.Steel?.Family == SteelFamily.DoubleAngle)
            return Core.SteelCatalog.ShapeWithGap(gr.Steel, r.PlateT);
        return gr.Shape;
    }
    // Half depth in model units.
    double HalfDepth(MemberGroup g) => ShapeOf(g).Depth / 2 * mm;
    double HalfWidth(MemberGroup g) => ShapeOf(g).Width / 2 * mm;
    SteelFamily Fam(MemberGroup g) => s.FamilyOf(g);
    bool IsRod(MemberGroup g) => steel && Fam(g) == SteelFamily.Rod;
    System.Drawing.Color MemberColor => steel ? SteelColor : TimberColor;

    // Unit vector; zero-safe.
    static Vector3d Unit(Vector3d v) { v.Unitize(); return v; }
    /// Up-vector for a member's footprint: perpendicular to its axis and to the
    /// truss normal, pointing upwards where possible.
    Vector3d UpFor(Vector3d d, Vector3d n)
    {
        // n × d lies in the truss plane and is square to the axis. If the axis is parallel to n, Z
        // × d is tried, and failing that the X axis. Example: a chord along X with n = Y gives Y ×
        // X = −Z, which is flipped to +Z.
        var u = Vector3d.CrossProduct(n, d);
        if (!u.Unitize())
        {
            u = Vector3d.CrossProduct(Vector3d.ZAxis, d);
            if (!u.Unitize()) u = Vector3d.XAxis;
        }
        if (u.Z < -1e-9) u = -u;
        // Removes any component along the axis, which the X-axis fallback may carry, so up stays
        // perpendicular to d.
        u -= d * (u * d); u.Unitize();
        return u;
    }
    /// <summary>
    /// Invariant culture keeps '.' as the decimal mark in user text whatever the system locale.
    /// </summary>
    string Str(double v, int dec) => v.ToString("F" + dec, CultureInfo.InvariantCulture);

    // User text on the member solids.
    Dictionary<string, string> MemberText(TBar bar)
    {
        var gr = r.G(bar.Group);
        // A bar can span several analysis members. nMax keeps the force of largest magnitude with
        // its sign, so −12.3 and 8.0 give −12.3. util ignores infinite values and stays 0 if every
        // value is infinite.
        double nMax = 0, util = 0;
        foreach (int mi in bar.Members)
        {
            if (Math.Abs(r.N[mi]) > Math.Abs(nMax)) nMax = r.N[mi];
            if (!double.IsInfinity(r.Eta[mi])) util = Math.Max(util, r.Eta[mi]);
        }
        string mat = steel ? SteelMat.Name(s.SteelGrade) : TimberMat.Get(s.TimberGrade).Name;
        var d = new Dictionary<string, string>
        {
            [Loc.T("Truss.Group", "Fachwerk.Gruppe")] = Loc.GroupName(bar.Group),
            [Loc.T("Truss.Section", "Fachwerk.Profil")] = steel ? gr.Name : gr.Name + " mm",
            [Loc.T("Truss.Material", "Fachwerk.Material")] = mat,
            [Loc.T("Truss.Length_mm", "Fachwerk.Laenge_mm")] = Str(bar.Length * 1000, 0),
            [Loc.T("Truss.N_Ed_kN", "Fachwerk.N_Ed_kN")] = Str(nMax, 1),
            [Loc.T("Truss.Utilization", "Fachwerk.Ausnutzung")] = Str(util, 2),
        };
        // Mass is MassPerM times the length in metres. Otherwise volume is B·H in mm², times 1e-6,
        // times the length: 100 × 200 mm over 3 m gives 0.060 m³.
        if (steel && gr.Steel != null) d[Loc.T("Truss.Mass_kg", "Fachwerk.Masse_kg")] = Str(gr.Steel.MassPerM * bar.Length, 1);
        else d[Loc.T("Truss.Volume_m3", "Fachwerk.Volumen_m3")] = Str(gr.B * gr.H * 1e-6 * bar.Length, 3);
        return d;
    }

    void Add(GeometryBase g, Layers.Kind layer, System.Drawing.Color c,
             string name = null, Dictionary<string, string> text = null)
    {
        // Null geometry and invalid breps are dropped silently, so callers can pass results
        // without checking them.
        if (g == null) return;
        if (g is Brep bd && !bd.IsValid) return;
        items.Add(new Item { Geo = g, Layer = layer, Color = c, Name = name, Text = text });
    }

    // ---------------- web ends ----------------

    /// <summary>For every web bar end at a node: its host member, the node frame
    /// (U along the host, V across it towards the bar) and how far the end is cut
    /// back so it clears the host and the other web ends there.</summary>
    void ComputeEnds()
    {
        endStart = new EndInfo[t.Bars.Count];
        endEnd = new EndInfo[t.Bars.Count];
        // Collects every web end by the node it sits on, so ends that meet at one node can be
        // cleared against each other.
        var byNode = new Dictionary<int, List<Tuple<TBar, int>>>();
        foreach (var bar in t.Bars)
        {
            if (IsChord(bar.Group)) continue;
            for (int side = 0; side < 2; side++)
            {
                int node = side == 0 ? bar.Nodes[0] : bar.Nodes[bar.Nodes.Count - 1];
                if (!byNode.TryGetValue(node, out var list)) byNode[node] = list = new List<Tuple<TBar, int>>();
                list.Add(Tuple.Create(bar, side));
            }
        }
        foreach (var kv in byNode)
        {
            int node = kv.Key;
            var ends = new List<EndInfo>();
            foreach (var entry in kv.Value)
            {
                var bar = entry.Item1; int side = entry.Item2;
                // m is the analysis member at this end of the bar; the host lookup and the joint
                // data are both keyed on it.
                var m = t.Members[side == 0 ? bar.Members[0] : bar.Members[bar.Members.Count - 1]];
                int far = side == 0 ? bar.Nodes[bar.Nodes.Count - 1] : bar.Nodes[0];
                var e = new EndInfo { Node = node, N = PN[node] };
                // E uses the bar's far node, not the next node, so it follows the whole bar.
                e.E = Unit(P[far] - P[node]);
                // Rods reserve 1.1 × their diameter as half width; other sections use half their
                // depth.
                e.Half = IsRod(bar.Group) ? 1.1 * r.G(bar.Group).Steel.D * mm : HalfDepth(bar.Group);
                e.Prio = bar.Group == MemberGroup.Vertical ? 0 : 1;
                e.Host = Designer.HostAt(t, node, m);
                if (e.Host != null)
                {
                    e.U = HostDirection(node, e.Host);
                    e.V = Unit(Vector3d.CrossProduct(e.N, e.U));
                    // V is flipped to the bar's side of the host, so the cut planes lie between
                    // host and bar.
                    if (e.V * e.E < 0) e.V = -e.V;
                    e.HostHalf = HalfDepth(e.Host.Group);
                    e.Cut = true;
                }
                if (side == 0) endStart[bar.Id] = e; else endEnd[bar.Id] = e;
                ends.Add(e);
            }
            double clear = 5 * mm;
            foreach (var e in ends)
            {
                if (!e.Cut) continue;
                // sinA is the part of the bar direction across the host. It is clamped at 0.05 so
                // near-parallel bars do not get an unbounded AxisCut. cosA is the part along the
                // host.
                double sinA = Math.Max(0.05, e.E * e.V);
                double cosA = Math.Abs(e.E * e.U);
                // Baseline cut distance: host half depth plus 15 mm for steel, or 0 mm for timber.
                double off = e.HostHalf + GapFor(node) * mm;
                bool low = e.Prio == 0;
                foreach (var o in ends)
                {
                    if (o == e || !o.Cut) continue;
                    // A vertical end is pushed back only by other verticals. A diagonal end is
                    // pushed back past every other cut end at the node, verticals included.
                    if (low && o.Prio > 0) continue;       // verticals give way to diagonals
                    double top = StripOverlapTop(e, o);
                    if (top > 0) off = Math.Max(off, top + clear);
                }
                e.Off = off;
                // Example: Off 100 mm and a bar at 45° (sinA = cosA = 0.707) give AxisCut 141 mm.
                // With Half 50 mm, AxisFar is (100 + 35.4) / 0.707 = 191.5 mm, where the far edge
                // clears the cut line.
                e.AxisCut = off / sinA;
                e.AxisFar = (off + e.Half * cosA) / sinA;
            }
        }
    }

    /// <summary>Highest point (along V of a's frame) where the strips of the two
    /// bar ends cross; 0 for nearly parallel bars.</summary>
    static double StripOverlapTop(EndInfo a, EndInfo b)
    {
        // Both ends are strips of half width Half around their direction lines through the node,
        // written in a's (U, V) frame. na and nb are the strip normals.
        var da = new Vector2d(a.E * a.U, a.E * a.V);
        var db = new Vector2d(b.E * a.U, b.E * a.V);
        var na = new Vector2d(-da.Y, da.X);
        var nb = new Vector2d(-db.Y, db.X);
        double det = na.X * nb.Y - na.Y * nb.X;
        // |det| is the sine of the angle between the bars; below 0.05 the strips cross too far
        // out, so 0 is returned and nothing is pushed back.
        if (Math.Abs(det) < 0.05) return 0;
        double top = double.MinValue;
        foreach (double sa in new[] { -1.0, 1.0 })
            foreach (double sb in new[] { -1.0, 1.0 })
            {
                double ca = sa * a.Half, cb = sb * b.Half;
                // Cramer's rule for the V coordinate of the point where edge na·p = ca meets edge
                // nb·p = cb. The four sign pairs give the corners of the overlap parallelogram.
                double y = (na.X * cb - nb.X * ca) / det;
                top = Math.Max(top, y);
            }
        return top;
    }

    // Gap between a web end and its host, mm.
    double GapFor(int node) => steel ? 15 : 0;

    Vector3d HostDirection(int node, TMember host)
    {
        if (IsChord(host.Group))
        {
            // For a chord host, the direction runs between the neighbouring nodes on same-group
            // chord members, which smooths over a kink at the node. With one neighbour it points
            // toward that neighbour; otherwise the host's A→B is used.
            var others = t.MembersAt(node).Where(m => m.Group == host.Group).Select(m => t.Other(m, node)).ToList();
            if (others.Count >= 2) return Unit(P[others[1]] - P[others[0]]);
            if (others.Count == 1) return Unit(P[others[0]] - P[node]);
        }
        return Unit(P[host.B] - P[host.A]);
    }

    void AddAxes()
    {
        foreach (var m in t.Members)
        {
            // One line per analysis member, carrying force and utilisation as user text; an
            // infinite utilisation is written as "-".
            var crv = new LineCurve(P[m.A], P[m.B]);
            var d = new Dictionary<string, string>
            {
                [Loc.T("Truss.Group", "Fachwerk.Gruppe")] = Loc.GroupName(m.Group),
                [Loc.T("Truss.N_Ed_kN", "Fachwerk.N_Ed_kN")] = Str(r.N[m.Id], 1),
                [Loc.T("Truss.Utilization", "Fachwerk.Ausnutzung")] = double.IsInfinity(r.Eta[m.Id]) ? "-" : Str(r.Eta[m.Id], 2),
            };
            Add(crv, Layers.Kind.Axes, System.Drawing.Color.FromArgb(90, 140, 200), null, d);
        }
    }

    // 2D section loop (mm) -> planar curve on WorldXY in model units.
    Curve LoopCurve(Loop l, bool reverse)
    {
        var pc = new PolyCurve();
        foreach (var sg in l.Segs)
        {
            var aa = new Point3d(sg.A.X * mm, sg.A.Y * mm, 0);
            var bb = new Point3d(sg.B.X * mm, sg.B.Y * mm, 0);
            // Zero-length segments are skipped. Arcs are built through their mid point.
            if (aa.DistanceTo(bb) < 1e-9) continue;
            if (sg.IsArc)
            {
                var mid = sg.Mid;
                pc.Append(new Arc(aa, new Point3d(mid.X * mm, mid.Y * mm, 0), bb));
            }
            else pc.Append(new Line(aa, bb));
        }
        // Prism passes hole loops reversed, so inner profiles run opposite to the outer loop.
        if (reverse) pc.Reverse();
        return pc;
    }

    /// <summary>A straight prism: section profile along the axis with the given up direction
    /// (Extrusion, falling back to a mapped planar extrusion).</summary>
    List<Brep> Prism(SectionShape sh, Point3d a, Point3d b, Vector3d up)
    {
        var breps = new List<Brep>();
        var axis = b - a;
        // Axes shorter than ten times the tolerance, or an up vector parallel to the axis, return
        // an empty list; the callers then add nothing for that bar.
        if (axis.Length < tol * 10) return breps;
        axis.Unitize();
        up -= axis * (up * axis); if (!up.Unitize()) return breps;

        var outers = sh.Loops.Where(l => !l.IsHole).ToList();
        var holes = sh.Loops.Where(l => l.IsHole).ToList();
        foreach (var outer in outers)
        {
            Brep solid = null;
            try
            {
                var ex = new Extrusion();
                if (ex.SetOuterProfile(LoopCurve(outer, false), true))
                {
                    // Holes are attached only when there is a single outer loop. With several
                    // outer loops, holes are ignored.
                    if (outers.Count == 1)
                        foreach (var h in holes) ex.AddInnerProfile(LoopCurve(h, true));
                    if (ex.SetPathAndUp(a, b, up) && ex.IsValid) solid = ex.ToBrep(true);
                }
            }
            catch { solid = null; }
            if (solid == null || !solid.IsValid)
            {
                // Fallback: map the section onto a plane at a and extrude along the axis.
                var plane = new Plane(a, Vector3d.CrossProduct(up, axis), up);
                var map = Transform.PlaneToPlane(Plane.WorldXY, plane);
                var crv = LoopCurve(outer, false);
                crv.Transform(map);
                var srf = Surface.CreateExtrusion(crv, b - a);
                solid = srf != null ? Brep.CreateFromSurface(srf)?.CapPlanarHoles(tol) : null;
            }
            if (solid != null && solid.IsValid) breps.Add(solid);
        }
        return breps;
    }

    /// <summary>Trim every solid with every cut plane and cap the pieces.</summary>
    List<Brep> TrimAll(List<Brep> breps, IEnumerable<Plane> cuts)
    {
        foreach (var pl in cuts)
        {
            var next = new List<Brep>();
            foreach (var bp in breps)
            {
                Brep[] pieces = null;
                // Brep.Trim keeps the part behind the plane normal, so every cut plane here points
                // toward the material to discard.
                try { pieces = bp.Trim(pl, tol); } catch { pieces = null; }
                if (pieces == null || pieces.Length == 0)
                {
                    // No intersection found: keep whole if entirely on the kept side.
                    if (pl.DistanceTo(bp.GetBoundingBox(false).Center) <= 0) next.Add(bp);
                    continue;
                }
                foreach (var pi in pieces)
                {
                    Brep capped = null;
                    try { capped = pi.CapPlanarHoles(tol); } catch { capped = null; }
                    // A piece whose capping fails is kept open rather than lost.
                    next.Add(capped != null && capped.IsValid ? capped : pi);
                }
            }
            breps = next;
        }
        return breps;
    }

    // ---------------- chords ----------------

    void AddChordBar(TBar bar)
    {
        int a = bar.Nodes[0], b = bar.Nodes[bar.Nodes.Count - 1];
        var axis = Unit(P[b] - P[a]);
        // The normals of both end nodes are averaged to orient the section on curved frames.
        var n = Unit(PN[a] + PN[b]);
        var up = UpFor(axis, n);
        var sh = ShapeOf(bar.Group);
        double depth = sh.Depth * mm;

        // End cuts: where another chord continues at the node, the bar is
        // mitred against it; otherwise it runs past the webs framing in.
        var cuts = new List<Plane>();
        // bodyDir points from each node into the bar; gA and gB are how far the prism runs past
        // the nodes before it is trimmed.
        var gA = EndOfChord(bar, a, axis, depth, cuts);
        var gB = EndOfChord(bar, b, -axis, depth, cuts);
        var A = P[a] - axis * gA;
        var B = P[b] + axis * gB;

        var breps = Prism(sh, A, B, up);
        if (cuts.Count > 0)
        {
            var cut = TrimAll(breps, cuts);
            // An invalid piece means the trim went bad — keep the uncut member rather than nothing.
            if (cut.Count > 0 && cut.All(x => x.IsValid)) breps = cut;
        }
        var text = MemberText(bar);
        string nm = ShortName(bar.Group);
        foreach (var bp in breps) Add(bp, (Layers.Kind)Layers.Kind2Index(bar.Group), MemberColor, nm, text);
    }

    string ShortName(MemberGroup g) => Loc.GroupName(g) + " " + r.G(g).Name + (steel ? "" : " mm");

    /// <summary>How far the chord body runs past the node (against bodyDir);
    /// the mitre planes for a continuing chord are added to cuts.</summary>
    double EndOfChord(TBar bar, int node, Vector3d bodyDir, double depth, List<Plane> cuts)
    {
        TBar other = null;
        // Takes the first other chord ending at this node, and replaces it with a same-group chord
        // if a later one is found.
        foreach (var o in t.Bars)
            if (o.Id != bar.Id && IsChord(o.Group) &&
                (o.Nodes[0] == node || o.Nodes[o.Nodes.Count - 1] == node) &&
                (other == null || o.Group == bar.Group && other.Group != bar.Group))
                other = o;
        if (other != null)
        {
            // Mitre on the bisector of the actual angle between the two chords at this node.
            var oFar = other.Nodes[0] == node ? other.Nodes[1] : other.Nodes[other.Nodes.Count - 2];
            var oUnit = Unit(P[oFar] - P[node]);
            double oAng = Vector3d.VectorAngle(bodyDir, oUnit);
            // The normal oUnit − bodyDir points toward the other chord, so the trim keeps this
            // bar's side. Collinear chords along ±X give a square cut at the node.
            var bis = oUnit - bodyDir;
            if (!bis.Unitize()) return depth;                    // folded back on itself
            double depthO = ShapeOf(other.Group).Depth * mm;
            // Above 100° only the bisector is cut, and the body is first extended 1.5 × the larger
            // depth so the mitre has material.
            if (oAng > 100.0 * Math.PI / 180)
                cuts.Add(new Plane(P[node], bis));
            else
            {
                // Sharper angle: besides the bisector, cut square to the flatter
                // of the two axes so the end doesn't run far past the node.
                Vector3d cutDir = Math.Abs(bodyDir.Z) <= Math.Abs(oUnit.Z) ? bodyDir : oUnit;
                double sinO = Math.Max(0.15, Math.Sin(oAng));
                double len = Math.Min(3.0 * Math.Max(depth, depthO),
                                      Math.Max(depth, depthO) / 2 / sinO + 20 * mm);
                cuts.Add(new Plane(P[node], bis));
                // The plane's normal points along −cutDir from len behind the node, so material
                // beyond that square cut is removed.
                cuts.Add(new Plane(P[node] - cutDir * len, -cutDir));
                double cosC = Math.Max(0.2, Math.Abs(bodyDir * cutDir));
                return Math.Min(8.0 * Math.Max(depth, depthO), len / cosC + depth);
            }
            return Math.Max(depth, depthO) * 1.5;
        }
        double ext = depth / 2;
        // Free chord end: run past every web framing in at the node.
        foreach (var mo in t.MembersAt(node))
        {
            if (IsChord(mo.Group)) continue;
            Vector3d wd = Unit(P[t.Other(mo, node)] - P[node]);
            // sinA is clamped at 0.3 and rods count as zero width, so one shallow web cannot drive
            // the extension alone.
            double sinA = Math.Max(0.3, Vector3d.CrossProduct(wd, bodyDir).Length);
            double hw = IsRod(mo.Group) ? 0 : HalfDepth(mo.Group);
            ext = Math.Max(ext, hw / sinA);
        }
        ext += (steel ? 20 : 60) * mm;
        // Example: a timber chord 200 mm deep with one web of half depth 60 mm at 45°: max(100,
        // 84.9) + 60 = 160 mm, below the cap of 900 mm.
        return Math.Min(ext, 4 * depth + 100 * mm);
    }

    // ---------------- webs ----------------

    void AddWebBar(TBar bar)
    {
        int a = bar.Nodes[0], b = bar.Nodes[bar.Nodes.Count - 1];
        var axis = Unit(P[b] - P[a]);
        double len = P[a].DistanceTo(P[b]);
        var eS = endStart[bar.Id];
        var eE = endEnd[bar.Id];
        var text = MemberText(bar);
        string nm = ShortName(bar.Group);
        var lay = (Layers.Kind)Layers.Kind2Index(bar.Group);

        // Timber diagonals go on separate layers by direction.
        if (!steel && bar.Group == MemberGroup.Diagonal)
        {
            var nA = t.Nodes[a];
            // Rising means Z grows with station S along the frame; the sign of the product decides
            // this for both bar orientations.
            bool rising = (t.Nodes[b].S - nA.S) * (P[b].Z - P[a].Z) > 0;
            lay = rising ? Layers.Kind.DiagonalsRising : Layers.Kind.DiagonalsFalling;
            // MemberText builds a new dictionary for each bar, so adding the direction here
            // affects only this bar.
            text[Loc.T("Truss.Direction", "Fachwerk.Richtung")] = rising ? "rising" : "falling";
        }

        if (IsRod(bar.Group))
        {
            double dr = r.G(bar.Group).Steel.D * mm;
            // Rods stop short of each cut end by AxisCut + pin distance + 3.2 dr. With dr = 20 mm
            // and AxisCut 150 mm that is 230 mm. If both ends together take over 90 % of the
            // length, the rod runs node to node.
            double be = eS != null && eS.Cut ? eS.AxisCut + RodPin(dr) + 3.2 * dr : 0;
            double bf = eE != null && eE.Cut ? eE.AxisCut + RodPin(dr) + 3.2 * dr : 0;
            if (be + bf > len * 0.9) { be = bf = 0; }
            var cyl = new Cylinder(new Circle(new Plane(P[a] + axis * be, axis), dr / 2), len - be - bf);
            Add(cyl.ToBrep(true, true), lay, MemberColor, nm, text);
            return;
        }

        var n = Unit(PN[a] + PN[b]);
        var up = UpFor(axis, n);
        var sh = ShapeOf(bar.Group);
        // The web prism runs node to node and relies on the end planes below to shorten it.
        var breps = Prism(sh, P[a], P[b], up);

        // End cuts only where the bar really frames into a host.
        var planes = new List<Plane>();
        double ga = eS != null && eS.Cut ? eS.AxisFar : 0;
        double gb = eE != null && eE.Cut ? eE.AxisFar : 0;
        // If the two AxisFar values together reach 90 % of the length, no cut is made at either
        // end and the full prism is kept.
        bool cutBoth = ga + gb < len * 0.9;
        // The plane sits Off along V with its normal toward the host, so the trim keeps the bar
        // side.
        if (cutBoth && eS != null && eS.Cut) planes.Add(new Plane(P[a] + eS.V * eS.Off, -eS.V));
        if (cutBoth && eE != null && eE.Cut) planes.Add(new Plane(P[b] + eE.V * eE.Off, -eE.V));

        if (planes.Count > 0)
        {
            var cut = TrimAll(breps, planes);
            if (cut.Count > 0 && cut.All(x => x.IsValid)) breps = cut;
            else
            {
                // Cut failed for this member: fall back to a prism shortened on the axis.
                double bf = eS != null && eS.Cut ? eS.AxisFar : 0;
                double ef = eE != null && eE.Cut ? eE.AxisFar : 0;
                // The fallback ends square at each AxisFar, where the whole section has cleared
                // the cut line.
                breps = Prism(sh, P[a] + axis * bf, P[b] - axis * ef, up);
            }
        }
        foreach (var bpx in breps) Add(bpx, lay, MemberColor, nm, text);
    }

    /// <summary>Distance from a rod end's cut to its pin.</summary>
    static double RodPin(double dr) => 0.8 * dr;

    // ---------------- joints ----------------

    static List<Point2d> Hull(List<Point2d> pts)
    {
        // Monotone-chain hull. Points where the turn is not clearly to the left (cross ≤ 1e-12)
        // are removed, so collinear points drop out and the loop runs counter-clockwise. Fewer
        // than three distinct points are returned unchanged.
        var p = pts.Distinct().OrderBy(a => a.X).ThenBy(a => a.Y).ToList();
        if (p.Count < 3) return p;
        Func<Point2d, Point2d, Point2d, double> cross = (o, a, b) => (a.X - o.X) * (b.Y - o.Y) - (a.Y - o.Y) * (b.X - o.X);
        var lower = new List<Point2d>();
        foreach (var q in p)
        {
            while (lower.Count >= 2 && cross(lower[lower.Count - 2], lower[lower.Count - 1], q) <= 1e-12) lower.RemoveAt(lower.Count - 1);
            lower.Add(q);
        }
        var upper = new List<Point2d>();
        for (int i = p.Count - 1; i >= 0; i--)
        {
            var q = p[i];
            while (upper.Count >= 2 && cross(upper[upper.Count - 2], upper[upper.Count - 1], q) <= 1e-12) upper.RemoveAt(upper.Count - 1);
            upper.Add(q);
        }
        // The last point of each chain is the first of the other, so it is removed before joining.
        lower.RemoveAt(lower.Count - 1); upper.RemoveAt(upper.Count - 1);
        lower.AddRange(upper);
        return lower;
    }

    // ---------------- steel joints ----------------

    /// <summary>A single plate from the 2D hull of the given points in the node
    /// frame, extruded through the truss plane by its thickness.</summary>
    void AddPlate(int node, Vector3d U, Vector3d V, Vector3d N, List<Point2d> pts2, double tp)
    {
        var hull = Hull(pts2);
        if (hull.Count < 3) return;
        // The outline is shifted back by half the thickness and extruded by N·tp, so the plate is
        // centred on the truss plane.
        var pl = new Polyline(hull.Select(q => P[node] + U * q.X + V * q.Y - N * (tp / 2)));
        pl.Add(pl[0]);
        var srf = Surface.CreateExtrusion(pl.ToPolylineCurve(), N * tp);
        if (srf == null) return;
        var solid = Brep.CreateFromSurface(srf);
        var brep = solid?.CapPlanarHoles(tol);
        var part = new Dictionary<string, string>
        {
            [Loc.T("Truss.Part", "Fachwerk.Bauteil")] = steel ? Loc.T("Gusset plate", "Knotenblech") : Loc.T("Slotted-in steel plate", "Schlitzblech"),
            [Loc.T("Truss.Thickness_mm", "Fachwerk.Dicke_mm")] = Str(r.PlateT, 0),
        };
        Add(brep ?? solid, Layers.Kind.Plates, PlateColor,
            (steel ? Loc.T("Gusset t=", "Knotenblech t=") : Loc.T("Plate t=", "Schlitzblech t=")) + Str(r.PlateT, 0), part);
    }

    /// <summary>
    /// Yields each web end at the node with its side: 0 for the bar's start, 1 for its end.
    /// </summary>
    IEnumerable<Tuple<TBar, EndInfo, int>> WebEndsAt(int node)
    {
        foreach (var bar in t.Bars)
        {
            if (IsChord(bar.Group)) continue;
            if (endStart[bar.Id] != null && endStart[bar.Id].Node == node) yield return Tuple.Create(bar, endStart[bar.Id], 0);
            if (endEnd[bar.Id] != null && endEnd[bar.Id].Node == node) yield return Tuple.Create(bar, endEnd[bar.Id], 1);
        }
    }

    void AddSteelJoints()
    {
        double tp = r.PlateT * mm;
        foreach (var nd in t.Nodes)
        {
            var ends = WebEndsAt(nd.Id).Where(x => x.Item2.Cut).ToList();
            if (ends.Count == 0) continue;
            var pts = new List<Point2d>();
            // The whole plate uses the frame and host half depth of the first cut end at the node.
            Vector3d U = ends[0].Item2.U, V = ends[0].Item2.V, N = ends[0].Item2.N;
            double hostHalf = ends[0].Item2.HostHalf;
            foreach (var tpl in ends)
            {
                var bar = tpl.Item1; var info = tpl.Item2;
                var m = t.Members[tpl.Item3 == 0 ? bar.Members[0] : bar.Members[bar.Members.Count - 1]];
                var j = tpl.Item3 == 0 ? r.SteelJointA[m.Id] : r.SteelJointB[m.Id];
                // Welded ends and ends without joint data add no points to the plate.
                if (j == null || j.Type == SteelJointType.Welded) continue;
                var eu = new Vector2d(info.E * U, info.E * V);       // bar body dir in the node frame
                var ew = new Vector2d(-eu.Y, eu.X);                  // normal within the truss plane (width direction)
                double inner, outer;
                if (j.Type == SteelJointType.GussetPinned)
                {
                    double dr = j.BoltD * mm;
                    // The plate reaches past the pin far enough to carry the clevis.
                    inner = 1.1 * dr;
                    outer = info.AxisCut + RodPin(dr) + 1.3 * dr;
                    AddClevis(info, dr, tp, Loc.GroupName(bar.Group));
                }
                else
                {
                    // Bolted and other plated ends run 15 mm beyond the bar's half depth and
                    // extend Lc from the cut.
                    inner = info.Half + 15 * mm;
                    outer = info.AxisCut + j.Lc * mm;
                    // Bolts are block instances, so they are skipped while previewing.
                    if (j.Type == SteelJointType.GussetBolted && !preview) AddBolts(bar, info, j, tp);
                }
                // Four corners per end (at the cut and at the outer reach, on both sides). Each is
                // paired with its projection onto V = hostHalf, so the hull reaches the host face.
                foreach (double along in new[] { info.AxisCut, outer })
                    foreach (double s in new double[] { -1, 1 })
                    {
                        var p = new Point2d(eu.X * along + ew.X * inner * s, eu.Y * along + ew.Y * inner * s);
                        pts.Add(p);
                        pts.Add(new Point2d(p.X, hostHalf));           // tie the plate back onto the host
                    }
            }
            // Each processed end adds eight points. A node where every end is welded or lacks
            // joint data has no plate.
            if (pts.Count >= 3) AddPlate(nd.Id, U, V, N, pts, tp);
        }

        // Turnbuckle at mid-length of every rod.
        foreach (var b in t.Bars)
            if (IsRod(b.Group))
            {
                double dr = r.G(b.Group).Steel.D * mm;
                var A = P[b.Nodes[0]]; var B = P[b.Nodes[b.Nodes.Count - 1]];
                var u = Unit(B - A);
                var c = (A + B) / 2;
                // The turnbuckle cylinder is 5 dr long, centred on the rod's mid point, with
                // radius 0.85 dr.
                var tb = new Cylinder(new Circle(new Plane(c - u * (2.5 * dr), u), 0.85 * dr), 5 * dr);
                Add(tb.ToBrep(true, true), Layers.Kind.Fasteners, FastenerColor, Loc.T("Turnbuckle", "Spannschloss"));
            }
    }

    /// <summary>Clevis for a rod end: two fork cheeks either side of the plate,
    /// the round body towards the rod, and the pin through cheeks and plate.</summary>
    void AddClevis(EndInfo info, double dr, double tp, string what)
    {
        var u = info.E; var n = info.N;
        // side lies in the truss plane across the rod; the cheeks use (u, side) as their plane.
        var side = Unit(Vector3d.CrossProduct(n, u));
        // The pin sits at AxisCut + 0.8 dr along the rod, where the pinned gusset above reaches
        // past it.
        double a = info.AxisCut + RodPin(dr);
        var c = P[info.Node] + u * a;
        double Le = 0.45 * dr;                       // cheek thickness
        foreach (double s in new double[] { -1, 1 })
        {
            // Each cheek is centred 1 mm beyond the plate face plus half its thickness, on either
            // side of the plate.
            var o = c + n * (s * (tp / 2 + Le / 2 + 1 * mm));
            var pl = new Plane(o, u, side);
            var eyeA = new Box(pl, new Interval(-1.0 * dr, 1.6 * dr), new Interval(-0.9 * dr, 0.9 * dr), new Interval(-Le / 2, Le / 2));
            Add(eyeA.ToBrep(), Layers.Kind.Fasteners, FastenerColor, Loc.T("Clevis", "Gabelkopf"));
        }
        // The round body starts 1.6 dr from the pin, where the cheek boxes end, and runs 1.6 dr
        // toward the rod.
        var eye = new Cylinder(new Circle(new Plane(c + u * 1.6 * dr, u), 0.9 * dr), 1.6 * dr);
        Add(eye.ToBrep(true, true), Layers.Kind.Fasteners, FastenerColor, Loc.T("Clevis", "Gabelkopf"));
        // Pin: straight through both cheeks (plus 0.4·dr proud at each end).
        double Lh = tp + 2 * Le + 0.8 * dr;
        // Example: dr = 20 mm, tp = 10 mm and Le = 9 mm give a pin 10 + 18 + 16 = 44 mm long,
        // centred on the plate.
        var pin = new Cylinder(new Circle(new Plane(c - n * Lh / 2, n), 0.45 * dr), Lh);
        Add(pin.ToBrep(true, true), Layers.Kind.Fasteners, FastenerColor, Loc.T("Pin", "Bolzen"));
    }

    /// <summary>Bolts of a bolted gusset end, placed as block instances in a row
    /// along the bar.</summary>
    void AddBolts(TBar bar, EndInfo info, SteelJoint j, double tp)
    {
        var sec = r.G(bar.Group).Steel;
        double bd = j.BoltD * mm;
        double tg = sec.T * mm;
        // A transverse offset from the bar axis along up, computed from the section's B and T in
        // mm and then converted to model units.
        double eta = (-((sec.B * sec.B + sec.B * sec.T - sec.T * sec.T) / (2 * (2 * sec.B - sec.T))) + 0.55 * sec.B) * mm;
        // Clamp length: plate plus both flanges.
        int a = bar.Nodes[0], b = bar.Nodes[bar.Nodes.Count - 1];
        var axis = Unit(P[b] - P[a]);
        var n = Unit(PN[a] + PN[b]);
        var up = UpFor(axis, n);
        // Converted back to mm because the bolt block is named and sized by clamp length in mm.
        double clampMm = (tp + 2 * tg) / mm;
        int def = BoltDef(j.BoltD, clampMm);
        for (int i = 0; i < j.Bolts; i++)
        {
            // The first bolt is 2 bd beyond the cut, then the pitch is 3 bd. M16 with AxisCut 120
            // mm places three bolts at 152, 200 and 248 mm.
            double along = info.AxisCut + 2 * bd + i * 3 * bd;
            var pos = P[info.Node] + info.E * along + up * eta;
            // The block's Z axis is mapped onto the truss normal, so each bolt passes through the
            // plate.
            var xf = Transform.PlaneToPlane(Plane.WorldXY, new Plane(pos, info.N));
            items.Add(new Item { IdefIndex = def, Xf = xf, Layer = Layers.Kind.Fasteners, Color = FastenerColor, Name = "M" + Str(j.BoltD, 0) });
        }
    }

    // ---------------- timber joints ----------------

    void AddTimberJoints()
    {
        double tp = r.PlateT * mm;
        double twMm = r.TimberWidth;
        // Exactly two plates give two offset slots; any other count gives one centred plate.
        int ly = Math.Max(1, r.PlateCount);
        // Two plates split the timber width into three equal parts.
        double offsetMm = r.PlateT + TimberDesign.SlotClearance;
        // Example with tw = 160 mm and offsetMm = 10: (160 − 20) / 3 = 46.7 mm between the plates,
        // which sit at ±(23.3 + 5) = ±28.3 mm.
        double interPlateMm = ly == 2 ? (twMm - 2 * offsetMm) / 3.0 : 0;
        var plateOffs = ly == 2
            ? new[] { -(interPlateMm / 2 + offsetMm / 2) * mm, (interPlateMm / 2 + offsetMm / 2) * mm }
            : new[] { 0.0 };
        double edge = 15 * mm;          // clearance to the timber's side faces

        foreach (var nd in t.Nodes)
        {
            var ends = WebEndsAt(nd.Id).Where(x => x.Item2.Cut).ToList();
            if (ends.Count == 0) continue;
            var U = ends[0].Item2.U; var V = ends[0].Item2.V; var N = ends[0].Item2.N;
            double hostHalf = ends[0].Item2.HostHalf;
            var polys = new List<List<Point2d>>();
            double xmin = double.MaxValue, xmax = double.MinValue;
            // spread is how far the chord strip reaches to the far side of the node along V; by
            // default it is half of the host half depth less the edge clearance.
            double spread = Math.Max(0, hostHalf - edge) * 0.5;
            if (r.ChordNodeDowels.TryGetValue(nd.Id, out var cj))
            {
                // Dowels in the chord, grid centred on the node: columns along u, rows across v.
                int def = preview ? -1 : DowelDef(cj.D, twMm);
                double halfW = (cj.Cols - 1) * cj.A1 * mm / 2, halfH = (cj.Rows - 1) * cj.A2 * mm / 2;
                if (!preview)
                    for (int ci = 0; ci < cj.Cols; ci++)
                        for (int ri = 0; ri < cj.Rows; ri++)
                        {
                            var dc = P[nd.Id] + U * (-halfW + ci * cj.A1 * mm) + V * (-halfH + ri * cj.A2 * mm);
                            items.Add(new Item { IdefIndex = def, Xf = Transform.PlaneToPlane(Plane.WorldXY, new Plane(dc, N)), Layer = Layers.Kind.Fasteners, Color = FastenerColor, Name = Loc.T("Dowel Ø", "Stabdübel Ø") + Str(cj.D, 0) });
                        }
                // The chord strip is widened to 2 D beyond the outer dowel columns, and spread is
                // widened to cover the rows without passing the host face less the edge.
                xmin = Math.Min(xmin, -halfW - 2 * cj.D * mm);
                xmax = Math.Max(xmax, halfW + 2 * cj.D * mm);
                spread = Math.Max(spread, Math.Min(halfH + 2 * cj.D * mm, hostHalf - edge));
            }
            foreach (var tpl in ends)
            {
                var bar = tpl.Item1; var info = tpl.Item2;
                var m = t.Members[tpl.Item3 == 0 ? bar.Members[0] : bar.Members[bar.Members.Count - 1]];
                var j = tpl.Item3 == 0 ? r.TimberJointA?[m.Id] : r.TimberJointB?[m.Id];
                if (j == null) continue;
                var eu = new Vector2d(info.E * U, info.E * V);       // bar body dir in the node frame
                var ew = new Vector2d(-eu.Y, eu.X);                  // across the bar
                // Plate half width: 15 mm less than the bar half depth, but never below half of
                // it. Half 60 mm gives 45 mm; Half 20 mm gives 10 mm.
                double nomHalf = Math.Max(info.Half * 0.5, info.Half - 15 * mm);  // stop short of the bar's side faces
                // Plate length past AxisFar: end distance A3, the column spacings, and 2.5 D
                // beyond the last column.
                double grid = j.A3 * mm + (j.Cols - 1) * j.A1 * mm + 2.5 * j.D * mm;
                double outer = info.AxisFar + grid;
                // Footprint along the bar, from the node to past the last dowel column.
                var poly = new List<Point2d> { new Point2d(ew.X * nomHalf, ew.Y * nomHalf), new Point2d(eu.X * outer + ew.X * nomHalf, eu.Y * outer + ew.Y * nomHalf), new Point2d(eu.X * outer - ew.X * nomHalf, eu.Y * outer - ew.Y * nomHalf), new Point2d(-ew.X * nomHalf, -ew.Y * nomHalf) };
                polys.Add(poly);
                // Where the bar's footprint edges reach the host's far face: the chord strip spans that.
                if (Math.Abs(eu.Y) > 1e-6)
                    foreach (double side in new[] { -1.0, 1.0 })
                    {
                        // k is where this footprint edge line reaches V = hostHalf, and x is the U
                        // coordinate there. Bars parallel to the host are skipped because eu.Y
                        // would be near zero.
                        double k = (hostHalf - ew.Y * nomHalf * side) / eu.Y;
                        double x = eu.X * k + ew.X * nomHalf * side;
                        xmin = Math.Min(xmin, x - 20 * mm); xmax = Math.Max(xmax, x + 20 * mm);
                    }
                // Dowel grid in the bar: columns along the bar, rows centred across it.
                var en = Unit(Vector3d.CrossProduct(info.N, info.E));     // across the bar
                int def2 = preview ? -1 : DowelDef(j.D, twMm);
                if (!preview)
                    for (int ci = 0; ci < j.Cols; ci++)
                        for (int ri = 0; ri < j.Rows; ri++)
                        {
                            // The first column sits at AxisFar + A3. Rows are centred across the
                            // bar, so three rows sit at −A2, 0 and +A2.
                            var dc = P[nd.Id] + info.E * (info.AxisFar + j.A3 * mm + ci * j.A1 * mm) + en * ((ri - (j.Rows - 1) / 2.0) * j.A2 * mm);
                            items.Add(new Item { IdefIndex = def2, Xf = Transform.PlaneToPlane(Plane.WorldXY, new Plane(dc, info.N)), Layer = Layers.Kind.Fasteners, Color = FastenerColor, Name = Loc.T("Dowel Ø", "Stabdübel Ø") + Str(j.D, 0) });
                        }
            }
            // Nodes whose cut ends all lack timber joint data get no plate.
            if (polys.Count == 0) continue;
            // Chord strip: from -spread across the chord to just inside its far face.
            if (xmin < xmax)
                polys.Add(new List<Point2d> { new Point2d(xmin, -spread), new Point2d(xmax, -spread),
                    new Point2d(xmax, hostHalf - 15 * mm * 0.3), new Point2d(xmin, hostHalf - 15 * mm * 0.3) });
            foreach (double off in plateOffs)
                AddPlateUnion(nd.Id, U, V, N, polys, tp, off);
        }
    }

    /// <summary>One slotted-in plate from the boolean union of the footprints at
    /// a node. Falls back to the convex hull of all corners when the union fails;
    /// open union leftovers are dropped.</summary>
    void AddPlateUnion(int node, Vector3d U, Vector3d V, Vector3d N, List<List<Point2d>> polys, double tp, double offset)
    {
        // The origin is shifted by the slot offset and back by half the thickness, so the
        // extrusion by N·tp is centred on that offset.
        var origin = P[node] + N * (offset - tp / 2);
        var crvs = new List<Curve>();
        foreach (var poly in polys)
        {
            var pl = new Polyline(poly.Select(q => origin + U * q.X + V * q.Y));
            pl.Add(pl[0]);
            crvs.Add(pl.ToPolylineCurve());
        }
        Curve[] outer = null;
        try { outer = Curve.CreateBooleanUnion(crvs, tol); } catch { outer = null; }
        if (outer == null || outer.Length == 0)
        {
            // If the union fails, one convex plate is built from every footprint corner instead.
            var pts = Hull(polys.SelectMany(x => x).ToList());
            if (pts.Count < 3) return;
            var pl = new Polyline(pts.Select(q => origin + U * q.X + V * q.Y));
            pl.Add(pl[0]);
            outer = new Curve[] { pl.ToPolylineCurve() };
        }
        var part = new Dictionary<string, string>
        {
            [Loc.T("Truss.Part", "Fachwerk.Bauteil")] = Loc.T("Slotted-in steel plate", "Schlitzblech"),
            [Loc.T("Truss.Thickness_mm", "Fachwerk.Dicke_mm")] = Str(r.PlateT, 0),
        };
        foreach (var c in outer)
        {
            // Open curves from the union are skipped; each closed curve becomes a separate plate
            // solid.
            if (c == null || !c.IsClosed) continue;
            var srf = Surface.CreateExtrusion(c, N * tp);
            if (srf == null) continue;
            var solid = Brep.CreateFromSurface(srf);
            var brep = solid?.CapPlanarHoles(tol);
            Add(brep ?? solid, Layers.Kind.Plates, PlateColor, Loc.T("Plate t=", "Schlitzblech t=") + Str(r.PlateT, 0), part);
        }
    }

    // ---------------- block definitions ----------------
    //
    // One dowel block per diameter/length and one bolt block per diameter/clamp
    // length, reused for every instance.
    int DowelDef(double d, double lengthMm)
    {
        // Diameter and length are rounded to whole mm in the name, so equal sizes reuse the
        // existing definition.
        string name = string.Format(CultureInfo.InvariantCulture, "TrussBuilder_Dowel_D{0:0}_L{1:0}", d, lengthMm);
        var existing = doc.InstanceDefinitions.Find(name);
        if (existing != null) return existing.Index;
        double rr = d * mm / 2, Lm = lengthMm * mm;
        // The cylinder is centred on the origin along Z, so each instance runs symmetrically
        // through the timber about its placement plane.
        var body = new Cylinder(new Circle(new Plane(new Point3d(0, 0, -Lm / 2), Vector3d.ZAxis), rr), Lm);
        // Colour from parent lets each instance's object colour show on the block geometry.
        var atts = new Rhino.DocObjects.ObjectAttributes { ColorSource = Rhino.DocObjects.ObjectColorSource.ColorFromParent };
        return doc.InstanceDefinitions.Add(name, Loc.T("Dowel", "Stabdübel"),
            Point3d.Origin, new GeometryBase[] { body.ToBrep(true, true) }, new Rhino.DocObjects.ObjectAttributes[] { atts });
    }

    int BoltDef(double d, double clampMm)
    {
        string name = string.Format(CultureInfo.InvariantCulture, "TrussBuilder_Bolt_M{0:0}_K{1:0}", d, clampMm);
        var existing = doc.InstanceDefinitions.Find(name);
        if (existing != null) return existing.Index;
        double rHead = 0.85 * d * mm, rShank = d / 2 * mm;
        double tHead = 0.65 * d * mm, zb = -clampMm * mm / 2, zt = clampMm * mm / 2, tCap = 0.5 * d * mm;
        // Half profile in the XZ plane, revolved about Z: head below the clamp, shank through it,
        // then the nut and a short stub above.
        var prof = new Polyline(new[] {
            new Point3d(0, 0, zb - tHead), new Point3d(rHead, 0, zb - tHead), new Point3d(rHead, 0, zb),   // head
            new Point3d(rShank, 0, zb),
            new Point3d(rShank, 0, zt),      // shank
            new Point3d(rHead, 0, zt),      // nut
            new Point3d(rHead, 0, zt + tHead),
            new Point3d(rShank, 0, zt + tHead),
            new Point3d(rShank, 0, zt + tHead + tCap),
            new Point3d(0, 0, zt + tHead + tCap) });
        var srf = RevSurface.Create(prof.ToPolylineCurve(), new Line(Point3d.Origin, new Point3d(0, 0, 1)));
        Brep body = srf != null ? Brep.CreateFromRevSurface(srf, false, false) : null;
        if (body == null || !body.IsValid)
            body = new Cylinder(new Circle(new Plane(new Point3d(0, 0, zb - tHead), Vector3d.ZAxis), rShank), zt - zb + 2 * tHead).ToBrep(true, true);
        var atts = new Rhino.DocObjects.ObjectAttributes { ColorSource = Rhino.DocObjects.ObjectColorSource.ColorFromParent };
        return doc.InstanceDefinitions.Add(name, Loc.T("Bolt", "Schraube"),
            Point3d.Origin, new GeometryBase[] { body }, new Rhino.DocObjects.ObjectAttributes[] { atts });
    }

    // ---------------- labels / group labels ----------------

    void AddLabels()
    {
        double mid = cf.LengthM / 2;
        foreach (var gr in r.Groups)
        {
            if (!gr.Present) continue;
            // Takes the member whose mid station is nearest mid span; diagonals aim at quarter
            // span. On a 20 m truss that is S = 10 m for chords and S = 5 m for diagonals.
            var m = t.Members.Where(x => x.Group == gr.Group)
                .OrderBy(x => Math.Abs((t.Nodes[x.A].S + t.Nodes[x.B].S) / 2 - mid * (gr.Group == MemberGroup.Diagonal ? 0.5 : 1))).FirstOrDefault();
            if (m == null) continue;
            var pt = (P[m.A] + P[m.B]) / 2;
            var dot = new TextDot(ShortName(gr.Group), pt) { FontHeight = 11 };
            Add(dot, Layers.Kind.Labels, System.Drawing.Color.Black, ShortName(gr.Group));
        }
    }

    // ---------------- commit ----------------

    int Commit()
    {
        int n = 0;
        // Instance origins in display units (sign = s.FlipSide).
        var origins = new List<Vector3d>();
        Vector3d ray = cf.PlaneNormalAtM(cf.LengthM / 2) * (s.FlipSide ? -1 : 1);
        // Count copies (at least one) are placed Spacing metres apart along the normal at mid
        // length. Count 3 and 2.5 m in a millimetre model give offsets 0, 2500 and 5000.
        for (int i = 0; i < Math.Max(1, s.Count); i++) origins.Add(ray * (s.Spacing * cf.FromM * i));

        var layerIdx = new Dictionary<Layers.Kind, int>();
        int trussNo = 0;
        foreach (var o in origins)
        {
            trussNo++;
            var ids = new List<Guid>();
            var xform = Transform.Translation(o);
            foreach (var it in items)
            {
                // Layer indices are looked up once per kind and reused for every copy.
                if (!layerIdx.TryGetValue(it.Layer, out int li)) layerIdx[it.Layer] = li = Layers.Get(doc, it.Layer, s.Material);
                var attr = new Rhino.DocObjects.ObjectAttributes { LayerIndex = li, ColorSource = Rhino.DocObjects.ObjectColorSource.ColorFromObject, ObjectColor = it.Color };
                if (!string.IsNullOrEmpty(it.Name)) attr.Name = it.Name;
                if (it.Text != null) foreach (var kv in it.Text) attr.SetUserString(kv.Key, kv.Value);
                Guid id;
                if (it.IdefIndex >= 0)
                    id = doc.Objects.AddInstanceObject(it.IdefIndex, xform * it.Xf, attr);
                else
                {
                    // Items are duplicated so the same list can serve every copy; the copy at zero
                    // offset is not transformed.
                    var g = it.Geo.Duplicate();
                    if (!o.IsZero) g.Transform(xform);
                    id = doc.Objects.Add(g, attr);
                }
                // Objects the document refuses (empty id) are neither counted nor grouped.
                if (id != Guid.Empty) { ids.Add(id); Created.Add(id); n++; }
            }
            if (ids.Count > 0)
            {
                // Each copy becomes a named group built from the current time and its copy number.
                var name = $"TrussBuilder {DateTime.Now:HHmmss} #{trussNo}";
                doc.Groups.Add(name, ids);
            }
        }
        // Total objects added over all copies.
        return n;
    }
}
