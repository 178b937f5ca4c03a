using System.Globalization;
using BrickBuilder.Core;

namespace ScientificComputing.Tests.BrickBuilder;

public class WallSettingsTests
{
    // the wizard offers bonds by these rules: header bonds need 2 widths + joint = length
    [Theory]
    [InlineData(BondType.Stretcher, new[] { 1 })]
    [InlineData(BondType.RakingStretcher, new[] { 1 })]
    [InlineData(BondType.Stack, new[] { 1 })]
    [InlineData(BondType.English, new[] { 1, 2, 3, 4 })]
    [InlineData(BondType.EnglishCross, new[] { 1, 2, 3, 4 })]
    [InlineData(BondType.Header, new[] { 1, 2 })]
    [InlineData(BondType.Flemish, new[] { 1, 2 })]
    [InlineData(BondType.Monk, new[] { 1, 2 })]
    [InlineData(BondType.Silesian, new[] { 1, 2 })]
    [InlineData(BondType.American, new[] { 1, 2 })]
    [InlineData(BondType.Wild, new[] { 1, 2 })]
    public void Stretcher_only_bonds_are_laid_of_stretchers_in_one_thickness(BondType bond, int[] allowed)
    {
        // Thickness counts half bricks: 1 is half a brick, 2 is one brick, 4 is two.
        Assert.Equal(allowed, WallSettings.AllowedThickness(bond));
        // a stretcher-only bond has one band of stretchers (whole-brick periods) in every course
        var def = Bonds.Get(new WallSettings { Bond = bond, Thickness = 1 });
        bool stretchersOnly = def.States.All(c => c.Bands.SequenceEqual(new[] { 1 }) && c.Through[0].Period.All(p => p == 4.0)
                                                  && c.Through[0].Prefix.Length == 0);
        // The flag must agree with what the bond definition actually lays.
        Assert.Equal(stretchersOnly, WallSettings.IsStretcherOnly(bond));
    }

    [Fact]
    public void Normalize_fits_bond_thickness_and_ranges_to_the_brick()
    {
        // LF bricks take no headers: English falls back to stretcher bond, half a brick thick
        var lf = new WallSettings { Bond = BondType.English, Thickness = 4 };
        lf.ApplyFormat(BrickFormat.Find("LF"));
        // LF has no headers, so only stretcher-only bonds remain.
        Assert.False(lf.HeadersPossible);
        lf.Normalize();
        Assert.Equal((BondType.Stretcher, 1), (lf.Bond, lf.Thickness));

        // a head joint that no longer lets two headers make one stretcher does the same
        var wide = new WallSettings { Bond = BondType.Flemish, HeadJoint = 12 };
        // With NF, 2 × 115 + 12 = 242 ≠ 240, so two headers no longer make one stretcher. The
        // default 10 mm gives exactly 240.
        wide.Normalize();
        Assert.Equal(BondType.Stretcher, wide.Bond);

        // a thickness the bond does not allow becomes one brick, out-of-range values are pulled in
        var s = new WallSettings { Bond = BondType.Monk, Thickness = 4, HeaderEvery = 5, WildSeed = 0,
                                   BedJoint = 70, MortarRecess = 40, CoursePlanCount = -1 };
        s.Normalize();
        // Thickness 4 is not allowed for Monk and becomes 2; HeaderEvery 5 is raised to 6 and
        // WildSeed 0 to 1.
        Assert.Equal((BondType.Monk, 2, 6, 1), (s.Bond, s.Thickness, s.HeaderEvery, s.WildSeed));
        // BedJoint is capped at 50, MortarRecess at 30, and CoursePlanCount cannot go below 0.
        Assert.Equal((50.0, 30.0, 0), (s.BedJoint, s.MortarRecess, s.CoursePlanCount));
    }

    [Fact]
    public void Settings_survive_ToMap_and_FromMap_in_any_culture()
    {
        var old = CultureInfo.CurrentCulture;
        // de-DE writes 11,5, so this proves the map is written and read in invariant form.
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        try
        {
            var s = new WallSettings { FormatName = "Custom", L = 290, W = 140, H = 52.5, HeadJoint = 10, BedJoint = 11.5,
                Bond = BondType.Wild, Thickness = 1, Offset = StretcherOffset.Third, HeaderEvery = 8, WildSeed = 7,
                SwapCourses = true, Edge = EdgeKind.Inner, HeightMm = 1234.5, MitreBelowDeg = 30, Output = OutputKind.Solids,
                Mortar = true, MortarRecess = 15, CoursePlans = true, CoursePlanCount = 3, Group = false };
            var map = s.ToMap();
            Assert.Equal("11.5", map["BedJoint"]);
            Assert.Equal("Wild", map["Bond"]);
            var back = new WallSettings();
            back.FromMap(map);
            // Comparing maps checks every key, not just the ones asserted above.
            Assert.Equal(map, back.ToMap());
        }
        finally { CultureInfo.CurrentCulture = old; }
    }

    [Fact]
    public void FromMap_takes_a_partial_map_and_keeps_defaults_for_the_rest()
    {
        // the plug-in reads only the keys ToMap names, so every key is there even at its default
        var keys = new WallSettings().ToMap().Keys;
        Assert.Superset(new HashSet<string> { "FormatName", "L", "W", "H", "HeadJoint", "BedJoint", "Bond", "Thickness",
            "Offset", "HeaderEvery", "WildSeed", "SwapCourses", "Edge", "HeightMm", "Output", "Mortar", "MortarRecess",
            "CoursePlans", "CoursePlanCount", "Group" }, keys.ToHashSet());

        var s = new WallSettings();
        // Unparsable values ("two", "Sideways") are ignored and keep their defaults.
        s.FromMap(new Dictionary<string, string> { ["Bond"] = "Flemish", ["HeightMm"] = "1000", ["Thickness"] = "two", ["Edge"] = "Sideways" });
        var expected = new WallSettings { Bond = BondType.Flemish, HeightMm = 1000 }.ToMap();
        Assert.Equal(expected, s.ToMap());
        // the defaults the panel's reset names: NF, 10/12.3 mm joints, English bond, one brick
        var d = new WallSettings();
        Assert.Equal(("NF", 10.0, 12.3, BondType.English, 2), (d.FormatName, d.HeadJoint, d.BedJoint, d.Bond, d.Thickness));
    }
}
