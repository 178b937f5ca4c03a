/*
 * Registers three Rhino commands and the plug-in that owns the TrussBuilder panel. Two commands
 * reset Loc.German and run the wizard, one for a plane truss and one with StructureKind.Space. The
 * third only opens the panel. The plug-in loads at startup to register the panel and show a notice
 * once per version. Its static Last fields carry the newest result to the panel, and LastStamp
 * tells the panel it changed. Truss settings are stored as prefixed string keys in the plug-in
 * settings.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Rhino;
using Rhino.Commands;
using Rhino.PlugIns;
using Rhino.UI;
using TrussBuilder.Core;

namespace TrussBuilder
{
    [System.Runtime.InteropServices.Guid("ec754174-ab61-434e-9e44-00988214fb3a")]
    public class TrussBuilderCommand : Command
    {
        /// <summary>
        /// Name typed at the Rhino command prompt.
        /// </summary>
        public override string EnglishName { get { return "TrussBuilder"; } }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // Resets the language flag before each run, so the wizard's Loc.T texts follow the
            // English setting.
            Loc.German = false;
            return new RhinoUI.Wizard(doc).Run();
        }
    }

    [System.Runtime.InteropServices.Guid("629795e5-31ce-424a-b960-95ca8ae62014")]
    public class TrussBuilderSpaceFrameCommand : Command
    {
        public override string EnglishName { get { return "TrussBuilderSpaceFrame"; } }
        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            Loc.German = false;
            return new RhinoUI.Wizard(doc, StructureKind.Space).Run();
        }
    }

    [System.Runtime.InteropServices.Guid("3b8f2d51-6c0e-4a7b-9d14-5e2f8a6c1b07")]
    public class TrussBuilderPanelCommand : Command
    {
        public override string EnglishName { get { return "TrussBuilderPanel"; } }
        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // Success only when OpenPanel reports the panel open; otherwise a command-line message
            // and Failure.
            if (TrussBuilderPlugin.OpenPanel()) return Result.Success;
            RhinoApp.WriteLine("The TrussBuilder panel could not be opened.");
            return Result.Failure;
        }
    }

    public class TrussBuilderPlugin : PlugIn
    {
        public TrussBuilderPlugin()
        {
            // Set on construction so static code such as the commands can reach the plug-in
            // object.
            Instance = this;
        }
        public static TrussBuilderPlugin Instance { get; private set; }

        // Last result of either command – the panel shows it.
        public static List<string> LastReport;
        public static DesignResult LastResult;
        public static List<Guid> LastIds = new List<Guid>();
        public static uint LastDocSerial;
        public static DateTime LastTime;
        public static int LastStamp;

        // Stores the result for the panel; the stamp marks that it changed.
        internal static void SetLastResult(DesignResult r, List<string> report, List<Guid> ids, RhinoDoc doc)
        {
            LastResult = r;
            LastReport = report;
            // A null id list becomes empty, so readers can enumerate LastIds without a null check.
            LastIds = ids ?? new List<Guid>();
            // Records which open document the ids belong to; 0 when no document is given.
            LastDocSerial = doc != null ? doc.RuntimeSerialNumber : 0;
            LastTime = DateTime.Now;
            // Each store bumps the stamp; a reader that compares it with its last seen value can
            // tell a new result arrived.
            LastStamp++;
        }

        /// <summary>
        /// Loading at startup runs OnLoad before any command, so the panel exists from the start.
        /// </summary>
        public override PlugInLoadTime LoadTime { get { return PlugInLoadTime.AtStartup; } }

        protected override LoadReturnCode OnLoad(ref string errorMessage)
        {
            Loc.German = false;
            // Each step is isolated so a failure in panel registration or the notice never stops
            // the plug-in from loading.
            try { RegisterPanel(); } catch { }
            try { ShowInstallNoticeOnce(); } catch { }
            return LoadReturnCode.Success;
        }

        /// <summary>
        /// Prefix keeps truss setting keys apart from other entries such as InstalledVersion.
        /// </summary>
        private const string Prefix = "TB_";

        // Registers the panel that hosts both tools; falls back to the
        // embedded icon resource when the icon cannot be used.
        private void RegisterPanel()
        {
            // First tries the icon object; if it is null or registration throws, the panel is
            // registered with the embedded resource instead.
            Icon icon = RhinoUI.PanelIcons.PanelIcon();
            if (icon != null)
            {
                try
                {
                    Panels.RegisterPanel(this, typeof(RhinoUI.TrussBuilderPanel),
                        "TrussBuilder", icon, PanelType.System);
                    return;
                }
                catch { }
            }
            Panels.RegisterPanel(this, typeof(RhinoUI.TrussBuilderPanel),
                "TrussBuilder", typeof(RhinoUI.TrussBuilderPanel).Assembly,
                RhinoUI.PanelIcons.PanelIconResource, PanelType.System);
        }

        // Opens the panel next to the Layers tab, fallback: the Panels tab.
        public static bool OpenPanel()
        {
            Guid id = RhinoUI.TrussBuilderPanel.PanelId;
            bool ok = false;
            // On false or an exception, it opens the panel on its own; ok stays false only if that
            // also throws.
            try { ok = Panels.OpenPanelAsSibling(id, PanelIds.Layers, true); }
            catch { ok = false; }
            if (!ok)
            {
                try { Panels.OpenPanel(id, true); ok = true; }
                catch { ok = false; }
            }
            return ok;
        }

        // One notice per installed version; asks for a restart when Rhino
        // had already been running for a while, then shows the panel.
        private void ShowInstallNoticeOnce()
        {
            // Three fields (major.minor.build), so a change in the revision number alone shows no
            // notice.
            string current = typeof(TrussBuilderPlugin).Assembly.GetName().Version.ToString(3);
            string last = Settings.GetString("InstalledVersion", "");
            if (last == current) return;
            // Stored before anything is shown, so even if the message fails it does not repeat for
            // this version.
            Settings.SetString("InstalledVersion", current);
            double upTime = 0;
            // Process uptime in seconds; if it cannot be read it stays 0, and no restart is
            // requested.
            try { upTime = (DateTime.Now - System.Diagnostics.Process.GetCurrentProcess().StartTime).TotalSeconds; }
            catch { upTime = 0; }
            // E.g. 45 s after start, the ready message is used; 90 s after start, the restart
            // message.
            bool restart = upTime > 60;
            // An empty stored version means first install; otherwise an update.
            string verb = string.IsNullOrEmpty(last) ? "installed" : "updated";
            string message = restart
                ? "TrussBuilder " + current + " (Keystone) was " + verb + " successfully.\n\n" +
                  "Please restart Rhino once to finish the installation.\n\n" +
                  "After the restart: type TrussBuilder (truss along a curve) or TrussBuilderSpaceFrame."
                : "TrussBuilder " + current + " (Keystone) was " + verb + " successfully and is ready to use.\n\n" +
                  "Type TrussBuilder (truss along a curve) or TrussBuilderSpaceFrame (space frame over a rectangle).";
            // The command line gets a single-line form with paragraph breaks replaced by spaces.
            RhinoApp.WriteLine(message.Replace("\n\n", " "));
            // Declared as null first so the anonymous handler can unsubscribe itself and run only
            // on the first Idle event after loading.
            EventHandler onIdle = null;
            onIdle = delegate
            {
                RhinoApp.Idle -= onIdle;
                bool opened = false;
                try { opened = OpenPanel(); } catch { opened = false; }
                // The panel hint is added only when the panel actually opened.
                Rhino.UI.Dialogs.ShowMessage(
                    opened
                        ? message + "\n\nThe TrussBuilder panel is docked as a tab next to Layers (truss icon). It starts both tools, shows the last result and explains every step. Closed it? Type TrussBuilderPanel."
                        : message,
                    "TrussBuilder");
            };
            RhinoApp.Idle += onIdle;
        }

        public TrussSettings LoadSettings()
        {
            // Starts from defaults; only keys that ToMap produces are read, and absent keys keep
            // their default values.
            TrussSettings s = new TrussSettings();
            try
            {
                Dictionary<string, string> map = new Dictionary<string, string>();
                foreach (string key in s.ToMap().Keys)
                {
                    string v = Settings.GetString(Prefix + key, null);
                    if (v != null) map[key] = v;
                }
                s.FromMap(map);
            }
            catch { }
            return s;
        }

        public void SaveSettings(TrussSettings s)
        {
            try
            {
                // Writes every pair from ToMap under the prefix; errors are swallowed and nothing
                // is reported.
                foreach (KeyValuePair<string, string> kv in s.ToMap())
                    Settings.SetString(Prefix + kv.Key, kv.Value);
            }
            catch { }
        }
    }
}
