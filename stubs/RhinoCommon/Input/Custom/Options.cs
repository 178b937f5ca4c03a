// Stand-in for RhinoCommon's command-line option values and the option a prompt returned.
namespace Rhino.Input.Custom;

public class OptionToggle
{
    internal readonly string Off, On;
    public OptionToggle(bool initialValue, Rhino.UI.LocalizeStringPair offValue, Rhino.UI.LocalizeStringPair onValue)
        : this(initialValue, offValue.Local, onValue.Local) { }
    public OptionToggle(bool initialValue, string offValue, string onValue)
    {
        CurrentValue = initialValue;
        Off = offValue;
        On = onValue;
    }
    /// <summary>
    /// Only the host can set the value here; in RhinoCommon, OptionToggle, OptionDouble and
    /// OptionInteger all have a public setter for CurrentValue.
    /// </summary>
    public bool CurrentValue { get; internal set; }
}

public class OptionDouble
{
    internal readonly double Lower, Upper;
    public OptionDouble(double initialValue, double lowerLimit, double upperLimit)
    {
        CurrentValue = initialValue;
        Lower = lowerLimit;
        Upper = upperLimit;
    }
    public double CurrentValue { get; internal set; }
}

public class OptionInteger
{
    internal readonly int Lower, Upper;
    public OptionInteger(int initialValue, int lowerLimit, int upperLimit)
    {
        CurrentValue = initialValue;
        Lower = lowerLimit;
        Upper = upperLimit;
    }
    public int CurrentValue { get; internal set; }
}

public class CommandLineOption
{
    internal CommandLineOption(int index, int currentListOptionIndex)
    {
        Index = index;
        CurrentListOptionIndex = currentListOptionIndex;
    }

    public int Index { get; }
    public int CurrentListOptionIndex { get; }

    /// Letters, digits and underscores, starting with a letter.
    public static bool IsValidOptionName(string optionName) =>
        !string.IsNullOrEmpty(optionName) && char.IsAsciiLetter(optionName[0]) && optionName.All(c => char.IsAsciiLetterOrDigit(c) || c == '_');

    /// Letters, digits and underscores.
    public static bool IsValidOptionValueName(string optionValue) =>
        !string.IsNullOrEmpty(optionValue) && optionValue.All(c => char.IsAsciiLetterOrDigit(c) || c == '_');
}

public enum GeometryAttributeFilter { ClosedCurve = 2 }
