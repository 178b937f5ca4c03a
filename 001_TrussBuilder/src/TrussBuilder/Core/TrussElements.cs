using System.Collections.Generic;

namespace TrussBuilder.Core;

/// <summary>Knoten des Fachwerks.</summary>
public sealed class TNode
{
    public int Id;
    public int Station;
    public double S;
    public double Offset;
    public double X, Y;
    public int Level;
    public bool Crossing;
}
/// <summary>Ein Fachwerkstab.</summary>
public sealed class TMember
{
    public int Id;
    public int A, B;                 // Knoten
    public MemberGroup Group;
    public bool TensionOnly;
    public double Length;
    public bool CrossContinuous;
    public double LOut;
    /// <summary>
    /// Starts at -1, which is never a valid list index, so a new member begins linked to no TBar.
    /// </summary>
    public int Bar = -1;
}
/// <summary>Stab im RUND-Material: Kreisbogen, entweder durchlaufend (durch beide Knoten) oder
/// abschnittsweise als Sehnenstab zwischen zwei Knoten.</summary>
public sealed class TBar
{
    public int Id;
    public MemberGroup Group;
    public double Length;            // Sehnenlänge dieses Abschnitts
    /// <summary>
    /// Both lists start empty rather than null.
    /// </summary>
    public List<int> Members = new(), Nodes = new();
}
