using System;
using System.Collections.Generic;
using Rhino;
using Rhino.Geometry;
using BrickBuilder.Core;

namespace BrickBuilder.RhinoUI
{
    /// <summary>
    /// A projected, decoded curve: the wall path in 2D (in its own plane, scaled to millimetres), plus
    /// the conversions between the wall's own plane and the model. Everything downstream works in millimetres.
    /// </summary>
    public sealed class WallInput
    {
        public Plane Plane;          // wall plane: the curve's plane, or a horizontal plane
        public double ToMm;          // mm per Rhino model unit
        public double Scale = 1;     // drawing scale: one model unit stands for ToMm times Scale millimetres
        /// <summary>
        /// K is mm per model unit times the drawing scale. In millimetre units at scale 50, K = 50,
        /// so a 5000 mm wall is drawn 100 units long.
        /// </summary>
        public double K => ToMm * Scale;

        /// <summary>Larger side of the path's 2D bounding box, in mm.</summary>
        public double ExtentMm;

        // The working curve, projected when the source curve was not flat.
        private Curve work;
        public WallPath Raw;          // curve direction
        public WallPath PathLeft;     // path oriented for the chosen side
        public bool Closed;
        public double LengthMm;
        public string Note;           // how the curve was brought into the wall plane
        public Curve Source;          // a copy of the picked curve

        private double tol;

        public static WallInput FromCurve(Curve c, RhinoDoc doc, out string error)
        {
            error = null;
            double tol = doc.ModelAbsoluteTolerance;
            WallInput w = new WallInput { ToMm = RhinoMath.UnitScale(doc.ModelUnitSystem, UnitSystem.Millimeters), Source = c.DuplicateCurve() };
            // Keeps K non-zero, since ToWorld and ModelLength divide by it.
            if (w.ToMm <= 0) w.ToMm = 1;

            BoundingBox bb = c.GetBoundingBox(true);
            Plane pl;
            Curve work = c.DuplicateCurve();
            // A curve whose height varies by at most ten times the tolerance counts as flat. It
            // gets a horizontal plane at its lowest Z.
            if (bb.Max.Z - bb.Min.Z <= Math.Max(tol, 1e-9) * 10)
            {
                pl = new Plane(new Point3d(0, 0, bb.Min.Z), Vector3d.XAxis, Vector3d.YAxis);
            }
            else if (c.TryGetPlane(out pl, tol * 10) && Math.Abs(pl.ZAxis.Z) > 0.5)
            {
                // Only planes whose normal is within 60° of vertical reach this point. Flipping
                // makes the normal point up, so wall heights build upward.
                if (pl.ZAxis.Z < 0) pl.Flip();
                pl.Origin = c.PointAtStart;
                w.Note = "The curve lies on a sloping plane – the wall stands on that plane.";
            }
            else
            {
                pl = new Plane(new Point3d(0, 0, c.PointAtStart.Z), Vector3d.XAxis, Vector3d.YAxis);
                Curve p = Curve.ProjectToPlane(c, pl);
                if (p == null) { error = "The curve could not be projected to a horizontal plane."; return null; }
                work = p;
                w.Note = "The curve is not flat – it was projected to a horizontal plane at the height of its start point.";
            }
            w.Plane = pl;
            w.Closed = work.IsClosed;
            w.work = work;
            w.tol = tol;
            error = w.Rebuild();
            if (error != null) return null;
            // extent: bounding box of the sampled path in the wall's local 2D
            List<V2> samples = w.Raw.Sample(64);
            double minX = double.MaxValue, maxX = double.MinValue, minY = double.MaxValue, maxY = double.MinValue;
            foreach (V2 q in samples)
            {
                if (q.X < minX) minX = q.X;
                if (q.X > maxX) maxX = q.X;
                if (q.Y < minY) minY = q.Y;
                if (q.Y > maxY) maxY = q.Y;
            }
            w.ExtentMm = Math.Max(Math.Max(maxX - minX, maxY - minY), 1e-6);
            return w;
        }

        /// <summary>(Re)computes the path from the working curve in the current plane and scale.</summary>
        private string Rebuild()
        {
            List<Elem> elems = new List<Elem>();
            try
            {
                // Uses the current K, so a scale change rescales every element.
                AddElems(work, Plane, K, tol, elems, 0);
            }
            catch (Exception ex)
            {
                return "The curve could not be read: " + ex.Message;
            }
            // Elements shorter than 0.001 mm are dropped.
            elems = elems.FindAll(e => e.Length > 1e-3);
            if (elems.Count == 0) return "The curve has no length.";
            Raw = new WallPath(elems, Closed);
            LengthMm = Raw.Length;
            // Any rebuild clears the orientation, so ApplySide must run again afterwards.
            PathLeft = null;
            return null;
        }

        /// <summary>Applies a new scale override and rebuilds the path.</summary>
        public void SetScale(double scale)
        {
            double old = K;
            Scale = scale > 0 ? scale : 1;
            Rebuild();
            // The extent is rescaled instead of resampled. Going from scale 1 to 50 multiplies it
            // by 50.
            ExtentMm *= K / old;
        }

        private static V2 Map(Plane pl, Point3d p, double k)
        {
            pl.RemapToPlaneSpace(p, out Point3d s);
            return new V2(s.X * k, s.Y * k);
        }

        /// <summary>Reads a curve into path elements; polylines are flattened, anything non-arc/line is recursively fitted.</summary>
        private static void AddElems(Curve c, Plane pl, double k, double tol, List<Elem> res, int depth)
        {
            Curve[] segs = c is PolyCurve || c is PolylineCurve ? c.DuplicateSegments() : new[] { c };
            if (segs == null || segs.Length == 0) segs = new[] { c };
            if (segs.Length == 1)
            {
                // A single degree-1 NURBS with several spans is read as a polyline.
                if (c is NurbsCurve nc && nc.SpanCount > 1 && nc.Degree == 1 && c.TryGetPolyline(out Polyline pline))
                {
                    AddPolyline(pline, pl, k, res, c.IsClosed);
                    return;
                }
            }
            foreach (Curve seg in segs)
            {
                if (seg.TryGetPolyline(out Polyline poly) && poly.Count >= 2) AddPolyline(poly, pl, k, res, false);
                else if (seg.IsLinear(tol)) res.Add(new LineElem(Map(pl, seg.PointAtStart, k), Map(pl, seg.PointAtEnd, k)));
                else if (seg.TryGetArc(out Arc a, tol))
                {
                    V2 c0 = Map(pl, a.Center, k);
                    V2 s = Map(pl, seg.PointAtStart, k);
                    V2 md = Map(pl, seg.PointAt(seg.Domain.ParameterAt(0.25)), k);
                    double r = (s - c0).Length;
                    double start = Math.Atan2(s.Y - c0.Y, s.X - c0.X);
                    // The sweep sign comes from a point a quarter of the way along the domain.
                    // Positive means counter-clockwise in the wall plane, whichever way the arc's
                    // own plane faces.
                    double sweep = V2.Cross(s - c0, md - c0) >= 0 ? 1 : -1;
                    double ang = a.IsCircle ? Math.PI * 2 : a.Angle;
                    res.Add(new ArcElem(c0, r, start, sweep * ang));
                }
                else if (depth > 2) res.Add(new LineElem(Map(pl, seg.PointAtStart, k), Map(pl, seg.PointAtEnd, k)));
                else
                {
                    // Free-form segments are refitted with a 1° angle tolerance. Past depth 2,
                    // they become straight chords.
                    PolyCurve fit = seg.ToArcsAndLines(tol, RhinoMath.ToRadians(1), 0, 0);
                    if (fit == null) throw new Exception("free-form segment could not be approximated");
                    AddElems(fit, pl, k, tol, res, depth + 1);
                }
            }
        }

        private static void AddPolyline(Polyline poly, Plane pl, double k, List<Elem> res, bool closed)
        {
            for (int i = 0; i + 1 < poly.Count; i++)
                res.Add(new LineElem(Map(pl, poly[i], k), Map(pl, poly[i + 1], k)));
        }

        /// <summary>Orients the path for the side picked by the user.</summary>
        public void ApplySide(EdgeKind edge, bool flip)
        {
            bool ccwLeft;
            // A closed path turns left if its signed area is positive. An open path turns left if
            // its total turning is not negative.
            if (Closed) ccwLeft = Raw.SignedArea() > 0;
            else ccwLeft = Raw.TotalTurning() >= -1e-6;
            bool leftPath = edge == EdgeKind.Outer ? ccwLeft : !ccwLeft;
            if (flip) leftPath = !leftPath;
            PathLeft = leftPath ? Raw : Raw.Reversed();
        }

        /// <summary>
        /// Divides mm by K. DirToWorld does not scale, because it maps directions only.
        /// </summary>
        public Point3d ToWorld(V2 p, double zMm) => Plane.PointAt(p.X / K, p.Y / K) + Plane.ZAxis * (zMm / K);
        public Vector3d DirToWorld(V2 d) => Plane.XAxis * d.X + Plane.YAxis * d.Y;

        public double ModelLength(double mm) => mm / K;
        public bool Scaled => Math.Abs(Scale - 1) > 1e-9;
        /// <summary>
        /// A scale of 50 gives "1:50" and 0.5 gives "2:1". Num drops decimals within 0.01 of a
        /// whole number.
        /// </summary>
        public string ScaleText => !Scaled ? "1:1" : (Scale >= 1 ? "1:" + Num(Scale) : Num(1 / Scale) + ":1");
        private static string Num(double v) => v.ToString(Math.Abs(v - Math.Round(v)) < 0.01 ? "0" : "0.##", System.Globalization.CultureInfo.InvariantCulture);
    }
}
