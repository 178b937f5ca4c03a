// Stand-in for RhinoCommon's ObjectAttributes (layer, colour sources, name, user text) and the
// settings that filter the object table.
namespace Rhino.DocObjects;

// Rhino's numbers; 0 is "from layer", the default.
public enum ObjectColorSource { ColorFromObject = 1, ColorFromParent = 3 }
/// <summary>
/// These two enums hold only the parent value (3) here; Rhino's also name the layer and object
/// sources.
/// </summary>
public enum ObjectMaterialSource { MaterialFromParent = 3 }
public enum ObjectPlotColorSource { PlotColorFromParent = 3 }

public class ObjectAttributes
{
    Dictionary<string, string> userText = new();

    public int LayerIndex { get; set; }
    public ObjectColorSource ColorSource { get; set; }
    public ObjectMaterialSource MaterialSource { get; set; }
    public ObjectPlotColorSource PlotColorSource { get; set; }
    public System.Drawing.Color ObjectColor { get; set; } = System.Drawing.Color.Black;
    public string Name { get; set; }
    public int DisplayOrder { get; set; }

    public bool SetUserString(string key, string value)
    {
        if (string.IsNullOrEmpty(key)) return false;
        if (value == null) userText.Remove(key); else userText[key] = value;
        return true;
    }

    public string GetUserString(string key) => userText.TryGetValue(key, out var v) ? v : null;

    /// The document keeps its own copy, as Rhino does.
    internal ObjectAttributes Copy()
    {
        var a = (ObjectAttributes)MemberwiseClone();
        a.userText = new Dictionary<string, string>(userText);
        return a;
    }
}

public class ObjectEnumeratorSettings
{
    public bool VisibleFilter { get; set; }
    public bool HiddenObjects { get; set; }
    public bool LockedObjects { get; set; }
    public bool NormalObjects { get; set; }
    public bool ReferenceObjects { get; set; }
    public bool IncludeLights { get; set; }
    public bool IncludeGrips { get; set; }
    public ObjectType ObjectTypeFilter { get; set; }
}
