// Stand-in for RhinoCommon's DWG export: writes a plain text file, one object a line
// (type, layer, points), that says at its top that it stands in for a DWG file.
using System.Globalization;
using System.Text;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Rhino.FileIO;

public class FileDwgWriteOptions
{
    public enum AutocadVersion { Acad2018, Acad2013, Acad2010, Acad2007, Acad2004, Acad2000 }
    public enum ExportPolylineMode { LWPolyline = 1 }
    public enum ExportLineMode { Polyline = 1 }
    public enum FlattenMode { No }
    public enum ColorMethodType { ACIByLayer = 1 }

    public AutocadVersion Version { get; set; }
    public bool UseLWPolylines { get; set; }
    public ExportPolylineMode ExportPolylinesAs { get; set; }
    public ExportLineMode ExportLinesAs { get; set; }
    public FlattenMode Flatten { get; set; }
    public ColorMethodType ColorMethod { get; set; }
    public bool Simplify { get; set; }

    /// <summary>
    /// Empty here; RhinoCommon's dictionary holds the options.
    /// </summary>
    public Rhino.Collections.ArchivableDictionary ToDictionary() => new();
}

public static class FileDwg
{
    /// <summary>
    /// Of the options only Version is read, into the header line; RhinoCommon writes a real DWG
    /// shaped by all of them.
    /// </summary>
    public static bool Write(string path, RhinoDoc doc, FileDwgWriteOptions options) => WriteText(path, doc, options?.Version.ToString());

    internal static bool WriteText(string path, RhinoDoc doc, string version)
    {
        var inv = CultureInfo.InvariantCulture;
        var text = new StringBuilder();
        text.AppendLine($"# Plain text stand-in for a DWG file{(version != null ? " (" + version + ")" : "")}: one object a line - type, layer, points x,y,z (loops split by |).");
        foreach (var o in doc.Objects.All)
        {
            List<List<Point3d>> loops = o is InstanceObject i ? [[i.InstanceXform.Apply(Point3d.Origin)]]
                : o.Geometry switch
                {
                    Curve c => [c.Facet()],
                    Hatch h => h.Loops.Select(l => l.Facet()).ToList(),
                    TextEntity t => [[t.Plane.Origin]],
                    TextDot d => [[d.Point]],
                    var g => [[g.GetBoundingBox(true).Min, g.GetBoundingBox(true).Max]],
                };
            text.Append(o.ObjectType).Append('\t').Append(doc.Layers[o.Attributes.LayerIndex]?.FullPath).Append('\t');
            text.AppendLine(string.Join(" | ", loops.Select(l => string.Join(" ", l.Select(p =>
                string.Format(inv, "{0:0.######},{1:0.######},{2:0.######}", p.X, p.Y, p.Z))))));
        }
        File.WriteAllText(path, text.ToString());
        return true;
    }
}
