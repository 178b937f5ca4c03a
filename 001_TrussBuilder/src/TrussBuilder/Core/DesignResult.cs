using System.Collections.Generic;

namespace TrussBuilder.Core;

public sealed class GroupResult
{
    public MemberGroup Group;
    public bool Present;
    public string Name = "-";
    public SteelSection? Steel;
    public double B, H;                      // timber plank
    public SectionShape Shape;
    public double Eta;
    public double NmaxT, NmaxC;             // kN over active demands
    public bool Overridden;
    public List<Candidate> Alternatives = new();
    public double Length, Mass, Volume;     // totals for the group
}

public sealed class SteelJoint
{
    public SteelJointType Type;
    public int Bolts;
    public double BoltD;
    public double Lc;
    public int HostNode;
}

public sealed class DesignResult
{
    public bool Ok;
    public string? Error;
    public TrussSettings Settings = null!;
    public TrussTopology Topo = null!;      // planar half (with overrides applied)
    public SpaceTopology? Space;
    /// <summary>
    /// G() indexes this array by the enum's integer value, so MemberGroup values must stay within
    /// 0–3.
    /// </summary>
    public GroupResult[] Groups = new GroupResult[4];
    public GroupResult G(MemberGroup g) => Groups[(int)g];
    public double BallDiameter;              // mm
    public string? BoltMax;
    public double BallMassKg;
    /// <summary>
    /// Sign convention for all force arrays: tension positive, compression negative.
    /// </summary>
    public double[] N = null!;               // kN per (half) member, tension +
    /// <summary>
    /// Envelope over the active demands; N holds a single force state.
    /// </summary>
    public double[] NGov = null!;            // kN envelope per member
    public double[] Eta = null!;
    public bool[] Active = null!;

    public double GLine, QLine, QdLine;      // kN/m one-sided
    public double SelfWeightKN;              // total permanent
    public double Deflection, DeflectionLimit, Camber;   // mm (max)
    public double PlateT;                    // mm gusset thickness
    public int PlateCount = 1;               // 1 single plate | 2 plates
    /// <summary>
    /// Indexed by node number of the planar half, matching HostNode.
    /// </summary>
    public SteelJoint[]? SteelJointA;        // per node, half A
    public SteelJoint[]? SteelJointB;        // per node, half B
    public DowelJoint[]? TimberJointA;       // half A
    public DowelJoint[]? TimberJointB;       // half B
    public Dictionary<int, DowelJoint> ChordNodeDowels = new();  // per node
    public double TimberWidth;               // active joint width
    /// <summary>
    /// Starts at 280 mm, the widest entry of the non-C24 width ladder.
    /// </summary>
    internal double TimberWidthWork = 280;   // internal design width
    /// <summary>
    /// Plate count chosen by the joint re-design, kept apart from the reported PlateCount.
    /// </summary>
    internal int PlateCountWork;             // re-designed plate count
    public double Kmod;
    public double RA, RB;                    // kN reactions
    public double TotalSteelKg, TotalTimberM3;
    public List<string> Warnings = new();
    public string? Hint;                     // utilization hint
}
