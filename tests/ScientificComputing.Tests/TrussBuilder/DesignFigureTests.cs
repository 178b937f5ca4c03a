/*
 * Checks the truss design against fixed figures for weights, forces, sections and report lines.
 * Each plane-truss case starts from a steel or timber TrussSettings and sends it through Design.
 * Design settles the panel count, builds the topology over straight stations and runs
 * Designer.Run. The space frame case follows the same route through SpaceBuilder and SpaceDesigner
 * instead. One timber member check is called directly, without any truss around it.
 */
using TrussBuilder.Core;

namespace ScientificComputing.Tests.TrussBuilder;

// The figures the help texts document (PanelHelp): 20 m span, light roof, trusses 5 m apart,
// steel S235 at depth l/12 with 12 panels, timber GL24h at l/10 with 10 panels, Pratt, parallel chords.
public class DesignFigureTests
{
    /// <summary>
    /// Places n + 1 stations evenly along a straight chord. X and Zc grow linearly, so Zc reaches
    /// rise at the last station, and S is the distance along the sloped line. With span 20, n 12
    /// and no rise, X and S both step by 1.667.
    /// </summary>
    internal static List<StationGeom> Line(double span, int n, double rise = 0) =>
        Enumerable.Range(0, n + 1).Select(i => new StationGeom
        {
            X = span * i / n, Zc = rise * i / n, S = Math.Sqrt(span * span + rise * rise) * i / n
        }).ToList();

    static DesignResult Design(TrussSettings s, double span = 20)
    {
        // The stations are made from the adjusted count. This keeps Line and the topology built on
        // the same number of panels; the out message is not needed here.
        s.Panels = TopologyBuilder.AdjustPanels(s, s.Panels, out _);
        return Designer.Run(s, TopologyBuilder.Build(s, Line(span, s.Panels)));
    }

    /// <summary>
    /// The depth is l/12 of the 20 m span used by Design, which gives 1.667 m. This is the value
    /// the report prints as 1.67 m.
    /// </summary>
    static TrussSettings Steel(int panels = 12) => new() { Depth = 20 / 12.0, Panels = panels };

    [Fact]
    public void Default_steel_Pratt_truss_weighs_1060_kg_with_the_documented_forces_and_sections()
    {
        var r = Design(Steel());
        Assert.Null(r.Error);
        Assert.True(r.Ok);
        Assert.Equal(10.9, r.QdLine, 1);
        Assert.Equal(new[] { "HEA 120", "HEA 120", "SHS 60x3", "SHS 60x3" }, r.Groups.Select(g => g.Name));
        Assert.Equal(new[] { 0.81, 0.57, 0.99, 0.95 }, r.Groups.Select(g => Math.Round(g.Eta, 2)));
        // Compression is reported as a negative NmaxC, so the top chord carries 349 kN in
        // compression.
        Assert.Equal(-349, r.G(MemberGroup.TopChord).NmaxC, 0);
        Assert.Equal(151, r.G(MemberGroup.Diagonal).NmaxT, 0);
        Assert.Equal(35, r.Deflection, 0);
        Assert.Equal(80, r.DeflectionLimit, 0);
        Assert.Contains(Report.Lines(r), l => l.StartsWith("Steel weight approx. 1060 kg"));
        Assert.Contains(Report.Lines(r), l => l.Contains("Span 20.00 m, depth 1.67 m (l/12.0), 12 panels"));
    }

    [Theory]
    [InlineData("S355", 878)]
    [InlineData("RoofHeavy", 1704)]
    [InlineData("FloorResidential", 3393)]
    [InlineData("FloorOffice", 3920)]
    [InlineData("Howe", 1100)]
    [InlineData("Warren", 1171)]
    [InlineData("WarrenVerticals", 1100)]
    [InlineData("KTruss", 1253)]
    [InlineData("XBraced", 1396)]                // steel X: rods, tension only
    [InlineData("Parabolic", 918)]
    [InlineData("UnequalChords", 996)]
    public void Steel_weights_of_the_help_texts(string change, double kg)
    {
        // Each case changes exactly one thing from the steel default, and the branch order
        // matters. The two special names come first, then the name is tried as a LoadPreset, then
        // as a ChordShape. Any other name must parse as a TrussType, or Enum.Parse throws.
        var s = Steel();
        if (change == "S355") s.SteelGrade = SteelGrade.S355;
        else if (change == "UnequalChords") s.EqualChords = false;
        else if (Enum.TryParse<LoadPreset>(change, out var p)) { s.Load = p; s.ApplyLoadPreset(); }
        else if (Enum.TryParse<ChordShape>(change, out var sh)) s.Shape = sh;
        else
        {
            s.Type = Enum.Parse<TrussType>(change);
            // Steel X bracing gets rod diagonals, which matches the tension-only figure.
            if (s.Type == TrussType.XBraced) s.DiagonalFamily = SteelFamily.Rod;
        }
        var r = Design(s);
        Assert.True(r.Ok, r.Error);
        // A tolerance of ±0.5 kg accepts any weight that rounds to the documented whole kilograms.
        Assert.InRange(r.TotalSteelKg, kg - 0.5, kg + 0.5);
    }

    // pointed gable and mono-pitch outlines raise the 349 kN of the parallel top chord
    [Theory]
    [InlineData(ChordShape.Gable, 662)]
    [InlineData(ChordShape.Mono, 1462)]
    public void Pointed_outlines_raise_the_chord_force(ChordShape shape, double chord)
    {
        var s = Steel();
        s.Shape = shape;
        var r = Design(s);
        Assert.True(r.Ok, r.Error);
        // NmaxC is negated so the expected figures can be written as positive magnitudes.
        Assert.Equal(chord, -r.G(MemberGroup.TopChord).NmaxC, 0);
    }

    [Fact]
    public void Six_flat_panels_weigh_1231_kg_and_their_diagonals_carry_219_kN_instead_of_151()
    {
        var r = Design(Steel(6));
        Assert.True(r.Ok, r.Error);
        Assert.InRange(r.TotalSteelKg, 1231 - 0.5, 1231 + 0.5);
        // The 12-panel default gives 151 kN in the diagonals, against 219 kN here.
        Assert.Equal(219, r.G(MemberGroup.Diagonal).NmaxT, 0);
    }

    [Theory]
    [InlineData(TrussType.Pratt, 2.47)]
    [InlineData(TrussType.Howe, 2.35)]
    [InlineData(TrussType.Warren, 1.91)]
    [InlineData(TrussType.WarrenVerticals, 2.22)]
    [InlineData(TrussType.XBraced, 2.54)]        // timber X: joined at the crossing
    public void Timber_volumes_of_the_patterns(TrussType type, double m3)
    {
        // The timber case uses a depth of 2.0 m on the 20 m span, which is l/10, with 10 panels.
        var r = Design(new TrussSettings { Material = MaterialKind.Timber, Type = type, Depth = 2.0, Panels = 10 });
        Assert.True(r.Ok, r.Error);
        Assert.Equal(m3, r.TotalTimberM3, 2);
        // Invariant formatting keeps the decimal point in the expected text whatever the current
        // culture.
        Assert.Contains(Report.Lines(r), l => l.StartsWith(FormattableString.Invariant($"Timber volume approx. {m3:0.00} m³")));
    }

    [Fact]
    public void An_inactive_timber_member_is_checked_without_its_force_as_in_steel()
    {
        var d = new Demand { N = -300, LIn = 2, LOut = 2, Inactive = true };
        // Because the demand is marked Inactive, its -300 compression must not count. The
        // utilisation of the 100 by 200 section is therefore exactly 0.
        Assert.Equal(0, TimberDesign.MemberUtil(TimberMat.Get(TimberGrade.GL24h), 0.9, 100, 200, d, 100 * 200));
    }

    // 24 x 18 m, light roof; depth and modules as the wizard recommends them (the other two
    // combinations run through the wizard in HostJobTests)
    [Theory]
    [InlineData(SpaceSupport.Edges, SpaceType.Orthogonal, 37.0)]
    [InlineData(SpaceSupport.Corners, SpaceType.Offset, 86.9)]
    public void Space_frame_steel_per_square_metre(SpaceSupport support, SpaceType type, double kgm2)
    {
        var s = new TrussSettings { Kind = StructureKind.Space, SpaceSupport = support, SpaceType = type };
        // The depth is rounded to two decimals, the way the wizard offers it. The module is then
        // 1.4 times that depth.
        s.Depth = Math.Round(SpaceBuilder.RecommendedDepth(24, 18, support), 2);
        double module = 1.4 * s.Depth;
        // The module counts are rounded from the rectangle sides. With a depth of 1.6 the module
        // is 2.24, so X gets 24 / 2.24 = 10.7, rounded to 11, and Y gets 18 / 2.24 = 8.04, rounded
        // to 8.
        s.ModulesX = (int)Math.Round(24 / module);
        s.ModulesY = (int)Math.Round(18 / module);
        var r = SpaceDesigner.Run(s, SpaceBuilder.Build(s, 24, 18));
        Assert.Null(r.Error);
        // The steel weight is spread over the 24 × 18 = 432 m² and compared to one decimal.
        Assert.Equal(kgm2, r.TotalSteelKg / (24 * 18), 1);
        Assert.Contains(Report.Lines(r), l => l.Contains(FormattableString.Invariant($"({kgm2:0.0} kg/m²)")));
    }
}
