// Stand-in for Eto.Drawing (Eto.Forms' drawing types): plain values, nothing is drawn.
namespace Eto.Drawing;

/// Equal when all four channels are (the record's == and !=).
public readonly record struct Color
{
    public static Color FromArgb(int red, int green, int blue, int alpha = 255) => new() { Rb = red, Gb = green, Bb = blue, Ab = alpha };

    public int Rb { get; private init; }
    public int Gb { get; private init; }
    public int Bb { get; private init; }
    public int Ab { get; private init; }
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

/// An image made of frames for several screen scales; nothing shows it, so it keeps none.
public class Icon : Image
{
    public Icon(params IconFrame[] frames) { }
}

/// One frame of an icon: its scale and how to load its bitmap stream (never loaded: nothing is drawn).
public class IconFrame
{
    public IconFrame(float scale, Func<Stream> load) { }
}
