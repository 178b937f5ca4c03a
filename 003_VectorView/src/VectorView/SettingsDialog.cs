/*
 * Builds a modal dialog that edits a VvSettings object in place. Check boxes, a DWG version
 * drop-down and four color pickers are filled from the settings, and only the OK handler writes
 * their values back before closing with true. Cancel or Escape closes with false and leaves the
 * settings untouched. Colors are converted between System.Drawing and Eto on the way in and on the
 * way out. The layout is one vertical TableLayout of bold headings, controls and gray hint blocks.
 */
using Eto.Drawing;
using Eto.Forms;

namespace VectorView;

/// Small settings dialog: display options (true length, hatches, shadow outlines),
/// colors, DWG export and the AutoCAD version the DWG is written for.
public sealed class SettingsDialog : Dialog<bool>
{
    /// <summary>
    /// The caller passes the settings object to edit. It is read here to set up the controls and
    /// changed only inside the OK handler, so a true result means the caller's object was
    /// overwritten.
    /// </summary>
    public SettingsDialog(VvSettings s)
    {
        Title = "VectorView – Settings";
        Padding = new Padding(14);
        Resizable = false;
        Width = 480;

        var cbTrue = new CheckBox { Text = "True length (isometric drawing, factor 1.2247)", Checked = s.TrueLength };
        var cbHatch = new CheckBox { Text = "Solid hatches for faces and shadows", Checked = s.Hatches };
        var cbShadowLines = new CheckBox { Text = "Outlines around shadow regions", Checked = s.ShadowOutlines };
        var cbLines = new CheckBox { Text = "Include curves from the model (e.g. markings)", Checked = s.Lines };
        var cbDwg = new CheckBox { Text = "Save as DWG after computing", Checked = s.DwgExport };

        var ddVersion = new DropDown();
        foreach (var v in VvSettings.DwgVersions)
            ddVersion.Items.Add(new ListItem { Text = v.Replace("Acad", "AutoCAD "), Key = v });
        ddVersion.SelectedKey = s.DwgVersion;
        // A stored version that matches no key leaves nothing selected (index -1). Falling back to
        // the first entry makes the drop-down always show a real choice.
        if (ddVersion.SelectedIndex < 0) ddVersion.SelectedIndex = 0;

        var cpFillFaces = new ColorPicker { Value = ToEto(s.FillFaces) };
        var cpFillShadow = new ColorPicker { Value = ToEto(s.FillShadow) };
        var cpLineFaces = new ColorPicker { Value = ToEto(s.LineFaces) };
        var cpLineShadow = new ColorPicker { Value = ToEto(s.LineShadow) };

        var ok = new Button { Text = "OK" };
        ok.Click += (_, _) =>
        {
            // Checked is a nullable bool, and comparing it with true turns an unset or
            // indeterminate state into false.
            s.TrueLength = cbTrue.Checked == true;
            s.Hatches = cbHatch.Checked == true;
            s.ShadowOutlines = cbShadowLines.Checked == true;
            s.Lines = cbLines.Checked == true;
            s.DwgExport = cbDwg.Checked == true;
            // Keeps the previous version when the drop-down reports no selected key.
            s.DwgVersion = ddVersion.SelectedKey ?? s.DwgVersion;
            s.FillFaces = ToSys(cpFillFaces.Value);
            s.FillShadow = ToSys(cpFillShadow.Value);
            s.LineFaces = ToSys(cpLineFaces.Value);
            s.LineShadow = ToSys(cpLineShadow.Value);
            Close(true);
        };
        var cancel = new Button { Text = "Cancel" };
        cancel.Click += (_, _) => Close(false);
        // Enter triggers OK and Escape triggers Cancel, so keyboard and mouse go through the same
        // handlers.
        DefaultButton = ok;
        AbortButton = cancel;

        static Label Head(string t) => new() { Text = t, Font = SystemFonts.Bold() };
        // Hint text is gray and word-wrapped, with a 22 pixel left indent and a small gap below.
        Control Hint(string t) => new TableLayout
        {
            Padding = new Padding(22, 0, 0, 4),
            Rows = { new TableRow(new TableCell(new Label { Text = t, Wrap = WrapMode.Word, TextColor = Colors.Gray })) }
        };

        Content = new TableLayout
        {
            Spacing = new Size(8, 6),
            Rows =
            {
                new Label { Text = "The shadows (direction and length) come from Rhino's Sun panel, not from here. Change the sun there and run VectorView again.", Wrap = WrapMode.Word },
                new Label(),
                Head("Display"),
                cbTrue,
                Hint("Rhino shows isometric views 18 % smaller than the model. This scales the drawing back so width, depth and height are true to scale. Only works in exact isometric views."),
                cbHatch,
                Hint("White fill for faces, grey for shadows – in Rhino and in the DWG. Without it you only get outlines."),
                cbShadowLines,
                Hint("Adds a line around each shadow region. Usually not needed: the grey fill already shows the shadow."),
                cbLines,
                Hint("Also draws visible curves, e.g. road markings. Construction curves would show up too."),
                new Label(),
                Head("Colors"),
                Hint("Shadow fill is the grey of the shadows. Outlines are the lines around faces and shadow regions."),
                new TableLayout
                {
                    Spacing = new Size(8, 4),
                    Rows =
                    {
                        new TableRow(new TableCell(new Label { Text = "Face fill" }), new TableCell(cpFillFaces, true), new TableCell(new Label { Text = "Shadow fill" }), new TableCell(cpFillShadow, true)),
                        new TableRow(new TableCell(new Label { Text = "Face outline" }), new TableCell(cpLineFaces, true), new TableCell(new Label { Text = "Shadow outline" }), new TableCell(cpLineShadow, true))
                    }
                },
                new Label(),
                Head("DWG"),
                cbDwg,
                Hint("Opens a save dialog after each run. Cancel it to keep the drawing only in Rhino."),
                new TableLayout
                {
                    Spacing = new Size(8, 4),
                    Rows = { new TableRow(new TableCell(new Label { Text = "Version" }), ddVersion) }
                },
                new Label { Text = "Units: millimeters, scale 1:1, drawing starts at the origin. Faces and shadows are closed polylines with solid hatches.", Wrap = WrapMode.Word },
                new Label(),
                new TableLayout
                {
                    Spacing = new Size(8, 0),
                    Rows = { new TableRow(new TableCell(null, true), cancel, ok) }
                }
            }
        };
    }

    /// <summary>
    /// Eto's FromArgb takes red, green, blue, then alpha, while System.Drawing's takes alpha first.
    /// The two converters therefore order their arguments differently, which keeps a color
    /// unchanged after a round trip.
    /// </summary>
    static Color ToEto(System.Drawing.Color c) => Color.FromArgb(c.R, c.G, c.B, c.A);
    /// <summary>
    /// Reads the byte components Ab, Rb, Gb and Bb, so the values are already in System.Drawing's
    /// 0–255 range.
    /// </summary>
    static System.Drawing.Color ToSys(Color c) => System.Drawing.Color.FromArgb(c.Ab, c.Rb, c.Gb, c.Bb);

    /// <summary>
    /// These are the same heading and hint builders as the local functions in the constructor, made
    /// available to other classes in the assembly.
    /// </summary>
    internal static Label Heading(string t) => new() { Text = t, Font = SystemFonts.Bold() };
    internal static Control HintBlock(string t) => new TableLayout
    {
        Padding = new Padding(22, 0, 0, 4),
        Rows = { new TableRow(new TableCell(new Label { Text = t, Wrap = WrapMode.Word, TextColor = Colors.Gray })) }
    };
}
