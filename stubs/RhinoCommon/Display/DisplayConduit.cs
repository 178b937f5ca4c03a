// Stand-in for RhinoCommon's display conduits: a redraw calls every enabled conduit's overrides
// with a pipeline that draws nothing (the host has no screen).
using Rhino.Geometry;
using SD = System.Drawing;

namespace Rhino.Display;

public class DisplayConduit
{
    static readonly List<DisplayConduit> enabled = new();

    public bool Enabled
    {
        set
        {
            enabled.Remove(this);
            if (value) enabled.Add(this);
        }
    }

    protected virtual void CalculateBoundingBox(CalculateBoundingBoxEventArgs e) { }
    protected virtual void PostDrawObjects(DrawEventArgs e) { }
    protected virtual void DrawForeground(DrawEventArgs e) { }

    internal static void DrawAll()
    {
        foreach (var c in enabled.ToList())
        {
            c.CalculateBoundingBox(new CalculateBoundingBoxEventArgs());
            c.PostDrawObjects(new DrawEventArgs());
            c.DrawForeground(new DrawEventArgs());
        }
    }
}

public class DrawEventArgs : EventArgs
{
    public DisplayPipeline Display { get; } = new();
}

/// The host has no view to fit: the boxes go nowhere, as the pipeline draws nothing.
public class CalculateBoundingBoxEventArgs : EventArgs
{
    public void IncludeBoundingBox(BoundingBox box) { }
}

/// Draws nothing.
public class DisplayPipeline
{
    public void DrawMeshShaded(Mesh mesh, DisplayMaterial material) { }
    public void DrawLines(IEnumerable<Line> lines, SD.Color color, int thickness) { }
    public void DrawPolyline(IEnumerable<Point3d> polyline, SD.Color color, int thickness) { }
    public void DrawCurve(Curve curve, SD.Color color, int thickness) { }
    public void DrawPoint(Point3d point, PointStyle style, int radius, SD.Color color) { }
    public void DrawDot(Point3d worldPosition, string text, SD.Color dotColor, SD.Color textColor) { }
}

/// Nothing is drawn, so the material keeps nothing.
public class DisplayMaterial
{
    public DisplayMaterial(SD.Color diffuse) { }
    public DisplayMaterial(SD.Color diffuse, double transparency) { }
}

public enum PointStyle { Triangle = 11 }
