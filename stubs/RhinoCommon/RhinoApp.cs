// Stand-in for RhinoCommon's RhinoApp: the typed command line of the host (see RhinoHost).
namespace Rhino;

public static class RhinoApp
{
    public static event EventHandler Idle;
    public static event EventHandler EscapeKeyPressed;

    public static void WriteLine(string message) => Console.Out.WriteLine(message);

    public static void SetCommandPrompt(string prompt) => Console.Out.WriteLine(prompt);

    /// Puts the script's words in front of the remaining input and runs them at once.
    public static bool RunScript(string script, bool echo)
    {
        RhinoHost.RunScript(script);
        return true;
    }

    /// Handles what is pending: a typed _Cancel waiting in the input is the Esc key.
    public static void Wait()
    {
        if (RhinoHost.TakeEscape()) EscapeKeyPressed?.Invoke(null, EventArgs.Empty);
    }

    /// The host has no toolbars.
    public static Rhino.UI.ToolbarFileCollection ToolbarFiles { get; } = new();

    internal static void RaiseIdle() => Idle?.Invoke(null, EventArgs.Empty);
}
