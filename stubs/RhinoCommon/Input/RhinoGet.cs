// Stand-in for RhinoCommon's RhinoGet and GetResult: lines, polylines and rectangles from typed points.
using Rhino.Commands;
using Rhino.Geometry;

namespace Rhino.Input;

public enum GetResult { Cancel = 1, Enter = 2, Option = 3, Number = 4, Object = 12 }

public static class RhinoGet
{
    /// A typed point: Success, Nothing on Enter, Cancel on _Cancel or the end of input.
    internal static Result Point(string prompt, out Point3d point)
    {
        point = Point3d.Unset;
        while (true)
        {
            var word = RhinoHost.Ask(prompt);
            if (word == null) return Result.Cancel;
            if (word.Length == 0) return Result.Nothing;
            if (RhinoHost.TryPoint(word, out point)) return Result.Success;
            RhinoApp.WriteLine("Unknown command: " + word);
        }
    }

    public static Result GetLine(out Line line)
    {
        line = default;
        var r = Point("Start of line", out var a);
        if (r != Result.Success) return r;
        r = Point("End of line", out var b);
        if (r != Result.Success) return r;
        line = new Line(a, b);
        return Result.Success;
    }

    /// Points until Enter; at least two.
    public static Result GetPolyline(out Polyline polyline)
    {
        polyline = null;
        var points = new List<Point3d>();
        while (true)
        {
            var r = Point(points.Count == 0 ? "Start of polyline" : "Next point of polyline. Press Enter when done", out var p);
            if (r == Result.Cancel) return r;
            if (r == Result.Nothing) break;
            points.Add(p);
        }
        if (points.Count < 2) return Result.Nothing;
        polyline = new Polyline(points);
        return Result.Success;
    }

    /// Two opposite corners of a rectangle in the world XY plane at the first corner's height.
    public static Result GetRectangle(out Point3d[] corners)
    {
        corners = null;
        var r = Point("First corner of rectangle", out var a);
        if (r != Result.Success) return r;
        r = Point("Other corner", out var b);
        if (r != Result.Success) return r;
        corners = new[] { a, new Point3d(b.X, a.Y, a.Z), new Point3d(b.X, b.Y, a.Z), new Point3d(a.X, b.Y, a.Z) };
        return Result.Success;
    }
}
