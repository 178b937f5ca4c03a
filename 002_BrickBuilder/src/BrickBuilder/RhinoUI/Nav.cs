namespace BrickBuilder.RhinoUI
{
    /// <summary>What a wizard step asks for next.</summary>
    public enum Nav { Next, Back, Cancel }
}
