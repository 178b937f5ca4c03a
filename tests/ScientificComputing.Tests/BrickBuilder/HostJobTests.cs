/*
 * Tests that drive BrickBuilder through the console host. Each test starts a fresh model, draws a
 * curve with typed commands, then answers the BrickBuilder prompts as one line of words. It checks
 * the printed text, the plug-in's LastReport lines, and the layers, groups and bricks in the
 * document. Panel tests change the Eto controls found in the panel's control tree. The tests share
 * the host's static state, so they sit in the "Host" collection, which xUnit does not run in
 * parallel with itself.
 */
using System.Text.RegularExpressions;
using BrickBuilder.Core;
using BrickBuilder.RhinoUI;
using Eto.Forms;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Plugin = BrickBuilder.BrickBuilderPlugin;

using static ScientificComputing.Tests.HostSession;

namespace ScientificComputing.Tests.BrickBuilder;

/// The jobs of BrickBuilder as the host runs them: typed answers through RhinoApp.RunScript.
[Collection("Host")]
public class HostJobTests
{
    /// <summary>
    /// Set by Start to the host's new active document, so each test reads only the objects its own
    /// runs made.
    /// </summary>
    RhinoDoc doc;

    /// <summary>
    /// Returns what the host printed while loading the plug-ins, such as the install notice.
    /// </summary>
    string Start() => Out(() => doc = RhinoConsole.Host.Start());

    string LayerOf(RhinoObject o) => doc.Layers[o.Attributes.LayerIndex].FullPath;
    /// <summary>
    /// Matches sublayers of BrickBuilder by full path, so On("Mortar") takes objects on
    /// "BrickBuilder::Mortar".
    /// </summary>
    List<RhinoObject> On(string layer) => doc.Objects.All.Where(o => LayerOf(o) == "BrickBuilder::" + layer).ToList();
    /// <summary>
    /// Whole and cut bricks are kept on separate layers; together they are all the pieces the
    /// report counts.
    /// </summary>
    List<RhinoObject> Bricks() => On("Bricks").Concat(On("Cut bricks")).ToList();

    /// <summary>
    /// Unions the tight boxes of the objects; an empty list stays BoundingBox.Empty, which is not
    /// valid.
    /// </summary>
    static BoundingBox Box(IEnumerable<RhinoObject> objects)
    {
        var box = BoundingBox.Empty;
        foreach (var o in objects) box.Union(o.Geometry.GetBoundingBox(true));
        return box;
    }

    /// <summary>
    /// The version is cut to three parts (for example 1.2.3). Assert.Single over the multiline
    /// regex proves that one start prints the notice exactly once.
    /// </summary>
    [Fact]
    public void Loading_prints_the_install_notice_once_and_opens_the_panel()
    {
        string output = Start();
        string version = typeof(Plugin).Assembly.GetName().Version.ToString(3);
        Assert.Single(Regex.Matches(output, $@"^BrickBuilder {version} \(.+\) was installed successfully and is ready to use\. Type BrickBuilder", RegexOptions.Multiline));
        Assert.Contains("BrickBuilder panel shown.", output);
        Assert.Contains("The BrickBuilder panel is docked as a tab next to Layers", output);   // the dialog, with the panel hint
        Assert.IsType<BrickBuilderPanel>(Rhino.UI.Panels.Open[BrickBuilderPanel.PanelId]);
        Assert.Equal("", Out(RhinoApp.RaiseIdle));                                              // once: the Idle hook is gone
    }

    // Each wall: a run cancelled at some step leaves the model as it was; then the built wall with
    // its layers, bricks (blocks or solids) with their user text, group and report.
    [Theory]
    [InlineData("Polyline c 0,0 2490,0 _Enter", "_Enter 1000 _Cancel",
        "Help c FlipSide Help Back c _Enter 1000 Help _Enter Back _Enter _Enter _Enter _Enter",
        "BrickBuilder – English bond, NF 240×115×71 mm", "Bricks", true)]
    [InlineData("Polyline c 0,0 2490,0 2490,1990 _Enter", "_Cancel",
        "c _Enter Courses 4 _Enter TwoDF _Enter HeadJoint 10 _Enter Flemish Thickness HalfBrick _Enter Bricks Mortar JointRecess 15 CoursePlans PlanCount 2 _Enter",
        "BrickBuilder – Flemish bond, 2DF 240×115×113 mm", "Bricks,Mortar,Course plans", false)]
    [InlineData("Arc c 0,0 3000,1000 6000,0", "_Enter Courses 3 _Enter _Enter _Enter Stack _Cancel",
        "c _Enter Courses 3 _Enter _Enter _Enter Stretcher _Enter _Enter",
        "BrickBuilder – Stretcher bond, NF 240×115×71 mm", "Bricks,Cut bricks", true)]
    public void The_wizard_builds_a_wall_on_a_line_an_L_and_an_arc(string curve, string cancelled, string answers, string title, string layers, bool blocks)
    {
        // Each case gives a curve command, answers that stop the wizard before building, and
        // answers that build the wall.
        Start();
        Run(curve);
        string output = Run("BrickBuilder c " + cancelled);
        // The cancelled run must leave only the curve: no group, and no BrickBuilder layer
        // (FindByFullPath returns the given -1 when the path is missing).
        Assert.Single(doc.Objects.All);
        Assert.Empty(doc.Groups.All);
        Assert.Equal(-1, doc.Layers.FindByFullPath("BrickBuilder", -1));
        Assert.DoesNotContain("laying the bricks", output);

        output = Run("BrickBuilder " + answers);
        var report = Plugin.LastReport;
        Assert.Equal(title, report[0]);
        Assert.Contains(string.Join(Environment.NewLine, report), output);
        // Skip(1) leaves out the curve, which was added first; the expected layer names are
        // compared sorted and without repeats.
        Assert.Equal(layers.Split(',').Order(), doc.Objects.All.Skip(1).Select(o => LayerOf(o).Replace("BrickBuilder::", "")).Distinct().Order());

        var bricks = Bricks();
        Assert.StartsWith($"Pieces: {bricks.Count} (", report[3]);
        // With blocks each brick on the Bricks layer is an instance reference, otherwise plain
        // geometry.
        Assert.All(On("Bricks"), b => Assert.Equal(blocks, b is InstanceObject));
        Assert.All(bricks, b =>
        {
            Assert.InRange(int.Parse(b.Attributes.GetUserString("BrickBuilder.Course")), 1, 12);
            Assert.NotNull(b.Attributes.GetUserString("BrickBuilder.Piece"));
            Assert.EndsWith(" mm", b.Attributes.GetUserString("BrickBuilder.Size"));
            // The bond in the user text must be the word between "– " and "," in the title, as in
            // "– English bond,".
            Assert.Contains("– " + b.Attributes.GetUserString("BrickBuilder.Bond") + ",", title);
        });
        // One group holds every object but the curve, in the same order as the object table.
        var group = Assert.Single(doc.Groups.All);
        Assert.Equal(doc.Objects.All.Skip(1).Select(o => o.Id), group.Members);
    }


    /// <summary>
    /// Finds the last label with this text and returns the first control of type T after it in tree
    /// order. With no such label FindLastIndex gives -1, so the search starts at the first control;
    /// First throws when no T follows.
    /// </summary>
    static T After<T>(List<Control> all, string label) =>
        all.Skip(all.FindLastIndex(c => c is Label l && l.Text == label) + 1).OfType<T>().First();

    [Fact]
    public void The_panel_opens_starts_the_command_sets_the_next_run_and_shows_the_last_report()
    {
        Start();
        Run("Polyline c 0,0 2490,0 _Enter");
        // Unloading and then removing the entry makes the next show create and load a new panel
        // instance, because an entry still in Open is only reported as shown.
        Rhino.UI.Panels.Open[BrickBuilderPanel.PanelId].TriggerUnLoad();                       // the user closed it
        Rhino.UI.Panels.Open.Remove(BrickBuilderPanel.PanelId);
        Assert.Contains("BrickBuilder panel shown.", Run("BrickBuilderPanel"));
        var panel = (BrickBuilderPanel)Rhino.UI.Panels.Open[BrickBuilderPanel.PanelId];
        // The finally unloads the panel even when an assertion fails, before another test starts
        // the host again.
        try
        {
            // The tree is read once, and the same list is used after the panel is unloaded and
            // loaded again later in the test, so those checks read the same control objects.
            var all = Tree(panel).ToList();
            After<DropDown>(all, "Format").SelectedIndex = 1;                                      // DF
            After<DropDown>(all, "Bond").SelectedIndex = 5;                                        // Flemish
            After<DropDown>(all, "Thickness").SelectedIndex = 0;                                   // half brick
            After<DropDown>(all, "Bricks").SelectedIndex = 1;                                      // solids
            all.OfType<CheckBox>().First(c => c.Text.StartsWith("Mortar")).Checked = true;
            var status = all.OfType<Label>().Select(l => l.Text).ToList();
            Assert.Contains("DF 240×115×52 mm, joints 10 / 10.5 mm", status);
            Assert.Contains("Flemish bond, half brick – 115 mm", status);

            var build = all.OfType<Button>().First(b => b.Text == "Build a brick wall");
            Assert.Contains("Select the curve along the wall edge", Out(build.PerformClick));      // no answers typed: it cancels

            // Answering Enter everywhere must take the panel's choices as defaults: Flemish, DF,
            // solids and mortar.
            string output = Run("BrickBuilder c _Enter _Enter _Enter _Enter _Enter _Enter");
            Assert.Contains("Bond – now Flemish bond, 115 mm thick", output);
            Assert.Equal("BrickBuilder – Flemish bond, DF 240×115×52 mm", Plugin.LastReport[0]);
            Assert.All(On("Bricks"), b => Assert.IsType<Extrusion>(b.Geometry));
            Assert.NotEmpty(On("Mortar"));

            panel.TriggerUnLoad();                                                                 // hidden and shown again, the controls
            panel.TriggerLoad();                                                                   // follow a run's settings
            // This run picks NF, so the Format drop-down must go back to its first entry, NF.
            Run("BrickBuilder c _Enter _Enter NF _Enter _Enter _Enter _Enter");
            Eto.Forms.UITimer.TickStarted();
            Assert.Equal(0, After<DropDown>(all, "Format").SelectedIndex);

            var last = After<Label>(all, "LAST WALL");                                             // the panel polls once a second
            string shown = string.Join("\n", Plugin.LastReport.Skip(1));
            // Waits up to 40 × 100 ms = 4 s for the label to show the report lines after the
            // title, joined by newlines.
            for (int i = 0; i < 40 && last.Text != shown; i++) Thread.Sleep(100);
            Assert.Equal(shown, last.Text);

            // Reset must put the controls back to NF and also store English bond as the saved
            // setting.
            all.OfType<Button>().First(b => b.Text == "Reset all choices").PerformClick();
            Assert.Equal(0, After<DropDown>(all, "Format").SelectedIndex);
            Assert.Equal(BondType.English, Plugin.Instance.LoadSettings().Bond);
        }
        finally { panel.TriggerUnLoad(); }
    }

    [Fact]
    public void Settings_chosen_in_one_run_are_the_defaults_of_the_next()
    {
        Start();
        Run("Polyline c 0,0 2490,0 _Enter");
        // The first run toggles the curve to an inner edge and chooses 5 courses, DF, an 11 mm bed
        // joint, American bond, solids, mortar, course plans and no group.
        Run("BrickBuilder CurveIs c _Enter Courses 5 _Enter DF _Enter BedJoint 11 _Enter American HeaderCourseEvery Every4th _Enter Bricks Mortar CoursePlans Group _Enter");
        var first = Plugin.LastReport;
        Run("BrickBuilder c _Enter _Enter NF _Enter _Enter Stack _Cancel");                      // a cancelled run is not remembered
        // Every prompt of this all-Enter run must show the first run's choices, because the
        // cancelled run in between changed nothing.
        string second = Run("BrickBuilder c _Enter _Enter _Enter _Enter _Enter _Enter");
        foreach (var prompt in new[] { "( CurveIs=InnerEdge  DrawPolyline  Help )", "now 7 × 63 mm = 441 mm",
            "now DF 240×115×52 mm", "Joints: head 10 mm, bed 11 mm", "Bond – now American bond, 240 mm thick",
            "HeaderCourseEvery=Every4th", "( Bricks=Solids  Mortar=Yes  JointRecess=10  CoursePlans=Yes  PlanCount=0  Group=No  Help  Back )" })
            Assert.Contains(prompt, second);
        // The report list is rebuilt but has the same lines as before, since the same settings
        // were used on the same curve.
        Assert.NotSame(first, Plugin.LastReport);
        Assert.Equal(first, Plugin.LastReport);
        // Empty because Group was switched to No in the first run, and the later runs kept that
        // choice.
        Assert.Empty(doc.Groups.All);
    }

    // S1: the wall lies inside an outer edge and outside an inner edge, whichever way the curve runs
    [Theory]
    [InlineData("0,0 2490,0 2490,1990 0,1990 0,0", false)]         // closed, counter-clockwise
    [InlineData("0,0 0,1990 2490,1990 2490,0 0,0", true)]          // closed, clockwise
    [InlineData("0,0 2490,0 2490,1990", true)]                     // open, turning left
    [InlineData("2490,1990 2490,0 0,0", false)]                    // open, turning right
    public void An_outer_edge_builds_the_wall_inwards_an_inner_edge_outwards(string points, bool inner)
    {
        // The inner flag adds CurveIs, which makes the curve the wall's inner edge.
        Start();
        Run($"Polyline c {points} _Enter");
        Run($"BrickBuilder {(inner ? "CurveIs " : "")}c _Enter Courses 1 _Enter _Enter _Enter _Enter Bricks _Enter");
        BoundingBox curve = doc.Objects.All[0].Geometry.GetBoundingBox(true), bricks = Box(Bricks());
        Assert.True(bricks.IsValid);
        // The bricks must lie inside the curve's box, within 1e-6, only for an outer edge. For
        // example, the counter-clockwise 2490 × 1990 rectangle keeps every brick between 0 and
        // 2490 in X and between 0 and 1990 in Y.
        bool inside = bricks.Min.X >= curve.Min.X - 1e-6 && bricks.Min.Y >= curve.Min.Y - 1e-6
            && bricks.Max.X <= curve.Max.X + 1e-6 && bricks.Max.Y <= curve.Max.Y + 1e-6;
        Assert.Equal(!inner, inside);
    }

    [Fact]
    public void A_curve_far_smaller_than_a_wall_is_laid_at_its_real_size_and_scaled_onto_the_curve()
    {
        Start();
        Run("Polyline c 0,0 2.49,0 _Enter");
        // The 2.49 mm curve triggers the size warning. After PickAgain the same curve is picked
        // again and 2.49 is answered, so the warning is printed twice.
        string output = Run("BrickBuilder c PickAgain c 2.49 _Enter Courses 2 _Enter _Enter _Enter _Enter Bricks _Enter");
        Assert.Equal(2, Regex.Matches(output, "The curve is only 0.002 m across").Count);
        Assert.Contains("Curve: 2.49 mm long as drawn = 2.49 m at real size (scale 1:1000)", output);
        Assert.StartsWith("Wall: 2.49 m long (curve), 240 mm thick, 2 courses", Plugin.LastReport[1]);
        Assert.Contains("Note: Laid at real size and drawn at scale 1:1000", Plugin.LastReport[^1]);
        var box = Box(Bricks());                                                                   // on the curve, in model units
        // At scale 1:1000, 240 mm becomes 0.24 and the first bed of 12.3 mm becomes 0.0123. The
        // top is 12.3 + 83.3 + 71 = 166.6 mm for two courses, which becomes 0.1666.
        Assert.Equal(new[] { 0, 0, 0.0123, 2.49, 0.24, 0.1666 },
            new[] { box.Min.X, box.Min.Y, box.Min.Z, box.Max.X, box.Max.Y, box.Max.Z }.Select(v => Math.Round(v, 9)));

        // For a straight curve the extent equals the length, so after scaling both by 1000 they
        // must still be equal.
        var input = WallInput.FromCurve((Curve)doc.Objects.All.First(o => o.Attributes.Name == "c").Geometry, doc, out _);   // the extent follows the scale
        input.SetScale(1000);
        Assert.Equal(input.LengthMm, input.ExtentMm, 6);
    }

    // headers need two widths plus a joint to make one length; else only stretcher-only bonds are offered
    [Fact]
    public void A_custom_brick_whose_headers_do_not_fit_is_laid_in_stretcher_bond()
    {
        Start();
        Run("Polyline c 0,0 3000,0 _Enter");
        // The custom brick is given as width 100, length 300 and height 65 mm, which is why the
        // title reads 300×100×65.
        string output = Run("BrickBuilder c _Enter Courses 2 _Enter Custom 100 300 65 _Enter _Enter Flemish _Enter Bricks _Enter");
        Assert.Contains("Note: two widths plus a joint (210 mm) do not make one length (300 mm)", output);
        Assert.Contains("Bond – now Stretcher bond, 100 mm thick. Click a bond to see it on the wall, Enter = continue ( Stretcher  RakingStretcher  Stack  SwapCourses=No  Help  Back )", output);
        Assert.Contains("Unknown command: Flemish", output);
        Assert.Equal("BrickBuilder – Stretcher bond, Custom 300×100×65 mm", Plugin.LastReport[0]);
        // The wall is one brick width thick, so the bricks reach Y = 100.
        Assert.Equal(100, Box(Bricks()).Max.Y, 6);
    }
}
