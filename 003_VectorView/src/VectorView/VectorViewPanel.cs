/*
 * Builds a dockable Rhino panel as one scrolling column: a button that runs the VectorView
 * command, a three-row status table, buttons for the sun panel and settings, and collapsible help
 * sections filled from Help string arrays. Status comes from the static StatusSource delegate,
 * which a UI timer polls once per second between the panel's load and unload, and each result
 * rewrites and recolours three labels. The sun button calls the static OpenSun delegate, so both
 * delegates do nothing until assigned elsewhere. A width-fitting step keeps the column as wide as
 * the scroll area so long text wraps.
 */
using System;
using Eto.Drawing;
using Eto.Forms;
using Rhino;

namespace VectorView
{
    /// <summary>
    /// Docked panel with a run button, a live status view and a manual.
    ///
    /// The panel is one scrollable column whose width follows the visible width of the scroll area.
    /// </summary>
    [System.Runtime.InteropServices.Guid("e2a6c1f4-7b3d-4f0a-9c58-1d6e4b2a9f73")]
    public class VectorViewPanel : Panel
    {
        /// <summary>The panel's identity – read from the type, so it can never drift from the GUID attribute.</summary>
        public static Guid PanelId => typeof(VectorViewPanel).GUID;

        /// <summary>What the panel shows right now. The panel's timer polls this every second.</summary>
        public static Func<PanelStatus> StatusSource;

        /// <summary>
        /// Created in the constructor with a one-second interval; it runs only between LoadComplete
        /// and UnLoad.
        /// </summary>
        private readonly UITimer _timer;

        /// <summary>Handler of the sun panel button.</summary>
        public static Action OpenSun;

        /// <summary>
        /// Value cells of the status table; they stay empty until the first non-null status
        /// arrives.
        /// </summary>
        private readonly Label _view = Text("");
        private readonly Label _sun = Text("");
        private readonly Label _shadows = Text("");

        // Status colours: green when fine, amber when something needs the user's attention.
        private static readonly Color Ok = Color.FromArgb(40, 140, 70, 255);
        private static readonly Color Warn = Color.FromArgb(205, 110, 0, 255);

        public VectorViewPanel()
        {
            // The column width is bound to the scroll area's width, so the content wraps to the panel
            // instead of widening it.
            var scroll = new Scrollable { Border = BorderType.None, ExpandContentWidth = true, ExpandContentHeight = false };
            var layout = new TableLayout { Padding = new Padding(10), Spacing = new Size(6, 8) };

            // Sets the column to the scroll area's client width minus 2, so a 300-pixel client
            // width gives a 298-pixel column. Widths of 80 or less, such as a zero width before
            // layout, are skipped and the previous width kept. An unchanged width is not
            // reassigned.
            void fit()
            {
                var avail = scroll.ClientSize.Width - 2;
                if (avail > 80 && layout.Width != avail) layout.Width = avail;
            }

            // Fitting on both resize and load gives the column its width before any user resize.
            scroll.SizeChanged += (sender, e) => fit();
            scroll.LoadComplete += (sender, e) => fit();

            var button = new Button
            {
                Text = "Run VectorView", Image = Icons.Get("VectorView", 24), ImagePosition = ButtonImagePosition.Left,
                MinimumSize = new Size(0, 40), ToolTip = "Vector drawing with shadows from the active isometric view"
            };
            // The leading ! cancels a running command and the _ selects the English command name;
            // false keeps the script from being echoed to the command line.
            button.Click += (sender, e) => RhinoApp.RunScript("!_VectorView", false);

            var sun = new Button
            {
                Text = "Sun panel…",
                Image = Icons.Get("Sun", 16),
                ImagePosition = ButtonImagePosition.Left,
                ToolTip = "Location, date, time or manual position – this sets the shadows"
            };
            // Does nothing while OpenSun is unassigned.
            sun.Click += (sender, e) => OpenSun?.Invoke();

            var settings = new Button
            {
                Text = "Settings…", Image = Icons.Get("Settings", 16), ImagePosition = ButtonImagePosition.Left,
                ToolTip = "Colors, hatches, true length, DWG version"
            };
            settings.Click += (sender, e) => RhinoApp.RunScript("!_VectorViewSettings", false);

            // Live status: view, sun and shadows.
            var status = new TableLayout { Spacing = new Size(8, 4) };
            status.Rows.Add(new TableRow(new TableCell(Key("View")), new TableCell(_view, true)));
            status.Rows.Add(new TableRow(new TableCell(Key("Sun")), new TableCell(_sun, true)));
            status.Rows.Add(new TableRow(new TableCell(Key("Shadows")), new TableCell(_shadows, true)));

            var version = typeof(VectorViewPanel).Assembly.GetName().Version.ToString(3);

            layout.Rows.Add(new TableRow(new TableCell(button)));
            layout.Rows.Add(new TableRow(new TableCell(Heading("Right now"))));
            layout.Rows.Add(new TableRow(new TableCell(status)));
            // Both cells scale, so the sun and settings buttons share the row width equally.
            layout.Rows.Add(new TableRow(new TableCell(new TableLayout(new TableRow(new TableCell(sun, true), new TableCell(settings, true))) { Spacing = new Size(6, 0) })));
            layout.Rows.Add(new TableRow(new TableCell(Heading("How it works"))));
            layout.Rows.Add(new TableRow(new TableCell(Section("What VectorView does", expanded: false, Help.WhatItDoes))));
            layout.Rows.Add(new TableRow(new TableCell(Section("Step by step", expanded: true, Help.Steps))));
            layout.Rows.Add(new TableRow(new TableCell(Section("Sun and shadows", expanded: true, Help.Sun))));
            layout.Rows.Add(new TableRow(new TableCell(Section("The ground plate", expanded: false, Help.Ground))));
            layout.Rows.Add(new TableRow(new TableCell(Section("What gets drawn", expanded: false, Help.Drawn))));
            layout.Rows.Add(new TableRow(new TableCell(Section("The result in Rhino", expanded: false, Help.Result))));
            layout.Rows.Add(new TableRow(new TableCell(Section("DWG export", expanded: false, Help.Dwg))));
            layout.Rows.Add(new TableRow(new TableCell(Section("Troubleshooting", expanded: false, Help.Trouble))));
            layout.Rows.Add(new TableRow(new TableCell(new Label { Text = $"VectorView {version} · Keystone by Alex Sample", TextColor = Colors.Gray })));
            layout.Rows.Add(new TableRow { ScaleHeight = true });      // keeps the column at the top, absorbing leftover height

            scroll.Content = layout;
            Content = scroll;
            _timer = new UITimer { Interval = 1 };
            _timer.Elapsed += (s, e) => Refresh();
            // Refreshing at once shows the status without waiting for the first tick; a later load
            // restarts the timer that UnLoad stopped.
            LoadComplete += (s, e) => { Refresh(); _timer.Start(); };
            UnLoad += (s, e) => _timer.Stop();
        }

        private void Refresh()
        {
            PanelStatus st;
            // A throwing or missing status source counts as no status, and the labels keep
            // whatever they last showed.
            try { st = StatusSource?.Invoke(); } catch { st = null; }
            if (st == null) return;
            Set(_view, st.View, st.ViewOk);
            Set(_sun, st.Sun, st.SunOk);
            // Shadows take their colour from SunOk, so they turn amber together with the sun row.
            Set(_shadows, st.Shadows, st.SunOk);
        }

        private static void Set(Label l, string text, bool ok)
        {
            // Assigning only on change means the per-second poll leaves unchanged labels
            // untouched.
            if (l.Text != text) l.Text = text;
            var c = ok ? Ok : Warn;
            if (l.TextColor != c) l.TextColor = c;
        }

        private static Label Text(string t) => new Label { Text = t, Wrap = WrapMode.Word };

        private static Label Key(string t) => new Label { Text = t, Font = SystemFonts.Bold(), VerticalAlignment = VerticalAlignment.Stretch };

        /// <summary>
        /// Headings show in upper case whatever text is passed in.
        /// </summary>
        private static Label Heading(string t) => new Label { Text = t.ToUpperInvariant(), Font = SystemFonts.Bold(), TextColor = Colors.Gray };

        private static Expander Section(string title, bool expanded, string[] paragraphs)
        {
            var body = new TableLayout { Padding = new Padding(4, 6, 0, 8), Spacing = new Size(0, 6) };
            // Each paragraph becomes its own word-wrapped row; an empty array gives an expander
            // with an empty body.
            foreach (var p in paragraphs) body.Rows.Add(new TableRow(new TableCell(Text(p))));

            return new Expander { Header = new Label { Text = title, Font = SystemFonts.Bold() }, Expanded = expanded, Content = body };
        }
    }
}
