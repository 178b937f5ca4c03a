// Stand-in for Eto.Drawing (Eto.Forms' drawing types): plain values, nothing is drawn.
namespace Eto.Drawing;

public readonly struct Color : IEquatable<Color>
{
    Color(int red, int green, int blue, int alpha) { Rb = red; Gb = green; Bb = blue; Ab = alpha; }

    public static Color FromArgb(int red, int green, int blue, int alpha = 255) => new Color(red, green, blue, alpha);

    public int Rb { get; }
    public int Gb { get; }
    public int Bb { get; }
    public int Ab { get; }

    public bool Equals(Color other) => Rb == other.Rb && Gb == other.Gb && Bb == other.Bb && Ab == other.Ab;
    public override bool Equals(object obj) => obj is Color c && Equals(c);
    public override int GetHashCode() => HashCode.Combine(Rb, Gb, Bb, Ab);
    public static bool operator ==(Color a, Color b) => a.Equals(b);
    public static bool operator !=(Color a, Color b) => !a.Equals(b);
}

public static class Colors
{
    public static Color Gray => Color.FromArgb(128, 128, 128);
}

public static class SystemColors
{
    public static Color ControlText => Color.FromArgb(0, 0, 0);
}

public class Font { }

public static class SystemFonts
{
    public static Font Bold() => new Font();
}

public readonly record struct Size(int Width, int Height);

public readonly record struct Padding(int Left, int Top, int Right, int Bottom)
{
    public Padding(int all) : this(all, all, all, all) { }
}

public abstract class Image { }

/// An image made of frames for several screen scales.
public class Icon : Image
{
    public Icon(params IconFrame[] frames) { Frames = frames; }

    public IEnumerable<IconFrame> Frames { get; }
}

/// One frame of an icon: its scale and how to load its bitmap stream.
public class IconFrame
{
    public IconFrame(float scale, Func<Stream> load) { Scale = scale; Load = load; }

    public float Scale { get; }
    internal Func<Stream> Load { get; }
}
