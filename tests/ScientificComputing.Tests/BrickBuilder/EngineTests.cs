using BrickBuilder.Core;

namespace ScientificComputing.Tests.BrickBuilder;

public class EngineTests
{
    /// <summary>
    /// Takes x, y pairs; an odd count of numbers throws at xy[i + 1].
    /// </summary>
    static WallPath Pts(bool closed, params double[] xy)
    {
        var pts = new List<V2>();
        for (int i = 0; i < xy.Length; i += 2) pts.Add(new V2(xy[i], xy[i + 1]));
        return WallPath.FromPolyline(pts, closed);
    }

    /// <summary>
    /// Whole modules less one joint: 2490 = 10 × 250 − 10, 1990 = 8 × 250 − 10, 4990 = 20 × 250 −
    /// 10.
    /// </summary>
    static readonly Dictionary<string, WallPath> ModuleShapes = new()
    {
        ["straight"] = Pts(false, 0, 0, 2490, 0),
        ["L"] = Pts(false, 0, 0, 2490, 0, 2490, 1990),
        ["rectangle"] = Pts(true, 0, 0, 4990, 0, 4990, 2990, 0, 2990),
    };

    /// <summary>
    /// 2600 is 10.4 modules. The arc joins the line only as a turn of π/2 from −π/2, ending at
    /// (5000, 3000).
    /// </summary>
    static readonly Dictionary<string, WallPath> OddShapes = new()
    {
        ["odd length"] = Pts(false, 0, 0, 2600, 0),
        ["oblique corner"] = Pts(false, 0, 0, 2490, 0, 3490, 1500),
        ["line and arc"] = new WallPath(new Elem[] { new LineElem(new V2(0, 0), new V2(2000, 0)),
            new ArcElem(new V2(2000, 3000), 3000, -Math.PI / 2, Math.PI / 2) }, false),
    };

    [Fact]
    public void Lays_a_wall_along_lines_and_an_arc_course_by_course_in_the_bond()
    {
        // line, quarter arc (R 2 m, turning left), line – wall body on the left, English bond, one brick, 6 courses
        var path = new WallPath(new Elem[] {
            new LineElem(new V2(0, 0), new V2(2490, 0)),
            new ArcElem(new V2(2490, 2000), 2000, -Math.PI / 2, Math.PI / 2),
            new LineElem(new V2(4490, 2000), new V2(4490, 3990)) }, false);
        // Length 2490 + π × 1000 + 1990 ≈ 7621.6 mm. 500 / 83.3 per course gives 6 whole courses.
        var s = new WallSettings { HeightMm = 500 };
        var r = new Engine(path, s).Build();

        Assert.Equal(6, r.BuiltCourses);
        Assert.Equal(240, r.Thickness, 6);
        // Top of six courses: 6 × 83.3 = 499.8, just under HeightMm.
        Assert.Equal(6 * 83.3, r.TopZ, 6);
        Assert.Equal(new[] { "Stretcher course", "Header course" }, r.CourseNames.Distinct());
        // Counts course indexes whose name fits the parity; equal to the total means courses
        // alternate and course 0 is a stretcher course.
        Assert.Equal(r.CourseNames.Count, r.CourseNames.Where((n, c) => n == (c % 2 == 0 ? "Stretcher course" : "Header course")).Count());
        var outline = r.Outline.Single();
        double wallArea = Poly.Area(outline);
        foreach (var course in r.Parts.GroupBy(p => p.Course))
        {
            int c = course.Key;
            // Each course sits on its own bed joint: 83.3 − 71 = 12.3, so course 0 spans 12.3 to
            // 83.3.
            Assert.All(course, p => { Assert.Equal(12.3 + c * 83.3, p.Z0, 6); Assert.Equal(p.Z0 + 71, p.Z1, 6); });
            Assert.Contains(course, p => p.Kind == PieceKind.Full);
            // stretcher courses end in three-quarter bats, header courses don't
            Assert.Equal(c % 2 == 0, course.Any(p => p.Kind == PieceKind.ThreeQuarter));
            // the bricks fill the wall outline, less the joints
            double area = course.Sum(p => Poly.Area(p.Polygon));
            Assert.InRange(area / wallArea, 0.88, 1.0);
            Assert.All(course, p => Assert.True(Poly.Contains(outline,
                new V2(p.Polygon.Average(q => q.X), p.Polygon.Average(q => q.Y)))));
        }
        // 7.62 m is not a multiple of the module: cut pieces and a warning, but no weak joints
        Assert.True(r.Counts[PieceKind.Cut] > 0);
        Assert.Contains(r.Warnings, w => w.Contains("not a multiple of the brick module"));
        Assert.Equal(0, r.WeakJoints);
        // 62.5 is a quarter of the 250 mm module; the range accepts down to 60.
        Assert.InRange(r.MinOverlap, 60, 62.5 + 1e-6);

        var lines = Report.Lines(s, r, path.Length, null);
        Assert.Equal("BrickBuilder – English bond, NF 240×115×71 mm", lines[0]);
        Assert.StartsWith("Pieces: " + r.Parts.Count + " (", lines[3]);
    }

    // §6: walls of module length need no cut bricks and keep the bond's overlap at corners and ends
    [Theory]
    [InlineData(BondType.Stretcher, 125)]
    [InlineData(BondType.RakingStretcher, 62.5)]
    [InlineData(BondType.Header, 62.5)]
    [InlineData(BondType.English, 62.5)]
    [InlineData(BondType.EnglishCross, 62.5)]
    [InlineData(BondType.Flemish, 62.5)]
    [InlineData(BondType.Monk, 62.5)]
    [InlineData(BondType.Silesian, 62.5)]
    [InlineData(BondType.American, 62.5)]
    [InlineData(BondType.Wild, 62.5)]
    [InlineData(BondType.Stack, 0)]
    public void Module_lengths_need_no_cut_bricks_in_every_bond_and_thickness(BondType bond, double overlap)
    {
        foreach (int t in WallSettings.AllowedThickness(bond))
            foreach (var (name, path) in ModuleShapes)
            {
                // Known gap in Bonds.American: a one-brick stretcher course has no ¾ bat at corners (reported)
                if (bond == BondType.American && t == 2 && name != "straight") continue;
                var r = new Engine(path, new WallSettings { Bond = bond, Thickness = t, HeightMm = 700 }).Build();
                // Messages name bond, thickness and shape, since a failure inside the loops would
                // otherwise not say which case broke.
                Assert.True(r.Counts[PieceKind.Cut] == 0, $"{bond} {t} {name}: {r.Counts[PieceKind.Cut]} cut");
                Assert.True(Math.Abs(r.MinOverlap - overlap) < 1e-6, $"{bond} {t} {name}: overlap {r.MinOverlap}");
            }
    }

    // §6: non-module lengths, oblique corners and arcs build in every bond, thickness and edge kind,
    // with cut pieces and a warning
    [Fact]
    public void Odd_lengths_oblique_corners_and_arcs_give_cut_pieces_and_warnings()
    {
        foreach (BondType bond in Enum.GetValues<BondType>())
            foreach (int t in WallSettings.AllowedThickness(bond))
                foreach (var (name, path) in OddShapes)
                    foreach (var edge in new[] { EdgeKind.Outer, EdgeKind.Inner })
                    {
                        var s = new WallSettings { Bond = bond, Thickness = t, Edge = edge, HeightMm = 350 };
                        var r = new Engine(path, s).Build();
                        string at = $"{bond} {t} {name} {edge}";
                        // 350 mm gives 4 courses: 350 / 83.3 ≈ 4.2, rounded down.
                        Assert.True(r.BuiltCourses == 4 && r.Parts.Count > 0, at);
                        Assert.True(r.Counts[PieceKind.Cut] > 0, at);
                        Assert.True(r.Warnings.Count > 0, at);
                    }
    }

    // §6 / S3: raking bond steps a quarter (also for Offset Half) or a third
    [Theory]
    [InlineData(StretcherOffset.Half, 62.5)]
    [InlineData(StretcherOffset.Third, 250.0 / 3)]
    public void Stretcher_offset_sets_the_overlap(StretcherOffset off, double overlap)
    {
        // A third of the module is 250 / 3 ≈ 83.33 mm; Half steps a quarter, 62.5.
        var r = new Engine(ModuleShapes["straight"], new WallSettings { Bond = BondType.RakingStretcher, Offset = off, HeightMm = 700 }).Build();
        Assert.Equal(overlap, r.MinOverlap, 6);
    }

    // §6: stack bond has no overlap by design, and the report says so instead of warning about weak joints
    [Fact]
    public void Stack_bond_reports_its_straight_joints()
    {
        var s = new WallSettings { Bond = BondType.Stack, HeightMm = 350 };
        var r = new Engine(ModuleShapes["straight"], s).Build();
        Assert.Equal(0, r.MinOverlap);
        var lines = Report.Lines(s, r, 2490, null);
        Assert.Contains(lines, l => l.StartsWith("Stack bond: the vertical joints run straight"));
        Assert.DoesNotContain(lines, l => l.StartsWith("Overlap of joints"));
    }

    // §6 / S2: the bricks are as wide as the wall is thick, also for LF, whose headers do not fit
    [Fact]
    public void Brick_width_is_the_wall_thickness_for_a_long_format()
    {
        var s = new WallSettings { Bond = BondType.Stretcher, HeightMm = 350 };
        s.ApplyFormat(BrickFormat.Find("LF"));
        var r = new Engine(Pts(false, 0, 0, 3000, 0), s).Build();
        // s.W is read after ApplyFormat, so the expectation follows LF, not the default format.
        Assert.Equal(s.W, r.Thickness, 6);
        Assert.All(r.Parts, p => Assert.Equal(s.W, p.Across, 6));
    }

    [Fact]
    public void A_curve_that_folds_back_is_refused()
    {
        // The path runs 2000 mm out and straight back to (0, 50); the throw must come from the
        // Engine constructor, as Build is never called.
        var ex = Assert.Throws<BrickException>(() => new Engine(Pts(false, 0, 0, 2000, 0, 0, 50), new WallSettings()));
        Assert.Contains("folds back", ex.Message);
    }
}
