// Stand-in for RhinoCommon's Sun: set by altitude and azimuth (the host's Sun command), with the
// light direction that follows from them and the north angle.
namespace Rhino.Render;

public class Sun
{
    readonly DateTime when = DateTime.Now;

    public double Altitude { get; private set; }
    public double Azimuth { get; private set; }
    /// Degrees from the world X axis to north, counter-clockwise (Rhino's default: north is +Y).
    public double North => 90.0;
    public bool ManualControl { get; private set; }
    public bool Enabled { get; private set; }

    /// The sunlight, travelling from the sun toward the ground.
    public Rhino.Geometry.Light Light
    {
        get
        {
            double al = RhinoMath.ToRadians(Altitude), h = RhinoMath.ToRadians(North - Azimuth);
            return new Rhino.Geometry.Light(new Rhino.Geometry.Vector3d(-Math.Cos(al) * Math.Cos(h), -Math.Cos(al) * Math.Sin(h), -Math.Sin(al)));
        }
    }

    public DateTime GetDateTime(DateTimeKind kind) => kind == DateTimeKind.Utc ? when.ToUniversalTime() : when;

    /// Places the sun by hand, as the Sun panel does, and switches it on.
    internal void Set(double altitude, double azimuth)
    {
        Altitude = altitude;
        Azimuth = azimuth;
        ManualControl = true;
        Enabled = true;
    }
}
