/*
 * Turns Rhino objects into flat lists of faces and polylines for drawing, and keeps a running
 * extent of the face vertices. AddObject unwraps block instances recursively, composing their
 * transforms and transforming a copy of the geometry. It then passes the geometry to AddGeometry,
 * which dispatches on the geometry type. Planar brep faces become one Face with their exact outer
 * loop and holes, while non-planar faces, meshes and SubDs become triangles. Each brep face and
 * each mesh piece draws the next value from a shared patch counter, and geometry that cannot be
 * converted increments Skipped.
 */
using System;
using System.Collections.Generic;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using VectorView.Core;
using V3 = VectorView.Core.V3;

namespace VectorView
{
    /// <summary>
    /// Walks the selected objects and collects faces and lines:
    /// planar brep faces keep their exact boundary with holes, other
    /// surfaces, SubDs and meshes are triangulated, curves become polylines.
    /// </summary>
    public sealed class Collector
    {
        public readonly List<Face> Faces = new List<Face>();
        public readonly List<V3[]> Lines = new List<V3[]>();
        /// <summary>
        /// Incremented for unsupported geometry types and for conversions or meshings that return
        /// null.
        /// </summary>
        public int Skipped;
        /// <summary>
        /// Extents of face vertices only, since Track is never called for curve points in Lines.
        /// They start at the opposite extremes so the first tracked point replaces them.
        /// </summary>
        public double MinX = double.MaxValue, MinY = double.MaxValue, MaxX = double.MinValue;

        private readonly double _tol;
        /// <summary>
        /// Angle tolerance of 5 degrees for approximating curves by polylines.
        /// </summary>
        private readonly double _angleTol = RhinoMath.ToRadians(5);
        /// <summary>
        /// Meshes with more faces than this are reduced before they are split into pieces.
        /// </summary>
        private readonly int _maxMeshFaces;
        private readonly MeshingParameters _mp;
        /// <summary>
        /// Patch counter, so patch ids follow the order of calls.
        /// </summary>
        private int _patch;

        public Collector(RhinoDoc doc, int maxMeshFaces = 20000)
        {
            _tol = doc.ModelAbsoluteTolerance;
            _maxMeshFaces = maxMeshFaces;
            _mp = MeshingParameters.Default;
        }

        /// <summary>
        /// Pre-increment, so the first patch id is 1.
        /// </summary>
        private int NextPatch() => ++_patch;
        public int PatchCounter => _patch;

        private static V3 P(Point3d p) => new V3(p.X, p.Y, p.Z);

        private void Track(V3[] pts)
        {
            foreach (var p in pts)
            {
                if (p.X < MinX) MinX = p.X;
                if (p.Y < MinY) MinY = p.Y;
                if (p.X > MaxX) MaxX = p.X;
            }
        }

        public void AddObject(RhinoObject obj, Transform? xform = null, int depth = 0)
        {
            // The depth limit bounds recursion through nested block instances.
            if (obj == null || depth > 16) return;
            if (obj is InstanceObject iref)
            {
                // The outer transform is applied after the instance's own: a point is moved by
                // InstanceXform first, then by xform.
                Transform x = xform.HasValue ? xform.Value * iref.InstanceXform : iref.InstanceXform;
                var def = iref.InstanceDefinition;
                if (def == null) return;
                foreach (var child in def.GetObjects()) AddObject(child, x, depth + 1);
                return;
            }
            var g = obj.Geometry;
            if (g == null) return;
            if (xform.HasValue)
            {
                // Transform a duplicate rather than the object's own geometry.
                g = g.Duplicate();
                g.Transform(xform.Value);
            }
            AddGeometry(g);
        }

        public void AddGeometry(GeometryBase geo)
        {
            switch (geo)
            {
                case Curve crv:     { var pts = CurvePoints(crv); if (pts != null && pts.Length >= 2) Lines.Add(pts); break; }
                case Brep brep:     AddBrep(brep); break;
                // The extrusion is converted with split kinked faces on, then handled like any
                // brep.
                case Extrusion ext: { var b = ext.ToBrep(true); if (b != null) AddBrep(b); else Skipped++; break; }
                case Surface srf:   { var b = srf.ToBrep(); if (b != null) AddBrep(b); else Skipped++; break; }
                // Duplicated because AddMesh reduces, unwelds and triangulates the mesh in place.
                case Mesh mesh:     AddMesh(mesh.DuplicateMesh()); break;
                case SubD sd:       { var m = Mesh.CreateFromSubD(sd, 1); if (m != null) AddMesh(m); else Skipped++; break; }
                default:            Skipped++; break;
            }
        }

        /// <summary>
        /// Uses exact vertices where it can: polyline curve points, line endpoints, or a curve that
        /// is already a polyline. Next it tries an approximation within model tolerance and 5
        /// degrees, with zero length limits. As a last resort it takes 64 equal divisions. For
        /// example, a closed curve then yields 64 points plus the repeated first, 65 in all. It
        /// returns null only if the division fails.
        /// </summary>
        private V3[] CurvePoints(Curve crv)
        {
            if (crv is PolylineCurve pl)
            {
                var a = new V3[pl.PointCount];
                for (int i = 0; i < a.Length; i++) a[i] = P(pl.Point(i));
                return a;
            }
            if (crv is LineCurve ln) return new[] { P(ln.PointAtStart), P(ln.PointAtEnd) };
            if (crv.TryGetPolyline(out var pline))
            {
                var a = new V3[pline.Count];
                for (int i = 0; i < pline.Count; i++) a[i] = P(pline[i]);
                return a;
            }
            var poly = crv.ToPolyline(_tol, _angleTol, 0, 0);
            if (poly != null && poly.PointCount >= 2)
            {
                var a = new V3[poly.PointCount];
                for (int i = 0; i < a.Length; i++) a[i] = P(poly.Point(i));
                return a;
            }
            var ts = crv.DivideByCount(64, true);
            if (ts == null) return null;
            var pts = new List<V3>();
            foreach (var t in ts) pts.Add(P(crv.PointAt(t)));
            // Division of a closed curve has no parameter at the end, so the first point is
            // appended to close it.
            if (crv.IsClosed && pts.Count > 0) pts.Add(pts[0]);
            return pts.ToArray();
        }

        /// <summary>Closed ring without its duplicated closing vertex.</summary>
        private V3[] Ring(Curve crv)
        {
            // Drops the closing vertex when the first and last points are within ten times the
            // tolerance. With a tolerance of 0.001, a gap up to 0.01 counts as closed. Fewer than
            // three remaining points gives null.
            var a = CurvePoints(crv);
            if (a == null || a.Length < 3) return null;
            var d = a[0] - a[a.Length - 1];
            if (d.Length <= _tol * 10) Array.Resize(ref a, a.Length - 1);
            return a.Length < 3 ? null : a;
        }

        /// <summary>
        /// Each brep face gets its own patch id. A normal flipped once for a reversed face and
        /// again for an inward solid points outward, because the two flips cancel. Planar faces
        /// without a usable outer loop are dropped without counting in Skipped.
        /// </summary>
        private void AddBrep(Brep brep)
        {
            bool solid = brep.IsSolid;
            bool flip = solid && brep.SolidOrientation == BrepSolidOrientation.Inward;
            foreach (var bf in brep.Faces)
            {
                int patch = NextPatch();
                if (bf.TryGetPlane(out var pl, _tol))
                {
                    var n = pl.Normal;
                    if (bf.OrientationIsReversed) n = -n;
                    if (flip) n = -n;
                    V3[] outer = null;
                    var holes = new List<V3[]>();
                    foreach (var loop in bf.Loops)
                    {
                        var r = Ring(loop.To3dCurve());
                        if (r == null) continue;
                        // If several loops report Outer, the last one wins.
                        if (loop.LoopType == BrepLoopType.Outer) outer = r;
                        else if (loop.LoopType == BrepLoopType.Inner) holes.Add(r);
                    }
                    if (outer != null)
                    {
                        Track(outer);
                        Faces.Add(new Face(outer, holes.ToArray(), new V3(n.X, n.Y, n.Z), patch, solid));
                    }
                }
                else
                {
                    // The face is meshed alone with default parameters. All its triangles share
                    // the face's patch and are passed with solid false, even when the brep is
                    // solid.
                    var meshes = Mesh.CreateFromBrep(bf.DuplicateFace(false), _mp);
                    if (meshes == null) { Skipped++; continue; }
                    foreach (var m in meshes) AddMeshFaces(m, patch, false, flip);
                }
            }
        }

        private void AddMesh(Mesh mesh)
        {
            if (mesh.Faces.Count > _maxMeshFaces)
            {
                // Reduction keeps the topology undistorted at accuracy 10. If it throws, the dense
                // mesh is used as is.
                try { mesh.Reduce(_maxMeshFaces, false, 10, false); }
                catch { /* keep the dense mesh */ }
            }
            Mesh[] pieces = null;
            // Edges creased beyond 30 degrees are unwelded, and the mesh is exploded there so each
            // smooth region gets its own patch. On failure the whole mesh becomes one patch.
            try { mesh.Unweld(RhinoMath.ToRadians(30), true); pieces = mesh.ExplodeAtUnweldedEdges(); }
            catch { pieces = null; }
            if (pieces == null || pieces.Length == 0) pieces = new[] { mesh };
            foreach (var m in pieces) AddMeshFaces(m, NextPatch(), false);
        }

        private void AddMeshFaces(Mesh mesh, int patch, bool solid, bool flip = false)
        {
            // After conversion each face is a triangle, so only vertices A, B and C are read.
            mesh.Faces.ConvertQuadsToTriangles();
            mesh.FaceNormals.ComputeFaceNormals();
            var verts = mesh.Vertices;
            for (int i = 0; i < mesh.Faces.Count; i++)
            {
                var f = mesh.Faces[i];
                var pts = new[] { P(verts[f.A]), P(verts[f.B]), P(verts[f.C]) };
                var fn = mesh.FaceNormals[i];
                var n = new V3(fn.X, fn.Y, fn.Z);
                // Skips degenerate triangles whose normal has a squared length below 1e-18.
                if (n.Dot(n) < 1e-18) continue;
                if (flip) n = -n;
                Track(pts);
                Faces.Add(new Face(pts, null, n, patch, solid));
            }
        }
    }
}
