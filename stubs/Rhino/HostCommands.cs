// Stands in for Rhino's own commands, only to make input and to look at results:
// Polyline, Arc, Box, Sun, View, List, Panel, Exit (syntax in shared/DESIGN.md and the README).
using System.Globalization;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace RhinoConsole;

static class Typed
{
    /// The object's name, then its points; adds the curve under that name on the current layer.
    public static Result AddNamed(RhinoDoc doc, Func<Func<string, Point3d?>, Curve> make)
    {
        // Unlike Rhino's own Polyline and Arc commands, which take no name, these ask for the
        // object's name before any point.
        var name = RhinoHost.Ask("Name");
        if (string.IsNullOrEmpty(name)) return Result.Cancel;
        bool cancelled = false;
        var curve = make(prompt =>
        {
            var r = RhinoGet.Point(prompt, out var p);
            cancelled |= r == Result.Cancel;
            return r == Result.Success ? p : null;
        });
        if (cancelled) return Result.Cancel;
        if (curve == null) return Result.Nothing;
        return Add(doc, curve, name);
    }

    public static Result Add(RhinoDoc doc, GeometryBase geometry, string name)
    {
        var attributes = new ObjectAttributes { LayerIndex = doc.Layers.CurrentLayerIndex, Name = name };
        RhinoApp.WriteLine($"Added {name}: {doc.Objects.Add(geometry, attributes)}");
        return Result.Success;
    }

    public static string F(double x) => x.ToString("0.###", CultureInfo.InvariantCulture);
    public static string F(Point3d p) => F(p.X) + "," + F(p.Y) + "," + F(p.Z);
}

/// Polyline name p1 p2 ... Enter – closed when the last point equals the first.
class PolylineCommand : Command
{
    public override string EnglishName => "Polyline";
    protected override Result RunCommand(RhinoDoc doc, RunMode mode) => Typed.AddNamed(doc, point =>
    {
        var points = new List<Point3d>();
        while (point(points.Count == 0 ? "Start of polyline" : "Next point of polyline. Press Enter when done") is Point3d p)
            points.Add(p);
        return points.Count < 2 ? null : new PolylineCurve(points);
    });
}

/// Arc name start mid end
class ArcCommand : Command
{
    public override string EnglishName => "Arc";
    /// <summary>
    /// Rhino's Arc starts from the centre by default; this one always takes a start, a point on the
    /// arc and an end, as Rhino's 3Point option does.
    /// </summary>
    protected override Result RunCommand(RhinoDoc doc, RunMode mode) => Typed.AddNamed(doc, point =>
        point("Start of arc") is Point3d a && point("Point on arc") is Point3d b && point("End of arc") is Point3d c
            ? new ArcCurve(new Arc(a, b, c)) : null);
}

/// Box name corner corner – a box with these opposite corners, square to the world axes.
class BoxCommand : Command
{
    public override string EnglishName => "Box";
    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        var name = RhinoHost.Ask("Name");
        if (string.IsNullOrEmpty(name)) return Result.Cancel;
        // Rhino's Box command takes a base rectangle and then a height; here two opposite corners
        // in 3-D fix the whole box.
        if (RhinoGet.Point("First corner", out var a) != Result.Success || RhinoGet.Point("Opposite corner", out var b) != Result.Success)
            return Result.Cancel;
        Interval Span(double u, double v) => new(Math.Min(u, v), Math.Max(u, v));
        var box = new Box(Plane.WorldXY, Span(a.X, b.X), Span(a.Y, b.Y), Span(a.Z, b.Z));
        return Typed.Add(doc, box.ToBrep(), name);
    }
}

/// Sun altitude azimuth – in degrees; the azimuth clockwise from north.
class SunCommand : Command
{
    public override string EnglishName => "Sun";
    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        double Ask(string prompt, double lower, double upper)
        {
            var g = new GetNumber();
            g.SetCommandPrompt(prompt);
            g.SetLowerLimit(lower, false);
            g.SetUpperLimit(upper, false);
            return g.Get() == GetResult.Number ? g.Number() : double.NaN;
        }
        double altitude = Ask("Sun altitude in degrees", -90, 90);
        if (double.IsNaN(altitude)) return Result.Cancel;
        double azimuth = Ask("Sun azimuth in degrees, clockwise from north", 0, 360);
        if (double.IsNaN(azimuth)) return Result.Cancel;
        doc.Lights.Sun.Set(altitude, azimuth);
        return Result.Success;
    }
}

/// View Top|Perspective|SWIso|SEIso|NEIso|NWIso – the isometric views are parallel, with Rhino's camera directions.
class ViewCommand : Command
{
    static readonly (string Name, bool Parallel, Vector3d Direction)[] Views =
    {
        ("Top", true, new Vector3d(0, 0, -1)),
        ("Perspective", false, new Vector3d(1, 1, -0.6)),
        ("SWIso", true, new Vector3d(1, 1, -1)),
        ("SEIso", true, new Vector3d(-1, 1, -1)),
        ("NEIso", true, new Vector3d(-1, -1, -1)),
        ("NWIso", true, new Vector3d(1, -1, -1)),
    };

    public override string EnglishName => "View";
    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        var g = new GetOption();
        g.SetCommandPrompt("View");
        foreach (var v in Views) g.AddOption(v.Name);
        if (g.Get() != GetResult.Option) return Result.Cancel;
        var view = Views[g.OptionIndex() - 1];
        doc.Views.ActiveView.ActiveViewport.SetCamera(view.Name, view.Parallel, view.Direction);
        return Result.Success;
    }
}

/// Each object: id, type, layer path, name, bounding box; then the groups, hatches and blocks.
class ListCommand : Command
{
    public override string EnglishName => "List";
    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        var objects = doc.Objects.All;
        RhinoApp.WriteLine($"{objects.Count} objects");
        foreach (var o in objects)
        {
            var box = Box(o);
            RhinoApp.WriteLine($"{o.Id}  {(o is InstanceObject i ? "InstanceReference " + i.InstanceDefinition.Name : o.Geometry.GetType().Name)}"
                + $"  {doc.Layers[o.Attributes.LayerIndex]?.FullPath}  \"{o.Attributes.Name}\"  box {Typed.F(box.Min)} to {Typed.F(box.Max)}");
        }
        foreach (var (name, members) in doc.Groups.All)
            RhinoApp.WriteLine($"group \"{name}\": {members.Count} objects");
        RhinoApp.WriteLine($"{objects.Count(o => o.Geometry is Hatch)} hatches, {doc.InstanceDefinitions.All.Count} block definitions, "
            + $"{objects.Count(o => o is InstanceObject)} block instances");
        return Result.Success;
    }

    static BoundingBox Box(RhinoObject o)
    {
        if (o is not InstanceObject i) return o.Geometry.GetBoundingBox(true);
        var box = BoundingBox.Empty;
        foreach (var part in i.InstanceDefinition.GetObjects())
        {
            var g = part.Geometry.Duplicate();
            g.Transform(i.InstanceXform);
            box.Union(g.GetBoundingBox(true));
        }
        return box;
    }
}

/// Panel NAME – prints the open panel registered under that caption, then takes typed clicks until Enter.
class PanelCommand : Command
{
    public override string EnglishName => "Panel";
    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        var name = RhinoHost.Ask("Panel");
        if (string.IsNullOrEmpty(name)) return Result.Cancel;
        var (panel, caption) = Rhino.UI.Panels.Find(name);
        if (panel == null)
        {
            RhinoApp.WriteLine($"No open panel \"{name}\": the plug-in's …Panel command opens it.");
            return Result.Nothing;
        }
        TypedClicks.Panel(panel, caption);
        return Result.Success;
    }
}

class ExitCommand : Command
{
    public override string EnglishName => "Exit";
    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        RhinoHost.Exit();
        return Result.Success;
    }
}
