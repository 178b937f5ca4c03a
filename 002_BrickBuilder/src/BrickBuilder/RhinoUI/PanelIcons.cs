/*
 * Loads icons embedded in the assembly under the "BrickBuilder.Resources." prefix, choosing
 * "_dark" file names when Rhino runs in dark mode. Every public method returns null instead of
 * throwing when a resource is missing or cannot be read.
 */
using Eto.Drawing;
using Rhino;
using System.IO;
using System.Reflection;

namespace BrickBuilder.RhinoUI
{
    /// <summary>Load icons (light and dark variants, 1x and 2x) from the embedded resources.</summary>
    internal static class PanelIcons
    {
        const string Prefix = "BrickBuilder.Resources.";

        /// <summary>
        /// GetManifestResourceStream returns null for an unknown name, and callers check for that
        /// null.
        /// </summary>
        static Stream Open(string name) => typeof(PanelIcons).Assembly.GetManifestResourceStream(Prefix + name);

        /// <summary>
        /// If the dark-mode query throws, the light variant is used.
        /// </summary>
        static bool Dark { get { try { return Rhino.Runtime.HostUtils.RunningInDarkMode; } catch { return false; } } }
        static string Variant => Dark ? "_dark" : "";

        public static Image Get(string key, int size = 24)
        {
            try
            {
                // File names combine key, pixel size and variant; for example key "wall" at size
                // 24 in dark mode gives "wall_24_dark.png" and "wall_48_dark.png".
                string n1 = key + "_" + size + Variant + ".png", n2 = key + "_" + size * 2 + Variant + ".png";
                using (var probe = Open(n1))
                {
                    // Only the 1x image is checked for existence. The 2x image is opened lazily by
                    // its frame factory, only when that scale is needed.
                    if (probe == null) return null;
                }
                return new Icon(
                    new IconFrame(1, () => Open(n1)),
                    new IconFrame(2, () => Open(n2)));
            }
            catch { return null; }
        }

        public static System.Drawing.Icon PanelIcon()
        {
            try
            {
                // The stream is disposed once the icon has been constructed from it; a missing
                // .ico gives null.
                using (var s = Open(PanelIconName)) return s == null ? null : new System.Drawing.Icon(s);
            }
            catch { return null; }
        }

        static string PanelIconName => "BrickBuilder" + Variant + ".ico";
        public static string PanelIconResource => Prefix + PanelIconName;
    }
}
