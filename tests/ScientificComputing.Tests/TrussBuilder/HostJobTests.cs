/*
 * Runs the TrussBuilder commands the way a user types them, inside a console host with the plug-in
 * loaded. Each test starts the host, unloads the panel so its timer does not act between typed
 * commands, and feeds a script through Run. The captured command line is then compared with the
 * printed prompts. The tests also check TrussBuilderPlugin.LastReport, LastIds and the objects
 * counted per layer by Made. The panel's controls are reached through Find and Tree. Choices carry
 * from one run to the next, so each test depends on the state its own earlier runs leave behind.
 */
using Eto.Forms;
using Rhino;
using Rhino.Geometry;
using TrussBuilder;
using TrussBuilder.Core;
using TrussBuilder.RhinoUI;

using static ScientificComputing.Tests.HostSession;

namespace ScientificComputing.Tests.TrussBuilder;

/// The TrussBuilder jobs as a user meets them: the plug-in loaded by the host, commands typed with RunScript.
[Collection("Host")]
public class HostJobTests
{
    /// <summary>
    /// Later scripts type the word after Polyline at the curve step, so the polyline is picked by
    /// that word. Coordinates are in millimetres, which makes this a 20 m span.
    /// </summary>
    const string Line = "Polyline span 0,0,0 20000,0,0 _Enter ";
    /// <summary>
    /// This draws a closed 24 × 18 m rectangle that returns to the origin.
    /// </summary>
    const string Roof = "Polyline roof 0,0,0 24000,0,0 24000,18000,0 0,18000,0 0,0,0 _Enter ";
    // every step after the curve left as it is: panels, pattern, outline, depth, loads, material, design
    const string Defaults = "_Enter _Enter _Enter _Enter _Enter _Enter _Enter ";


    /// The objects of the last run, counted per layer below TrussBuilder.
    static Dictionary<string, int> Made(RhinoDoc doc) => TrussBuilderPlugin.LastIds.Select(doc.Objects.Find)
        .GroupBy(o => doc.Layers[o.Attributes.LayerIndex].FullPath.Replace("TrussBuilder::", ""))
        .ToDictionary(g => g.Key, g => g.Count());

    /// <summary>
    /// Matches the exact text of a Button or CheckBox. Any other control compares against an empty
    /// string and never matches a non-empty text. First throws if nothing is found.
    /// </summary>
    static T Find<T>(string text) where T : Control =>
        Tree(Panel).OfType<T>().First(c => (c is Button b ? b.Text : c is CheckBox x ? x.Text : "") == text);

    static TrussBuilderPanel Panel => (TrussBuilderPanel)Rhino.UI.Panels.Open[TrussBuilderPanel.PanelId];

    /// <summary>
    /// Polls up to 60 times at 100 ms intervals, about six seconds in all. It then asserts once
    /// more, so a late success still passes and a timeout fails.
    /// </summary>
    static void Until(Func<bool> done)
    {
        for (int i = 0; i < 60 && !done(); i++) Thread.Sleep(100);
        Assert.True(done());
    }

    [Fact]
    public void LoadingPrintsTheInstallNoticeOnceAndOpensThePanel()
    {
        // Assert.Single requires the install notice exactly once. The empty output of the
        // following idle event shows that nothing further is printed.
        var log = Out(() => RhinoConsole.Host.Start());
        Assert.Single(log.Split('\n'), l => l.StartsWith("TrussBuilder ") && l.Contains("(Keystone) was installed successfully"));
        Assert.Contains("TrussBuilder panel shown.", log);
        Assert.Contains("The TrussBuilder panel is docked as a tab next to Layers", log);
        Assert.Empty(Out(RhinoApp.RaiseIdle));
        Panel.TriggerUnLoad();
    }

    [Fact]
    public void TrussBuilderOnATypedLineAnswersEveryStepWithBackHelpAndAHandPickedSection()
    {
        // Starting the host and then unloading the panel stops the panel timer, so only the typed
        // words drive the wizard.
        var doc = RhinoConsole.Host.Start();
        Panel.TriggerUnLoad();
        // Back steps one stage back and Help prints the step's help. Fewer and More change the
        // panel count, and of the paired choices the last one stays: Pratt, Parallel, L12 and
        // LightRoof. TopChord HEA140 picks a section by hand.
        var log = Run(Line + "TrussBuilder _Enter Help span Back Back SteelTruss span Fewer More _Enter Howe Pratt _Enter Gable Parallel _Enter "
            + "L10 L12 _Enter WhatIsCarried HomeFloor WhatIsCarried LightRoof _Enter Help _Enter Diagonals Back TopChord HEA140 _Enter _Enter");
        Assert.Contains("[TrussBuilder – Curve] Pick (or draw) the line", log);
        Assert.Contains("[TrussBuilder – Sections] SteelGrade", log);
        Assert.Contains("Number of panels – now 10 (panel width 2.00 m)", log);
        Assert.Contains("Loads: Floor, residential.", log);
        // the default truss as the wizard sets it up (depth rounded to 1.67 m), printed when the design step opens
        Assert.Contains("Steel weight approx. 1061 kg", log);
        Assert.Contains("Top chord – now HEA 120 (η 0.81). Sections that hold: HEA 120 η 0.81, HEA 140", log);
        var report = TrussBuilderPlugin.LastReport;
        // The log ends with the report followed by one more piece after the last newline. That
        // piece is dropped before comparing.
        Assert.Equal(report, log.Split(Environment.NewLine).TakeLast(report.Count + 1).SkipLast(1));
        Assert.Contains(report, l => l.StartsWith("Top chord      HEA 140") && l.EndsWith("(manual)"));
        Assert.Contains(report, l => l.StartsWith("Bottom chord   HEA 140"));
        // The 49 system lines are one per member: 12 top chord, 12 bottom chord, 13 verticals and
        // 12 diagonals add up to 49.
        Assert.Equal(new Dictionary<string, int> { ["System lines"] = 49, ["Top chord"] = 12, ["Bottom chord"] = 12, ["Verticals"] = 13, ["Diagonals"] = 12, ["Plates"] = 26 }, Made(doc));
        // All objects made form a single group whose members match LastIds in order.
        Assert.Equal(TrussBuilderPlugin.LastIds, Assert.Single(doc.Groups.All).Members);
        // The first object after the 49 system lines is a top chord member. It carries the
        // hand-picked section as its name and as a user string.
        var top = doc.Objects.Find(TrussBuilderPlugin.LastIds[49]);
        Assert.Equal("Top chord HEA 140", top.Attributes.Name);
        Assert.Equal("HEA 140", top.Attributes.GetUserString("Truss.Section"));
    }

    [Fact]
    public void TrussBuilderFollowsAKinkedPolylineInTimberAndAnArcInSteelAtTheChosenDetail()
    {
        var doc = RhinoConsole.Host.Start();
        Panel.TriggerUnLoad();
        var log = Run("Polyline kink 0,0,0 10000,0,0 20000,5000,0 _Enter TrussBuilder TimberTruss kink " + Defaults
            + "Detail Members Labels _Enter");
        // The span is the length of the kinked polyline: 10 m plus √(10² + 5²) = 11.18 m, which
        // gives 21.18 m.
        Assert.Contains("Span: 21.18 m", log);
        Assert.Contains("Timber volume approx.", log);
        var made = Made(doc);
        Assert.Equal(new[] { "Bottom chord", "Diagonals falling", "Diagonals rising", "Labels", "System lines", "Top chord", "Verticals" }, made.Keys.Order());
        Assert.Equal(4, made["Labels"]);
        // The timber default has 10 panels, hence 10 top chord bars.
        Assert.Equal(10, made["Top chord"]);    // a chord bar per panel

        // This draws an arc through three points. AxesOnly leaves nothing but system lines, as the
        // next assertion shows.
        log = Run("Arc bow 0,30000,0 10000,32000,0 20000,30000,0 TrussBuilder SteelTruss bow " + Defaults + "Detail AxesOnly Labels _Enter");
        Assert.Contains("Span: 20.53 m", log);
        Assert.Contains("Steel S235, Pratt (falling diagonals), Parallel chords", log);
        Assert.Equal(new Dictionary<string, int> { ["System lines"] = 49 }, Made(doc));
        var lines = TrussBuilderPlugin.LastIds.Select(id => (LineCurve)doc.Objects.Find(id).Geometry).ToList();
        // The Y range checks that every line lies within the arc's band.
        Assert.All(lines, l => Assert.InRange(l.PointAtStart.Y, 29999, 32001));
        // The greatest height, 1710 mm, equals the default depth l/12 of the 20.53 m span.
        Assert.Equal(1710, lines.Max(l => Math.Max(l.PointAtStart.Z, l.PointAtEnd.Z)), 0);
    }

    [Theory]
    [InlineData("SteelTruss", "HEA140")]
    [InlineData("TimberTruss", "h240")]
    public void BackToTheMaterialStepKeepsAHandPickedSectionUnlessTheBracingChanges(string kind, string section)
    {
        RhinoConsole.Host.Start();
        Panel.TriggerUnLoad();
        // The six Enters reach the sections step. TopChord then picks a section by hand, and Back
        // returns to the material step.
        string toMaterial = "TrussBuilder " + kind + " span _Enter _Enter _Enter _Enter _Enter _Enter TopChord " + section + " Back ";
        Run(Line + toMaterial + "_Enter _Enter _Enter");
        Assert.Contains(TrussBuilderPlugin.LastReport, l => l.StartsWith("Top chord") && l.EndsWith("(manual)"));
        // Changing TopChordHeldAt at the material step clears the hand-picked section, so no line
        // keeps the (manual) mark.
        Run(toMaterial + "TopChordHeldAt _Enter _Enter _Enter");
        Assert.DoesNotContain(TrussBuilderPlugin.LastReport, l => l.EndsWith("(manual)"));
    }

    [Theory]
    [InlineData("roof _Enter _Enter _Enter _Enter _Enter _Enter _Enter Detail AxesOnly _Enter", "offset (pyramids), supports: all edge nodes", "36.1")]
    [InlineData("DrawRectangle 0,0,0 24000,18000,0 2.2 _Enter OrthogonalGrid _Enter 1.6 _Enter FourCorners _Enter _Enter _Enter _Enter _Enter",
        "orthogonal grid, supports: 4 corners", "63.6")]
    public void TrussBuilderSpaceFrameOverATypedRectangleGivesTheDocumentedWeight(string answers, string layout, string kgm2)
    {
        var doc = RhinoConsole.Host.Start();
        Panel.TriggerUnLoad();
        var log = Run(Roof + "TrussBuilderSpaceFrame " + answers);
        Assert.Contains("Space frame area: 24.00 m x 18.00 m", log);
        Assert.Contains(layout, log);
        // kgm2 is inserted as given, so the expected weight text does not depend on culture.
        Assert.Contains($"({kgm2} kg/m²) incl. balls", TrussBuilderPlugin.LastReport.Last(l => l.StartsWith("Steel weight")));
        var made = Made(doc);
        Assert.True(made["System lines"] > 300);
        // The per-layer set is compared only when the detail adds more than system lines. An
        // AxesOnly run leaves a single layer.
        if (made.Count > 1)
            Assert.Equal(new[] { "Bottom chord", "Diagonals", "Nodes", "Supports", "System lines", "Top chord", "Verticals" }, made.Keys.Order());
    }

    [Fact]
    public void ThePanelOpensRunsTheCommandsShowsSelectsAndCopiesTheLastResultAndSetsTheNextRun()
    {
        var doc = RhinoConsole.Host.Start();
        Panel.TriggerUnLoad();
        // Clearing the open panels stands for the user closing it. The TrussBuilderPanel command
        // must then show it again.
        Rhino.UI.Panels.Open.Clear();                                  // the user closed it
        Assert.Contains("TrussBuilder panel shown.", Run("TrussBuilderPanel"));
        Assert.Contains("TrussBuilder – what do you want to build?", Out(Find<Button>("Truss along a curve").PerformClick));
        Assert.Contains("Select the rectangle the space frame covers", Out(Find<Button>("Space frame over a rectangle").PerformClick));

        Run(Line + "TrussBuilder _Enter span " + Defaults + "Detail AxesOnly _Enter");
        // The label is updated asynchronously by the panel, so the test waits for it.
        Until(() => Tree(Panel).OfType<Label>().Any(l => l.Text == "Steel truss S235 · Pratt (falling diagonals) · span 20.00 m · depth 1.67 m (l/12) · 12 panels"));
        // The weight in the label uses a narrow no-break space as the thousands separator.
        Assert.Contains(Tree(Panel).OfType<Label>(), l => l.Text.StartsWith("Steel approx. 1\u202F061 kg per truss"));
        var select = Find<Button>("Select last result");
        Until(() => select.Enabled);
        Assert.Contains("TrussBuilder: 49 objects of the last result selected.", Out(select.PerformClick));
        Assert.Equal(TrussBuilderPlugin.LastIds, doc.Objects.GetSelectedObjects(false, false).Select(o => o.Id));
        doc.Objects.UnselectAll();                                     // else the next run takes a selected line
        Assert.Contains("report copied", Out(Find<Button>("Copy report").PerformClick));
        // The clipboard holds the report lines joined by Environment.NewLine.
        Assert.Equal(string.Join(Environment.NewLine, TrussBuilderPlugin.LastReport), new Clipboard().Text);

        Panel.TriggerUnLoad();                                         // the timer stops: nothing syncs behind the clicks
        var dropDowns = Tree(Panel).OfType<DropDown>().ToList();       // steel, timber, output
        // Index 1 in the steel list selects the grade reported as S355. Index 1 in the output list
        // gives Detail=Members, as the run below prints.
        dropDowns[0].SelectedIndex = 1;
        dropDowns[2].SelectedIndex = 1;
        Find<CheckBox>("Section labels").Checked = true;
        // The last Enter takes the design step's defaults, which now come from the panel's
        // choices.
        var log = Run("TrussBuilder _Enter span " + Defaults + "_Enter");
        Assert.Contains("Steel S355: chords HEA", log);
        Assert.Contains("Detail=Members  NumberOfTrusses=1  CopiesTo=Left  Labels=Yes", log);
        Assert.Equal(4, Made(doc)["Labels"]);
        Find<Button>("Reset all choices").PerformClick();
        // After reset the three lists are back at indices 0, 1 and 2.
        Assert.Equal(new[] { 0, 1, 2 }, dropDowns.Select(d => d.SelectedIndex));
        // After reset the defaults show Detail=WithJoints and Labels=No. _Cancel ends the run
        // without building anything.
        Assert.Contains("Detail=WithJoints  NumberOfTrusses=1  CopiesTo=Left  Labels=No", Run("TrussBuilder _Enter span " + Defaults + "_Cancel"));
    }

    [Fact]
    public void ChoicesOfOneRunAreTheDefaultsOfTheNextAndASpaceFrameAfterTimberIsSteel()
    {
        RhinoConsole.Host.Start();
        Panel.TriggerUnLoad();
        // This timber run picks Howe, a gable outline with DepthAtEnds 0.5, the heavy roof load, a
        // truss spacing of 4 and grade C24. The next run must offer these choices as its defaults.
        Run(Line + "TrussBuilder TimberTruss span _Enter Howe _Enter Gable DepthAtEnds 0.5 _Enter _Enter WhatIsCarried HeavyOrGreenRoof TrussSpacing 4 _Enter "
            + "TimberGrade C24 _Enter _Enter Detail AxesOnly _Enter");
        var log = Run("TrussBuilder _Enter span _Enter _Enter _Enter _Enter _Enter _Cancel");
        Assert.Contains("Enter = TimberTruss", log);
        // The panel count is not carried over and starts fresh for each curve.
        Assert.Contains("Number of panels – now 10", log);                  // panels and depth: fresh for every curve
        Assert.Contains("Bracing pattern – now: Howe", log);
        Assert.Contains("DepthAtEnds=0.5", log);
        Assert.Contains("Loads: Heavy / green roof. Each truss carries a 4.00 m wide strip", log);
        Assert.Contains("Timber C24 (C24 = solid timber", log);
        // LoadSettings returns the stored timber choice.
        Assert.Equal(MaterialKind.Timber, TrussBuilderPlugin.Instance.LoadSettings().Material);

        Run(Roof + "TrussBuilderSpaceFrame roof _Enter _Enter _Enter _Enter _Enter _Enter _Enter _Enter");
        // The space frame is built in steel, even though the stored material is timber.
        Assert.Equal(MaterialKind.Steel, TrussBuilderPlugin.LastResult.Settings.Material);
        // After the space frame run, Enter at the first step offers SpaceFrame.
        Assert.Contains("Enter = SpaceFrame", Run("TrussBuilder _Cancel"));
    }
}
