namespace TrussBuilder.Core;

// The choices of the wizard and the panel. The order of the values is fixed: (int)MemberGroup is the
// array index of the four groups, and the others are picked by their position in the option lists.

/// <summary>The four member groups; the number is the group index everywhere.</summary>
public enum MemberGroup { TopChord, BottomChord, Vertical, Diagonal }

public enum TrussType { Pratt, Howe, Warren, WarrenVerticals, KTruss, XBraced }

public enum ChordShape { Parallel, Gable, Mono, Parabolic }

/// <summary>
/// Only RoofLight and RoofHeavy count as a roof in LoadSpec.Get; Custom is designed as a floor.
/// </summary>
public enum LoadPreset { RoofLight, RoofHeavy, FloorResidential, FloorOffice, Custom }

public enum SteelGrade { S235, S355 }

/// <summary>C24 = solid timber (at most 240 x 280 mm), GL24h/GL28h = glulam.</summary>
public enum TimberGrade { C24, GL24h, GL28h }

/// <summary>What is modelled: system lines only, members, or members with their joints (ball nodes).</summary>
public enum DetailLevel { Axes, Members, Full }

public enum MaterialKind { Steel, Timber }

public enum StructureKind { Truss, Space }

/// <summary>
/// Edges supports every edge node, Corners only the four corners; Corners takes the deflection span
/// over the longer side, Edges over the shorter.
/// </summary>
public enum SpaceSupport { Edges, Corners }

/// <summary>Offset = pyramids (bottom grid shifted by half a module), Orthogonal = two grids above each other.</summary>
public enum SpaceType { Offset, Orthogonal }

public enum SteelJointType { Welded, GussetSlotted, GussetBolted, GussetPinned }

/// <summary>Which chord the picked curve is.</summary>
public enum CurveRole { BottomChord, TopChord }

/// <summary>Where the top chord is held sideways (purlins, roof bracing).</summary>
public enum LateralBracing { EveryNode, EverySecondNode }
