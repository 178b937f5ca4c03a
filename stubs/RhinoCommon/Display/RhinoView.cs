// Stand-in for RhinoCommon's view and viewport: the active view's camera, set by the host's View command.
using Rhino.Geometry;

namespace Rhino.Display;

public class RhinoView
{
    public RhinoViewport ActiveViewport { get; } = new();
}

public class RhinoViewport
{
    internal RhinoViewport() => SetCamera("Perspective", false, new Vector3d(1, 1, -0.6));

    public bool IsParallelProjection { get; private set; }
    public string Name { get; private set; }
    public Vector3d CameraDirection { get; private set; }
    public Vector3d CameraX { get; private set; }
    public Vector3d CameraY { get; private set; }

    /// Sets the camera looking along the direction with world Z up (world Y up when looking straight down).
    internal void SetCamera(string name, bool parallel, Vector3d direction)
    {
        direction.Unitize();
        var x = Vector3d.CrossProduct(direction, Math.Abs(direction.Z) > 0.999 ? Vector3d.YAxis : Vector3d.ZAxis);
        x.Unitize();
        var y = Vector3d.CrossProduct(x, direction);
        y.Unitize();
        Name = name;
        IsParallelProjection = parallel;
        CameraDirection = direction;
        CameraX = x;
        CameraY = y;
    }
}
