// Stand-in for RhinoCommon's RhinoDoc (the model with its tables in memory), UnitSystem and RhinoMath.
using Rhino.DocObjects.Tables;

namespace Rhino;

/// Rhino's numbers, so casts to int give the same values.
public enum UnitSystem { None = 0, Millimeters = 2, Centimeters = 3, Meters = 4, Inches = 8, Feet = 9 }

public static class RhinoMath
{
    static double Meters(UnitSystem u) => u switch
    {
        UnitSystem.Millimeters => 0.001,
        UnitSystem.Centimeters => 0.01,
        UnitSystem.Inches => 0.0254,
        UnitSystem.Feet => 0.3048,
        _ => 1.0,
    };

    /// Factor from one unit to another; 1 when either is None.
    public static double UnitScale(UnitSystem from, UnitSystem to) =>
        from == UnitSystem.None || to == UnitSystem.None ? 1.0 : Meters(from) / Meters(to);

    public static double ToRadians(double degrees) => degrees * Math.PI / 180.0;
}

public class RhinoDoc : IDisposable
{
    static uint serials;

    RhinoDoc(bool withView)
    {
        Objects = new ObjectTable(this);
        Views = new ViewTable(withView);
    }

    /// The host's document.
    public static RhinoDoc ActiveDoc { get; internal set; }

    /// A new model in millimetres with the absolute tolerance 0.001 and one view, as the host starts it.
    internal static RhinoDoc CreateModel() => new(true);

    /// Another model without views (the template is not used).
    public static RhinoDoc CreateHeadless(string templateFileName) => new(false);

    public ObjectTable Objects { get; }
    public LayerTable Layers { get; } = new();
    public ViewTable Views { get; }
    public GroupTable Groups { get; } = new();
    public InstanceDefinitionTable InstanceDefinitions { get; } = new();
    public HatchPatternTable HatchPatterns { get; } = new();
    public DimStyleTable DimStyles { get; } = new();
    public LightTable Lights { get; } = new();
    public double ModelAbsoluteTolerance { get; set; } = 0.001;
    public UnitSystem ModelUnitSystem { get; set; } = UnitSystem.Millimeters;
    public uint RuntimeSerialNumber { get; } = ++serials;

    /// The file of the model; null while it has not been saved.
    public string Path => null;

    /// The undo records by serial number (1, 2, ...): their descriptions.
    readonly List<string> undo = new();

    public uint BeginUndoRecord(string description)
    {
        undo.Add(description);
        return (uint)undo.Count;
    }

    public bool EndUndoRecord(uint undoRecordSerialNumber) => undoRecordSerialNumber >= 1 && undoRecordSerialNumber <= undo.Count;

    /// Writes the plain text stand-in for DWG (the options are not used).
    public bool Export(string filePath, Rhino.Collections.ArchivableDictionary options) =>
        Rhino.FileIO.FileDwg.WriteText(filePath, this, null);

    public void Dispose() { }
}
