/*
 * Loads the BrickBuilder plugin at Rhino startup, registers its dockable panel, and shows a
 * one-time install or update notice keyed on the assembly version. OpenPanel first tries docking
 * beside Layers, then falls back to a plain open; both the notice and the panel command rely on
 * it. Wall settings round-trip through Rhino's plugin settings store under prefixed keys, and
 * saving raises a static event for subscribers. Load-time failures are swallowed, so OnLoad always
 * reports success.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Rhino;
using Rhino.PlugIns;
using Rhino.UI;
using BrickBuilder.Core;

namespace BrickBuilder
{
    public class BrickBuilderPlugin : Rhino.PlugIns.PlugIn
    {
        /// <summary>
        /// The constructor publishes itself as Instance, so other code can reach the loaded
        /// plugin's settings and methods.
        /// </summary>
        public BrickBuilderPlugin() { Instance = this; }
        public static BrickBuilderPlugin Instance { get; private set; }
        public override Rhino.PlugIns.PlugInLoadTime LoadTime => PlugInLoadTime.AtStartup;

        protected override Rhino.PlugIns.LoadReturnCode OnLoad(ref string errorMessage)
        {
            // Each step is caught separately, so a failed panel registration still lets the notice
            // run, and neither can fail the load.
            try { RegisterPanel(); } catch { }
            try { ShowInstallNoticeOnce(); } catch { }
            return Rhino.PlugIns.LoadReturnCode.Success;
        }

        private void RegisterPanel()
        {
            // The icon overload is tried first; if the icon is null or that overload throws,
            // registration falls back to the overload taking the panel's assembly and
            // PanelIconResource.
            var icon = RhinoUI.PanelIcons.PanelIcon();
            if (icon != null)
            {
                try
                {
                    Panels.RegisterPanel(this, typeof(RhinoUI.BrickBuilderPanel),
                        "BrickBuilder", icon, PanelType.System);
                    return;
                }
                catch { }
            }
            Panels.RegisterPanel(this, typeof(RhinoUI.BrickBuilderPanel),
                "BrickBuilder", typeof(RhinoUI.BrickBuilderPanel).Assembly,
                RhinoUI.PanelIcons.PanelIconResource, PanelType.System);
        }

        public static bool OpenPanel()
        {
            var id = RhinoUI.BrickBuilderPanel.PanelId;
            bool ok;
            // Docking as a sibling of Layers is preferred; a false return or an exception falls
            // through to a plain open, and only if that also throws does the method return false.
            try { ok = Panels.OpenPanelAsSibling(id, PanelIds.Layers, true); }
            catch { ok = false; }
            if (!ok)
            {
                try { Panels.OpenPanel(id, true); ok = true; }
                catch { ok = false; }
            }
            return ok;
        }

        // One-time, quiet notice after the .rhp has been (re)installed – shows
        // once per version and never shows again until the next update.
        private void ShowInstallNoticeOnce()
        {
            // ToString(3) keeps major.minor.build, so a change in the revision number alone does
            // not bring the notice back.
            var version = typeof(BrickBuilderPlugin).Assembly.GetName().Version.ToString(3);
            var seen = Settings.GetString("InstalledVersion", "");
            // The version is stored before any message appears, so the notice shows at most once
            // per version even if displaying it fails later.
            if (seen == version) return;
            Settings.SetString("InstalledVersion", version);

            double ageSeconds = 0;
            // Process age separates a load into an already running session (over 60 seconds) from
            // a load during startup; if the start time cannot be read, age stays 0 and the
            // ready-to-use wording is chosen.
            try { ageSeconds = (DateTime.Now - Process.GetCurrentProcess().StartTime).TotalSeconds; }
            catch { ageSeconds = 0; }
            bool rhinoAlreadyRunning = ageSeconds > 60;

            // An empty stored version means no earlier install was recorded, so the text says
            // installed rather than updated.
            string verb = string.IsNullOrEmpty(seen) ? "installed" : "updated";
            var message = rhinoAlreadyRunning
                ? $"BrickBuilder {version} (Stonework by Alex Carter) was {verb} successfully.\n\n" +
                  "Please restart Rhino once to finish the installation.\n\n" +
                  "After the restart: type BrickBuilder, pick the curve of a wall edge and follow the prompts."
                : $"BrickBuilder {version} (Stonework by Alex Carter) was {verb} successfully and is ready to use.\n\n" +
                  "Type BrickBuilder, pick the curve of a wall edge and follow the prompts – height, brick format, joints and bond, with a live preview.";
            RhinoApp.WriteLine(message.Replace("\n\n", " "));

            // The dialog is deferred to the next Idle event instead of showing inside OnLoad; the
            // handler unsubscribes itself first so it runs once, which is why the variable is
            // declared before the lambda that refers to it.
            EventHandler onIdle = null;
            onIdle = (s, e) =>
            {
                RhinoApp.Idle -= onIdle;
                bool opened;
                try { opened = OpenPanel(); } catch { opened = false; }
                // The panel tip is appended only when the panel actually opened.
                Dialogs.ShowMessage(opened
                    ? message + "\n\nThe BrickBuilder panel is docked as a tab next to Layers (brick icon). " +
                      "It starts the tool, keeps your brick, joint and bond settings, shows the last wall and explains every step. " +
                      "Closed it? Type BrickBuilderPanel."
                    : message, "BrickBuilder");
            };
            RhinoApp.Idle += onIdle;
        }

        public static List<string> LastReport;
        /// <summary>
        /// Raised at the end of every SaveSettings call, including one whose writes threw.
        /// </summary>
        public static event Action SettingsChanged;

        // Remember the wall settings in Rhino's plugin settings
        private const string Prefix = "BB_";
        /// <summary>
        /// Starts from WallSettings defaults and uses the keys of ToMap to know what to read; a key
        /// k is looked up as BB_k, and keys never saved are left out, so FromMap sees only stored
        /// values. An exception returns w as it stands.
        /// </summary>
        public WallSettings LoadSettings()
        {
            var w = new WallSettings();
            try
            {
                var keys = w.ToMap().Keys;
                var m = new System.Collections.Generic.Dictionary<string, string>();
                foreach (var k in keys)
                {
                    var v = Settings.GetString(Prefix + k, null);
                    if (v != null) m[k] = v;
                }
                w.FromMap(m);
            }
            catch { }
            return w;
        }

        public void SaveSettings(WallSettings s)
        {
            try
            {
                // Keys use the same BB_ prefix as LoadSettings; a throw partway leaves earlier
                // entries already written.
                foreach (var kv in s.ToMap())
                    Settings.SetString(Prefix + kv.Key, kv.Value);
            }
            catch { }
            try { SettingsChanged?.Invoke(); } catch { }
        }
    }
}
