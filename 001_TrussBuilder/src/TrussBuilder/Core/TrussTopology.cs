using System.Collections.Generic;
using System.Linq;

namespace TrussBuilder.Core;

/// <summary>One station along the picked curve (m): arc length, horizontal arc length, elevation.</summary>
public sealed class StationGeom
{
    public double S, X, Zc;
}

/// <summary>The planar truss: nodes in the truss plane (X horizontal along the curve, Y up),
/// members (Members[i].Id == i), the bars they are built from, and the supports.</summary>
public sealed class TrussTopology
{
    public List<TNode> Nodes = new();
    public List<TMember> Members = new();
    public List<TBar> Bars = new();
    /// <summary>
    /// Stays -1 until Build sets them.
    /// </summary>
    public int SupportA = -1, SupportB = -1;    // A pinned, B on rollers
    public IList<int> TopChordNodes = new List<int>();   // the nodes that take the roof/floor load
    public double SpanX, MaxDepth;              // m
    public int Panels;

    /// <summary>
    /// Scans all members on every call.
    /// </summary>
    public IEnumerable<TMember> MembersAt(int node) => Members.Where(m => m.A == node || m.B == node);

    /// <summary>
    /// node must be an end of m; otherwise A is returned.
    /// </summary>
    public int Other(TMember m, int node) => m.A == node ? m.B : m.A;
}
