/*
 * Tests TopologyBuilder and TrussSettings. The tests cover panel-count adjustment, the geometry
 * and numbering rules every built truss must keep, member counts per pattern, pointed versus blunt
 * ends, and the round trip of settings through a string map. Trusses are built on a sampled sloped
 * line from DesignFigureTests.Line, and the exhaustive test also hands each one to Designer.Run.
 * The topology must therefore satisfy the builder's own invariants and also let the designer
 * finish without error. The culture test restores CurrentCulture in finally so later tests run
 * under the original culture.
 */
using System.Globalization;
using TrussBuilder.Core;

namespace ScientificComputing.Tests.TrussBuilder;

public class TopologyAndSettingsTests
{
    /// <summary>
    /// Each case pairs an asked count with the count AdjustPanels returns: an odd 7 becomes 8 for
    /// Pratt and for a gable, stays 7 for X-bracing on a parabola, and 250 is clamped to 200.
    /// </summary>
    [Theory]
    [InlineData(TrussType.Pratt, ChordShape.Parallel, 7, 8)]
    [InlineData(TrussType.KTruss, ChordShape.Parallel, 12, 12)]
    [InlineData(TrussType.XBraced, ChordShape.Parabolic, 7, 7)]    // X panels need no mirror axis
    [InlineData(TrussType.XBraced, ChordShape.Gable, 7, 8)]        // but the ridge needs a node
    [InlineData(TrussType.Howe, ChordShape.Parallel, 250, 200)]
    public void AdjustPanels_makes_the_count_even_where_needed_and_keeps_it_within_2_to_200(TrussType type, ChordShape shape, int asked, int expected)
    {
        var s = new TrussSettings { Type = type, Shape = shape };
        Assert.Equal(expected, TopologyBuilder.AdjustPanels(s, asked, out var note));
        // A note is produced exactly when the count was changed.
        Assert.Equal(asked != expected, note != null);
        // The even-number wording is only checked for asks strictly inside 2..200, since a clamped
        // ask such as 250 may carry a different note.
        if (asked is > 2 and < 200 && asked != expected) Assert.Contains("even number of panels", note);
    }

    [Fact]
    public void Every_pattern_outline_and_curve_role_gives_a_stable_consistent_truss()
    {
        // Rise 2 over span 20 is a slope of 0.1, so the curve is at elevation 1 at X = 10.
        const double span = 20, rise = 2;               // a sloped line
        // Every TrussType × ChordShape × CurveRole combination is built twice, once with pointed
        // ends (0) and once with an end depth of 0.8.
        foreach (var type in Enum.GetValues<TrussType>())
        foreach (var shape in Enum.GetValues<ChordShape>())
        foreach (var role in Enum.GetValues<CurveRole>())
        foreach (var ends in new[] { 0.0, 0.8 })
        {
            var s = new TrussSettings { Type = type, Shape = shape, Role = role, Depth = 1.6, EndDepth = ends, Panels = 12 };
            string what = $"{type} {shape} {role} {ends}";
            var t = TopologyBuilder.Build(s, DesignFigureTests.Line(span, 12, rise));
            // With the curve as top chord, offsets must be zero or negative, otherwise zero or
            // positive; multiplying by side lets one check below cover both roles.
            double side = role == CurveRole.TopChord ? -1 : 1;

            // Ids must equal list positions, because later code indexes Nodes and Members directly
            // by id, as in t.Nodes[m.A].
            Assert.True(t.Nodes.Select((n, i) => n.Id == i).All(x => x), what);
            Assert.True(t.Members.Select((m, i) => m.Id == i).All(x => x), what);
            foreach (var n in t.Nodes)
            {
                // For example, at X = 10 a node with offset -1.6 must have Y = 1 - 1.6 = -0.6.
                Assert.Equal(rise * n.X / span, n.Y - n.Offset, 9);   // Y = curve elevation + offset
                Assert.True(side * n.Offset >= -1e-9, what);          // the other chord is on the role's side
            }
            // MaxDepth must equal the Depth setting for every shape, including those whose depth
            // varies along the span.
            Assert.Equal(1.6, t.MaxDepth, 9);
            // Both supports sit on the curve itself (offset 0), at X = 0 and X = span.
            Assert.Equal(new[] { 0.0, 0.0, 0.0, span }, new[] { t.Nodes[t.SupportA].Offset, t.Nodes[t.SupportB].Offset, t.Nodes[t.SupportA].X, t.Nodes[t.SupportB].X });
            Assert.All(t.TopChordNodes, k => Assert.Contains(t.MembersAt(k), m => m.Group == MemberGroup.TopChord));
            foreach (var m in t.Members)
            {
                TNode a = t.Nodes[m.A], b = t.Nodes[m.B];
                // Length must be the Euclidean distance between the member's end nodes.
                Assert.Equal(Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y)), m.Length, 9);
                if (m.Group == MemberGroup.Vertical) Assert.Equal(a.X, b.X, 9);
            }
            // bars: ids, every member once, members oriented along the bar
            Assert.Equal(t.Members.Select(m => m.Id), t.Bars.SelectMany(b => b.Members).OrderBy(i => i));
            for (int k = 0; k < t.Bars.Count; k++)
            {
                var bar = t.Bars[k];
                Assert.Equal(k, bar.Id);
                // A bar is a chain: n members join n + 1 consecutive nodes, each member running
                // from Nodes[i] to Nodes[i+1].
                Assert.Equal(bar.Members.Count + 1, bar.Nodes.Count);
                for (int i = 0; i < bar.Members.Count; i++)
                    Assert.Equal((bar.Nodes[i], bar.Nodes[i + 1]), (t.Members[bar.Members[i]].A, t.Members[bar.Members[i]].B));
            }
            var r = Designer.Run(s, t);
            Assert.True(r.Error == null, what + ": " + r.Error);
        }
    }

    // Members per group (top, bottom, verticals, diagonals) and crossing nodes of a 12-panel parallel truss.
    [Theory]
    [InlineData(TrussType.Pratt, false, 12, 12, 13, 12, 0)]
    [InlineData(TrussType.Warren, false, 5, 6, 0, 12, 0)]          // chord nodes at every second station
    [InlineData(TrussType.WarrenVerticals, false, 12, 12, 13, 12, 0)]
    [InlineData(TrussType.KTruss, false, 12, 12, 25, 24, 0)]       // verticals split at mid-height except at midspan
    [InlineData(TrussType.XBraced, true, 12, 12, 13, 24, 0)]       // rods cross freely
    [InlineData(TrussType.XBraced, false, 12, 12, 13, 48, 12)]     // tubes are joined at the crossing
    public void Patterns_have_their_members(TrussType type, bool rods, int top, int bottom, int verticals, int diagonals, int crossings)
    {
        var s = new TrussSettings { Type = type, Depth = 1.6, Panels = 12, DiagonalFamily = rods ? SteelFamily.Rod : SteelFamily.SHS };
        var t = TopologyBuilder.Build(s, DesignFigureTests.Line(20, 12));
        // Counts follow the declaration order of MemberGroup, which the expected array takes to be
        // top, bottom, verticals, diagonals.
        Assert.Equal(new[] { top, bottom, verticals, diagonals }, Enum.GetValues<MemberGroup>().Select(g => t.Members.Count(m => m.Group == g)));
        // With tube X-bracing, the 12 crossings split each of the 24 diagonals in two, giving 48
        // diagonal members.
        var cross = t.Nodes.Where(n => n.Crossing).ToList();
        Assert.Equal(crossings, cross.Count);
        foreach (var c in cross)
        {
            // one diagonal runs through, the other is framed into it; out of plane both buckle over the full length
            var at = t.MembersAt(c.Id).ToList();
            Assert.Equal(2, at.Count(m => m.CrossContinuous));
            // HostAt, given the framed-in member at a crossing, must return the very member
            // instance that runs through.
            Assert.Same(at.First(m => m.CrossContinuous), Designer.HostAt(t, c.Id, at.First(m => !m.CrossContinuous)));
            Assert.All(at, m => Assert.Equal(2 * m.Length, m.LOut, 9));
        }
    }

    [Fact]
    public void Pointed_ends_join_the_chords_and_an_end_depth_keeps_end_verticals()
    {
        // With no end depth set, 13 stations give 26 chord nodes, less the 2 shared at the pointed
        // supports = 24, and 11 verticals without the 2 ends.
        var s = new TrussSettings { Shape = ChordShape.Gable, Depth = 1.6, Panels = 12 };
        var pointed = TopologyBuilder.Build(s, DesignFigureTests.Line(20, 12));
        Assert.Equal(24, pointed.Nodes.Count);
        Assert.Equal(11, pointed.Members.Count(m => m.Group == MemberGroup.Vertical));
        s.EndDepth = 0.8;
        var blunt = TopologyBuilder.Build(s, DesignFigureTests.Line(20, 12));
        // An end depth of 0.8 separates the chords at each support, adding 2 nodes and an end
        // vertical of exactly that length.
        Assert.Equal(26, blunt.Nodes.Count);
        Assert.Equal(0.8, blunt.MembersAt(blunt.SupportA).Single(m => m.Group == MemberGroup.Vertical).Length, 9);
    }

    /// <summary>
    /// Changed gives enum, number and bool fields non-default values so the round trip exercises
    /// each kind of parsing.
    /// </summary>
    static readonly TrussSettings Changed = new()
    {
        Kind = StructureKind.Space, Material = MaterialKind.Timber, Type = TrussType.KTruss, Shape = ChordShape.Mono,
        Role = CurveRole.TopChord, Panels = 9, Depth = 1.25, EndDepth = 0.5, Load = LoadPreset.Custom, Gk = 1.1, Qk = 2.2,
        Spacing = 4.5, SteelGrade = SteelGrade.S355, ChordFamily = SteelFamily.RHS, VerticalFamily = SteelFamily.CHS,
        DiagonalFamily = SteelFamily.Rod, EqualChords = false, Bracing = LateralBracing.EverySecondNode,
        TimberGrade = TimberGrade.C24, TimberWidth = 160, Detail = DetailLevel.Members, Count = 3, FlipSide = true,
        Labels = true, RectIsTop = false, ModulesX = 7, ModulesY = 5, SpaceType = SpaceType.Orthogonal, SpaceSupport = SpaceSupport.Corners,
    };

    [Fact]
    public void ToMap_holds_every_setting_but_the_overrides_and_FromMap_reads_it_back_in_any_culture()
    {
        var culture = CultureInfo.CurrentCulture;
        try
        {
            // de-DE writes decimals with a comma, so the "1.25" expected below shows that ToMap
            // formats culture-independently.
            CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("de-DE");
            var map = Changed.ToMap();
            // The keys must be exactly the public field names of TrussSettings except
            // SectionOverride.
            Assert.Equal(typeof(TrussSettings).GetFields().Select(f => f.Name).Where(n => n != "SectionOverride").OrderBy(n => n), map.Keys.OrderBy(k => k));
            Assert.Equal("1.25", map["Depth"]);
            var back = new TrussSettings();
            // An override set before FromMap must survive it, showing FromMap leaves
            // SectionOverride alone.
            back.SectionOverride[0] = "HEA 200";
            back.FromMap(map);
            Assert.Equal(map, back.ToMap());
            Assert.Equal("HEA 200", back.SectionOverride[0]);
        }
        finally { CultureInfo.CurrentCulture = culture; }
    }

    [Fact]
    public void FromMap_keeps_the_value_of_a_missing_or_bad_entry()
    {
        var defaults = new TrussSettings().ToMap();
        var s = new TrussSettings();
        // The entries include an unparseable number, an empty value, an unknown enum name, a
        // numeric string for an enum, a non-boolean word and an unknown key.
        s.FromMap(new Dictionary<string, string>
        {
            ["Panels"] = "many", ["Depth"] = "", ["Type"] = "Banana", ["SteelGrade"] = "7", ["Labels"] = "yes",
            ["Spacing"] = "6.5", ["Shape"] = "Gable", ["Unknown"] = "1",
        });
        var map = s.ToMap();
        Assert.Equal("6.5", map["Spacing"]);
        Assert.Equal("Gable", map["Shape"]);
        // Every entry except the two valid ones leaves its default in place, including the numeric
        // "7" for SteelGrade.
        Assert.Equal(defaults.Where(kv => kv.Key is not ("Spacing" or "Shape")), map.Where(kv => kv.Key is not ("Spacing" or "Shape")));

        s.Load = LoadPreset.Custom; s.Gk = 1.7; s.Qk = 0.3;
        s.ApplyLoadPreset();                            // Custom keeps the typed loads
        Assert.Equal((1.7, 0.3), (s.Gk, s.Qk));
    }
}
