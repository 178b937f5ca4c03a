// Stand-in for RhinoCommon's user interface calls: messages and the progress meter print to the
// command line, the save dialog takes a typed path, and the main window is a headless Eto window.
using System.Globalization;

namespace Rhino.UI;

public class LocalizeStringPair
{
    public LocalizeStringPair(string english, string local)
    {
        English = english;
        Local = local;
    }
    internal string English { get; }
    internal string Local { get; }
}

public static class Dialogs
{
    public static void ShowMessage(string message, string title) => RhinoApp.WriteLine($"[{title}] {message}");
}

public static class RhinoEtoApp
{
    public static Eto.Forms.Window MainWindow { get; } = new();
}

public static class StatusBar
{
    static string label;
    static int lower, upper, position, tenth;

    public static int ShowProgressMeter(int lowerLimit, int upperLimit, string label, bool embedLabel, bool showPercentComplete)
    {
        StatusBar.label = label;
        lower = position = lowerLimit;
        upper = upperLimit;
        tenth = 0;
        RhinoApp.WriteLine(label);
        return 1;
    }

    /// Prints each further tenth of the way.
    public static int UpdateProgressMeter(int position, bool absolute)
    {
        int previous = StatusBar.position;
        StatusBar.position = absolute ? position : previous + position;
        int percent = upper > lower ? (StatusBar.position - lower) * 100 / (upper - lower) : 0;
        if (percent / 10 != tenth)
        {
            tenth = percent / 10;
            RhinoApp.WriteLine(string.Format(CultureInfo.InvariantCulture, "{0} {1}%", label, percent));
        }
        return previous;
    }

    public static void HideProgressMeter() => label = null;
}

/// Takes the path typed at its prompt; Enter or _Cancel cancels.
public class SaveFileDialog
{
    public string Title { get; set; } = "Save";
    public string Filter { get; set; }
    public string DefaultExt { get; set; }
    public string FileName { get; set; }
    public string InitialDirectory { get; set; }

    public bool ShowSaveDialog()
    {
        var path = RhinoHost.Ask($"{Title} <{FileName}>, Enter = cancel");
        if (string.IsNullOrEmpty(path)) return false;
        FileName = InitialDirectory == null ? path : System.IO.Path.Combine(InitialDirectory, path);
        return true;
    }
}
