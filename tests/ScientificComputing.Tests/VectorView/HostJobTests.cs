/*
 * Host-level tests that start the Rhino host in process, type VectorView commands through Run and
 * capture console output with Out. They then inspect the document objects, the docked panel and
 * the settings dialog. The "Host" collection makes xUnit run these tests one at a time, since they
 * share host state and saved settings. Dialog.Shown is a static hook that lets a test act on a
 * dialog as it opens; each test clears it in finally.
 */
using Eto.Forms;
using Rhino;
using Rhino.Geometry;
using VectorView;

using static ScientificComputing.Tests.HostSession;

namespace ScientificComputing.Tests.VectorView;

/// The VectorView jobs as a user meets them: the plug-in loaded by the host, commands typed with RunScript.
[Collection("Host")]
public class HostJobTests
{
    /// <summary>
    /// Creates three boxes by corner points, named plate, a and b; the tests later find the plate
    /// by name.
    /// </summary>
    const string Scene = "Box plate -5000,-5000,-200 15000,15000,0 Box a 0,0,0 3000,3000,6000 Box b 5000,2000,0 8000,5000,3000 ";


    /// <summary>
    /// Controls without text map to "", so StartsWith never sees null.
    /// </summary>
    static string Text(Control c) => c switch { Label l => l.Text, Button b => b.Text, CheckBox x => x.Text, _ => null } ?? "";

    /// <summary>
    /// First throws when no control of type T has text starting with the given prefix.
    /// </summary>
    static T Find<T>(Control root, string text) where T : Control => Tree(root).OfType<T>().First(c => Text(c).StartsWith(text));

    static VectorViewPanel Panel => (VectorViewPanel)Rhino.UI.Panels.Open[VectorViewPanel.PanelId];

    [Fact]
    public void LoadingPrintsTheInstallNoticeOnceAndOpensThePanel()
    {
        var log = Out(() => RhinoConsole.Host.Start());
        // The install notice must appear on exactly one output line.
        Assert.Single(log.Split('\n'), l => l.Contains("was installed successfully and is ready to use. Switch to an isometric view"));
        Assert.Contains("docked as a tab next to Layers", log);
        Assert.Contains("VectorView panel shown.", log);
        // Idle events must print nothing further about VectorView, so the notice is not repeated.
        Assert.DoesNotContain("VectorView", Out(RhinoApp.RaiseIdle));
        // Unloading the panel keeps it from carrying over into the next test.
        Panel.TriggerUnLoad();
    }

    [Fact]
    public void VectorViewDrawsTwoBoxesAndTheirShadowsOnThePlateNextToTheModelInOneGroupAndTheDwg()
    {
        var doc = RhinoConsole.Host.Start();
        // A unique file name keeps parallel or repeated runs from sharing the DWG.
        var dwg = Path.Combine(Path.GetTempPath(), $"vvhost-{Guid.NewGuid():N}.dwg");
        Run(Scene);
        Assert.Contains("uses a perspective projection", Run("View Perspective VectorView"));
        var log = Run($"Sun 35 225 View SEIso VectorView Curves Hatches Hatches plate \"{dwg}\"");
        Assert.Contains("sun from the south-west (225°), 35° high – shadows fall to the north-east", log);
        Assert.Contains("TrueLength=On  Hatches=On  Curves=On  DWG=On", log);
        Assert.Contains("6 faces", log);
        // The Curves option is persisted as the Lines setting.
        Assert.True(VvSettings.Load().Lines);

        // The first three objects are the scene's boxes; everything after them is VectorView
        // output.
        var output = doc.Objects.All.Skip(3).ToList();
        int On(string layer, bool hatch) => output.Count(o => doc.Layers[o.Attributes.LayerIndex].FullPath == "VectorView::" + layer && o.Geometry is Hatch == hatch);
        Assert.Equal(6, On("Faces", false));
        Assert.Equal(6, On("Faces_Fill", true));
        Assert.True(On("Shadows_Fill", true) > 0);
        // The drawing is placed beyond X = 15000, the plate's far edge, so it lies beside the
        // model.
        Assert.All(output, o => Assert.True(o.Geometry.GetBoundingBox(true).Min.X > 15000));
        Assert.Equal(output.Select(o => o.Id), Assert.Single(doc.Groups.All).Members);
        Assert.Contains("VectorView_Shadows_Fill", File.ReadAllText(dwg));
        File.Delete(dwg);

        // A negative sun altitude must produce no shadow regions.
        log = Run("Sun -10 225 VectorView plate _Enter");
        Assert.Contains("the sun is below the horizon – no shadows", log);
        Assert.Contains("0 shadow regions", log);
    }

    [Fact]
    public void ThePanelShowsViewAndSunLiveAndItsButtonsRunVectorViewTheSunPanelAndTheSettings()
    {
        var doc = RhinoConsole.Host.Start();
        Run(Scene + "Sun 35 225 View SEIso");
        var view = Find<Label>(Panel, "\"");
        // Polls up to 50 times at 100 ms (5 s) for the view label to catch up with the view
        // change.
        for (int i = 0; i < 50 && !view.Text.Contains("SEIso"); i++) Thread.Sleep(100);
        Assert.Equal("\"SEIso\" – isometric, ready", view.Text);
        Assert.Single(Tree(Panel).OfType<Label>(), l => l.Text.StartsWith("from the south-west (225°), 35° high"));

        doc.Objects.Select(doc.Objects.Find("plate").Select(o => o.Id));
        Assert.Contains("VectorView: done", Out(Find<Button>(Panel, "Run VectorView").PerformClick));
        Assert.Contains("Sun panel shown.", Out(Find<Button>(Panel, "Sun panel").PerformClick));
        Dialog shown = null;
        // The hook captures the dialog instead of acting on it, so the test can check its type.
        Dialog.Shown = d => shown = d;
        try { Find<Button>(Panel, "Settings").PerformClick(); } finally { Dialog.Shown = null; }
        Assert.IsType<SettingsDialog>(shown);
        Panel.TriggerUnLoad();
    }

    [Fact]
    public void SettingsDialogShowsTheSavedSettingsOkSavesTheChangesCancelKeepsThem()
    {
        RhinoConsole.Host.Start();
        bool? hatchesShown = null;
        try
        {
            Dialog.Shown = d =>
            {
                Find<CheckBox>(d, "Solid hatches").Checked = false;
                Tree(d).OfType<DropDown>().Single().SelectedKey = "Acad2010";
                Find<Button>(d, "OK").PerformClick();
            };
            Assert.Contains("VectorView settings saved.", Run("VectorViewSettings"));
            // The checkbox state read here shows whether the first OK was saved; the True length
            // change is then discarded by Cancel.
            Dialog.Shown = d =>
            {
                hatchesShown = Find<CheckBox>(d, "Solid hatches").Checked;
                Find<CheckBox>(d, "True length").Checked = false;
                Find<Button>(d, "Cancel").PerformClick();
            };
            Assert.DoesNotContain("saved", Run("VectorViewSettings"));
        }
        finally { Dialog.Shown = null; }
        var s = VvSettings.Load();
        Assert.False(hatchesShown);
        Assert.False(s.Hatches);
        Assert.Equal("Acad2010", s.DwgVersion);
        // TrueLength is still true because the second dialog was cancelled.
        Assert.True(s.TrueLength);
        Panel.TriggerUnLoad();
    }
}
