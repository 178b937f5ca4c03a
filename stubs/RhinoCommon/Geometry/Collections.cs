// Stand-in for Rhino's RhinoCommon (Rhino.Geometry.Collections): the lists that meshes and breps hand out.
using System.Collections;

namespace Rhino.Geometry.Collections;

public class MeshVertexList
{
    readonly Mesh m;
    internal MeshVertexList(Mesh mesh) { m = mesh; }
    public int Count => m.V.Count;
    public int Add(Point3d vertex) { m.FN.Clear(); return m.Add(vertex); }
    public Point3f this[int index] => m.V[index];
}

public class MeshFaceList
{
    readonly Mesh m;
    internal MeshFaceList(Mesh mesh) { m = mesh; }
    public int Count => m.Fc.Count;
    public int AddFace(int vertex1, int vertex2, int vertex3) => m.AddFace(vertex1, vertex2, vertex3, vertex3);
    public int AddFace(int vertex1, int vertex2, int vertex3, int vertex4) => m.AddFace(vertex1, vertex2, vertex3, vertex4);
    public MeshFace this[int index] => m.Fc[index];

    public bool ConvertQuadsToTriangles()
    {
        if (!m.Fc.Any(f => f.IsQuad)) return false;
        m.Fc = m.Fc.SelectMany(f => f.IsQuad ? new[] { new MeshFace(f.A, f.B, f.C, f.C), new MeshFace(f.A, f.C, f.D, f.D) } : new[] { f }).ToList();
        m.FN.Clear();
        return true;
    }
}

public class MeshVertexNormalList
{
    readonly Mesh m;
    internal MeshVertexNormalList(Mesh mesh) { m = mesh; }

    /// <summary>Each vertex normal: the area-weighted mean of the normals of the faces around it.</summary>
    public bool ComputeNormals()
    {
        var sum = new Vector3d[m.V.Count];
        foreach (var f in m.Fc)
        {
            var c = f.Corners;
            var n = FlatRegion.Newell(c.Select(i => (Point3d)m.V[i]).ToList());
            foreach (var i in c) sum[i] += n;
        }
        m.N = sum.Select(n => Vector3f.From(n.Unit())).ToList();
        return m.Fc.Count > 0;
    }
}

public class MeshFaceNormalList
{
    readonly Mesh m;
    internal MeshFaceNormalList(Mesh mesh) { m = mesh; }
    public bool ComputeFaceNormals() { m.FN = m.Fc.ConvertAll(f => Vector3f.From(m.FaceNormal(f))); return true; }
    public Vector3f this[int index] => m.FN[index];
}

/// <summary>
/// Only the indexer and enumeration here; Rhino's BrepFaceList also has Count.
/// </summary>
public class BrepFaceList : IEnumerable<BrepFace>
{
    readonly List<BrepFace> faces;
    internal BrepFaceList(List<BrepFace> list) { faces = list; }
    public BrepFace this[int index] => faces[index];
    public IEnumerator<BrepFace> GetEnumerator() => faces.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

/// <summary>
/// Enumeration only in this stub; Rhino's edge list also has Count and an indexer.
/// </summary>
public class BrepEdgeList : IEnumerable<BrepEdge>
{
    readonly List<BrepEdge> edges;
    internal BrepEdgeList(List<BrepEdge> list) { edges = list; }
    public IEnumerator<BrepEdge> GetEnumerator() => edges.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

/// <summary>
/// Enumeration only, as for edges; Rhino's loop list has Count and an indexer too.
/// </summary>
public class BrepLoopList : IEnumerable<BrepLoop>
{
    readonly List<BrepLoop> loops;
    internal BrepLoopList(List<BrepLoop> list) { loops = list; }
    public IEnumerator<BrepLoop> GetEnumerator() => loops.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
