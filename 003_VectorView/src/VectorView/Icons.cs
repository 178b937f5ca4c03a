using Eto.Drawing;

namespace VectorView;

/// <summary>
/// Loads the plug-in icons from embedded PNGs (with light/dark variants).
/// Every icon ships in two sizes and is combined into one multi-resolution icon, so
/// Eto/Rhino automatically picks the sharp size for retina/high-DPI screens.
/// </summary>
internal static class Icons
{
    const string Prefix = "VectorView.Resources.";

    static System.IO.Stream Open(string name) =>
        typeof(Icons).Assembly.GetManifestResourceStream(Prefix + name);

    static bool Dark
    {
        get
        {
            try { return Rhino.Runtime.HostUtils.RunningInDarkMode; }
            catch { return false; }
        }
    }
    static string Variant => Dark ? "_dark" : "";

    public static Image Get(string key, int size = 24)
    {
        try
        {
            var one = key + "_" + size + Variant + ".png";
            var two = key + "_" + (size * 2) + Variant + ".png";
            using (var s = Open(one))
                if (s == null) return null;

            return new Icon(
                new IconFrame(1f, () => Open(one)),
                new IconFrame(2f, () => Open(two)));
        }
        catch { return null; }
    }

    /// <summary>Icon for the docked panel (System.Drawing.Icon).</summary>
    public static System.Drawing.Icon PanelIcon()
    {
        try
        {
            using (var s = Open(PanelIconName))
                return s == null ? null : new System.Drawing.Icon(s);
        }
        catch { return null; }
    }

    static string PanelIconName => "VectorView" + Variant + ".ico";

    /// <summary>Fallback: panel icon as a manifest resource path for Rhino.</summary>
    public static string PanelIconResource => Prefix + PanelIconName;
}
