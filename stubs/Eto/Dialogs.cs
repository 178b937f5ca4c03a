// Stand-in for Eto.Forms' windows and dialogs: headless, ShowModal raises the load events, hands the
// dialog to the tests' hook, then, while it is open, to the host's typed clicks, and returns the result
// Close set (default when none was).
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

    /// Set by Close: the shown dialog is done.
    internal bool Closed { get; private protected set; }

    /// The tests get each dialog here first, once it is shown.
    internal static Action<Dialog> Shown;

    /// The host (stubs/Rhino) takes typed clicks here in a shown dialog still open after the tests' hook.
    internal static Action<Dialog> Typed;
}

public class Dialog<T> : Dialog
{
    T _result;

    public void Close(T result) { _result = result; Closed = true; }

    public T ShowModal(Control owner)
    {
        Closed = false;
        TriggerLoad();
        Shown?.Invoke(this);
        if (!Closed) Typed?.Invoke(this);
        return _result;
    }
}
