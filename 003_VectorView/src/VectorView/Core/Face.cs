namespace VectorView.Core
{
    /// <summary>
    /// One planar input polygon: outer ring and holes (closed, first point not repeated), its plane normal
    /// (outward when <see cref="Solid"/>), the patch it belongs to and whether it is part of a closed solid.
    /// </summary>
    public sealed class Face
    {
        public readonly V3[] Outer;
        public readonly V3[][] Holes;
        public readonly V3 Normal;
        public readonly int Patch;
        public readonly bool Solid;

        public Face(V3[] outer, V3[][] holes, V3 normal, int patch, bool solid)
        {
            Outer = outer;
            Holes = holes ?? Array.Empty<V3[]>();
            Normal = normal;
            Patch = patch;
            Solid = solid;
        }
    }
}
