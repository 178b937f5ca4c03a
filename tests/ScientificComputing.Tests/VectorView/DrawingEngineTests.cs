using VectorView.Core;

namespace ScientificComputing.Tests.VectorView;

/// The VectorView engine: hidden surfaces, shadows, curves, merging, true length, cancellation.
public class DrawingEngineTests
{
    static readonly double R2 = Math.Sqrt(2), R3 = Math.Sqrt(3), R6 = Math.Sqrt(6);
    // Rhino's SW isometric view and the Top view
    static readonly V3 IsoDir = new(1, 1, -1), IsoX = new(1 / R2, -1 / R2, 0), IsoY = new(1 / R6, 1 / R6, 2 / R6);
    static readonly V3 TopDir = new(0, 0, -1), TopX = new(1, 0, 0), TopY = new(0, 1, 0);
    /// <summary>
    /// This patch is listed in HiddenPatches, so the plate only receives shadows and is never drawn
    /// as a face.
    /// </summary>
    const int Plate = 100;

    static Face F(int patch, bool solid, V3 n, params V3[] ring) => new(ring, null, n, patch, solid);

    /// Unit box on a plate [-5,5]² (patch 100): a closed solid, one patch per face, outward normals.
    static List<Face> BoxOnPlate() => new()
    {
        F(1, true, new(0, 0, 1), new(0, 0, 1), new(1, 0, 1), new(1, 1, 1), new(0, 1, 1)),
        F(2, true, new(0, 0, -1), new(0, 0, 0), new(0, 1, 0), new(1, 1, 0), new(1, 0, 0)),
        F(3, true, new(0, -1, 0), new(0, 0, 0), new(1, 0, 0), new(1, 0, 1), new(0, 0, 1)),
        F(4, true, new(0, 1, 0), new(0, 1, 0), new(0, 1, 1), new(1, 1, 1), new(1, 1, 0)),
        F(5, true, new(-1, 0, 0), new(0, 0, 0), new(0, 0, 1), new(0, 1, 1), new(0, 1, 0)),
        F(6, true, new(1, 0, 0), new(1, 0, 0), new(1, 1, 0), new(1, 1, 1), new(1, 0, 1)),
        F(Plate, false, new(0, 0, 1), new(-5, -5, 0), new(5, -5, 0), new(5, 5, 0), new(-5, 5, 0)),
    };

    static DrawingResult Run(List<Face> faces, V3 dir, V3 x, V3 y, V3? sun = null, List<V3[]> lines = null,
                             bool withLines = false, ProgressState progress = null, CancellationToken ct = default) =>
        Drawing.Compute(faces, lines ?? new List<V3[]>(), dir, x, y, sun,
            new CoreOptions { Tolerance = 0.001, Lines = withLines, HiddenPatches = new HashSet<int> { Plate } },
            progress ?? new ProgressState(), ct);

    /// <summary>
    /// Shoelace formula. Abs makes the result independent of winding direction.
    /// </summary>
    static double Area(List<(double x, double y)> r) =>
        Math.Abs(r.Select((p, i) => p.x * r[(i + 1) % r.Count].y - r[(i + 1) % r.Count].x * p.y).Sum()) / 2;
    static double Area(Polygon p) => Area(p.Outer) - p.Holes.Sum(Area);

    [Fact]
    public void BoxOnPlateInIsoViewGivesThreeFacesAndTheShadowItsSunAltitudeImplies()
    {
        // sun from the north-east at 45°: light travels south-west, towards the camera
        double alt = 45 * Math.PI / 180;
        // This vector is the direction the light travels, not the direction towards the sun.
        var sun = new V3(-Math.Cos(alt) / R2, -Math.Cos(alt) / R2, -Math.Sin(alt));
        var progress = new ProgressState();
        var r = Run(BoxOnPlate(), IsoDir, IsoX, IsoY, sun, progress: progress);

        // top, south and west face; the plate is not drawn; each face seen at its projected area 1/√3
        Assert.Equal(3, r.Faces.Count);
        // A unit face with an axis normal projects at |n·d|/|d| = 1/√3 onto the iso view plane.
        Assert.All(r.Faces, p => Assert.Equal(1 / R3, Area(p), 3));
        // south and west face turn away from the sun; the plate shadow is the footprint swept by
        // L = h / tan(alt) towards the south-west, less the footprint: L·√2 in plan, ×1/√3 in the view
        double len = 1 / Math.Tan(alt);
        var areas = r.Shadows.Select(Area).OrderBy(a => a).ToArray();
        Assert.Equal(new[] { 1 / R3, 1 / R3, len * R2 / R3 }, areas, (a, b) => Math.Abs(a - b) < 1e-3);
        // A completed run leaves progress at the last stage with a fraction of 1.
        Assert.Equal("Merging", progress.Stage);
        Assert.Equal(1.0, progress.Fraction);
    }

    [Theory]
    [InlineData(true, 2)]
    [InlineData(false, 3)]
    public void FaceBehindAnotherIsCutAndFacetsOfOnePatchAreMerged(bool onePatch, int regions)
    {
        // square [0,4]² as two triangles at z = 0, a unit square in front of it at z = 1
        var n = new V3(0, 0, 1);
        var faces = new List<Face>
        {
            F(1, false, n, new(0, 0, 0), new(4, 0, 0), new(4, 4, 0)),
            F(onePatch ? 1 : 3, false, n, new(0, 0, 0), new(4, 4, 0), new(0, 4, 0)),
            F(2, false, n, new(1, 1, 1), new(2, 1, 1), new(2, 2, 1), new(1, 2, 1)),
        };
        var r = Run(faces, TopDir, TopX, TopY);
        // With one patch, the two triangles merge into one square holed by the front square (2
        // regions). With two patches, the back triangles stay separate (3 regions).
        Assert.Equal(regions, r.Faces.Count);
        Assert.Equal(16, r.Faces.Sum(Area), 6);
        if (onePatch)
        {
            var back = r.Faces.Single(p => p.Holes.Count == 1);
            // The merged outline has 4 corners, so the shared diagonal must be gone.
            Assert.Equal(4, back.Outer.Count);
            Assert.Equal(4, back.Holes[0].Count);
            Assert.Equal(15, Area(back), 6);
        }
    }

    [Fact]
    public void FacesPassingThroughEachOtherAreSplitAlongTheirIntersection()
    {
        // two squares over [0,2]², z = x−1 and z = 1−x: each is in front on one half
        var faces = new List<Face>
        {
            F(1, false, new(-1, 0, 1), new(0, 0, -1), new(2, 0, 1), new(2, 2, 1), new(0, 2, -1)),
            F(2, false, new(1, 0, 1), new(0, 0, 1), new(2, 0, -1), new(2, 2, -1), new(0, 2, 1)),
        };
        var r = Run(faces, TopDir, TopX, TopY);
        Assert.Equal(2, r.Faces.Count);
        // The tolerance is only 2 decimals because the cut at x = 1 is placed within the depth
        // epsilon.
        Assert.All(r.Faces, p => Assert.Equal(2, Area(p), 2));   // within the depth epsilon
        Assert.Equal(1, r.Faces[0].Outer.Min(q => q.x), 2);     // face 1 holds x > 1
        Assert.Equal(1, r.Faces[1].Outer.Max(q => q.x), 2);
    }

    [Theory]
    [InlineData(false, 0)]
    [InlineData(true, 2)]
    public void CurvesAreDrawnOnlyWhenAskedAndOnlyWhereVisible(bool withLines, int pieces)
    {
        // a line on the plate running behind the box: hidden between (2,1) and (1,2) in plan
        var line = new List<V3[]> { new V3[] { new(3, 0, 0), new(0, 3, 0) } };
        var r = Run(BoxOnPlate(), IsoDir, IsoX, IsoY, lines: line, withLines: withLines);
        Assert.Equal(pieces, r.Lines.Count);
        // Each visible piece spans √2 in screen x. For example, (3,0) to (2,1) projects to
        // (x−y)/√2 = 3/√2 − 1/√2.
        Assert.All(r.Lines, l => Assert.Equal(R2, Math.Abs(l[^1].x - l[0].x), 3));
    }

    [Fact]
    public void CancelledRunEndsWithoutResult()
    {
        using var cts = new CancellationTokenSource();
        cts.Cancel();
        // The token is already cancelled, so the run has to throw rather than return a partial
        // result.
        Assert.ThrowsAny<OperationCanceledException>(() => Run(BoxOnPlate(), IsoDir, IsoX, IsoY, ct: cts.Token));
    }

    [Theory]
    [InlineData(1, 1, -1, true)]     // SW
    [InlineData(1, 1.0003, -1, false)] // iso turned by about 0.01°
    public void TrueLengthFactorIsSqrtOneAndAHalfOnlyForExactIsometricViews(double x, double y, double z, bool iso)
    {
        // The direction is scaled by 3 so the test shows that the factor depends on direction
        // only, not on length.
        double f = Scale.TrueLengthFactor(new V3(x, y, z) * 3);
        if (iso) Assert.Equal(1.224744871391589, f, 12);
        else Assert.True(f == 1.0);
    }
}
