// Stand-in for RhinoCommon's docked panels: a registered panel is created once when first opened,
// and its load events are raised then. Rhino's own Sun panel exists without content.
using System.Reflection;
using Rhino.PlugIns;

namespace Rhino.UI;

public enum PanelType { System = 1 }

public static class PanelIds
{
    public static Guid Layers => new("3610bf83-047d-4f7f-93fd-163ea305b493");
    public static Guid Sun => new("1012681e-d276-49d3-9cd9-7de92dc2404a");
}

public static class Panels
{
    static readonly Dictionary<Guid, (Type Type, string Caption)> registered = new();
    /// The panels opened so far.
    internal static readonly Dictionary<Guid, Eto.Forms.Panel> Open = new();

    public static void RegisterPanel(PlugIn plugIn, Type type, string caption, System.Drawing.Icon icon, PanelType panelType) =>
        registered[type.GUID] = (type, caption);

    public static void RegisterPanel(PlugIn plugIn, Type type, string caption, Assembly iconAssembly, string iconResourceId, PanelType panelType) =>
        registered[type.GUID] = (type, caption);

    /// The open panel registered with this caption (matched without regard to case), and its caption.
    internal static (Eto.Forms.Panel Panel, string Caption) Find(string caption) => registered
        .Where(r => string.Equals(r.Value.Caption, caption, StringComparison.OrdinalIgnoreCase) && Open.ContainsKey(r.Key))
        .Select(r => (Open[r.Key], r.Value.Caption)).FirstOrDefault();

    /// The host docks nothing: the panel opens as by OpenPanel.
    public static bool OpenPanelAsSibling(Guid panelId, Guid siblingPanelId, bool makeSelectedPanel) => Show(panelId);

    public static void OpenPanel(Guid panelId, bool makeSelectedPanel) => Show(panelId);

    static bool Show(Guid id)
    {
        if (id == PanelIds.Sun)
        {
            RhinoApp.WriteLine("Sun panel shown.");
            return true;
        }
        if (!registered.TryGetValue(id, out var p)) return false;
        if (Open.ContainsKey(id)) return true;
        var panel = (Eto.Forms.Panel)Activator.CreateInstance(p.Type);
        Open[id] = panel;
        panel.TriggerLoad();
        RhinoApp.WriteLine(p.Caption + " panel shown.");
        return true;
    }
}
