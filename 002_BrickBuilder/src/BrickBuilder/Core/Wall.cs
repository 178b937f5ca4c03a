/*
 * Data types for a wall layout: BrickPart holds one piece's course position, footprint polygon and
 * height range Z0 to Z1, JointSeg holds a joint segment with direction U, and WallResult gathers
 * parts, outlines, mortar polygons, messages and tallies.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrickBuilder.Core;

public sealed class BrickPart
{
    public int Course, Run, Band;
    public List<V2>? Polygon;
    public double Z0, Z1;
    /// <summary>
    /// Long and Short sort Along and Across by size; Along 1 and Across 3 give Long 3 and Short 1.
    /// </summary>
    public double Long => Math.Max(Along, Across);
    public double Short => Math.Min(Along, Across);
    public PieceKind Kind;
    public double Along, Across;
    public bool Clipped, Fill;

    /// <summary>
    /// Rectangle form of an unclipped four-sided piece:
    /// origin at a corner, xDir along the longer side.
    /// </summary>
    public bool TryGetRect(out V2 origin, out V2 xDir, out double lx, out double ly)
    {
        origin = default; xDir = new V2(1, 0); lx = ly = 0;
        if (Clipped || Polygon == null || Polygon.Count != 4) return false;
        var p = Polygon;
        // Reversing a copy to positive signed area fixes the winding without changing the stored
        // polygon.
        if (Poly.SignedArea(p) < 0) { p = new List<V2>(p); p.Reverse(); }
        var e1 = p[1] - p[0]; var e2 = p[3] - p[0];
        // The edges meeting at p[0] must be perpendicular within 1e-6 on their unit dot product.
        if (Math.Abs(V2.Dot(e1.Unit, e2.Unit)) > 1e-6) return false;
        // Edges of 2 and 1 give origin p[0], lx 2 and ly 1; the 1e-9 tolerance lets equal sides
        // keep e1.
        if (e1.Length >= e2.Length - 1e-9)
        { origin = p[0]; xDir = e1.Unit; lx = e1.Length; ly = e2.Length; }
        else
        { origin = p[1]; xDir = e2.Unit; lx = e2.Length; ly = e1.Length; }
        return true;
    }
}

public sealed class JointSeg
{
    public V2 A, B, U;
    public int Run;
    public bool Kink;

    /// <summary>Midpoint of the segment.</summary>
    public V2 Mid => (A + B) * 0.5;
}

public sealed class WallResult
{
    public readonly List<BrickPart> Parts = new List<BrickPart>();
    public readonly List<List<V2>> Outline = new List<List<V2>>();
    public readonly List<List<V2>> Mortar = new List<List<V2>>();
    public readonly List<string> Warnings = new List<string>();
    public readonly List<string> Info = new List<string>();
    public int Courses, BuiltCourses, CycleCourses;
    /// <summary>
    /// Starts at double.MaxValue so any smaller value replaces it.
    /// </summary>
    public double MinOverlap = double.MaxValue;
    public readonly List<(int course, V2 at, double q)> WeakAt = new List<(int, V2, double)>();
    public int WeakJoints;
    public double Pitch, TopZ, Thickness, BedJoint, BrickHeight, OverlapLimit;
    public double BrickEquivalent;
    public readonly Dictionary<PieceKind, int> Counts = new Dictionary<PieceKind, int>();
    public readonly List<string> CourseNames = new List<string>();
}
