namespace TrussBuilder.RhinoUI
{
    /// <summary>Where the wizard goes after a step: the next step, the previous one, or out (Esc).</summary>
    public enum Nav { Next, Back, Cancel }
}
