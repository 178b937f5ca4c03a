/*
 * Collects readable status about the active Rhino viewport and the document's sun, for a settings
 * panel or the command line, and can open Rhino's Sun panel. Read checks the view and the sun in
 * separate try blocks, so a failure in one still lets the other report. Read and CommandLine both
 * treat a sun altitude of 0.5 degrees or less as no usable sun. Both take their compass and shadow
 * wording from SunText.
 */
namespace VectorView;

using System;
using System.Globalization;

/// Reads the sun and checks the active viewport for the settings panel, and provides
/// the command-line status message. VectorView follows the Rhino sun panel, nothing
/// is hardcoded here.
internal static class SunInfo
{
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    public static PanelStatus Read()
    {
        var st = new PanelStatus();
        var doc = Rhino.RhinoDoc.ActiveDoc;
        // Without a document nothing can be checked, so every text gets a placeholder and the
        // method returns early.
        if (doc == null) { st.View = "no document open"; st.Sun = st.Shadows = "–"; return st; }
        try
        {
            var vp = doc.Views.ActiveView?.ActiveViewport;
            if (vp == null) st.View = "no active view";
            else if (!vp.IsParallelProjection)
                st.View = "\"" + vp.Name + "\" is a perspective view – switch to an isometric (parallel) view";
            else
            {
                var d = vp.CameraDirection;
                // A true-length factor of exactly 1.0 is taken to mean the camera direction is not
                // an exact isometric one. Any other factor counts as isometric.
                var isIso = Core.Scale.TrueLengthFactor(new Core.V3(d.X, d.Y, d.Z)) != 1.0;
                // Any parallel view is accepted, isometric or not; only the message differs.
                st.ViewOk = true;
                st.View = isIso
                    ? "\"" + vp.Name + "\" – isometric, ready"
                    : "\"" + vp.Name + "\" – parallel, but not an exact isometric view (no true length)";
            }
        }
        catch { st.View = "–"; }
        try
        {
            var sun = doc.Lights.Sun;
            double alt = sun.Altitude, az = sun.Azimuth;
            // Under manual sun control that phrase replaces the date. Otherwise the local time is
            // formatted with the invariant culture, so month names do not follow the user's
            // locale.
            var when = sun.ManualControl ? "set manually" :
                       sun.GetDateTime(DateTimeKind.Local).ToString("d MMM yyyy, HH:mm", Inv);
            st.Sun = $"from the {SunText.Compass(az)} ({az.ToString("0", Inv)}°), {alt.ToString("0", Inv)}° high – {when}";
            if (!sun.Enabled)
                st.Sun += " (sun light is off for rendering – VectorView uses it anyway)";
            // At or below 0.5 degrees the sun counts as under the horizon, the same threshold
            // CommandLine uses.
            st.SunOk = alt > 0.5;
            st.Shadows = SunText.Shadows(az, alt);
        }
        catch { st.Sun = "could not be read"; st.Shadows = "–"; }
        return st;
    }

    /// <summary>
    /// Returns null when the sun cannot be read, so callers must check before printing.
    /// </summary>
    public static string CommandLine(Rhino.RhinoDoc doc)
    {
        try
        {
            var sun = doc.Lights.Sun;
            double alt = sun.Altitude, az = sun.Azimuth;
            if (alt <= 0.5)
                return "VectorView: the sun is below the horizon – no shadows. Change the time or position in the Sun panel.";
            return $"VectorView: sun from the {SunText.Compass(az)} ({az.ToString("0", Inv)}°), {alt.ToString("0", Inv)}° high – " +
                   $"shadows {SunText.Shadows(az, alt)}. The Sun panel sets the shadows: change it and run again for different ones.";
        }
        catch { return null; }
    }

    public static void OpenSunPanel()
    {
        // If opening the panel by its id throws, it falls back to running the Sun command without
        // echo.
        try { Rhino.UI.Panels.OpenPanel(Rhino.UI.PanelIds.Sun, true); }
        catch { Rhino.RhinoApp.RunScript("!_Sun", echo: false); }
    }
}
