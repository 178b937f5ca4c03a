using System;

namespace BrickBuilder.Core;

/// <summary>2D vector / point in the wall plane (mm).</summary>
public struct V2
{
    public double X, Y;
    public V2(double x, double y) { X = x; Y = y; }
    public static V2 operator +(V2 a, V2 b) => new(a.X + b.X, a.Y + b.Y);
    public static V2 operator -(V2 a, V2 b) => new(a.X - b.X, a.Y - b.Y);
    public static V2 operator -(V2 a) => new(-a.X, -a.Y);
    public static V2 operator *(V2 a, double f) => new(a.X * f, a.Y * f);
    public double Length => Math.Sqrt(X * X + Y * Y);
    public V2 Unit { get { double l = Length; return l > 0 ? new(X / l, Y / l) : this; } }
    /// <summary>The vector turned 90° counter-clockwise (the left normal of a direction).</summary>
    public V2 Left => new(-Y, X);
    public static double Dot(V2 a, V2 b) => a.X * b.X + a.Y * b.Y;
    public static double Cross(V2 a, V2 b) => a.X * b.Y - a.Y * b.X;
    /// <summary>Signed turn from <paramref name="a"/> to <paramref name="b"/> in radians, counter-clockwise positive.</summary>
    public static double Angle(V2 a, V2 b) => Math.Atan2(Cross(a, b), Dot(a, b));
}
