/*
 * A dockable Eto panel for Rhino that starts the two TrussBuilder commands, shows live status and
 * the last result, and edits a few remembered settings. A one-second UI timer calls Refresh, which
 * reads the active document, the plugin's saved settings and the plugin's static last-result
 * fields, then updates labels, button states and dropdowns in place. Dropdown and checkbox changes
 * are written back through Save, and the _syncing flag keeps the writes that Refresh itself makes
 * from being saved again. The result area is rebuilt only when the plugin's result stamp changes,
 * so a new run shows up within about a second.
 */
using System;
using Eto;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using TrussBuilder.Core;

namespace TrussBuilder.RhinoUI
{
    [System.Runtime.InteropServices.Guid("a9a100c7-4906-4ad1-bb32-3cd440ab25c6")]
    public class TrussBuilderPanel : Panel
    {
        /// <summary>
        /// Status values for the "Right now" table; Refresh rewrites them on every timer tick.
        /// </summary>
        private readonly Label _units = Text("");
        private readonly Label _selection = Text("");
        private readonly Label _remembered = Text("");
        private readonly Label _loads = Text("");
        /// <summary>
        /// Holds either the placeholder text or the table built by BuildResult; its Content is
        /// swapped whole, never edited.
        /// </summary>
        private readonly Panel _resultHost = new Panel();
        private readonly Button _selectLast;
        private readonly Button _copy;

        private readonly DropDown _steel;
        private readonly DropDown _timber;
        private readonly DropDown _detail;
        private readonly CheckBox _labels;
        /// <summary>
        /// Gray explanation lines under each dropdown, filled by UpdateHints from the current
        /// selected index.
        /// </summary>
        private readonly Label _steelHint = Hint("");
        private readonly Label _timberHint = Hint("");
        private readonly Label _detailHint = Hint("");

        private readonly UITimer _timer;
        /// <summary>
        /// Stamp of the result currently shown; -1 matches no real stamp, so the first result the
        /// plugin reports is always built.
        /// </summary>
        private int _shownStamp = -1;
        /// <summary>
        /// True while SyncSettings writes into the controls, so their change handlers do not call
        /// Save with values that came from the store.
        /// </summary>
        private bool _syncing;

        /// <summary>
        /// The panel id comes from the Guid attribute on the class, so registering and opening the
        /// panel use the same value.
        /// </summary>
        public static Guid PanelId => typeof(TrussBuilderPanel).GUID;

        /// <summary>
        /// Builds the whole layout once; live content changes later only through Refresh,
        /// SyncSettings and the click handlers.
        /// </summary>
        public TrussBuilderPanel()
        {
            // ---- commands ----
            var run = new Button
            {
                Text = "Truss along a curve",
                Image = PanelIcons.Get("TrussBuilder", 24),
                ImagePosition = ButtonImagePosition.Left,
                MinimumSize = new Size(0, 40),
                ToolTip = "Planar steel or timber truss along a line or curve (command TrussBuilder)"
            };
            // Runs the command as a script: in Rhino macro syntax the leading ! cancels any active
            // command and _ uses the English command name, and false keeps the macro out of the
            // command history.
            run.Click += (sender, e) => RhinoApp.RunScript("!_TrussBuilder", false);

            var frame = new Button
            {
                Text = "Space frame over a rectangle",
                Image = PanelIcons.Get("SpaceFrame", 24),
                ImagePosition = ButtonImagePosition.Left,
                MinimumSize = new Size(0, 40),
                ToolTip = "Two-way space frame with tubes and ball nodes (command TrussBuilderSpaceFrame)"
            };
            frame.Click += (sender, e) => RhinoApp.RunScript("!_TrussBuilderSpaceFrame", false);

            var status = new TableLayout
            {
                Spacing = new Size(8, 6),
                Rows =
                {
                    new TableRow(Key("Units"), new TableCell(_units, true)),
                    new TableRow(Key("Selected"), new TableCell(_selection, true)),
                    new TableRow(Key("Next run"), new TableCell(_remembered, true)),
                    new TableRow(Key("Loads"), new TableCell(_loads, true))
                }
            };

            _selectLast = new Button
            {
                Text = "Select last result",
                Image = PanelIcons.Get("SelectLast", 16),
                ImagePosition = ButtonImagePosition.Left,
                Enabled = false,
                ToolTip = "Selects everything the last run added (all copies)"
            };
            _selectLast.Click += (sender, e) => SelectLast();

            _copy = new Button
            {
                Text = "Copy report",
                Image = PanelIcons.Get("CopyReport", 16),
                ImagePosition = ButtonImagePosition.Left,
                Enabled = false,
                ToolTip = "Copies the full report (sections, forces, η, deflection, quantities) – e.g. for the engineer"
            };
            _copy.Click += (sender, e) => CopyReport();

            // ---- settings: dropdowns over the design catalogue ----
            var plugin = TrussBuilderPlugin.Instance;
            // Without a plugin instance the controls start from default settings, and Save and
            // reset then do nothing.
            var current = plugin != null ? plugin.LoadSettings() : new TrussSettings();

            _steel = new DropDown();
            _steel.Items.Add("S235");
            _steel.Items.Add("S355");
            // The dropdown index is the enum value cast to int, so the item order here must match
            // the declaration order of SteelGrade; the same holds for timber and detail below.
            _steel.SelectedIndex = (int)current.SteelGrade;

            _timber = new DropDown();
            _timber.Items.Add("C24 (solid timber)");
            _timber.Items.Add("GL24h (glulam)");
            _timber.Items.Add("GL28h (glulam)");
            _timber.SelectedIndex = (int)current.TimberGrade;

            _detail = new DropDown();
            _detail.Items.Add("System lines only");
            _detail.Items.Add("Members");
            _detail.Items.Add("Members + joints");
            _detail.SelectedIndex = (int)current.Detail;

            _labels = new CheckBox { Text = "Section labels", Checked = current.Labels };

            // Hints are refreshed before saving so the text matches the new choice even if saving
            // is skipped. The checkbox has no hint and only saves.
            _steel.SelectedIndexChanged += (a, b) => { UpdateHints(); Save(); };
            _timber.SelectedIndexChanged += (a, b) => { UpdateHints(); Save(); };
            _detail.SelectedIndexChanged += (a, b) => { UpdateHints(); Save(); };
            _labels.CheckedChanged += (a, b) => Save();

            var reset = new Button
            {
                Text = "Reset all choices",
                Image = PanelIcons.Get("Reset", 16),
                ImagePosition = ButtonImagePosition.Left,
                ToolTip = "Forget all remembered answers (material, pattern, loads, sections …)"
            };
            // Reset writes a fresh default TrussSettings, then reloads it into the controls;
            // reload: true forces a read from the store instead of using a passed-in object.
            reset.Click += (sender, e) =>
            {
                var p = TrussBuilderPlugin.Instance;
                if (p == null) return;
                p.SaveSettings(new TrussSettings());
                SyncSettings(reload: true);
            };

            var settings = new TableLayout
            {
                Spacing = new Size(8, 4),
                Rows =
                {
                    new TableRow(Key("Steel"), new TableCell(_steel, true)),
                    new TableRow(new Label(), _steelHint),
                    new TableRow(Key("Timber"), new TableCell(_timber, true)),
                    new TableRow(new Label(), _timberHint),
                    new TableRow(Key("Output"), new TableCell(_detail, true)),
                    new TableRow(new Label(), _detailHint),
                    new TableRow(new Label(), _labels),
                    new TableRow(new Label(),
                        Hint("One text dot per member group with its section, e.g. \"Top chord HEA 120\" (layer Labels).")),
                    new TableRow(new Label(), reset),
                    new TableRow(new Label(),
                        Hint("Material, pattern, outline, loads, spacing and sections are remembered between runs; "
                             + "panels and depth are suggested fresh for every new curve or rectangle. "
                             + "Reset returns to steel S235, Pratt, parallel chords, light roof, trusses 5 m apart."))
                }
            };

            // ToString(3) keeps major.minor.build, for example 1.4.2 from 1.4.2.0.
            var version = typeof(TrussBuilderPanel).Assembly.GetName().Version.ToString(3);

            var main = new TableLayout
            {
                Padding = new Padding(10),
                Spacing = new Size(6, 8),
                Rows =
                {
                    new TableRow(run),
                    new TableRow(frame),
                    new TableRow(Heading("Right now")),
                    new TableRow(status),
                    new TableRow(Heading("Last result")),
                    new TableRow(_resultHost),
                    new TableRow(new TableLayout
                    {
                        Spacing = new Size(6, 0),
                        Rows =
                        {
                            new TableRow(
                                new TableCell(_selectLast, true),
                                new TableCell(_copy, true))
                        }
                    }),
                    new TableRow(Heading("Settings")),
                    new TableRow(settings),
                    new TableRow(Heading("How it works")),
                    new TableRow(Section("What TrussBuilder does", false, PanelHelp.WhatItDoes)),
                    new TableRow(Section("Step by step – truss", true, PanelHelp.TrussSteps)),
                    new TableRow(Section("Step by step – space frame", false, PanelHelp.SpaceSteps)),
                    new TableRow(Section("Loads explained", true, PanelHelp.Loads)),
                    new TableRow(Section("Bracing patterns compared", false, PanelHelp.Patterns)),
                    new TableRow(Section("Depth, panels and outline", false, PanelHelp.Proportions)),
                    new TableRow(Section("Sections and utilisation η", false, PanelHelp.Design)),
                    new TableRow(Section("Joints and details", false, PanelHelp.Joints)),
                    new TableRow(Section("Space frames", false, PanelHelp.SpaceFrames)),
                    new TableRow(Section("The result in Rhino", false, PanelHelp.Result)),
                    new TableRow(Section("Rendering timber (wood grain)", false, PanelHelp.Grain)),
                    new TableRow(Section("What the preliminary design does not cover", false, PanelHelp.Limits)),
                    new TableRow(Section("Troubleshooting", false, PanelHelp.Trouble)),
                    new TableRow(new Label
                    {
                        Text = "TrussBuilder " + version + " · Keystone by Alex Sample · preliminary design only",
                        TextColor = Colors.Gray,
                        Wrap = WrapMode.Word
                    }),
                    new TableRow { ScaleHeight = true }
                }
            };

            // Pin the content to the panel width and let it scroll, so nothing is ever cut off.
            var scroll = new Scrollable
            {
                Content = main,
                Border = BorderType.None,
                ExpandContentWidth = true,
                ExpandContentHeight = false
            };
            // Forces the table to the scroll area's inner width so labels wrap instead of widening
            // the content. Widths of 80 or less are ignored so an early tiny size during loading
            // does not squeeze everything, and the width is set only when it differs, which avoids
            // needless relayout.
            EventHandler<EventArgs> pin = delegate
            {
                int w = scroll.ClientSize.Width - 2;
                if (w > 80 && main.Width != w) main.Width = w;
            };
            scroll.SizeChanged += pin;
            scroll.LoadComplete += pin;
            Content = scroll;

            UpdateHints();
            // Placeholder until Refresh sees a result for the first time.
            _resultHost.Content = Text("Nothing created in this session yet. "
                                       + "After a run you see the sections, utilisation, deflection and quantities here.");

            // The one-second polling is how the panel picks up changes made by the commands or by
            // selection in Rhino.
            _timer = new UITimer { Interval = 1.0 };
            _timer.Elapsed += (sender, e) => Refresh();
            // Refresh runs once as soon as the panel is loaded so the status is filled without
            // waiting a full second; the timer runs only while the panel is loaded.
            LoadComplete += (sender, e) => { Refresh(); _timer.Start(); };
            UnLoad += (sender, e) => _timer.Stop();
        }

        /// <summary>
        /// Called each timer tick; every control write is guarded by a comparison so an unchanged
        /// tick does not touch the UI.
        /// </summary>
        private void Refresh()
        {
            try
            {
                var doc = RhinoDoc.ActiveDoc;
                var plugin = TrussBuilderPlugin.Instance;
                var s = plugin != null ? plugin.LoadSettings() : new TrussSettings();

                Set(_units, PanelStatus.Units(doc));
                Set(_selection, PanelStatus.Selection(doc, s));
                Set(_remembered, PanelStatus.Remembered(s));
                Set(_loads, PanelStatus.Loads(s));
                // Passes the settings already loaded above with reload: false, so the dropdowns
                // follow changes made by the commands without a second load.
                SyncSettings(reload: false, s: s);

                bool hasResult = TrussBuilderPlugin.LastResult != null;
                // The copy button follows LastReport, not LastResult, so it is enabled whenever a
                // report exists.
                if (_copy.Enabled != (TrussBuilderPlugin.LastReport != null))
                    _copy.Enabled = TrussBuilderPlugin.LastReport != null;

                // Selecting needs stored ids and the same document that produced them; comparing
                // RuntimeSerialNumber with LastDocSerial disables the button after switching to
                // another or a newly opened document.
                bool canSelect = hasResult && TrussBuilderPlugin.LastIds.Count > 0
                                 && doc != null && doc.RuntimeSerialNumber == TrussBuilderPlugin.LastDocSerial;
                if (_selectLast.Enabled != canSelect)
                    _selectLast.Enabled = canSelect;

                // Rebuilds the result table only when LastStamp moves; for example, after a run
                // sets the stamp to 3 while 2 is shown, one rebuild happens and later ticks skip
                // it.
                if (hasResult && TrussBuilderPlugin.LastStamp != _shownStamp)
                {
                    _shownStamp = TrussBuilderPlugin.LastStamp;
                    _resultHost.Content = BuildResult(PanelStatus.Summarise(
                        TrussBuilderPlugin.LastResult, TrussBuilderPlugin.LastTime));
                }
            }
            catch
            {
                // The panel must never die while Rhino is busy.
            }
        }

        /// <summary>
        /// Lays out title, strength line, one row per member group, deflection, quantities, an
        /// optional grain note and a legend; a null summary shows a dash.
        /// </summary>
        private static Control BuildResult(PanelStatus.ResultSummary r)
        {
            if (r == null) return Text("—");

            var layout = new TableLayout { Spacing = new Size(0, 6) };
            layout.Rows.Add(new TableRow(new Label
            {
                Text = r.Title,
                Font = SystemFonts.Bold(),
                Wrap = WrapMode.Word
            }));
            layout.Rows.Add(new TableRow(Colored(r.Strength)));

            var groups = new TableLayout { Spacing = new Size(10, 2) };
            // Header row; its four cells line up with the four cells added per group below.
            groups.Rows.Add(new TableRow(Small("Group"), Small("Section"), Small("Force"), Small("η")));
            foreach (var g in r.Groups)
                groups.Rows.Add(new TableRow(
                    new Label { Text = g.Group },
                    new Label { Text = g.Section },
                    new Label { Text = g.Force },
                    new Label { Text = g.Eta, TextColor = g.Over ? Warn : Ok, Font = SystemFonts.Bold() }));
            layout.Rows.Add(new TableRow(groups));

            layout.Rows.Add(new TableRow(Colored(r.Deflection)));
            layout.Rows.Add(new TableRow(Colored(r.Quantity)));
            // The grain line appears only when the summary carries non-empty text.
            if (!String.IsNullOrEmpty(r.Grain))
                layout.Rows.Add(new TableRow(Text(r.Grain)));
            layout.Rows.Add(new TableRow(Hint("Force: + tension, − compression (design values incl. safety factors). "
                                              + "* = section chosen by hand. " + r.Created)));
            return layout;
        }

        /// <summary>
        /// Replaces the current selection with the objects recorded for the last run and reports
        /// the count in the command line.
        /// </summary>
        private void SelectLast()
        {
            try
            {
                var doc = RhinoDoc.ActiveDoc;
                if (doc == null) return;
                // Clears the selection first so that only the last result ends up selected.
                doc.Objects.UnselectAll();
                // n counts the ids that were actually selected; 0 means none of the stored objects
                // could be selected, which the message reports as no longer in the model.
                int n = doc.Objects.Select(TrussBuilderPlugin.LastIds);
                doc.Views.Redraw();
                RhinoApp.WriteLine(n > 0
                    ? "TrussBuilder: " + n + " objects of the last result selected."
                    : "TrussBuilder: the last result is no longer in the model.");
            }
            catch
            {
            }
        }

        /// <summary>
        /// The report lines are joined with the platform line break into one clipboard text;
        /// nothing happens when no report exists.
        /// </summary>
        private static void CopyReport()
        {
            var report = TrussBuilderPlugin.LastReport;
            if (report == null) return;
            try
            {
                // The Eto clipboard object is disposed right after the text is set.
                using (var clipboard = new Clipboard())
                    clipboard.Text = string.Join(Environment.NewLine, report);
                RhinoApp.WriteLine("TrussBuilder: report copied to the clipboard.");
            }
            catch
            {
                // Any clipboard failure is turned into a command-line message instead of an
                // exception.
                RhinoApp.WriteLine("TrussBuilder: the clipboard is not available – the report is in the command history.");
            }
        }

        /// <summary>
        /// Writes only the four values this panel edits; the rest of the stored settings is loaded
        /// first so pattern, loads and sections remain as they are.
        /// </summary>
        private void Save()
        {
            if (_syncing) return;
            var plugin = TrussBuilderPlugin.Instance;
            if (plugin == null) return;
            var s = plugin.LoadSettings();
            // An empty dropdown has SelectedIndex -1; Math.Max maps it to 0, the first enum value,
            // instead of casting -1.
            s.SteelGrade = (SteelGrade)Math.Max(0, _steel.SelectedIndex);
            s.TimberGrade = (TimberGrade)Math.Max(0, _timber.SelectedIndex);
            s.Detail = (DetailLevel)Math.Max(0, _detail.SelectedIndex);
            s.Labels = _labels.Checked == true;
            plugin.SaveSettings(s);
        }

        /// <summary>
        /// Pushes stored settings into the controls. With reload false and s given, the caller's
        /// settings are used; otherwise they are loaded, and without a plugin nothing changes.
        /// </summary>
        private void SyncSettings(bool reload, TrussSettings s = null)
        {
            if (s == null || reload)
            {
                var plugin = TrussBuilderPlugin.Instance;
                if (plugin == null) return;
                s = plugin.LoadSettings();
            }
            // Assigning SelectedIndex or Checked raises the change handlers; with _syncing set,
            // Save returns at once, so these writes are not saved back.
            _syncing = true;
            try
            {
                if (_steel.SelectedIndex != (int)s.SteelGrade) _steel.SelectedIndex = (int)s.SteelGrade;
                if (_timber.SelectedIndex != (int)s.TimberGrade) _timber.SelectedIndex = (int)s.TimberGrade;
                if (_detail.SelectedIndex != (int)s.Detail) _detail.SelectedIndex = (int)s.Detail;
                if (_labels.Checked != s.Labels) _labels.Checked = s.Labels;
            }
            finally
            {
                // Cleared in finally so an exception while setting a control cannot leave Save
                // blocked for good.
                _syncing = false;
            }
            // Hints are updated here because the handlers are not relied on to do it during a
            // sync.
            UpdateHints();
        }

        /// <summary>
        /// Hint text depends only on the selected indices, so it can be recomputed at any time.
        /// </summary>
        private void UpdateHints()
        {
            SetText(_steelHint, PanelHelp.SteelHint(_steel.SelectedIndex));
            SetText(_timberHint, PanelHelp.TimberHint(_timber.SelectedIndex));
            SetText(_detailHint, PanelHelp.DetailHint(_detail.SelectedIndex));
        }

        /// <summary>
        /// Applies text and tone to an existing label: Ok and Warn get their colors, any other tone
        /// gets the normal text color, so a label that was warning switches back. Each property is
        /// written only when it differs.
        /// </summary>
        private static void Set(Label l, StatusLine s)
        {
            if (l.Text != s.Text) l.Text = s.Text;
            var color = s.Tone == Tone.Ok ? Ok : s.Tone == Tone.Warn ? Warn : SystemColors.ControlText;
            if (l.TextColor != color) l.TextColor = color;
        }

        /// <summary>
        /// Skips the write when the text is unchanged.
        /// </summary>
        private static void SetText(Label l, string t)
        {
            if (l.Text != t) l.Text = t;
        }

        /// <summary>
        /// Builds a new label, so a neutral tone simply keeps the default color and nothing needs
        /// resetting.
        /// </summary>
        private static Label Colored(StatusLine s)
        {
            var l = Text(s.Text);
            if (s.Tone == Tone.Ok) l.TextColor = Ok;
            if (s.Tone == Tone.Warn) l.TextColor = Warn;
            return l;
        }

        /// <summary>
        /// Wrapping labels for running text; Small below does not wrap, to keep table cells
        /// compact.
        /// </summary>
        private static Label Text(string t) => new Label { Text = t, Wrap = WrapMode.Word };

        private static Label Hint(string t) => new Label { Text = t, Wrap = WrapMode.Word, TextColor = Colors.Gray };

        private static Label Small(string t) => new Label { Text = t, TextColor = Colors.Gray };

        /// <summary>
        /// Bold row captions for the two-column tables.
        /// </summary>
        private static Label Key(string t) => new Label { Text = t, Font = SystemFonts.Bold(), VerticalAlignment = VerticalAlignment.Stretch };

        /// <summary>
        /// Section headings are shown upper-cased, for example "Right now" becomes "RIGHT NOW".
        /// </summary>
        private static Label Heading(string t) => new Label { Text = t.ToUpperInvariant(), Font = SystemFonts.Bold(), TextColor = Colors.Gray };

        /// <summary>
        /// A collapsible help section with one wrapping label per paragraph; expanded sets whether
        /// it starts open.
        /// </summary>
        private static Expander Section(string title, bool expanded, string[] paragraphs)
        {
            var body = new TableLayout { Padding = new Padding(4, 6, 0, 8), Spacing = new Size(0, 6) };
            foreach (var p in paragraphs)
                body.Rows.Add(new TableRow(Text(p)));
            var box = new Expander { Header = new Label { Text = title, Font = SystemFonts.Bold() }, Expanded = expanded };
            box.Content = body;
            return box;
        }

        /// <summary>
        /// Shared colors for Ok and Warn tones, used by Set, Colored and the η cells.
        /// </summary>
        private static readonly Color Ok = Color.FromArgb(40, 140, 70, 255);
        private static readonly Color Warn = Color.FromArgb(205, 110, 0, 255);
    }
}
