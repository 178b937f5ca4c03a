using Clipper2Lib;

namespace VectorView.Core
{
    /// <summary>A face prepared for the view: its projection, depth plane and the regions found for it.</summary>
    internal sealed class ViewFace
    {
        public readonly Face Src;
        public readonly int Index;
        public readonly bool Hidden;                 // a patch of the ground plate: receives shadows, is not drawn
        public readonly V3 N, Side;                  // unit normal; normal of the side the camera sees (outward for solids)
        public readonly bool InView;                 // facing the camera (two-sided: not edge-on) with an area in the view
        public readonly Paths64 Proj;                // outer ring positive, holes negative
        public readonly Rect64 Box;
        public readonly double A, B, C, WMin, WMax;  // depth plane w = A·X + B·Y + C over the grid, depth range
        public Paths64 Visible = new Paths64(), Shadow = new Paths64();

        public ViewFace(Face f, int index, bool hidden, Frame fr)
        {
            Src = f; Index = index; Hidden = hidden;
            N = f.Normal.Unit();
            double nd = N.Dot(fr.D);
            Side = f.Solid || nd < 0 ? N : -N;
            Proj = Region.Oriented(Rings.Select(fr.Map));
            Box = Clipper.GetBounds(Proj);
            WMin = f.Outer.Min(fr.Depth); WMax = f.Outer.Max(fr.Depth);
            // back faces of solids are covered by their front faces; edge-on faces show no area
            InView = (f.Solid ? nd < -Frame.EpsAng : Math.Abs(nd) > Frame.EpsAng) && Math.Abs(Clipper.Area(Proj)) >= fr.MinArea;
            if (!InView) return;
            A = -N.Dot(fr.X) / nd / fr.K;
            B = -N.Dot(fr.Y) / nd / fr.K;
            C = (f.Outer[0] - fr.Origin).Dot(N) / nd;
        }

        public IEnumerable<V3[]> Rings => Src.Holes.Prepend(Src.Outer);
    }
}
