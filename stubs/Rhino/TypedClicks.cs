// Stands in for what Rhino's screen does with a docked panel or a modal dialog: prints its controls in
// layout order, one a line, and takes typed clicks (syntax in shared/DESIGN.md and the README).
using System.Globalization;
using Eto.Drawing;
using Eto.Forms;
using Rhino;

namespace RhinoConsole;

static class TypedClicks
{
    /// Prints the panel as its refresh timer has just made it, then takes control words until Enter.
    public static void Panel(Panel panel, string caption)
    {
        UITimer.TickStarted();
        Print(panel);
        string word;
        while (!string.IsNullOrEmpty(word = RhinoHost.Ask($"{caption} panel: a control, Enter when done")))
            Click(panel, word, $"the {caption} panel");
    }

    /// Prints the shown dialog, then takes control words until a button closes it:
    /// Enter clicks its default button, _Cancel or the end of input its abort button.
    public static void Dialog(Dialog dialog)
    {
        Print(dialog);
        while (!dialog.Closed)
        {
            var word = RhinoHost.Ask($"{dialog.Title}: a control, Enter = {dialog.DefaultButton?.Text}, _Cancel = {dialog.AbortButton?.Text}");
            if (word == null)
            {
                dialog.AbortButton?.PerformClick();
                return;
            }
            if (word == "") dialog.DefaultButton?.PerformClick();
            else Click(dialog, word, $"the {dialog.Title} dialog");
        }
    }

    /// The controls a user sees, in layout order: a collapsed expander hides its content.
    static IEnumerable<Control> Visible(Control c) => c is Expander e
        ? e.Expanded && e.Content != null ? Visible(e.Content).Prepend(e) : [e]
        : c.Controls.SelectMany(Visible).Prepend(c);

    static void Print(Control root)
    {
        foreach (var line in Visible(root).Select(Line).Where(l => l != null)) RhinoApp.WriteLine(line);
    }

    static string Line(Control c)
    {
        var line = c switch
        {
            Label l => string.IsNullOrEmpty(l.Text) ? null : l.Text,
            Button b => $"[{b.Text}]",
            CheckBox x => (x.Checked == true ? "[x] " : "[ ] ") + x.Text,
            DropDown d => string.Join("  ", d.Items.Select((item, i) => (i == d.SelectedIndex ? "(o) " : "( ) ") + item.Text)),
            NumericStepper n => n.Value.ToString("F" + n.DecimalPlaces, CultureInfo.InvariantCulture),
            ColorPicker p => $"{p.Value.Rb},{p.Value.Gb},{p.Value.Bb}",
            Expander e => (e.Expanded ? "▾ " : "▸ ") + Header(e),
            _ => null
        };
        return line != null && !c.Enabled ? line + " (disabled)" : line;
    }

    static string Header(Expander e) => (e.Header as Label)?.Text;

    /// The first visible control whose name starts with the word: a button's or check box's text, an
    /// expander's header, or the text of the label just before a drop-down, number field or colour picker.
    static void Click(Control root, string word, string where)
    {
        string before = null;
        foreach (var c in Visible(root))
        {
            var name = c switch
            {
                Button b => b.Text,
                CheckBox x => x.Text,
                Expander e => Header(e),
                DropDown or NumericStepper or ColorPicker => before,
                _ => null
            };
            if (c is Label { Text: { Length: > 0 } text }) before = text;
            if (name == null || !name.StartsWith(word, StringComparison.OrdinalIgnoreCase)) continue;
            if (!c.Enabled) RhinoApp.WriteLine($"{name} is disabled.");
            else if (c is Button button) button.PerformClick();
            else if (Take(c, name)) Print(c);
            return;
        }
        RhinoApp.WriteLine($"No control \"{word}\" in {where}.");
    }

    /// Flips a check box or expander; a drop-down, number field or colour picker takes the next word.
    static bool Take(Control c, string name)
    {
        if (c is CheckBox x) x.Checked = x.Checked != true;
        if (c is Expander e) e.Expanded = !e.Expanded;
        if (c is CheckBox or Expander) return true;
        var value = RhinoHost.Ask(name);
        if (value == null) return false;
        var rgb = value.Split(',');
        if (c is DropDown d && d.Items.ToList().FindIndex(i => i.Text.StartsWith(value, StringComparison.OrdinalIgnoreCase)) is var item and >= 0)
            d.SelectedIndex = item;
        else if (c is NumericStepper n && RhinoHost.TryNumber(value, out var number)) n.Value = number;
        else if (c is ColorPicker p && rgb.Length == 3 && byte.TryParse(rgb[0], out var r) && byte.TryParse(rgb[1], out var g) && byte.TryParse(rgb[2], out var b))
            p.Value = Color.FromArgb(r, g, b);
        else
        {
            RhinoApp.WriteLine($"\"{value}\" is no value for {name}.");
            return false;
        }
        return true;
    }
}
