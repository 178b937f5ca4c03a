using System;
using System.Diagnostics;
using System.Linq;
using System.Collections.Concurrent;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.PlugIns;
using RhinoMaterial = Rhino.DocObjects.Material;
using Rhino.UI;
using Rhino.Render;
using Color = System.Drawing.Color;

namespace VectorView;

/// <summary>
/// Rhino identifies the command by this GUID, so it must stay unique and must not change once
/// released.
/// </summary>
[System.Runtime.InteropServices.Guid("9d3f6a20-4c1b-47e5-8a2f-c07b51e3d684")]
public class VectorViewPanelCommand : Command
{
    public override string EnglishName => "VectorViewPanel";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        if (VectorViewPlugIn.OpenPanel()) return Result.Success;

        RhinoApp.WriteLine("The VectorView panel could not be opened.");
        return Result.Failure;
    }
}

/// <summary>
/// Turns the active isometric view into a flat vector drawing, the way Make2D
/// does – but instead of hidden lines, every visible face and every shadow cast
/// by the real sun becomes a closed, filled region.
///
/// The drawing is produced flat (z = 0) next to the model – nothing of the
/// original is altered or hidden – and can be saved straight to DWG.
/// </summary>
public class VectorViewPlugIn : PlugIn
{
    public static VectorViewPlugIn Instance { get; private set; }

    /// <summary>
    /// Rhino creates the plug-in once; until then Instance is null and VvSettings falls back to its
    /// defaults.
    /// </summary>
    public VectorViewPlugIn() => Instance = this;

    /// <summary>
    /// Loading at startup lets OnLoad register the panel and show the install notice before any
    /// command is run.
    /// </summary>
    public override PlugInLoadTime LoadTime => PlugInLoadTime.AtStartup;

    protected override LoadReturnCode OnLoad(ref string errorMessage)
    {
        // The panel's delegates are set before the panel is registered, so any panel Rhino creates
        // already has them.
        VectorViewPanel.StatusSource = SunInfo.Read;
        VectorViewPanel.OpenSun = SunInfo.OpenSunPanel;
        try { RegisterPanel(); } catch { /* a missing icon must not break loading */ }
        try { ShowInstallNoticeOnce(); } catch { /* a failed notice must not break loading */ }
        return LoadReturnCode.Success;
    }

    void RegisterPanel()
    {
        var icon = Icons.PanelIcon();
        if (icon != null)
        {
            try
            {
                Panels.RegisterPanel(this, typeof(VectorViewPanel), "VectorView", icon, PanelType.System);
                return;
            }
            catch { /* fall back to the manifest resource */ }
        }
        // Reached when the icon is null or registering with it threw; an exception here ends up in
        // OnLoad's catch.
        Panels.RegisterPanel(this, typeof(VectorViewPanel), "VectorView", typeof(VectorViewPanel).Assembly, Icons.PanelIconResource, PanelType.System);
    }

    /// <summary>Shows the VectorView panel docked next to the Layers panel.</summary>
    public static bool OpenPanel()
    {
        var id = VectorViewPanel.PanelId;
        var docked = false;
        // Docking as a tab beside Layers comes first; if that fails or throws, the panel opens on
        // its own.
        try { docked = Panels.OpenPanelAsSibling(id, PanelIds.Layers, true); }
        catch { docked = false; }

        if (!docked)
        {
            try { Panels.OpenPanel(id, true); docked = true; }
            catch { docked = false; }
        }

        return docked;
    }

    /// <summary>
    /// After an installer run or an in-place update, tell the user once that
    /// everything worked – and which steps are still needed. Shows once per
    /// installed version.
    /// </summary>
    void ShowInstallNoticeOnce()
    {
        var version = typeof(VectorViewPlugIn).Assembly.GetName().Version.ToString(3);
        var previous = Settings.GetString("InstalledVersion", "");
        if (previous == version) return;

        // The version is stored before anything is shown, so a notice that fails later is still
        // not repeated for this version.
        Settings.SetString("InstalledVersion", version);
        double sinceStart;
        // If the process start time can't be read, the load counts as a fresh start.
        try { sinceStart = (DateTime.Now - Process.GetCurrentProcess().StartTime).TotalSeconds; }
        catch { sinceStart = 0; }
        var alreadyRunning = sinceStart > 60;     // Rhino was already running when the plug-in loaded

        var what = string.IsNullOrEmpty(previous) ? "installed" : "updated";
        var message = alreadyRunning
            ? $"VectorView {version} (Example Studio by Jordan Sample) was {what} successfully.\n\n" +
              "Please restart Rhino once to finish the installation.\n\n" +
              "After the restart: switch to an isometric view and type VectorView."
            : $"VectorView {version} (Example Studio by Jordan Sample) was {what} successfully and is ready to use.\n\n" +
              "Switch to an isometric view and type VectorView.";

        RhinoApp.WriteLine(message.Replace("\n\n", " "));

        EventHandler onIdle = null;
        onIdle = (sender, e) =>
        {
            // Unsubscribing first means the dialog appears on the first idle only, even if a later
            // step throws.
            RhinoApp.Idle -= onIdle;

            // Hide a leftover floating toolbar from an earlier session.
            try { HideFloatingToolbar(); } catch { }

            var dock = false;
            try { dock = OpenPanel(); }
            catch { dock = false; }

            Dialogs.ShowMessage(dock
                ? message + "\n\nThe VectorView panel is docked as a tab next to Layers (cube icon). It shows the current view and sun, and explains every step – including how the Sun panel sets the shadows. Closed it? Type VectorViewPanel."
                : message, "VectorView");
        };
        RhinoApp.Idle += onIdle;
    }

    /// <summary>Hides a floating VectorView toolbar.</summary>
    static void HideFloatingToolbar()
    {
        var files = RhinoApp.ToolbarFiles;
        if (files == null) return;
        foreach (var file in files)
        {
            var group = file?.GetGroup("VectorView");
            if (group != null && group.Visible && !group.IsDocked)
                group.Visible = false;
        }
    }
}

/// <summary>Persistent user settings (colors, hatches, outlines) – edited in-process via SettingsDialog.</summary>
public sealed class VvSettings
{
    public Color FillFaces = Color.FromArgb(255, 255, 255);
    public Color FillShadow = Color.FromArgb(200, 200, 200);
    public Color LineFaces = Color.FromArgb(0, 0, 0);
    public Color LineShadow = Color.FromArgb(120, 120, 120);
    public Color LineCurves = Color.FromArgb(0, 0, 0);
    public bool TrueLength = true, Hatches = true, Lines, ShadowOutlines, DwgExport = true;
    public string DwgVersion = "Acad2018";
    public static readonly string[] DwgVersions = { "Acad2018", "Acad2013", "Acad2010", "Acad2007", "Acad2004", "Acad2000" };

    public static VvSettings Load()
    {
        var s = new VvSettings();
        var st = VectorViewPlugIn.Instance?.Settings;
        if (st == null) return s;
        // Each key falls back to the field's default, and the key names must match Save exactly;
        // for example, Lines is stored as "IncludeCurves".
        s.TrueLength = st.GetBool("TrueLength", s.TrueLength);
        s.Hatches = st.GetBool("Hatches", s.Hatches);
        s.Lines = st.GetBool("IncludeCurves", s.Lines);
        s.ShadowOutlines = st.GetBool("OutlineShadows", s.ShadowOutlines);
        s.DwgExport = st.GetBool("DwgExport", s.DwgExport);
        s.DwgVersion = st.GetString("DwgVersion", s.DwgVersion);
        // Colours are stored as ARGB integers, so alpha survives a round trip.
        s.FillFaces = Color.FromArgb(st.GetInteger("ColorFillFaces", s.FillFaces.ToArgb()));
        s.FillShadow = Color.FromArgb(st.GetInteger("ColorFillShadows", s.FillShadow.ToArgb()));
        s.LineFaces = Color.FromArgb(st.GetInteger("ColorOutlineFaces", s.LineFaces.ToArgb()));
        s.LineShadow = Color.FromArgb(st.GetInteger("ColorOutlineShadows", s.LineShadow.ToArgb()));
        s.LineCurves = Color.FromArgb(st.GetInteger("ColorLines", s.LineCurves.ToArgb()));
        return s;
    }
    public void Save()
    {
        var st = VectorViewPlugIn.Instance?.Settings;
        if (st == null) return;
        st.SetBool("TrueLength", TrueLength);
        st.SetBool("Hatches", Hatches);
        st.SetBool("IncludeCurves", Lines);
        st.SetBool("OutlineShadows", ShadowOutlines);
        st.SetBool("DwgExport", DwgExport);
        st.SetString("DwgVersion", DwgVersion);
        st.SetInteger("ColorFillFaces", FillFaces.ToArgb());
        st.SetInteger("ColorFillShadows", FillShadow.ToArgb());
        st.SetInteger("ColorOutlineFaces", LineFaces.ToArgb());
        st.SetInteger("ColorOutlineShadows", LineShadow.ToArgb());
        st.SetInteger("ColorLines", LineCurves.ToArgb());
    }
}

[System.Runtime.InteropServices.Guid("5b0e7d3a-2f61-4c8e-a1d4-93c7e2b8f640")]
public class VectorViewSettingsCommand : Command
{
    public override string EnglishName => "VectorViewSettings";
    protected override Result RunCommand(Rhino.RhinoDoc doc, RunMode mode)
    {
        var s = VvSettings.Load();
        // Settings are edited on the loaded copy and written only after OK, so Cancel leaves the
        // stored values as they were.
        bool ok = new SettingsDialog(s).ShowModal(RhinoEtoApp.MainWindow);
        if (!ok) return Result.Cancel;
        s.Save();
        RhinoApp.WriteLine("VectorView settings saved.");
        return Result.Success;
    }
}
