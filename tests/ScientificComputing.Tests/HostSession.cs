using Eto.Forms;
using Rhino;

namespace ScientificComputing.Tests;

/// What the host tests share: typed words through RhinoApp.RunScript with the command line captured,
/// and the controls of a panel or dialog.
static class HostSession
{
    /// <summary>
    /// Captures console output during act, and restores Console.Out even if act throws.
    /// </summary>
    public static string Out(Action act)
    {
        var old = Console.Out;
        var log = new StringWriter();
        Console.SetOut(log);
        try { act(); } finally { Console.SetOut(old); }
        return log.ToString();
    }

    public static string Run(string script) => Out(() => RhinoApp.RunScript(script, false));

    /// <summary>
    /// Pre-order: each control comes before its children, the order that After relies on.
    /// </summary>
    public static IEnumerable<Control> Tree(Control c) => c.Controls.SelectMany(Tree).Prepend(c);
}
