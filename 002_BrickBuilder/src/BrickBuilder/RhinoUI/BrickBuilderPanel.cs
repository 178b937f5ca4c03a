/*
 * A docked Rhino panel that shows the current wall settings as editable controls, a status summary
 * derived from them, and the text of the last build report. Settings live in the plugin:
 * LoadControls copies them into the controls, and every control change runs Save, which reads all
 * controls back, normalizes, stores and reloads. A one-second UITimer drives Refresh, which
 * reloads the controls only after the plugin raises SettingsChanged and swaps in a new report when
 * one appears. The timer and the event subscription both start on LoadComplete and stop on UnLoad.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.UI;

using BrickBuilder.Core;

namespace BrickBuilder.RhinoUI
{
  /// <summary>
  /// The Guid attribute gives the type a fixed GUID, and PanelId reads it back through
  /// typeof(...).GUID.
  /// </summary>
  [System.Runtime.InteropServices.Guid("3f7e5cdd-66e1-4ae9-baca-88ce364cf0f7")]
  public class BrickBuilderPanel : Panel
  {
    public static Guid PanelId { get { return typeof(BrickBuilderPanel).GUID; } }

    private static readonly CultureInfo IC = CultureInfo.InvariantCulture;
    private static readonly Color Ok = Color.FromArgb(40, 140, 70);
    private static readonly Color Warn = Color.FromArgb(205, 110, 0);
    /// <summary>
    /// Dropdown index i of _bondDd stands for BondOrder[i], so this array alone fixes the order of
    /// the list and the mapping in both directions.
    /// </summary>
    private static readonly BondType[] BondOrder = new BondType[]
    {
      BondType.Stretcher, BondType.RakingStretcher, BondType.Header, BondType.English,
      BondType.EnglishCross, BondType.Flemish, BondType.Monk, BondType.Silesian,
      BondType.American, BondType.Wild, BondType.Stack
    };

    // Controls
    private readonly Label _brick = Text("");
    private readonly Label _grid = Text("");
    private readonly Label _bond = Text("");
    private readonly Label _lengths = Text("");
    private readonly Label _last = Text("No wall built in this session yet.");

    private readonly DropDown _format = new DropDown();
    private readonly DropDown _bondDd = new DropDown();
    private readonly DropDown _thick = new DropDown();
    private readonly DropDown _offset = new DropDown();
    private readonly DropDown _edge = new DropDown();
    private readonly DropDown _output = new DropDown();
    private readonly DropDown _every = new DropDown();
    /// <summary>
    /// Only the wild bond reads this seed, so LoadControls enables it for that bond alone; Save
    /// rounds its value to an int.
    /// </summary>
    private readonly NumericStepper _seed = new NumericStepper { MinValue = 1, MaxValue = 9999, DecimalPlaces = 0, Increment = 1, Width = 70 };
    private readonly NumericStepper _head = Stepper(0, 30);
    private readonly NumericStepper _bed = Stepper(0, 30);
    private readonly NumericStepper _recess = Stepper(0, 30);
    private readonly CheckBox _mortar = new CheckBox { Text = "Mortar body behind the bricks" };
    private readonly CheckBox _plans = new CheckBox { Text = "Course plans next to the wall" };
    private readonly TableRow _offsetRow;

    private readonly UITimer _timer;
    /// <summary>
    /// True while LoadControls writes into the controls, so the change events it fires do not start
    /// Save again in a loop.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// Hash code of the report now shown; -1 before any is shown.
    /// </summary>
    private int _shownReport = -1;
    /// <summary>
    /// Starts true so the first Refresh loads the controls; SettingsChanged sets it again.
    /// </summary>
    private bool _dirty = true;

    public BrickBuilderPanel()
    {
      var build = new Button { Text = "Build a brick wall", Image = PanelIcons.Get("BrickBuilder", 24), ImagePosition = ButtonImagePosition.Left, MinimumSize = new Size(0, 40), ToolTip = "Pick the curve of a wall edge and lay the bricks in a real bond (command BrickBuilder)" };
      build.Click += delegate { RhinoApp.RunScript("!_BrickBuilder", false); };

      // Format
      foreach (var f in BrickFormat.Presets) _format.Items.Add(string.Format(IC, "{0}  {1}×{2}×{3}", f.Name, BrickFormat.Fmt(f.L), BrickFormat.Fmt(f.W), BrickFormat.Fmt(f.H)));
      // This extra item sits at index Presets.Length, which LoadControls selects when the stored
      // format matches no preset.
      _format.Items.Add("Custom (set in the command)");

      foreach (BondType b in BondOrder) _bondDd.Items.Add(WallSettings.BondName(b));

      foreach (string s in new[] { "Quarter brick", "Third of a brick" }) _offset.Items.Add(s);
      foreach (string s in new[] { "every 4th course", "every 6th course", "every 8th course" }) _every.Items.Add(s);
      _edge.Items.Add("Outer edge – wall built inwards");
      _edge.Items.Add("Inner edge – wall built outwards");
      _output.Items.Add("Blocks (light, for rendering)");
      _output.Items.Add("Solids (editable extrusions)");

      _offsetRow = new TableRow(Key("Offset"), new TableCell(_offset, true));

      // Only the format dropdown passes fmt and only the bond dropdown passes bondChanged; every
      // other control runs a plain Save.
      _format.SelectedIndexChanged += delegate { Save(fmt: true); };
      _bondDd.SelectedIndexChanged += delegate { Save(bondChanged: true); };
      foreach (DropDown c in new[] { _thick, _offset, _edge, _output, _every })
        c.SelectedIndexChanged += delegate { Save(); };
      foreach (NumericStepper n in new[] { _head, _bed, _recess, _seed })
        n.ValueChanged += delegate { Save(); };
      _mortar.CheckedChanged += delegate { Save(); };
      _plans.CheckedChanged += delegate { Save(); };

      var reset = new Button { Text = "Reset all choices", Image = PanelIcons.Get("Reset", 16), ImagePosition = ButtonImagePosition.Left, ToolTip = "Back to NF, 10/12.3 mm joints, English bond, one brick" };
      // Stores default settings, then reloads every control so the panel shows them at once.
      reset.Click += delegate { var p = BrickBuilderPlugin.Instance; if (p != null) { p.SaveSettings(new WallSettings()); LoadControls(); } };

      var stack = new TableLayout { Spacing = new Size(8, 4) };
      stack.Rows.Add(new TableRow(Key("Brick"), new TableCell(_brick, true)));
      stack.Rows.Add(new TableRow(Key("Grid"), new TableCell(_grid, true)));
      stack.Rows.Add(new TableRow(Key("Bond"), new TableCell(_bond, true)));
      stack.Rows.Add(new TableRow(Key("Lengths"), new TableCell(_lengths, true)));

      var settings = new TableLayout { Spacing = new Size(8, 4) };
      settings.Rows.Add(new TableRow(Key("Format"), new TableCell(_format, true)));
      settings.Rows.Add(new TableRow(Key("Head joint"), new TableCell(Row(_head, "mm"), true)));
      settings.Rows.Add(new TableRow(Key("Bed joint"), new TableCell(Row(_bed, "mm"), true)));
      settings.Rows.Add(new TableRow(Key("Bond"), new TableCell(_bondDd, true)));
      settings.Rows.Add(new TableRow(Key("Thickness"), new TableCell(_thick, true)));
      settings.Rows.Add(_offsetRow);
      settings.Rows.Add(new TableRow(Key("Headers"), new TableCell(_every, true)));
      settings.Rows.Add(new TableRow(Key("Variation"), new TableCell(Row(_seed, "wild bond arrangement"), true)));
      settings.Rows.Add(new TableRow(Key("Curve is"), new TableCell(_edge, true)));
      settings.Rows.Add(new TableRow(Key("Bricks"), new TableCell(_output, true)));
      settings.Rows.Add(new TableRow(new Label(), new TableCell(_mortar)));
      settings.Rows.Add(new TableRow(Key("Recess"), new TableCell(Row(_recess, "mm joint depth"), true)));
      settings.Rows.Add(new TableRow(new Label(), new TableCell(_plans)));
      settings.Rows.Add(new TableRow(new Label(), new TableCell(reset)));

      var version = typeof(BrickBuilderPanel).Assembly.GetName().Version.ToString(3);
      var layout = new TableLayout { Padding = new Padding(10), Spacing = new Size(6, 8) };
      layout.Rows.Add(new TableRow(build));
      layout.Rows.Add(new TableRow(Heading("Right now")));
      layout.Rows.Add(new TableRow(stack));
      layout.Rows.Add(new TableRow(Heading("Settings")));
      layout.Rows.Add(new TableRow(settings));
      layout.Rows.Add(new TableRow(Heading("Last wall")));
      layout.Rows.Add(new TableRow(_last));
      layout.Rows.Add(new TableRow(Heading("How it works")));
      layout.Rows.Add(new TableRow(Section("What BrickBuilder does", false, Help.WhatItDoes)));
      layout.Rows.Add(new TableRow(Section("Step by step", true, Help.Steps)));
      layout.Rows.Add(new TableRow(Section("The bonds", true, Help.Bonds)));
      layout.Rows.Add(new TableRow(Section("Corners, wall ends and lengths", false, Help.Corners)));
      layout.Rows.Add(new TableRow(Section("Brick formats and joints", false, Help.Formats)));
      layout.Rows.Add(new TableRow(Section("The result in Rhino", false, Help.Result)));
      layout.Rows.Add(new TableRow(Section("Troubleshooting", false, Help.Trouble)));
      layout.Rows.Add(new TableRow(new TableCell(new Label { Text = "BrickBuilder " + version + " · Mortarline by Alex Sample", TextColor = Colors.Gray })));
      layout.Rows.Add(new TableRow { ScaleHeight = true });

      var scroll = new Scrollable { Content = layout, Border = BorderType.None, ExpandContentWidth = true, ExpandContentHeight = false };

      // The panel hands its content a fixed width and never follows the dock width. Stretch the
      // content to the panel width on every resize and on first layout, so text wraps at the
      // real width and nothing is clipped on the right.
      EventHandler<EventArgs> fit = delegate
      {
        // The 80-pixel floor skips tiny sizes reported before the first real layout, and the
        // equality check avoids setting the same width again.
        int w = scroll.ClientSize.Width - 2;
        if (w > 80 && layout.Width != w) layout.Width = w;
      };
      scroll.SizeChanged += fit;
      scroll.LoadComplete += fit;

      Content = scroll;

      // Only marks the panel stale; the timer tick does the reload on its next Refresh.
      Action changed = delegate { _dirty = true; };

      // Settings may change elsewhere, so the numbers must follow. Poll cheaply.
      _timer = new UITimer { Interval = 1.0 };
      _timer.Elapsed += delegate { Refresh(); };

      // The static SettingsChanged handler is added here and removed on UnLoad, so a panel that is
      // not shown neither receives it nor polls.
      LoadComplete += delegate { BrickBuilderPlugin.SettingsChanged += changed; LoadControls(); Refresh(); _timer.Start(); };
      UnLoad += delegate { _timer.Stop(); BrickBuilderPlugin.SettingsChanged -= changed; };
    }

    // Settings

    private WallSettings Current()
    {
      var p = BrickBuilderPlugin.Instance;
      // Falls back to default settings when the plugin instance is null, so the status lines can
      // still be drawn.
      return p == null ? new WallSettings() : p.LoadSettings();
    }

    private void LoadControls()
    {
      _loading = true;
      try
      {
        var s = Current();

        // A preset counts as selected only if its name matches and all three dimensions are within
        // 0.01 of the stored ones; otherwise the Custom item is chosen.
        int preset = Array.FindIndex(BrickFormat.Presets, f => f.Name == s.FormatName
          && Math.Abs(f.L - s.L) < 0.01 && Math.Abs(f.W - s.W) < 0.01 && Math.Abs(f.H - s.H) < 0.01);
        _format.SelectedIndex = preset >= 0 ? preset : BrickFormat.Presets.Length;

        _head.Value = s.HeadJoint;
        _bed.Value = s.BedJoint;
        // A bond missing from BondOrder gives IndexOf -1, which is clamped to the first entry.
        _bondDd.SelectedIndex = Math.Max(0, Array.IndexOf(BondOrder, s.Bond));

        FillThickness(s);

        _offset.SelectedIndex = s.Offset == StretcherOffset.Third ? 1 : 0;
        _offset.Enabled = s.Bond == BondType.RakingStretcher;

        // Inverse of the mapping in Save: 4 gives index 0, 8 gives index 2, and any other value
        // shows as every 6th course.
        _every.SelectedIndex = s.HeaderEvery == 4 ? 0 : s.HeaderEvery == 8 ? 2 : 1;
        _every.Enabled = s.Bond == BondType.American;

        _seed.Value = s.WildSeed;
        _seed.Enabled = s.Bond == BondType.Wild;

        _edge.SelectedIndex = (int)s.Edge;
        _output.SelectedIndex = (int)s.Output;
        _mortar.Checked = s.Mortar;
        _recess.Value = s.MortarRecess;
        _recess.Enabled = s.Mortar;
        _plans.Checked = s.CoursePlans;
      }
      finally { _loading = false; }

      // Runs after _loading is cleared; it only rewrites the status labels.
      UpdateStatus();
    }

    /// <summary>
    /// Rebuilds the list because each bond allows its own set of thicknesses; if the stored
    /// thickness is not in the set, the first entry is selected.
    /// </summary>
    private void FillThickness(WallSettings s)
    {
      var allowed = WallSettings.AllowedThickness(s.Bond);
      _thick.Items.Clear();
      foreach (int n in allowed) _thick.Items.Add(ThicknessLabel(n, s));
      _thick.SelectedIndex = Math.Max(0, Array.IndexOf(allowed, s.Thickness));
    }

    private static string ThicknessLabel(int n, WallSettings s)
    {
      // Stretcher-only bonds are one brick wide whatever n is; otherwise n modules minus one head
      // joint, e.g. n = 2 with a 250 mm module and a 10 mm joint gives 490 mm.
      string thickness = (WallSettings.IsStretcherOnly(s.Bond) ? s.W : (n * s.Module) - s.HeadJoint)
        .ToString("0.#", IC);
      switch (n)
      {
        case 1: return "Half brick – " + thickness + " mm";
        case 2: return "One brick – " + thickness + " mm";
        case 3: return "1½ bricks – " + thickness + " mm";
        // Covers 4 and any other count not listed above.
        default: return "Two bricks – " + thickness + " mm";
      }
    }

    /// <summary>
    /// Starts from the stored settings and overwrites them with every control's value, so one
    /// change writes the whole panel state.
    /// </summary>
    private void Save(bool fmt = false, bool bondChanged = false)
    {
      if (_loading) return;
      var p = BrickBuilderPlugin.Instance; if (p == null) return;

      var s = p.LoadSettings();
      // Choosing a preset skips the joint steppers, so the joints are whatever ApplyFormat leaves;
      // choosing Custom (index Presets.Length) falls to the else branch and only takes the joints.
      if (fmt && _format.SelectedIndex >= 0 && _format.SelectedIndex < BrickFormat.Presets.Length)
        s.ApplyFormat(BrickFormat.Presets[_format.SelectedIndex]);
      else
      {
        s.HeadJoint = _head.Value;
        s.BedJoint = _bed.Value;
      }

      s.Bond = BondOrder[Math.Max(0, Math.Min(BondOrder.Length - 1, _bondDd.SelectedIndex))];
      var allowed = WallSettings.AllowedThickness(s.Bond);
      // After a bond change the thickness index refers to the old bond's list, so it is ignored
      // and the stored thickness goes through Normalize unchanged.
      if (!bondChanged && _thick.SelectedIndex >= 0 && _thick.SelectedIndex < allowed.Length)
        s.Thickness = allowed[_thick.SelectedIndex];
      s.Offset = _offset.SelectedIndex == 1 ? StretcherOffset.Third : StretcherOffset.Quarter;
      // Index 0 maps to 4, index 2 to 8, and anything else, including -1 for no selection, to 6.
      s.HeaderEvery = _every.SelectedIndex == 0 ? 4 : _every.SelectedIndex == 2 ? 8 : 6;
      s.WildSeed = (int)Math.Round(_seed.Value);
      // Math.Max turns a missing selection (-1) into the first enum value before the cast.
      s.Edge = (EdgeKind)Math.Max(0, _edge.SelectedIndex);
      s.Output = (OutputKind)Math.Max(0, _output.SelectedIndex);
      s.Mortar = _mortar.Checked == true;
      s.MortarRecess = _recess.Value;
      s.CoursePlans = _plans.Checked == true;
      s.Normalize();

      p.SaveSettings(s);
      // Reloading shows the normalized values and rebuilds the thickness list and enabled states
      // for the new bond.
      LoadControls();
    }

    private void Refresh()
    {
      // Reloading only when flagged keeps the one-second tick from rewriting the controls while
      // the user edits them.
      if (_dirty) { _dirty = false; LoadControls(); }

      var report = BrickBuilderPlugin.LastReport;
      if (report == null) return;
      // Comparing hash codes lets the label text be replaced only when a report with a different
      // hash appears, not on every tick.
      int id = report.GetHashCode();
      if (id == _shownReport) return;
      _shownReport = id;
      // The first line of the report is left out of the panel text.
      _last.Text = string.Join("\n", System.Linq.Enumerable.Skip(report, 1));
    }

    private void UpdateStatus()
    {
      var s = Current();

      Set(_brick, string.Format(IC, "{0} mm, joints {1} / {2} mm", s.FormatLabel,
          s.HeadJoint.ToString("0.#", IC), s.BedJoint.ToString("0.#", IC)), true);
      // Courses per metre is 1000 / CoursePitch; e.g. a 62.5 mm pitch gives 16.
      Set(_grid, string.Format(IC, "course {0} mm ({1:0.#} per metre), module {2} mm",
          s.CoursePitch.ToString("0.#", IC), 1000.0 / s.CoursePitch, s.Module.ToString("0.#", IC)), true);

      string bond = WallSettings.BondName(s.Bond) + ", " + ThicknessLabel(s.Thickness, s).ToLowerInvariant();
      // When headers cannot fit the brick, the bond line turns orange and says only stretcher bond
      // is possible.
      if (!s.HeadersPossible)
        Set(_bond, bond + " – headers don't fit this brick, only stretcher bond", false);
      else
        Set(_bond, bond, true);

      double m = s.Module, j = s.HeadJoint;
      // Outside lengths are n modules minus one head joint, openings n modules plus one, both
      // converted from mm to m.
      Func<int, string> outer = n => ((n * m - j) / 1000.0).ToString("0.###", IC);
      Func<int, string> opening = n => ((n * m + j) / 1000.0).ToString("0.###", IC);
      // Picks n so the examples sit near 2 m; with a 250 mm module and 10 mm joint, n = 8 gives
      // 1.99 / 2.24 / 2.49 m, and the opening with n = 4 gives 1.01 m.
      int half = (int)Math.Round(2000.0 / m);
      Set(_lengths, string.Format(IC,
          "no cut bricks with outside lengths n × {0} − {1} mm (e.g. {2} / {3} / {4} m) and openings n × {0} + {1} mm (e.g. {5} m)",
          m.ToString("0.#", IC), j.ToString("0.#", IC), outer(half), outer(half + 1), outer(half + 2),
          opening((int)Math.Round(1000.0 / m))), true);
    }

    /// <summary>
    /// Assigns text and color only when they differ, so repeated status updates leave unchanged
    /// labels alone; ok picks green, otherwise orange.
    /// </summary>
    private static void Set(Label l, string text, bool ok)
    {
      if (l.Text != text) l.Text = text;
      var c = ok ? Ok : Warn;
      if (l.TextColor != c) l.TextColor = c;
    }

    // Eto helpers

    private static NumericStepper Stepper(double min, double max)
    {
      // Joint and recess steppers: 0 to 30 in 0.5 steps, shown with one decimal.
      return new NumericStepper { MinValue = min, MaxValue = max, DecimalPlaces = 1, Increment = 0.5, Width = 70 };
    }

    /// <summary>
    /// Puts a control next to a gray unit or hint label on one horizontal line.
    /// </summary>
    private static Control Row(Control c, string unit)
    {
      var row = new StackLayout { Orientation = Orientation.Horizontal, Spacing = 6, VerticalContentAlignment = VerticalAlignment.Center, Items = { c } };
      row.Items.Add(new Label { Text = unit, TextColor = Colors.Gray });
      return row;
    }

    private static Label Text(string t) { return new Label { Text = t, Wrap = WrapMode.Word }; }
    private static Label Key(string t) { return new Label { Text = t, Font = SystemFonts.Bold(), VerticalAlignment = VerticalAlignment.Top }; }
    private static Label Heading(string t) { return new Label { Text = t.ToUpperInvariant(), Font = SystemFonts.Bold(), TextColor = Colors.Gray }; }

    /// <summary>
    /// Builds a collapsible help section with one word-wrapping label per paragraph, open at start
    /// only when expanded is true.
    /// </summary>
    private static Expander Section(string title, bool expanded, string[] paragraphs)
    {
      var body = new TableLayout { Padding = new Padding(4, 6, 0, 8), Spacing = new Size(0, 6) };
      foreach (string p in paragraphs) body.Rows.Add(new TableRow(new TableCell(Text(p))));
      return new Expander { Header = new Label { Text = title, Font = SystemFonts.Bold() }, Expanded = expanded, Content = body };
    }
  }
}
