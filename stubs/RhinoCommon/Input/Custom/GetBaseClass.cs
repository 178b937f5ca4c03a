// Stand-in for RhinoCommon's typed prompts: each shows its text and options as Rhino's command
// line does and takes the next typed word (see RhinoHost): an option's name (a toggle flips, a number
// or list option takes the next word as its value), a number, an object's name or id; Enter gives
// the default number or Enter (Cancel when nothing may be accepted); _Cancel or the end of input Cancel.
using System.Globalization;
using Rhino.DocObjects;
using Rhino.UI;

namespace Rhino.Input.Custom;

public abstract class GetBaseClass
{
    sealed class Opt
    {
        public string English, Local;
        public OptionToggle Toggle;
        public OptionDouble Double;
        public OptionInteger Integer;
        public string ValuePrompt;
        public string[] List;
        public int ListIndex;

        public string Shown =>
            Toggle != null ? Local + "=" + (Toggle.CurrentValue ? Toggle.On : Toggle.Off)
            : Double != null ? Local + "=" + Double.CurrentValue.ToString("0.###", CultureInfo.InvariantCulture)
            : Integer != null ? Local + "=" + Integer.CurrentValue.ToString(CultureInfo.InvariantCulture)
            : List != null ? Local + "=" + List[ListIndex]
            : Local;
    }

    string prompt = "";
    bool acceptNothing;
    readonly List<Opt> options = new();
    CommandLineOption option;
    private protected double? defaultNumber;
    private protected double number;

    public void SetCommandPrompt(string prompt) => this.prompt = prompt;
    public void AcceptNothing(bool enable) => acceptNothing = enable;
    public void ClearCommandOptions() => options.Clear();
    public CommandLineOption Option() => option;
    public int OptionIndex() => option?.Index ?? -1;
    public void SetDefaultNumber(double defaultNumber) => this.defaultNumber = defaultNumber;
    public double Number() => number;

    int Add(Opt o)
    {
        options.Add(o);
        return options.Count;
    }

    public int AddOption(LocalizeStringPair optionName) => Add(new Opt { English = optionName.English, Local = optionName.Local });
    public int AddOption(string englishOption) => Add(new Opt { English = englishOption, Local = englishOption });

    public int AddOptionToggle(LocalizeStringPair optionName, ref OptionToggle toggleValue) =>
        Add(new Opt { English = optionName.English, Local = optionName.Local, Toggle = toggleValue });
    public int AddOptionToggle(string englishName, ref OptionToggle toggleValue) =>
        Add(new Opt { English = englishName, Local = englishName, Toggle = toggleValue });

    public int AddOptionDouble(LocalizeStringPair optionName, ref OptionDouble numberValue, string prompt) =>
        Add(new Opt { English = optionName.English, Local = optionName.Local, Double = numberValue, ValuePrompt = prompt });
    public int AddOptionInteger(LocalizeStringPair optionName, ref OptionInteger intValue, string prompt) =>
        Add(new Opt { English = optionName.English, Local = optionName.Local, Integer = intValue, ValuePrompt = prompt });

    public int AddOptionList(LocalizeStringPair optionName, IEnumerable<string> listValues, int listCurrentIndex) =>
        Add(new Opt { English = optionName.English, Local = optionName.Local, List = listValues.ToArray(), ListIndex = listCurrentIndex });
    public int AddOptionList(LocalizeStringPair optionName, IEnumerable<LocalizeStringPair> listValues, int listCurrentIndex) =>
        Add(new Opt { English = optionName.English, Local = optionName.Local, List = listValues.Select(v => v.Local).ToArray(), ListIndex = listCurrentIndex });

    /// Asks until a word is taken. <paramref name="take"/> gets each word that is no option and
    /// returns the result, or null (having said why) to ask again.
    private protected GetResult Ask(Func<string, GetResult?> take)
    {
        while (true)
        {
            string shown = prompt
                + (defaultNumber is double d ? " <" + d.ToString("0.###", CultureInfo.InvariantCulture) + ">" : "")
                + (options.Count > 0 ? " ( " + string.Join("  ", options.Select(o => o.Shown)) + " )" : "");
            var word = RhinoHost.Ask(shown);
            if (word == null) return GetResult.Cancel;
            if (word.Length == 0)
            {
                if (defaultNumber is double n) { number = n; return GetResult.Number; }
                return acceptNothing ? GetResult.Enter : GetResult.Cancel;
            }
            int i = options.FindIndex(o => RhinoHost.IsName(word, o.English) || RhinoHost.IsName(word, o.Local));
            if (i < 0)
            {
                var r = take(word);
                if (r != null) return r.Value;
                continue;
            }
            var opt = options[i];
            if (opt.Toggle != null) opt.Toggle.CurrentValue = !opt.Toggle.CurrentValue;
            else if (opt.Double != null || opt.Integer != null || opt.List != null)
            {
                var value = RhinoHost.Ask(opt.List != null ? opt.Local + " ( " + string.Join("  ", opt.List) + " )" : opt.ValuePrompt ?? opt.Local);
                if (value == null) return GetResult.Cancel;
                if (!SetValue(opt, value)) continue;
            }
            option = new CommandLineOption(i + 1, opt.ListIndex);
            return GetResult.Option;
        }
    }

    static bool SetValue(Opt opt, string value)
    {
        if (value.Length == 0) return false;
        if (opt.List != null)
        {
            int k = Array.FindIndex(opt.List, v => RhinoHost.IsName(value, v));
            if (k < 0) { RhinoApp.WriteLine("Unknown command: " + value); return false; }
            opt.ListIndex = k;
            return true;
        }
        if (!RhinoHost.TryNumber(value, out double x)) { RhinoApp.WriteLine("Unknown command: " + value); return false; }
        if (opt.Double != null)
        {
            if (!InRange(x, opt.Double.Lower, opt.Double.Upper)) return false;
            opt.Double.CurrentValue = x;
        }
        else
        {
            if (x != Math.Floor(x)) { RhinoApp.WriteLine("An integer is required."); return false; }
            if (!InRange(x, opt.Integer.Lower, opt.Integer.Upper)) return false;
            opt.Integer.CurrentValue = (int)x;
        }
        return true;
    }

    static bool InRange(double x, double lower, double upper)
    {
        if (x >= lower && x <= upper) return true;
        RhinoApp.WriteLine(string.Format(CultureInfo.InvariantCulture, "Value must be between {0} and {1}.", lower, upper));
        return false;
    }

    /// A number within the limits set, else null after saying why.
    private protected static GetResult? Limited(double x, double? lower, bool lowerStrict, double? upper, bool upperStrict)
    {
        if (lower is double lo && (lowerStrict ? x <= lo : x < lo))
            RhinoApp.WriteLine(string.Format(CultureInfo.InvariantCulture, "Number must be {0} {1}.", lowerStrict ? "greater than" : "at least", lo));
        else if (upper is double hi && (upperStrict ? x >= hi : x > hi))
            RhinoApp.WriteLine(string.Format(CultureInfo.InvariantCulture, "Number must be {0} {1}.", upperStrict ? "less than" : "at most", hi));
        else return GetResult.Number;
        return null;
    }
}

public class GetNumber : GetBaseClass
{
    double? lower, upper;
    bool lowerStrict, upperStrict;

    public void SetLowerLimit(double lowerLimit, bool strictlyGreaterThan) { lower = lowerLimit; lowerStrict = strictlyGreaterThan; }
    public void SetUpperLimit(double upperLimit, bool strictlyLessThan) { upper = upperLimit; upperStrict = strictlyLessThan; }

    public GetResult Get() => Ask(word =>
    {
        if (!RhinoHost.TryNumber(word, out double x)) { RhinoApp.WriteLine("Unknown command: " + word); return null; }
        var r = Limited(x, lower, lowerStrict, upper, upperStrict);
        if (r != null) number = x;
        return r;
    });
}

public class GetInteger : GetBaseClass
{
    int? lower, upper;
    bool lowerStrict, upperStrict;

    public void SetLowerLimit(int lowerLimit, bool strictlyGreaterThan) { lower = lowerLimit; lowerStrict = strictlyGreaterThan; }
    public void SetUpperLimit(int upperLimit, bool strictlyLessThan) { upper = upperLimit; upperStrict = strictlyLessThan; }
    public new int Number() => (int)number;

    public GetResult Get() => Ask(word =>
    {
        if (!int.TryParse(word, NumberStyles.Integer, CultureInfo.InvariantCulture, out int x))
        {
            RhinoApp.WriteLine(RhinoHost.TryNumber(word, out _) ? "An integer is required." : "Unknown command: " + word);
            return null;
        }
        var r = Limited(x, lower, lowerStrict, upper, upperStrict);
        if (r != null) number = x;
        return r;
    });
}

public class GetOption : GetBaseClass
{
    public GetResult Get() => Ask(word => { RhinoApp.WriteLine("Unknown command: " + word); return null; });
}

/// Picks one object of the active document, typed by its name or id; selected objects are taken
/// first when pre-selection is enabled.
public class GetObject : GetBaseClass
{
    bool preSelect, ignoreUnacceptable;
    bool closedCurvesOnly;
    ObjRef picked;

    /// Objects picked at the prompt (not pre-selected): Rhino unselects them when the command ends.
    internal static readonly List<RhinoObject> PostSelected = new();

    public ObjectType GeometryFilter { get; set; }
    /// <summary>
    /// Only a value equal to ClosedCurve filters anything in this stub. Every other value,
    /// including ClosedCurve combined with other flags, turns attribute filtering off, unlike
    /// Rhino, which honours each flag that is set.
    /// </summary>
    public GeometryAttributeFilter GeometryAttributeFilter { set => closedCurvesOnly = value == GeometryAttributeFilter.ClosedCurve; }
    /// <summary>
    /// This stub stores the value but never reads it, unlike Rhino, where it lets the prompt pick
    /// parts of objects such as faces or edges.
    /// </summary>
    public bool SubObjectSelect { get; set; }
    public bool DeselectAllBeforePostSelect { get; set; } = true;

    public void EnablePreSelect(bool enable, bool ignoreUnacceptablePreselectedObjects)
    {
        preSelect = enable;
        ignoreUnacceptable = ignoreUnacceptablePreselectedObjects;
    }

    public ObjRef Object(int index) => index == 0 ? picked : null;

    bool Fits(RhinoObject o) =>
        (GeometryFilter == 0 || (o.ObjectType & GeometryFilter) != 0)
        && (!closedCurvesOnly || o.Geometry is Rhino.Geometry.Curve { IsClosed: true });

    public GetResult Get()
    {
        var doc = RhinoDoc.ActiveDoc;
        if (preSelect)
        {
            var selected = doc.Objects.All.Where(o => o.IsSelected).ToList();
            var fit = selected.FirstOrDefault(Fits);
            if (fit != null && (ignoreUnacceptable || selected.All(Fits)))
            {
                picked = new ObjRef(fit);
                return GetResult.Object;
            }
        }
        if (DeselectAllBeforePostSelect) doc.Objects.UnselectAll();
        return Ask(word =>
        {
            var named = doc.Objects.Find(word).ToList();
            var fit = named.FirstOrDefault(Fits);
            if (fit == null)
            {
                RhinoApp.WriteLine(named.Count == 0 ? "Unknown command: " + word : $"\"{word}\" is not an object this prompt takes.");
                return null;
            }
            fit.IsSelected = true;
            PostSelected.Add(fit);
            picked = new ObjRef(fit);
            return GetResult.Object;
        });
    }
}
