// Stand-in for Eto.Forms' controls: headless, each control keeps its values and children,
// and setting a value raises its change event.
using System.Collections.ObjectModel;
using Eto.Drawing;

namespace Eto.Forms;

public class Control
{
    int _width = -1;

    public int Width
    {
        get => _width;
        set { if (_width == value) return; _width = value; SizeChanged?.Invoke(this, EventArgs.Empty); }
    }

    public bool Enabled { get; set; } = true;
    public string ToolTip { get; set; }

    public event EventHandler<EventArgs> LoadComplete;
    public event EventHandler<EventArgs> UnLoad;
    public event EventHandler<EventArgs> SizeChanged;

    /// The direct children (Content, layout cells, stack items).
    internal virtual IEnumerable<Control> Controls => [];

    /// Raises LoadComplete on the children, then on this control, as a shown window does.
    internal void TriggerLoad()
    {
        foreach (var c in Controls) c.TriggerLoad();
        LoadComplete?.Invoke(this, EventArgs.Empty);
    }

    /// Raises UnLoad on the children, then on this control, as a closed window does.
    internal void TriggerUnLoad()
    {
        foreach (var c in Controls) c.TriggerUnLoad();
        UnLoad?.Invoke(this, EventArgs.Empty);
    }
}

public class Panel : Control
{
    public Control Content { get; set; }
    public Padding Padding { get; set; }

    internal override IEnumerable<Control> Controls => Content == null ? [] : [Content];
}

public class Scrollable : Panel
{
    public BorderType Border { get; set; }
    public bool ExpandContentWidth { get; set; }
    public bool ExpandContentHeight { get; set; }

    /// The visible area: headless, the scrollable's own width (height unset, -1).
    public Size ClientSize => new Size(Width, -1);
}

public class Expander : Panel
{
    public Control Header { get; set; }
    public bool Expanded { get; set; }

    internal override IEnumerable<Control> Controls => Header == null ? base.Controls : [Header, .. base.Controls];
}

public class Label : Control
{
    public string Text { get; set; }
    public Color TextColor { get; set; } = SystemColors.ControlText;
    public Font Font { get; set; }
    public WrapMode Wrap { get; set; } = WrapMode.Word;
    public VerticalAlignment VerticalAlignment { get; set; }
}

public class Button : Control
{
    public string Text { get; set; }
    public Image Image { get; set; }
    public ButtonImagePosition ImagePosition { get; set; }
    public Size MinimumSize { get; set; }

    public event EventHandler<EventArgs> Click;

    public void PerformClick() => Click?.Invoke(this, EventArgs.Empty);
}

public class CheckBox : Control
{
    bool? _checked = false;

    public string Text { get; set; }

    public bool? Checked
    {
        get => _checked;
        set { if (_checked == value) return; _checked = value; CheckedChanged?.Invoke(this, EventArgs.Empty); }
    }

    public event EventHandler<EventArgs> CheckedChanged;
}

public class DropDown : Control
{
    int _index = -1;

    public DropDown() { Items = new ListItemCollection(this); }

    public ListItemCollection Items { get; }

    public int SelectedIndex
    {
        get => _index;
        set { if (_index == value) return; _index = value; SelectedIndexChanged?.Invoke(this, EventArgs.Empty); }
    }

    /// The key of the selected item; setting a key no item has selects nothing.
    public string SelectedKey
    {
        get => _index >= 0 && _index < Items.Count ? Items[_index].Key : null;
        set
        {
            int i = Items.Count - 1;
            while (i >= 0 && Items[i].Key != value) i--;
            SelectedIndex = i;
        }
    }

    public event EventHandler<EventArgs> SelectedIndexChanged;
}

public class ListItemCollection : Collection<ListItem>
{
    readonly DropDown _owner;

    internal ListItemCollection(DropDown owner) { _owner = owner; }

    public void Add(string text) => Add(new ListItem { Text = text });

    protected override void ClearItems()
    {
        base.ClearItems();
        _owner.SelectedIndex = -1;
    }
}

public class ListItem
{
    string _key;

    public string Text { get; set; }

    /// The item's key; the text when none was set.
    public string Key { get => _key ?? Text; set => _key = value; }
}

public class NumericStepper : Control
{
    double _value;

    public double MinValue { get; set; } = double.MinValue;
    public double MaxValue { get; set; } = double.MaxValue;
    public int DecimalPlaces { get; set; }
    public double Increment { get; set; } = 1;

    /// The value, kept between MinValue and MaxValue.
    public double Value
    {
        get => _value;
        set
        {
            value = Math.Clamp(value, MinValue, MaxValue);
            if (_value == value) return;
            _value = value;
            ValueChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public event EventHandler<EventArgs> ValueChanged;
}

public class ColorPicker : Control
{
    /// <summary>
    /// Setting Value raises no event here, unlike Eto's ColorPicker, which has ValueChanged.
    /// </summary>
    public Color Value { get; set; }
}

/// <summary>
/// These enums list only some of Eto's members; Eto also has, for example, Orientation.Vertical and
/// WrapMode.None.
/// </summary>
public enum Orientation { Horizontal }
public enum VerticalAlignment { Top, Center, Stretch }
public enum WrapMode { Word }
public enum BorderType { None }
public enum ButtonImagePosition { Left }
