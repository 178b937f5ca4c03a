/*
 * Immutable 3-D vector with length, dot and cross products, unit vector and componentwise
 * arithmetic; each operation returns a new value.
 */
namespace VectorView.Core
{
    /// <summary>3-D point or vector in model coordinates.</summary>
    public readonly struct V3
    {
        public readonly double X, Y, Z;

        public V3(double x, double y, double z) { X = x; Y = y; Z = z; }

        public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);
        public double Dot(V3 o) => X * o.X + Y * o.Y + Z * o.Z;
        /// <summary>
        /// Right-handed: (1,0,0) × (0,1,0) = (0,0,1).
        /// </summary>
        public V3 Cross(V3 o) => new V3(Y * o.Z - Z * o.Y, Z * o.X - X * o.Z, X * o.Y - Y * o.X);
        /// <summary>
        /// A zero vector gives NaN components, since each is 0/0.
        /// </summary>
        public V3 Unit() { double l = Length; return new V3(X / l, Y / l, Z / l); }

        public static V3 operator +(V3 a, V3 b) => new V3(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static V3 operator -(V3 a, V3 b) => new V3(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static V3 operator -(V3 a) => new V3(-a.X, -a.Y, -a.Z);
        public static V3 operator *(V3 a, double f) => new V3(a.X * f, a.Y * f, a.Z * f);
    }
}
