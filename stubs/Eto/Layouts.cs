// Stand-in for Eto.Forms' layouts: TableLayout (rows of cells) and StackLayout (a row of items),
// kept as plain trees of controls.
using System.Collections.ObjectModel;
using Eto.Drawing;

namespace Eto.Forms;

public class TableLayout : Control
{
    public TableLayout() { }

    public TableLayout(params TableRow[] rows) { foreach (var r in rows) Rows.Add(r); }

    public Collection<TableRow> Rows { get; } = [];
    public Size Spacing { get; set; }
    public Padding Padding { get; set; }

    internal override IEnumerable<Control> Controls =>
        Rows.SelectMany(r => r.Cells).Select(c => c.Control).Where(c => c != null);
}

public class TableRow
{
    public TableRow() { }

    public TableRow(params TableCell[] cells) { foreach (var c in cells) Cells.Add(c); }

    internal Collection<TableCell> Cells { get; } = [];
    public bool ScaleHeight { get; set; }

    public static implicit operator TableRow(Control control) => new TableRow(new TableCell(control));
}

public class TableCell
{
    /// <summary>
    /// scaleWidth is ignored in this stub, unlike Eto, where it sets the cell's ScaleWidth.
    /// </summary>
    public TableCell(Control control, bool scaleWidth = false) { Control = control; }

    internal Control Control { get; }

    public static implicit operator TableCell(Control control) => new TableCell(control);
}

public class StackLayout : Control
{
    public Orientation Orientation { get; set; }
    public int Spacing { get; set; }
    public VerticalAlignment VerticalContentAlignment { get; set; }
    public Collection<StackLayoutItem> Items { get; } = [];

    internal override IEnumerable<Control> Controls => Items.Select(i => i.Control).Where(c => c != null);
}

public class StackLayoutItem
{
    internal Control Control { get; init; }

    public static implicit operator StackLayoutItem(Control control) => new StackLayoutItem { Control = control };
}
