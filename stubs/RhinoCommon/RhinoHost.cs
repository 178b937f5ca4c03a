// Stand-in for Rhino's command line and plug-in loader (the host's own machinery, no RhinoCommon
// member): one input of typed words shared by the command line, RhinoApp.RunScript and every prompt;
// the commands by English name.
using System.Globalization;
using System.Reflection;
using System.Text.RegularExpressions;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.PlugIns;

namespace Rhino;

internal static class RhinoHost
{
    static readonly LinkedList<string> words = new();
    static readonly Dictionary<string, Command> commands = new(StringComparer.OrdinalIgnoreCase);
    static TextReader input;
    static bool terminal;
    static bool exit;
    static int drained;   // how often the typed words ran out

    /// Starts a new model (millimetres, tolerance 0.001) as the active document, loads each assembly
    /// as Rhino loads a plug-in, then raises RhinoApp.Idle once.
    internal static RhinoDoc Start(params Assembly[] assemblies)
    {
        RhinoDoc.ActiveDoc = RhinoDoc.CreateModel();
        words.Clear();
        commands.Clear();
        input = null;
        exit = false;
        foreach (var panel in UI.Panels.Open.Values) panel.TriggerUnLoad();   // the earlier model's panels close
        UI.Panels.Open.Clear();
        foreach (var a in assemblies) Load(a);
        RhinoApp.RaiseIdle();
        return RhinoDoc.ActiveDoc;
    }

    /// Creates the assembly's PlugIn, registers each of its commands under EnglishName, calls the plug-in's load.
    static void Load(Assembly assembly)
    {
        var types = assembly.GetTypes().Where(t => !t.IsAbstract).ToList();
        var plugIn = types.Where(t => t.IsSubclassOf(typeof(PlugIn))).Select(t => (PlugIn)Activator.CreateInstance(t)).FirstOrDefault();
        foreach (var t in types.Where(t => t.IsSubclassOf(typeof(Command))))
        {
            var command = (Command)Activator.CreateInstance(t, true);
            commands[command.EnglishName] = command;
        }
        string error = null;
        if (plugIn != null && plugIn.Load(ref error) != LoadReturnCode.Success)
            RhinoApp.WriteLine($"Unable to load {assembly.GetName().Name}: {error}");
    }

    /// Runs the commands typed in the input until it ends or Exit.
    internal static void Run(TextReader reader)
    {
        input = reader;
        terminal = reader == Console.In && !Console.IsInputRedirected;
        while (!exit && (input != null || words.Count > 0))
        {
            var word = Ask("Command");
            // An empty word at the Command prompt does nothing here; in Rhino, Enter there repeats
            // the last command.
            if (!string.IsNullOrEmpty(word)) Execute(word);
        }
    }

    internal static void Exit() => exit = true;

    internal static void RunScript(string script)
    {
        var list = Split(script);
        int rest = words.Count, d = drained;
        for (int i = list.Count - 1; i >= 0; i--) words.AddFirst(list[i]);
        while (!exit && words.Count > rest && drained == d)   // the script's words and all behind them taken: done
        {
            var word = Ask("Command");
            if (!string.IsNullOrEmpty(word)) Execute(word);
        }
    }

    static void Execute(string word)
    {
        // The prefixes are only dropped here; in Rhino, a leading - asks for the command-line form
        // of a command.
        if (!commands.TryGetValue(word.TrimStart('!', '_', '-'), out var command))
        {
            RhinoApp.WriteLine("Unknown command: " + word);
            return;
        }
        try { command.Run(RhinoDoc.ActiveDoc); }
        catch (Exception ex) { RhinoApp.WriteLine($"{command.EnglishName} failed: {ex}"); }
    }

    /// Shows the prompt and takes the next word: "" is Enter, null is Cancel (_Cancel or the end of input).
    internal static string Ask(string prompt)
    {
        Console.Out.Write(prompt + ": ");
        bool typed = terminal && words.Count == 0;
        var word = Next();
        if (!typed || word == null) Console.Out.WriteLine(word ?? "");
        if (word == null || word.Equals("_Cancel", StringComparison.OrdinalIgnoreCase)) return null;
        return word.Equals("_Enter", StringComparison.OrdinalIgnoreCase) ? "" : word;
    }

    /// A typed _Cancel waiting at the front of the input is taken as the Esc key.
    internal static bool TakeEscape()
    {
        if (words.First == null || !words.First.Value.Equals("_Cancel", StringComparison.OrdinalIgnoreCase)) return false;
        words.RemoveFirst();
        return true;
    }

    static string Next()
    {
        if (words.Count == 0) drained++;
        while (words.Count == 0)
        {
            var line = input?.ReadLine();
            if (line == null) { input = null; return null; }
            var list = Split(line);
            if (list.Count == 0) list.Add("");
            foreach (var w in list) words.AddLast(w);
        }
        var word = words.First.Value;
        words.RemoveFirst();
        return word;
    }

    /// Words are separated by white space; "..." keeps spaces.
    static List<string> Split(string line) =>
        Regex.Matches(line, "\"([^\"]*)\"|\\S+").Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Value).ToList();

    /// A typed name matches without regard to case, after dropping leading !, _ and -.
    internal static bool IsName(string word, string name) =>
        name != null && string.Equals(word.TrimStart('!', '_', '-'), name, StringComparison.OrdinalIgnoreCase);

    internal static bool TryNumber(string word, out double value) =>
        double.TryParse(word, NumberStyles.Float, CultureInfo.InvariantCulture, out value);

    /// A point typed as x,y,z or x,y (z = 0).
    internal static bool TryPoint(string word, out Point3d point)
    {
        point = default;
        var parts = word.Split(',');
        var v = new double[3];
        if (parts.Length is < 2 or > 3) return false;
        for (int i = 0; i < parts.Length; i++)
            if (!TryNumber(parts[i], out v[i])) return false;
        point = new Point3d(v[0], v[1], v[2]);
        return true;
    }
}
