namespace BrickBuilder.Core;

/// <summary>The bonds; the names are also the wizard's option names.</summary>
public enum BondType { Stretcher, RakingStretcher, Header, English, EnglishCross, Flemish, Monk, Silesian, American, Wild, Stack }

/// <summary>Which face of the wall the picked curve is (panel dropdown index).</summary>
public enum EdgeKind { Outer = 0, Inner = 1 }

/// <summary>How the bricks are put into the document (panel dropdown index).</summary>
public enum OutputKind { Blocks = 0, Solids = 1 }

/// <summary>Offset of a stretcher course; Half (0) is plain stretcher bond.</summary>
public enum StretcherOffset { Half = 0, Quarter, Third }

/// <summary>Kind of a laid piece.</summary>
public enum PieceKind { Full, ThreeQuarter, Half, Quarter, Closer, Cut }

/// <summary>How two elements of a wall run meet: smoothly, or mitred along the bisector.</summary>
public enum JoinKind { Smooth, Mitre }
