namespace TrussBuilder.RhinoUI
{
    /// <summary>How a status line of the panel is coloured: plain, green (fine) or orange (look at it).</summary>
    public enum Tone { Neutral, Ok, Warn }
}
