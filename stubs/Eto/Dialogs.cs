// Stand-in for Eto.Forms' windows and dialogs: headless, ShowModal raises the load events and
// returns the result Close set (default when none was).
namespace Eto.Forms;

public class Window : Panel
{
    public string Title { get; set; }
    public bool Resizable { get; set; } = true;
}

public class Dialog : Window
{
    public Button DefaultButton { get; set; }
    public Button AbortButton { get; set; }

    /// Headless, nobody clicks in a modal dialog: the tests get each one here once it is shown.
    internal static Action<Dialog> Shown;
}

public class Dialog<T> : Dialog
{
    T _result;

    public void Close(T result) { _result = result; }

    public T ShowModal(Control owner)
    {
        TriggerLoad();
        Shown?.Invoke(this);
        return _result;
    }
}
