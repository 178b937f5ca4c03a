/*
 * Models cross-sections in millimetres as closed loops of straight and circular-arc segments, and
 * derives area, centroid and second moments from them. Each loop is flattened to a polygon, the
 * polygon formulas run per loop, and holes are subtracted whichever direction they were traced in.
 * Factory methods build common steel profiles centred on the origin and call UpdateBounds before
 * returning, so Width and Depth are valid on their results. Loops added afterwards need another
 * UpdateBounds call.
 */
using System;
using System.Collections.Generic;

namespace TrussBuilder.Core;

/// <summary>Minimal 2D shape model (mm) used for steel member cross-sections.</summary>
public struct V2
{
    public double X, Y;
    public V2(double x, double y) { X = x; Y = y; }
    public static V2 operator +(V2 a, V2 b) => new(a.X + b.X, a.Y + b.Y);
    public static V2 operator -(V2 a, V2 b) => new(a.X - b.X, a.Y - b.Y);
    public static V2 operator *(V2 a, double f) => new(a.X * f, a.Y * f);
    public double Length => Math.Sqrt(X * X + Y * Y);
    /// <summary>
    /// A zero vector has no direction, so it is returned unchanged instead of producing NaN.
    /// </summary>
    public V2 Unit { get { double l = Length; return l > 0 ? new(X / l, Y / l) : this; } }
}

/// <summary>Line or circular arc between two points; arc center is stored explicitly.</summary>
public sealed class Seg
{
    /// <summary>
    /// For arcs C is the centre. For lines C keeps its default value and is ignored.
    /// </summary>
    public bool IsArc;
    public V2 A, B, C;
    public static Seg Line(V2 a, V2 b) => new() { A = a, B = b };
    public static Seg Arc(V2 a, V2 b, V2 c) => new() { IsArc = true, A = a, B = b, C = c };
    public V2 Mid
    {
        get
        {
            if (!IsArc) return (A + B) * 0.5;
            // The midpoint lies along the bisector of CA and CB at radius r, which picks the
            // shorter arc. For a quarter arc from (r,0) to (0,r) about the origin it gives about
            // (0.707r, 0.707r).
            double r = (A - C).Length;
            var d = (A - C + (B - C)).Unit;
            return C + d * r;
        }
    }
}

/// <summary>Closed contour made of line/arc segments; a hole loop is subtracted from the section.</summary>
public sealed class Loop
{
    public List<Seg> Segs = new();
    public bool IsHole;

    /// <summary>
    /// Only each segment's start point is added, because the next segment starts where this one
    /// ends. The loop closes implicitly from the last point back to the first.
    /// </summary>
    public List<V2> Polygon(int perQuarter = 8)
    {
        var pts = new List<V2>();
        foreach (var s in Segs)
        {
            pts.Add(s.A);
            if (!s.IsArc) continue;
            double r = (s.A - s.C).Length;
            double a0 = Math.Atan2(s.A.Y - s.C.Y, s.A.X - s.C.X);
            // The sweep is wrapped into (−π, π], so arcs go the shorter way round and their
            // direction comes from the sign.
            double d = Math.Atan2(s.B.Y - s.C.Y, s.B.X - s.C.X) - a0;
            while (d > Math.PI) d -= 2 * Math.PI;
            while (d <= -Math.PI) d += 2 * Math.PI;
            // The number of sub-steps scales with the sweep: a quarter arc with perQuarter 8 gives
            // k = 8, adding 7 interior points. Even tiny arcs get at least 2 sub-steps.
            int k = Math.Max(2, (int)Math.Ceiling(Math.Abs(d) / (0.5 * Math.PI) * perQuarter));
            for (int i = 1; i < k; i++)
            {
                double a = a0 + d * i / k;
                pts.Add(new V2(s.C.X + r * Math.Cos(a), s.C.Y + r * Math.Sin(a)));
            }
        }
        return pts;
    }
}

public sealed class SectionProps
{
    /// <summary>
    /// Moments are about axes through the centroid (Cx, Cy), not about the origin.
    /// </summary>
    public double A, Cx, Cy, Ixx, Iyy, Ixy; // at centroid
    public double Imin;
    /// <summary>
    /// Radii of gyration sqrt(I/A), taken from Ixx, Iyy and Imin in turn.
    /// </summary>
    public double IIn => Math.Sqrt(Ixx / A);
    public double IOut => Math.Sqrt(Iyy / A);
    public double IMinR => Math.Sqrt(Imin / A);
}

public sealed class SectionShape
{
    public List<Loop> Loops = new();
    public double MinX, MaxX, MinY, MaxY;

    public void UpdateBounds()
    {
        // The bounds start inverted so the first point overwrites them. The polygon here uses 4
        // points per quarter arc, which is coarser than the one in Props.
        MinX = MinY = double.MaxValue; MaxX = MaxY = double.MinValue;
        foreach (var l in Loops)
            foreach (var p in l.Polygon(4))
            {
                if (p.X < MinX) MinX = p.X;
                if (p.X > MaxX) MaxX = p.X;
                if (p.Y < MinY) MinY = p.Y;
                if (p.Y > MaxY) MaxY = p.Y;
            }
    }
    public double Width => MaxX - MinX;
    public double Depth => MaxY - MinY;

    /// <summary>Polygon-based area / second moments (holes subtracted via sign of the signed area).</summary>
    public SectionProps Props()
    {
        double a = 0, sx = 0, sy = 0, ixx = 0, iyy = 0, ixy = 0;
        foreach (var loop in Loops)
        {
            // Props uses 16 points per quarter arc for the area and inertia sums.
            var pg = loop.Polygon(16);
            double A2 = 0, Sx = 0, Sy = 0, Ix = 0, Iy = 0, Ixy = 0;
            for (int i = 0; i < pg.Count; i++)
            {
                var p = pg[i];
                var q = pg[(i + 1) % pg.Count];
                // Shoelace term for each edge. The first and second moments reuse it with the
                // polygon weights, and are divided afterwards by 2, 6, 12 and 24.
                double cross = p.X * q.Y - q.X * p.Y;
                A2 += cross;
                Sx += (p.Y + q.Y) * cross; Sy += (p.X + q.X) * cross;
                Ix += (p.Y * p.Y + p.Y * q.Y + q.Y * q.Y) * cross;
                Iy += (p.X * p.X + p.X * q.X + q.X * q.X) * cross;
                Ixy += (p.X * q.Y + 2 * p.X * p.Y + 2 * q.X * q.Y + q.X * p.Y) * cross;
            }
            A2 /= 2; Sx /= 6; Sy /= 6; Ix /= 12; Iy /= 12; Ixy /= 24;
            // The sign first makes each loop's area positive whatever its winding, then negates
            // holes. For example, a 100×100 outer square with a 50×50 hole gives 10000 − 2500 =
            // 7500 mm².
            double sgn = (A2 >= 0 ? 1 : -1) * (loop.IsHole ? -1 : 1);
            a += sgn * A2; sx += sgn * Sx; sy += sgn * Sy;
            ixx += sgn * Ix; iyy += sgn * Iy; ixy += sgn * Ixy;
        }
        // Centroid from the first moments: Cx = Sy/A and Cy = Sx/A. A shape with no loops has A =
        // 0 and yields NaN.
        var p2 = new SectionProps { A = a, Cx = sy / a, Cy = sx / a };
        // The parallel-axis theorem moves the origin-based moments to the centroid.
        p2.Ixx = ixx - a * p2.Cy * p2.Cy;
        p2.Iyy = iyy - a * p2.Cx * p2.Cx;
        p2.Ixy = ixy - a * p2.Cx * p2.Cy;
        // Imin is the smaller principal moment from Mohr's circle: the centre (Ixx+Iyy)/2 minus
        // the radius. With Ixy = 0 it equals min(Ixx, Iyy).
        double avg = (p2.Ixx + p2.Iyy) / 2, rad = Math.Sqrt(Math.Pow((p2.Ixx - p2.Iyy) / 2, 2) + p2.Ixy * p2.Ixy);
        p2.Imin = avg - rad;
        return p2;
    }

    static V2 P(double x, double y) => new(x, y);
    static Seg Fillet(V2 a, V2 b, V2 c) => Seg.Arc(a, b, c);

    // ---- library of common steel cross-sections (centroid at the origin) ----

    /// <summary>European I/H beam (EN 10034 classes): h total depth, b flange width, tw/tf web/flange thickness, r root fillet radius.</summary>
    public static SectionShape ISection(double h, double b, double tw, double tf, double r)
    {
        // The outline runs counter-clockwise from the bottom-left flange corner, with four root
        // fillets where the web meets the flanges. Each fillet centre sits r away from both the
        // web face and the flange face.
        double ho = h / 2, bo = b / 2, w = tw / 2;
        var outer = new Loop();
        var s = outer.Segs;
        s.Add(Seg.Line(P(-bo, -ho), P(bo, -ho)));
        s.Add(Seg.Line(P(bo, -ho), P(bo, -ho + tf)));
        s.Add(Seg.Line(P(bo, -ho + tf), P(w + r, -ho + tf)));
        s.Add(Fillet(P(w + r, -ho + tf), P(w, -ho + tf + r), P(w + r, -ho + tf + r)));
        s.Add(Seg.Line(P(w, -ho + tf + r), P(w, ho - tf - r)));
        s.Add(Fillet(P(w, ho - tf - r), P(w + r, ho - tf), P(w + r, ho - tf - r)));
        s.Add(Seg.Line(P(w + r, ho - tf), P(bo, ho - tf)));
        s.Add(Seg.Line(P(bo, ho - tf), P(bo, ho)));
        s.Add(Seg.Line(P(bo, ho), P(-bo, ho)));
        s.Add(Seg.Line(P(-bo, ho), P(-bo, ho - tf)));
        s.Add(Seg.Line(P(-bo, ho - tf), P(-w - r, ho - tf)));
        s.Add(Fillet(P(-w - r, ho - tf), P(-w, ho - tf - r), P(-w - r, ho - tf - r)));
        s.Add(Seg.Line(P(-w, ho - tf - r), P(-w, -ho + tf + r)));
        s.Add(Fillet(P(-w, -ho + tf + r), P(-w - r, -ho + tf), P(-w - r, -ho + tf + r)));
        s.Add(Seg.Line(P(-w - r, -ho + tf), P(-bo, -ho + tf)));
        s.Add(Seg.Line(P(-bo, -ho + tf), P(-bo, -ho)));
        var shape = new SectionShape { Loops = { outer } };
        shape.UpdateBounds();
        return shape;
    }

    /// <summary>Rounded rectangle (or square) — radius 0 gives a sharp rectangle.</summary>
    public static Loop RoundedRect(double w, double h, double r, bool hole)
    {
        double wo = w / 2, ho = h / 2;
        // The radius is clamped just below half the shorter side, so the straight edges never get
        // a negative length, and a negative input becomes 0.
        r = Math.Max(0, Math.Min(r, Math.Min(wo, ho) * 0.999));
        var l = new Loop { IsHole = hole };
        var s = l.Segs;
        // A near-zero radius returns a plain four-edge rectangle with no degenerate arcs.
        if (r <= 1e-9)
        {
            s.Add(Seg.Line(P(-wo, -ho), P(wo, -ho)));
            s.Add(Seg.Line(P(wo, -ho), P(wo, ho)));
            s.Add(Seg.Line(P(wo, ho), P(-wo, ho)));
            s.Add(Seg.Line(P(-wo, ho), P(-wo, -ho)));
            return l;
        }
        s.Add(Seg.Line(P(-wo + r, -ho), P(wo - r, -ho)));
        s.Add(Seg.Arc(P(wo - r, -ho), P(wo, -ho + r), P(wo - r, -ho + r)));
        s.Add(Seg.Line(P(wo, -ho + r), P(wo, ho - r)));
        s.Add(Seg.Arc(P(wo, ho - r), P(wo - r, ho), P(wo - r, ho - r)));
        s.Add(Seg.Line(P(wo - r, ho), P(-wo + r, ho)));
        s.Add(Seg.Arc(P(-wo + r, ho), P(-wo, ho - r), P(-wo + r, ho - r)));
        s.Add(Seg.Line(P(-wo, ho - r), P(-wo, -ho + r)));
        s.Add(Seg.Arc(P(-wo, -ho + r), P(-wo + r, -ho), P(-wo + r, -ho + r)));
        return l;
    }

    /// <summary>Full circle as four quarter arcs (useful for round tubes and poles).</summary>
    public static Loop Circle(double radius, bool hole)
    {
        var l = new Loop { IsHole = hole };
        var c = P(0, 0);
        l.Segs.Add(Seg.Arc(P(radius, 0), P(0, radius), c));
        l.Segs.Add(Seg.Arc(P(0, radius), P(-radius, 0), c));
        l.Segs.Add(Seg.Arc(P(-radius, 0), P(0, -radius), c));
        l.Segs.Add(Seg.Arc(P(0, -radius), P(radius, 0), c));
        return l;
    }

    /// <summary>Rectangular hollow section: outer width × outer height, wall thickness t, rounded corners.</summary>
    public static SectionShape RectTube(double wOut, double hOut, double t)
    {
        var shape = new SectionShape
        {
            Loops = { RoundedRect(wOut, hOut, 1.5 * t, false), RoundedRect(wOut - 2 * t, hOut - 2 * t, 1.0 * t, true) }
        };
        shape.UpdateBounds(); return shape;
    }

    public static SectionShape CircTube(double d, double t)
    {
        // The hole radius is d/2 − t; for example d = 100 and t = 5 give a hole of radius 45.
        var shape = new SectionShape { Loops = { Circle(d / 2, false), Circle(d / 2 - t, true) } };
        shape.UpdateBounds(); return shape;
    }

    public static SectionShape SolidCircle(double d)
    {
        var shape = new SectionShape { Loops = { Circle(d / 2, false) } };
        shape.UpdateBounds(); return shape;
    }

    public static SectionShape SolidRect(double w, double h)
    {
        var shape = new SectionShape { Loops = { RoundedRect(w, h, 0, false) } };
        shape.UpdateBounds(); return shape;
    }

    /// <summary>Two equal-leg angles back to back with a gap; ez is the centroid offset of one angle.</summary>
    public static SectionShape DoubleAngle(double b, double t, double r, double gap)
    {
        // ez is the heel-to-centroid distance of a sharp-cornered angle, with the root fillet
        // ignored, so each angle's centroid lands near y = 0. For b = 60 and t = 6: −(3600 + 360 −
        // 36)/(2·114) ≈ −17.2 mm.
        double ez = -((b * b + b * t - t * t) / (2.0 * (2.0 * b - t)));
        // Each angle sits half the gap from the y axis, so the two backs are a full gap apart.
        double g = gap / 2;
        var a = new Loop();
        var s = a.Segs;
        s.Add(Seg.Line(P(g, ez), P(g + b, ez)));
        s.Add(Seg.Line(P(g + b, ez), P(g + b, ez + t)));
        s.Add(Seg.Line(P(g + b, ez + t), P(g + t + r, ez + t)));
        s.Add(Fillet(P(g + t + r, ez + t), P(g + t, ez + t + r), P(g + t + r, ez + t + r)));
        s.Add(Seg.Line(P(g + t, ez + t + r), P(g + t, ez + b)));
        s.Add(Seg.Line(P(g + t, ez + b), P(g, ez + b)));
        s.Add(Seg.Line(P(g, ez + b), P(g, ez)));
        // mirrored angle
        var mirror = new Loop();
        // Mirroring in x reverses the winding. Walking the segments backwards and swapping each
        // segment's endpoints keeps the copy traced in the same rotational sense as the original.
        for (int i = a.Segs.Count - 1; i >= 0; i--)
        {
            var seg = a.Segs[i];
            var ma = P(-seg.B.X, seg.B.Y);
            var mb = P(-seg.A.X, seg.A.Y);
            var mc = P(-seg.C.X, seg.C.Y);
            mirror.Segs.Add(seg.IsArc ? Seg.Arc(ma, mb, mc) : Seg.Line(ma, mb));
        }
        var shape = new SectionShape { Loops = { a, mirror } };
        shape.UpdateBounds(); return shape;
    }
}
