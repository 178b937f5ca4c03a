/*
 * Turns a truss design result into Rhino objects. Build queues one pending Item per object: member
 * axis lines first, then, depending on the detail level, tubes with end cones, ball nodes with
 * supports, and group labels. Commit then writes the whole queue to the document and groups the
 * result. Node points are converted once in the constructor, and every later step indexes them by
 * member endpoint or node Id. PreviewItems takes a separate path that returns two merged meshes
 * without writing to the document. Cone and ball solids are shared instance definitions, looked up
 * by name so that repeated builds reuse them.
 */
using System.Drawing;
using System.Globalization;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using TrussBuilder.Core;

namespace TrussBuilder.RhinoUI;

/// <summary>
/// Создаёт 3D-геометрию пространственной фермы в Rhino.
/// Оси — линии слоя «Оси» с атрибутами стержней.
/// Режимы детализации: «Оси» — только линии; «Трубы» — оси + цельные трубы;
/// «Полное» — трубы с отступом от шаров, конические заделки, шары и опоры.
/// </summary>
public sealed class SpaceGeometryBuilder
{
    private readonly RhinoDoc doc;
    private readonly RectFrame rf;
    private readonly DesignResult r;
    private readonly SpaceTopology t;
    private readonly TrussSettings s;
    /// <summary>
    /// Worked example: if rf.FromM is 1000, mm is 1, so a 60 mm tube diameter becomes 60 model
    /// units.
    /// </summary>
    private readonly double mm; // множитель: миллиметры → модельные единицы
    /// <summary>
    /// Indexed by position in t.Nodes, so members' A/B and nodes' Id must match list positions.
    /// </summary>
    private readonly Point3d[] P; // узлы сетки в модельных координатах

    /// <summary>
    /// One pending document object: either free geometry in Geo, or, when Idef is 0 or more, an
    /// instance of that definition placed by Xf.
    /// </summary>
    private sealed class Item
    {
        public GeometryBase? Geo;
        public Layers.Kind Layer;
        public Color Color;
        public string? Name;
        public Dictionary<string, string>? Text;
        public int Idef = -1;       // instance definition (конусы, шары)
        public Transform Xf = Transform.Identity;
    }

    private readonly List<Item> items = new();
    /// <summary>
    /// Accumulates the IDs from every Build on this instance and is never cleared, unlike items.
    /// </summary>
    public readonly List<Guid> Created = new();

    private static readonly Color SteelColor = Color.FromArgb(200, 30, 60);
    private static readonly Color NodeColor = Color.FromArgb(70, 70, 75);
    private static readonly Color AxisColor = Color.FromArgb(90, 140, 200);

    public SpaceGeometryBuilder(RhinoDoc doc, RectFrame rf, DesignResult r)
    {
        this.doc = doc;
        this.rf = rf;
        this.r = r;
        t = r.Space;
        s = r.Settings;
        mm = 0.001 * rf.FromM;
        P = t.Nodes.Select(n => rf.ToModel(n.X, n.Y, n.Z)).ToArray();
    }

    /// <summary>
    /// Returns millimetres; 60 is used when the group has no steel section.
    /// </summary>
    private double TubeD(MemberGroup g) => r.G(g).Steel is { } st ? st.D : 60;
    /// <summary>
    /// Model units; for example, a 100 mm ball with mm = 1 gives 50.
    /// </summary>
    private double BallR => r.BallDiameter / 2 * mm;
    /// <summary>Длина концевой заделки: 1,15·Dt.</summary>
    private double EndLen(double dt) => 1.15 * dt * mm;

    /// <summary>Данные для быстрого предпросмотра в 3D-виде (трубы + шары).</summary>
    public List<Tuple<GeometryBase, Color>> PreviewItems(DetailLevel detail)
    {
        // Цельные цветные трубы; в режиме «Полное» — с отступом от шаров, плюс шары и опоры.
        var tubes = new Mesh();
        var balls = new Mesh();
        for (int i = 0; i < t.Members.Count; i++)
        {
            SMember? m = t.Members[i];
            Point3d A = P[m.A];
            Vector3d d = P[m.B] - A;
            double L = d.Length;
            d.Unitize();
            // In Full mode each end is trimmed by 0.9·BallR so tubes stop inside the spheres; with
            // BallR 50 the trim is 45, and a member 80 long is skipped entirely.
            double ball = detail == DetailLevel.Full ? BallR * 0.9 : 0;
            if (L <= 2 * ball) continue;
            // A mesh with one segment along the axis, 12 around, and open ends.
            Mesh? tube = Mesh.CreateFromCylinder(new Cylinder(new Circle(new Plane(A + d * ball, d), TubeD(m.Group) / 2 * mm), L - 2 * ball), 1, 12, false, false);
            if (tube is not null) tubes.Append(tube);
        }
        if (detail == DetailLevel.Full)
        {
            foreach (Point3d q in P)
            {
                Mesh? ball = Mesh.CreateFromSphere(new Sphere(q, BallR), 12, 8);
                if (ball is not null) balls.Append(ball);
            }
            // Опоры — упрощённый цилиндр под шаром.
            foreach (SNode? nd in t.Nodes.Where(n => n.Support)) balls.Append(SupportMesh(nd));
        }
        // The tube mesh is returned even when empty; balls are added only when they produced
        // vertices.
        var pre = new List<Tuple<GeometryBase, Color>> { Tuple.Create<GeometryBase, Color>(tubes, SteelColor) };
        if (balls.Vertices.Count > 0) pre.Add(Tuple.Create<GeometryBase, Color>(balls, NodeColor));
        return pre;
    }

    /// <summary>Упрощённый предпросмотр опоры: цилиндр под шаром узла.</summary>
    private Mesh SupportMesh(SNode nd)
    {
        Point3d c = P[nd.Id];
        // The support is 1.2·D tall with radius 0.35·D, and its base sits BallR + dS below the
        // node. With D = 100 and mm = 1 it spans from z−170 up to z−50, touching the bottom of the
        // ball.
        double dS = r.BallDiameter * 1.2 * mm;
        return Mesh.CreateFromCylinder(new Cylinder(new Circle(new Plane(c - Vector3d.ZAxis * (BallR + dS), Vector3d.ZAxis), r.BallDiameter * 0.35 * mm), dS), 1, 12, true, true) ?? new Mesh();
    }

    /// <summary>Строит геометрию и возвращает число созданных объектов. Рисует сразу в документ Rhino.</summary>
    public int Build()
    {
        // The queue is rebuilt on each call, and Commit adds objects in queue order: axes, tubes
        // and cones, nodes, then labels.
        items.Clear();
        DetailLevel detail = s.Detail;
        foreach (SMember? m in t.Members)
        {
            items.Add(new Item
            {
                Geo = new LineCurve(P[m.A], P[m.B]),
                Layer = Layers.Kind.Axes, Color = AxisColor,
                Text = AxisText(m),
            });
        }

        // Axes mode stops at lines; Tubes mode adds full-length tubes with no offsets, cones or
        // balls.
        if (detail != DetailLevel.Axes)
        {
            bool full = detail == DetailLevel.Full;
            foreach (SMember? m in t.Members) AddTube(m, full);
            if (full) AddNodes();
        }

        if (s.Labels) AddLabels();
        return Commit();
    }

    /// <summary>
    /// An infinite utilization is written as "-" here but as 99 on the tube object.
    /// </summary>
    private Dictionary<string, string> AxisText(SMember m) => new()
    {
        ["Truss.Group"] = Loc.GroupName(m.Group),
        ["Truss.N_Ed_kN"] = Str(r.N[m.Id], 1),
        ["Truss.Utilization"] = double.IsInfinity(r.Eta[m.Id]) ? "-" : Str(r.Eta[m.Id], 2),
    };

    private static string Str(double v, int dec) => v.ToString("F" + dec, CultureInfo.InvariantCulture);

    // ---------------- трубы ----------------

    private void AddTube(SMember m, bool full)
    {
        SteelSection sec = r.G(m.Group).Steel!;
        Point3d A = P[m.A], B = P[m.B];
        Vector3d d = B - A;
        double L = d.Length;
        d.Unitize();

        // Осевой отступ в режиме «Полное»: 0,98·R_ball + EndLen; в остальных режимах — без отступа.
        double off = full ? BallR * 0.98 + EndLen(sec.D) : 0;
        // Example with BallR 50, D 60 and mm 1: off = 49 + 69 = 118, so the member must be longer
        // than 246; otherwise the tube runs node to node and no cones are added.
        if (L <= 2 * off + 10 * mm) off = 0; // вырожденная трубка между смежными шарами — без отступов
        Point3d p1 = A + d * off, p2 = B - d * off;

        // Труба — экструзия кольцевого профиля вдоль оси.
        Vector3d up = Vector3d.CrossProduct(d, Vector3d.ZAxis);
        // A vertical member is parallel to Z, so the cross product is zero and Unitize fails; X is
        // then used instead. The second cross product gives an up vector perpendicular to the
        // axis, as SetPathAndUp needs.
        if (!up.Unitize()) up = Vector3d.XAxis;
        up = Vector3d.CrossProduct(up, d);
        up.Unitize();

        GeometryBase? tube = null;
        try
        {
            var ext = new Extrusion();
            // Both profiles lie on WorldXY; the inner radius is D/2 − T. The inner circle is
            // reversed so that it runs opposite to the outer one as a hole.
            var outer = new ArcCurve(new Circle(Plane.WorldXY, sec.D / 2 * mm));
            var inner = new ArcCurve(new Circle(Plane.WorldXY, (sec.D / 2 - sec.T) * mm));
            inner.Reverse();
            // All four steps must succeed, or the tube falls back below.
            if (ext.SetOuterProfile(outer, true) && ext.AddInnerProfile(inner) && ext.SetPathAndUp(p1, p2, up) && ext.IsValid)
                tube = ext;
        }
        catch { tube = null; } // экструзия с внутренним профилем недоступна — запасной вариант: сплошной цилиндр
        // The fallback is a capped solid cylinder of the outer diameter, with no bore.
        if (tube is null)
            tube = new Cylinder(new Circle(new Plane(p1, d), sec.D / 2 * mm), p1.DistanceTo(p2)).ToBrep(true, true);

        items.Add(new Item
        {
            Geo = tube,
            Layer = (Layers.Kind)Layers.Kind2Index(m.Group), Color = SteelColor,
            Name = $"{Loc.GroupName(m.Group)} {sec.Name}",
            Text = new Dictionary<string, string>
            {
                ["Truss.Group"] = Loc.GroupName(m.Group),
                ["Truss.Section"] = sec.Name,
                ["Truss.Material"] = SteelMat.Name(s.SteelGrade),
                ["Truss.Length_mm"] = Str(m.Length * 1000, 0),
                ["Truss.N_Ed_kN"] = Str(r.N[m.Id], 1),
                ["Truss.Utilization"] = Str(double.IsInfinity(r.Eta[m.Id]) ? 99 : r.Eta[m.Id], 2),
                ["Truss.Mass_kg"] = Str(sec.MassPerM * m.Length, 1),
            },
        });

        // Концевые заделки: по экземпляру общего определения конуса на каждом конце трубы,
        // от поверхности шара в сторону трубы.
        if (full && off > 0)
        {
            // Each cone starts at 0.98·R from the node centre, and its definition Z axis is mapped
            // onto the member direction pointing into the tube. Its length x1 + x2 equals EndLen,
            // so it ends where the offset tube begins.
            int coneDef = ConeDef(sec.D);
            double ball = BallR * 0.98;
            items.Add(new Item
            {
                Idef = coneDef,
                Xf = Transform.PlaneToPlane(Plane.WorldXY, new Plane(A + d * ball, d)),
                Layer = Layers.Kind.Nodes, Color = NodeColor, Name = $"Cone {sec.Name}"
            });
            items.Add(new Item
            {
                Idef = coneDef,
                Xf = Transform.PlaneToPlane(Plane.WorldXY, new Plane(B - d * ball, -d)),
                Layer = Layers.Kind.Nodes, Color = NodeColor, Name = $"Cone {sec.Name}"
            });
        }
    }

    // ---------------- узлы ----------------

    private void AddNodes()
    {
        int ballDef = BallDef(r.BallDiameter);
        foreach (SNode? nd in t.Nodes)
        {
            items.Add(new Item
            {
                Idef = ballDef, Xf = Transform.Translation(P[nd.Id] - Point3d.Origin),
                Layer = Layers.Kind.Nodes, Color = NodeColor,
                Name = $"Ball node Ø{Str(r.BallDiameter, 0)}",
            });
            // Same support dimensions as SupportMesh, but added as a Brep on the Supports layer.
            if (nd.Support)
            {
                // Опора — цилиндр под шаром узла.
                Point3d c = P[nd.Id];
                double dS = r.BallDiameter * 1.2 * mm;
                var disk = new Cylinder(new Circle(new Plane(c - Vector3d.ZAxis * (BallR + dS), Vector3d.ZAxis), r.BallDiameter * 0.35 * mm), dS);
                items.Add(new Item { Geo = disk.ToBrep(true, true), Layer = Layers.Kind.Supports, Color = NodeColor, Name = "Support" });
            }
        }
    }

    private int BallDef(double dMm)
    {
        // The diameter is rounded to whole millimetres, so diameters that round alike share the
        // first definition created.
        string key = string.Format(CultureInfo.InvariantCulture, "TrussBuilder_Ball_D{0:0}", dMm);
        InstanceDefinition? existing = doc.InstanceDefinitions.Find(key);
        if (existing is not null) return existing.Index;
        Brep b = new Sphere(Point3d.Origin, dMm / 2 * mm).ToBrep();
        return doc.InstanceDefinitions.Add(key, "Ball node", Point3d.Origin, new GeometryBase[] { b },
            new[] { new ObjectAttributes { ColorSource = ObjectColorSource.ColorFromObject } });
    }

    /// <summary>Определение инстанса: тело вращения «конус + гильза» для трубы диаметром dt.</summary>
    private int ConeDef(double dt)
    {
        // Keyed to one decimal, so each distinct tube diameter gets its own cone.
        string key = string.Format(CultureInfo.InvariantCulture, "TrussBuilder_Cone_D{0:0.#}", dt);
        InstanceDefinition? existing = doc.InstanceDefinitions.Find(key);
        if (existing is not null) return existing.Index;

        // Worked example for dt = 60 and mm = 1: len 16.8, x1 27, x2 42, bigR 30. The profile
        // revolved about Z is a sleeve of radius 16.8 up to height 27, then a cone widening to 30
        // at height 69.
        double len = Math.Max(12, 0.28 * dt) * mm;
        double x1 = 0.45 * dt * mm, x2 = 0.7 * dt * mm;
        double bigR = dt / 2 * mm;
        var prof = new Polyline(new[]
        {
            new Point3d(0, 0, 0), new Point3d(len, 0, 0), new Point3d(len, 0, x1),
            new Point3d(Math.Min(bigR, len * 1.15), 0, x1), new Point3d(bigR, 0, x1 + x2),
            new Point3d(0, 0, x1 + x2)
        }).ToPolylineCurve();
        RevSurface? srf = RevSurface.Create(prof, new Line(Point3d.Origin, new Point3d(0, 0, 1)));
        Brep? solid = srf is null ? null : Brep.CreateFromRevSurface(srf, false, false);
        // The fallback is a plain cylinder of radius len and the same total height.
        if (solid is null || !solid.IsValid)
            solid = new Cylinder(new Circle(Plane.WorldXY, len), x1 + x2).ToBrep(true, true);

        return doc.InstanceDefinitions.Add(key, "Cone + sleeve", Point3d.Origin, new GeometryBase[] { solid },
            new[] { new ObjectAttributes { ColorSource = ObjectColorSource.ColorFromObject } });
    }

    // ---------------- подписи ----------------

    private void AddLabels()
    {
        // Подписи — по одной на каждую группу, у стержня, середина оси которого
        // ближе всего к точке на 0,6 координат центра.
        double cx = t.Lx / 2, cy = t.Ly / 2;
        // Only groups flagged Present get a label.
        foreach (GroupResult gr in r.Groups.Where(g => g.Present))
        {
            // Ranks members by Manhattan distance, in node coordinates, from their midpoint to
            // (0.6·Lx/2, 0.6·Ly/2); with Lx 30 and Ly 20 the target is (9, 6).
            SMember? m = t.Members.Where(x => x.Group == gr.Group)
                .OrderBy(x => Math.Abs((t.Nodes[x.A].X + t.Nodes[x.B].X) / 2 - cx * 0.6) + Math.Abs((t.Nodes[x.A].Y + t.Nodes[x.B].Y) / 2 - cy * 0.6))
                .FirstOrDefault();
            // A present group with no members gets no label.
            if (m is null) continue;
            string txt = $"{Loc.GroupName(gr.Group)} {gr.Name}";
            items.Add(new Item
            {
                Geo = new TextDot(txt, (P[m.A] + P[m.B]) / 2) { FontHeight = 11 },
                Layer = Layers.Kind.Labels, Color = Color.Black, Name = txt,
            });
        }
    }

    // ---------------- добавление в документ ----------------

    private int Commit()
    {
        var added = new List<Guid>();
        var layerIdx = new Dictionary<Layers.Kind, int>();
        foreach (Item? it in items)
        {
            // Each layer kind is resolved through Layers.Get only once per commit and then reused
            // from the cache.
            if (!layerIdx.TryGetValue(it.Layer, out int li))
                layerIdx[it.Layer] = li = Layers.Get(doc, it.Layer, MaterialKind.Steel);
            var attr = new ObjectAttributes
            {
                LayerIndex = li,
                ColorSource = ObjectColorSource.ColorFromObject,
                ObjectColor = it.Color,
            };
            if (!string.IsNullOrEmpty(it.Name)) attr.Name = it.Name;
            // Each Text pair becomes a user string on the object.
            if (it.Text is not null) foreach ((string? k, string? v) in it.Text) attr.SetUserString(k, v);

            // Idef chooses between an instance reference and plain geometry; Geo is not used for
            // instances.
            Guid id = it.Idef >= 0
                ? doc.Objects.AddInstanceObject(it.Idef, it.Xf, attr)
                : doc.Objects.Add(it.Geo, attr);
            // A failed add returns Guid.Empty; it is skipped and not counted.
            if (id != Guid.Empty) added.Add(id);
        }

        // Added objects are grouped under a name stamped with the current time as HHmmss; no group
        // is made when nothing was added.
        if (added.Count > 0)
            doc.Groups.Add("TrussBuilder space frame " + DateTime.Now.ToString("HHmmss"), added);
        Created.AddRange(added);
        return added.Count;
    }
}
