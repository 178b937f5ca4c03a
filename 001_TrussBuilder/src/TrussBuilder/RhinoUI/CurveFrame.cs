/*
 * Maps distance along a picked, possibly sloped curve, measured in metres, to model points,
 * tangents, side normals and horizontal (plan) distance. The constructor copies the curve, builds
 * the metre scale and samples 513 equal arc-length points. It accumulates their plan-projected
 * chord lengths into a table that XAtM interpolates. Stations and NodePoint combine PointAtM, XAtM
 * and vertical offsets into truss geometry. Validate is the separate check that rejects null,
 * closed, zero-length or near-vertical curves.
 */
using System;
using Rhino;
using Rhino.Geometry;
using TrussBuilder.Core;

namespace TrussBuilder.RhinoUI
{
    // The working line: the curve the user picked (may be sloped in Z) plus
    // its horizontal arc-length mapping. Stations are equal arc lengths.
    public sealed class CurveFrame
    {
        public readonly Curve Curve;        // model units
        /// <summary>
        /// Model-to-metre factor; e.g. a millimetre model with spanScale 1 gives 0.001, so FromM is
        /// 1000.
        /// </summary>
        public readonly double ToM;
        public readonly double FromM;
        public readonly double LengthM;
        /// <summary>
        /// Parallel tables: sTab holds equal arc-length stations in metres, and xTab holds the plan
        /// distance reached at each of them.
        /// </summary>
        private readonly double[] sTab, xTab;
        private const int Samples = 512;

        // spanScale scales model units to metres on top of the unit scale;
        // values <= 0 count as 1.
        public CurveFrame(Curve c, RhinoDoc doc, double spanScale = 1.0)
        {
            Curve = c.DuplicateCurve();
            ToM = RhinoMath.UnitScale(doc.ModelUnitSystem, UnitSystem.Meters) *
                (spanScale > 0 ? spanScale : 1.0);
            FromM = 1.0 / ToM;
            LengthM = Curve.GetLength() * ToM;
            sTab = new double[Samples + 1];
            xTab = new double[Samples + 1];
            // Equal-length division; if it fails or returns a wrong count, the loop falls back to
            // PointAtM for each sample.
            double[] ts = Curve.DivideByCount(Samples, true);
            Point3d prev = Point3d.Unset;
            double x = 0;
            for (int i = 0; i <= Samples; i++)
            {
                Point3d p = ts != null && ts.Length == Samples + 1
                    ? Curve.PointAt(ts[i]) : PointAtM(LengthM * i / Samples);
                // Only X and Y enter the chord, so slope adds to LengthM but not to xTab.
                if (i > 0) x += Math.Sqrt(Math.Pow(p.X - prev.X, 2) + Math.Pow(p.Y - prev.Y, 2)) * ToM;
                sTab[i] = LengthM * i / Samples;
                xTab[i] = x;
                prev = p;
            }
        }

        // null = fine, else a message.
        public static string Validate(Curve c, RhinoDoc doc)
        {
            if (c == null)
                return Loc.T("No curve.", "Keine Kurve.");
            if (c.IsClosed)
                return Loc.T("Closed curves are not supported – pick an open curve.",
                    "Geschlossene Kurven gehen nicht – bitte eine offene Kurve wählen.");
            // Ten times the model tolerance counts as no length.
            if (c.GetLength() <= doc.ModelAbsoluteTolerance * 10)
                return Loc.T("The curve has no length.", "Die Kurve hat keine Länge.");
            double[] ts = c.DivideByCount(64, true);
            if (ts != null)
                foreach (double t in ts)
                    if (Math.Abs(c.TangentAt(t).Z) > 0.97)
                        return Loc.T("The curve is (almost) vertical somewhere – draw it in plan or as a sloped line.",
                            "Die Kurve ist stellenweise (fast) senkrecht – bitte im Grundriss oder als schräge Linie zeichnen.");
            return null;
        }

        public static double LengthInMetres(Curve c, RhinoDoc doc)
        {
            return c.GetLength() * RhinoMath.UnitScale(doc.ModelUnitSystem, UnitSystem.Meters);
        }

        public Point3d PointAtM(double sM)
        {
            double clamped = Math.Max(0, Math.Min(LengthM, sM));
            double t;
            // Station converted back to model units; if LengthParameter fails, the parameter is
            // taken proportionally across the domain.
            if (!Curve.LengthParameter(clamped * FromM, out t))
                t = Curve.Domain.ParameterAt(sM / LengthM);
            return Curve.PointAt(t);
        }

        public Vector3d TangentAtM(double sM)
        {
            double clamped = Math.Max(0, Math.Min(LengthM, sM));
            double t;
            if (!Curve.LengthParameter(clamped * FromM, out t))
                t = Curve.Domain.ParameterAt(sM / LengthM);
            Vector3d v = Curve.TangentAt(t);
            v.Unitize();
            return v;
        }

        public Vector3d PlaneNormalAtM(double sM)
        {
            // Tangent × Z gives a horizontal vector perpendicular to the line; a vertical tangent
            // yields zero, so Unitize fails and Y is used.
            Vector3d n = Vector3d.CrossProduct(TangentAtM(sM), Vector3d.ZAxis);
            if (!n.Unitize()) n = Vector3d.YAxis;
            return n;
        }

        // Horizontal arc position (m) at line station s.
        public double XAtM(double sM)
        {
            if (sM <= 0) return 0;
            if (sM >= LengthM) return xTab[xTab.Length - 1];
            // Linear interpolation between samples; e.g. LengthM 10, sM 2.51 gives p 128.512, i
            // 128, f 0.512.
            double p = sM / LengthM * (xTab.Length - 1);
            // Capping i keeps i + 1 inside the table when p lands exactly on the last sample.
            int i = Math.Min(xTab.Length - 2, (int)Math.Floor(p));
            double f = p - i;
            return xTab[i] + (xTab[i + 1] - xTab[i]) * f;
        }

        public System.Collections.Generic.List<StationGeom> Stations(int n)
        {
            var st = new System.Collections.Generic.List<StationGeom>();
            for (int i = 0; i <= n; i++)
            {
                // Yields n + 1 stations from 0 to LengthM in equal arc-length steps; Zc is the
                // curve's elevation in metres.
                double s = LengthM * i / n;
                Point3d p = PointAtM(s);
                st.Add(new StationGeom { S = s, X = XAtM(s), Zc = p.Z * ToM });
            }
            return st;
        }

        public Point3d NodePoint(TNode nd)
        {
            // Offset is in metres and is applied vertically after conversion to model units.
            return PointAtM(nd.S) + Vector3d.ZAxis * (nd.Offset * FromM);
        }

        public double HorizontalSpanM { get { return xTab[xTab.Length - 1]; } }
    }
}
