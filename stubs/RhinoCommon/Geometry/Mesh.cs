// Stand-in for Rhino's RhinoCommon (Rhino.Geometry): polygon meshes of triangles and quads.
using Clipper2Lib;

namespace Rhino.Geometry;

public struct MeshFace
{
    internal MeshFace(int a, int b, int c, int d) { A = a; B = b; C = c; D = d; }
    public int A { get; }
    public int B { get; }
    public int C { get; }
    internal int D { get; }
    internal bool IsQuad => C != D;
    internal int[] Corners => IsQuad ? new[] { A, B, C, D } : new[] { A, B, C };
}

public class Mesh : GeometryBase
{
    internal List<Point3f> V = new();
    internal List<MeshFace> Fc = new();
    internal List<Vector3f> N = new();
    internal List<Vector3f> FN = new();

    public Mesh() { }

    public Collections.MeshVertexList Vertices => new(this);
    public Collections.MeshFaceList Faces => new(this);
    public Collections.MeshVertexNormalList Normals => new(this);
    public Collections.MeshFaceNormalList FaceNormals => new(this);

    internal override GeometryBase Copy() => new Mesh { V = new(V), Fc = new(Fc), N = new(N), FN = new(FN) };
    public Mesh DuplicateMesh() => (Mesh)Copy();
    public override BoundingBox GetBoundingBox(bool accurate) => new(V.Select(p => (Point3d)p));

    public override bool Transform(Transform xform)
    {
        V = V.ConvertAll(p => P(xform.Apply((Point3d)p)));
        N = N.ConvertAll(n => Vector3f.From(xform.Apply(n.ToD()).Unit()));
        FN = FN.ConvertAll(n => Vector3f.From(xform.Apply(n.ToD()).Unit()));
        return true;
    }

    internal static Point3f P(Point3d p) => new((float)p.X, (float)p.Y, (float)p.Z);
    internal int Add(Point3d p) { V.Add(P(p)); return V.Count - 1; }
    internal int AddFace(int a, int b, int c, int d) { Fc.Add(new MeshFace(a, b, c, d)); FN.Clear(); return Fc.Count - 1; }
    internal Vector3d FaceNormal(MeshFace f)
    {
        var c = f.Corners.Select(i => (Point3d)V[i]).ToList();
        return FlatRegion.Newell(c).Unit();
    }

    public void Append(Mesh other)
    {
        int o = V.Count;
        bool normals = N.Count == V.Count && other.N.Count == other.V.Count;
        V.AddRange(other.V);
        Fc.AddRange(other.Fc.Select(f => new MeshFace(f.A + o, f.B + o, f.C + o, f.D + o)));
        if (normals) N.AddRange(other.N); else N.Clear();
        FN.Clear();
    }

    /// <summary>Drops faces that are degenerate or point outside the vertex list, then unused vertices.</summary>
    public bool Compact()
    {
        Fc = Fc.Where(f => f.Corners.All(i => i >= 0 && i < V.Count) && f.Corners.Distinct().Count() >= 3).ToList();
        var map = new int[V.Count];
        Array.Fill(map, -1);
        var nv = new List<Point3f>();
        var nn = new List<Vector3f>();
        foreach (var f in Fc)
            foreach (var i in f.Corners)
                if (map[i] < 0) { map[i] = nv.Count; nv.Add(V[i]); if (N.Count == V.Count) nn.Add(N[i]); }
        Fc = Fc.ConvertAll(f => new MeshFace(map[f.A], map[f.B], map[f.C], map[f.D]));
        V = nv; N = nn; FN.Clear();
        return true;
    }

    /// <summary>Vertex clustering on a grid, coarser until at most the wanted number of faces is left.</summary>
    public bool Reduce(int desiredPolygonCount, bool allowDistortion, int accuracy, bool normalizeSize)
    {
        if (Fc.Count <= desiredPolygonCount || desiredPolygonCount < 1 || V.Count == 0) return false;
        var box = GetBoundingBox(true);
        double cell = box.Diagonal.Length / Math.Sqrt(desiredPolygonCount);
        if (cell <= 0) return false;
        bool normals = N.Count == V.Count;
        while (true)
        {
            var key = V.ConvertAll(p => ((long)Math.Floor((p.X - box.Min.X) / cell), (long)Math.Floor((p.Y - box.Min.Y) / cell), (long)Math.Floor((p.Z - box.Min.Z) / cell)));
            var index = new Dictionary<(long, long, long), int>();
            var sum = new List<(Vector3d s, int n)>();
            var map = new int[V.Count];
            for (int i = 0; i < V.Count; i++)
            {
                if (!index.TryGetValue(key[i], out var c)) { c = index[key[i]] = sum.Count; sum.Add((Vector3d.Zero, 0)); }
                map[i] = c;
                sum[c] = (sum[c].s + ((Point3d)V[i] - Point3d.Origin), sum[c].n + 1);
            }
            var faces = new HashSet<string>();
            var nf = new List<MeshFace>();
            foreach (var f in Fc)
            {
                var c = f.Corners.Select(i => map[i]).ToList();
                for (int i = c.Count - 1; i >= 0 && c.Count > 3; i--) if (c[i] == c[(i + 1) % c.Count]) c.RemoveAt(i);
                if (c.Distinct().Count() < 3 || !faces.Add(string.Join(",", c.OrderBy(x => x)))) continue;
                nf.Add(new MeshFace(c[0], c[1], c[2], c.Count > 3 ? c[3] : c[2]));
            }
            if (nf.Count <= desiredPolygonCount || index.Count <= 3)
            {
                V = sum.ConvertAll(s => P(Point3d.Origin + s.s / s.n));
                Fc = nf;
                N.Clear(); FN.Clear();
                Compact();
                if (normals) Normals.ComputeNormals();
                return true;
            }
            cell *= 1.25;
        }
    }

    /// <summary>Splits vertices where the faces around them turn by more than the angle.</summary>
    public void Unweld(double angleToleranceRadians, bool modifyNormals)
    {
        var fn = Fc.ConvertAll(FaceNormal);
        var around = new List<int>[V.Count];
        for (int f = 0; f < Fc.Count; f++)
            foreach (var i in Fc[f].Corners.Distinct()) (around[i] ??= new()).Add(f);
        var corner = Fc.ConvertAll(f => f.Corners.ToArray());
        bool normals = N.Count == V.Count;
        for (int v = 0, n = V.Count; v < n; v++)
        {
            if (around[v] == null) continue;
            var groups = new List<List<int>>();
            foreach (var f in around[v])
            {
                var g = groups.FirstOrDefault(g => Vector3d.VectorAngle(fn[g[0]], fn[f]) <= angleToleranceRadians);
                if (g == null) groups.Add(new List<int> { f }); else g.Add(f);
            }
            for (int gi = 1; gi < groups.Count; gi++)
            {
                V.Add(V[v]);
                if (normals) N.Add(N[v]);
                foreach (var f in groups[gi])
                    for (int k = 0; k < corner[f].Length; k++) if (corner[f][k] == v) corner[f][k] = V.Count - 1;
            }
        }
        Fc = corner.ConvertAll(c => new MeshFace(c[0], c[1], c[2], c.Length > 3 ? c[3] : c[2]));
        if (modifyNormals) Normals.ComputeNormals();
    }

    /// <summary>The parts that hang together through shared edges.</summary>
    public Mesh[] ExplodeAtUnweldedEdges()
    {
        var part = Enumerable.Range(0, Fc.Count).ToArray();
        int Root(int i) => part[i] == i ? i : part[i] = Root(part[i]);
        var owner = new Dictionary<(int, int), int>();
        for (int f = 0; f < Fc.Count; f++)
        {
            var c = Fc[f].Corners;
            for (int k = 0; k < c.Length; k++)
            {
                var e = (Math.Min(c[k], c[(k + 1) % c.Length]), Math.Max(c[k], c[(k + 1) % c.Length]));
                if (owner.TryGetValue(e, out var o)) part[Root(o)] = Root(f); else owner[e] = f;
            }
        }
        return Enumerable.Range(0, Fc.Count).GroupBy(Root).Select(g =>
        {
            var m = new Mesh { V = new(V), N = new(N), Fc = g.Select(i => Fc[i]).ToList() };
            m.Compact();
            return m;
        }).ToArray();
    }

    /// <summary>One mesh a face: its loops triangulated (Clipper2), normals facing out.</summary>
    public static Mesh[] CreateFromBrep(Brep brep, MeshingParameters meshingParameters)
    {
        var res = new List<Mesh>();
        foreach (var f in brep.F)
        {
            var m = new Mesh();
            const int digits = 3;   // the model tolerance; finer scaling overflows Clipper2's integer math (it never ends)
            var index = new Dictionary<(long, long), int>();
            (long, long) Key(double x, double y) => ((long)Math.Round(x * 1e3), (long)Math.Round(y * 1e3));
            var paths = new PathsD();
            foreach (var r in f.Rings)
            {
                var path = FlatRegion.ToPath(f.Plane, r);
                for (int i = 0; i < r.Count; i++) index.TryAdd(Key(path[i].x, path[i].y), m.Add(r[i]));
                paths.Add(path);
            }
            var tris = new List<PathD>();
            if (Clipper.Triangulate(paths, digits, out var sol, true) == TriangulateResult.success) tris.AddRange(sol);
            else for (int i = 1; i + 1 < paths[0].Count; i++) tris.Add(new PathD { paths[0][0], paths[0][i], paths[0][i + 1] });
            foreach (var t in tris)
            {
                if (t.Count != 3) continue;
                var c = t.Select(p => index.TryGetValue(Key(p.x, p.y), out var i) ? i : m.Add(f.Plane.PointAt(p.x, p.y))).ToArray();
                if (Clipper.Area(t) < 0 != f.Reversed) (c[1], c[2]) = (c[2], c[1]);
                m.AddFace(c[0], c[1], c[2], c[2]);
            }
            m.N = Enumerable.Repeat(Vector3f.From(f.Outward), m.V.Count).ToList();
            res.Add(m);
        }
        return res.ToArray();
    }

    /// <summary>
    /// This stub ignores both arguments and returns an empty mesh, unlike Rhino, which meshes the
    /// SubD at the given display density.
    /// </summary>
    public static Mesh CreateFromSubD(SubD subd, int displayDensity) => new();

    public static Mesh CreateFromCylinder(Cylinder cylinder, int vertical, int around, bool capBottom, bool capTop)
    {
        vertical = Math.Max(vertical, 1); around = Math.Max(around, 3);
        var m = new Mesh();
        var pl = cylinder.Circle.Plane;
        double r = cylinder.Circle.Radius, h = cylinder.Height;
        for (int j = 0; j <= vertical; j++)
            for (int i = 0; i < around; i++)
            {
                double a = 2 * Math.PI * i / around;
                m.Add(pl.At(new Point3d(r * Math.Cos(a), r * Math.Sin(a), h * j / vertical)));
            }
        for (int j = 0; j < vertical; j++)
            for (int i = 0; i < around; i++)
            {
                int i1 = (i + 1) % around;
                m.AddFace(j * around + i, j * around + i1, (j + 1) * around + i1, (j + 1) * around + i);
            }
        if (capBottom)
        {
            int c = m.Add(pl.Origin);
            for (int i = 0; i < around; i++) m.AddFace(c, (i + 1) % around, i, i);
        }
        if (capTop)
        {
            int c = m.Add(pl.At(new Point3d(0, 0, h))), o = vertical * around;
            for (int i = 0; i < around; i++) m.AddFace(c, o + i, o + (i + 1) % around, o + (i + 1) % around);
        }
        m.Normals.ComputeNormals();
        return m;
    }

    public static Mesh CreateFromSphere(Sphere sphere, int xCount, int yCount)
    {
        xCount = Math.Max(xCount, 3); yCount = Math.Max(yCount, 2);
        var m = new Mesh();
        Point3d c = sphere.Center;
        double r = sphere.Radius;
        int south = m.Add(c - Vector3d.ZAxis * r), north = m.Add(c + Vector3d.ZAxis * r);
        for (int j = 1; j < yCount; j++)
            for (int i = 0; i < xCount; i++)
            {
                double lat = -Math.PI / 2 + Math.PI * j / yCount, lon = 2 * Math.PI * i / xCount;
                m.Add(c + new Vector3d(Math.Cos(lat) * Math.Cos(lon), Math.Cos(lat) * Math.Sin(lon), Math.Sin(lat)) * r);
            }
        int At(int j, int i) => 2 + (j - 1) * xCount + i % xCount;
        for (int i = 0; i < xCount; i++)
        {
            m.AddFace(south, At(1, i + 1), At(1, i), At(1, i));
            m.AddFace(north, At(yCount - 1, i), At(yCount - 1, i + 1), At(yCount - 1, i + 1));
            for (int j = 1; j + 1 < yCount; j++) m.AddFace(At(j, i), At(j, i + 1), At(j + 1, i + 1), At(j + 1, i));
        }
        m.Normals.ComputeNormals();
        return m;
    }
}
