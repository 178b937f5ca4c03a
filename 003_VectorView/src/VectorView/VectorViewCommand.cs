/*
 * Runs the VectorView command from start to finish. It checks for a parallel-projection view,
 * loads the settings and lets the ground-plate prompt change them, then collects the visible
 * objects plus the plate into a Collector. The plate's patch numbers are marked as hidden, and the
 * drawing is computed off the UI thread through RunWithProgress. The view-space result is then
 * mapped into model space beside the model inside one undo record and grouped. When the DWG option
 * is on, the same result is exported in millimetres from the origin.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using V = VectorView.Core;

namespace VectorView
{
    /// <summary>
    /// VectorView command: turns the active parallel-projection view into a vector drawing with
    /// shadows from Rhino's sun falling onto a chosen ground plate. The result is written next to
    /// the model inside one undo record and grouped, optionally also exported as DWG.
    /// </summary>
    [System.Runtime.InteropServices.Guid("41c43c91-8c7e-45e3-b265-0ecde211dd3f")]
    public class VectorViewCommand : Command
    {
        public override string EnglishName => "VectorView";

        /// <summary>
        /// Returns Failure with no active view or a perspective view, Cancel when the pick or the
        /// computation is cancelled, and Nothing when no faces are collected. Otherwise it returns
        /// Success, even if the DWG export is skipped or fails.
        /// </summary>
        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // --- active view and ground plate ---
            var view = doc.Views.ActiveView;
            if (view == null) { RhinoApp.WriteLine("VectorView: no active view."); return Result.Failure; }
            var vp = view.ActiveViewport;
            if (!vp.IsParallelProjection)
            {
                RhinoApp.WriteLine($"VectorView: the view \"{vp.Name}\" uses a perspective projection. Please switch to an isometric view / parallel projection.");
                return Result.Failure;
            }

            // PickGround writes its toggle values straight into this object. They are stored here
            // only after a plate is picked, except when the Settings option is used, because that
            // path saves at once.
            var settings = VvSettings.Load();
            var sunLine = SunInfo.CommandLine(doc);
            if (sunLine != null) RhinoApp.WriteLine(sunLine);
            var ground = PickGround(settings);
            if (ground == null) return Result.Cancel;
            settings.Save();

            var camDir = V(vp.CameraDirection);
            var camX = V(vp.CameraX);
            var camY = V(vp.CameraY);
            // Null when the sun is at or below 0.5 degrees; the value is passed into Compute
            // unchanged.
            var sunDir = SunDirection(doc, out _);

            // --- collect: all visible objects + ground plate (never toggles visibility) ---
            var groundId = ground.Id;
            var col = new Collector(doc, 20000);
            var objects = VisibleObjects(doc).ToList();
            if (!objects.Any(o => o.Id == groundId)) objects.Add(ground); // hidden ground plate still counts
            var hidden = new HashSet<int>();   // patches of the ground plate: shadow receivers only, not drawn
            foreach (var o in objects)
            {
                // AddObject numbers patches consecutively, so the plate's patches are before+1
                // through PatchCounter. For example, 12 before and 15 after marks 13, 14 and 15.
                // Patches added before an exception are still marked, because the check runs after
                // the catch.
                int before = col.PatchCounter;
                // Any exception from one object only raises the skipped count, and the loop moves
                // on to the next object.
                try { col.AddObject(o); } catch { col.Skipped++; }
                if (o.Id == groundId)
                    for (int i = before + 1; i <= col.PatchCounter; i++) hidden.Add(i);
            }
            // Curves alone produce no drawing; at least one face is required.
            if (col.Faces.Count == 0)
            {
                RhinoApp.WriteLine("VectorView: no faces found.");
                return Result.Nothing;
            }

            RhinoApp.WriteLine($"VectorView: {objects.Count} objects, {col.Faces.Count} faces, {col.Lines.Count} curves from \"{vp.Name}\" …");

            // --- compute in view coordinates (off the UI thread, cancellable with Esc) ---
            var tolerance = doc.ModelAbsoluteTolerance;
            var opts = new V.CoreOptions { Tolerance = tolerance, Lines = settings.Lines, HiddenPatches = hidden };
            // The lambda runs on a worker task and reads the collector there. A null result means
            // the run was cancelled or failed.
            V.DrawingResult result = RunWithProgress((progress, ct) =>
                VectorView.Core.Drawing.Compute(col.Faces, col.Lines, camDir, camX, camY, sunDir, opts, progress, ct));
            if (result == null) { RhinoApp.WriteLine("VectorView: cancelled."); return Result.Cancel; }

            // --- write geometry back into model space, placed next to the model ---
            double scale = settings.TrueLength ? VectorView.Core.Scale.TrueLengthFactor(camDir) : 1.0; // view → model units
            // Only the minimum corner is needed, so the drawing's lower-left corner lands exactly
            // at (ox, oy).
            result.Bounds(out double minx, out double miny, out _, out _);
            // The gap is 15% of the model's X extent, with a floor of 1 unit. For a model spanning
            // x = 0 to 40 the gap is 6, so the drawing starts at x = 46 and at the model's lowest
            // y.
            double gap = Math.Max(col.MaxX - col.MinX, 1.0) * 0.15;
            double ox = col.MaxX + gap, oy = col.MinY;

            uint undoRecord = doc.BeginUndoRecord("VectorView");
            List<Guid> created;
            int failures;
            try
            {
                var layers = Output.ModelLayers(doc, settings);
                // Maps view coordinates to model space. With minx = -3, ox = 46 and scale 2, a
                // view x of 2 becomes 46 + 5 * 2 = 56, and every point gets z = 0.
                created = Output.Write(doc, result,
                    (x, y) => new Point3d(ox + (x - minx) * scale, oy + (y - miny) * scale, 0), layers, settings, tolerance, out failures);
                // A group is only made when something was created; its name carries the time of
                // day.
                if (created.Count > 0)
                    doc.Groups.Add("VectorView " + DateTime.Now.ToString("HH:mm:ss"), created);
            }
            finally { doc.EndUndoRecord(undoRecord); }   // always close the undo record, also when writing fails
            doc.Views.Redraw();
            RhinoApp.WriteLine($"VectorView: done in {result.Seconds:0.0} s – {result.Faces.Count} faces, {result.Shadows.Count} shadow regions, {result.Lines.Count} lines (group of {created.Count} objects)"
                + (scale != 1.0 ? $", true length ×{scale:0.0000}." : "."));
            // This note relies on TrueLengthFactor returning exactly 1.0 when the camera direction
            // gives no true-length factor.
            if (settings.TrueLength && scale == 1.0)
                RhinoApp.WriteLine("Note: the view is not an exact isometric view – dimensions stay projected.");
            if (failures > 0)
                RhinoApp.WriteLine($"Note: {failures} hatches were created without their holes (Rhino could not use the openings).");
            if (col.Skipped > 0) RhinoApp.WriteLine($"{col.Skipped} objects could not be processed (e.g. point clouds, text).");

            // --- DWG export: millimeters, 1:1 ---
            if (settings.DwgExport)
            {
                // A null path, from a cancelled dialog or a dialog that could not open, skips the
                // export without a message.
                var path = AskDwgPath(doc);
                if (path != null)
                {
                    // Converts model units to millimetres: a model in metres gives 1000, so
                    // dwgScale = scale * 1000. Unlike the model copy, the DWG starts at the origin
                    // with no ox/oy offset.
                    double toMm = RhinoMath.UnitScale(doc.ModelUnitSystem, UnitSystem.Millimeters);
                    double dwgScale = scale * toMm;
                    if (Output.ExportDwg(path, result, (x, y) => new Point3d((x - minx) * dwgScale, (y - miny) * dwgScale, 0),
                                         settings, out int exported, out string dwgError))
                        RhinoApp.WriteLine($"DWG saved ({exported} objects, millimeters, 1:1): {path}");
                    else
                        RhinoApp.WriteLine("DWG could not be written: " + dwgError);
                }
            }
            return Result.Success;
        }

        /// <summary>
        /// Computes the drawing on a background task (so the Rhino UI stays responsive) with a
        /// progress bar in the status bar and cancellation via the Esc key. Returns null on cancel/failure.
        /// </summary>
        private static V.DrawingResult RunWithProgress(Func<V.ProgressState, CancellationToken, V.DrawingResult> work)
        {
            // The worker updates Stage and Fraction in this object, and the wait loop below only
            // reads them to drive the status bar.
            var progress = new V.ProgressState();
            using var cts = new CancellationTokenSource();
            // Esc anywhere in Rhino cancels the token; the handler is removed again in finally.
            EventHandler onEsc = (s, e) => cts.Cancel();
            RhinoApp.EscapeKeyPressed += onEsc;
            // Holds the stage currently shown on the meter; null means no meter is open yet.
            string shown = null;
            try
            {
                var task = Task.Run(() => work(progress, cts.Token));
                while (!task.Wait(100))           // wait at most 0.1 s per iteration, then update the UI
                {
                    // A new stage closes the old meter and opens a fresh 0–100 meter labelled with
                    // that stage.
                    if (progress.Stage != shown)
                    {
                        if (shown != null) Rhino.UI.StatusBar.HideProgressMeter();
                        shown = progress.Stage;
                        Rhino.UI.StatusBar.ShowProgressMeter(0, 100, $"VectorView: {shown} (Esc)", true, true);
                    }
                    // The cast truncates, so a Fraction of 0.429 shows as 42.
                    Rhino.UI.StatusBar.UpdateProgressMeter((int)(progress.Fraction * 100), true);
                    RhinoApp.Wait();              // processes pending UI events
                }
                var res = task.Result;            // throws an AggregateException if the work failed
                // A result flagged Cancelled is treated the same way as a cancellation exception.
                return res.Cancelled ? null : res;
            }
            catch (OperationCanceledException) { return null; }
            catch (AggregateException ex) when (ex.InnerExceptions.Any(x => x is OperationCanceledException)) { return null; }
            catch (AggregateException ex)
            {
                RhinoApp.WriteLine("VectorView: computation failed – " + (ex.InnerException?.Message ?? ex.Message));
                return null;
            }
            finally
            {
                // Runs on every exit path, so no Esc handler or progress meter is left behind.
                RhinoApp.EscapeKeyPressed -= onEsc;
                Rhino.UI.StatusBar.HideProgressMeter();
            }
        }

        private static string AskDwgPath(RhinoDoc doc)
        {
            try
            {
                // An unsaved document has no path, so no start folder is set and the name stays
                // "VectorView". A saved "House.3dm" gives "House_VectorView_" followed by a
                // yyyyMMdd-HHmm stamp and ".dwg".
                string dir = null, name = "VectorView";
                if (!string.IsNullOrEmpty(doc.Path))
                {
                    dir = Path.GetDirectoryName(doc.Path);
                    name = Path.GetFileNameWithoutExtension(doc.Path) + "_VectorView";
                }
                var dlg = new Rhino.UI.SaveFileDialog
                {
                    Title = "Save VectorView as DWG",
                    Filter = "AutoCAD DWG (*.dwg)|*.dwg",
                    DefaultExt = "dwg",
                    FileName = name + "_" + DateTime.Now.ToString("yyyyMMdd-HHmm") + ".dwg"
                };
                if (dir != null) dlg.InitialDirectory = dir;
                if (!dlg.ShowSaveDialog()) return null;
                var path = dlg.FileName;
                // A name typed without the extension, such as "plan", becomes "plan.dwg". The
                // check ignores case, so "plan.DWG" is kept as it is.
                if (!path.EndsWith(".dwg", StringComparison.OrdinalIgnoreCase)) path += ".dwg";
                return path;
            }
            catch (Exception ex) { RhinoApp.WriteLine("Save dialog not available: " + ex.Message); return null; }
        }

        /// <summary>
        /// Copies the three components unchanged into the core vector type.
        /// </summary>
        private static V.V3 V(Vector3d v) => new V.V3(v.X, v.Y, v.Z);

        /// <summary>Asks for the ground plate; the command-line options change the settings directly.</summary>
        private static RhinoObject PickGround(VvSettings s)
        {
            var go = new GetObject();
            go.SetCommandPrompt("Select ground plate (receives the shadows, is not drawn itself)");
            go.GeometryFilter = ObjectType.Surface | ObjectType.Brep | ObjectType.Mesh | ObjectType.SubD | ObjectType.Extrusion;
            // An object selected before the command starts is accepted; only whole objects count,
            // and an empty Enter is not accepted.
            go.EnablePreSelect(true, true);
            go.SubObjectSelect = false;
            go.AcceptNothing(false);

            while (true)
            {
                // The toggles are rebuilt on every pass from the current values of s, so each
                // prompt shows the latest state.
                go.ClearCommandOptions();
                var tTrue = new OptionToggle(s.TrueLength, "Off", "On");
                var tHatch = new OptionToggle(s.Hatches, "Off", "On");
                var tDwg = new OptionToggle(s.DwgExport, "Off", "On");
                var tLines = new OptionToggle(s.Lines, "Off", "On");
                go.AddOptionToggle("TrueLength", ref tTrue);
                go.AddOptionToggle("Hatches", ref tHatch);
                go.AddOptionToggle("Curves", ref tLines);
                go.AddOptionToggle("DWG", ref tDwg);
                int idx = go.AddOption("Settings");

                var res = go.Get();
                // Copied back after every Get, whatever it returned, so a toggle changed just
                // before Esc still alters s in memory.
                s.TrueLength = tTrue.CurrentValue;
                s.Hatches = tHatch.CurrentValue;
                s.Lines = tLines.CurrentValue;
                s.DwgExport = tDwg.CurrentValue;

                // Any option click, including a plain toggle, prompts again instead of ending the
                // pick.
                if (res == GetResult.Option)
                {
                    if (go.OptionIndex() == idx)
                    {
                        new SettingsDialog(s).ShowModal(Rhino.UI.RhinoEtoApp.MainWindow);
                        s.Save();
                    }
                    continue;
                }
                // Only an object result returns; Esc or any other result gives null, which the
                // caller treats as a cancel.
                if (res == GetResult.Object) return go.Object(0).Object();
                return null;
            }
        }

        /// <summary>
        /// Unit vector of the sunlight travelling toward the ground, or null when the sun is too low.
        /// For parallel (isometric) views this is enough: all shadows share one direction.
        /// </summary>
        private static V.V3? SunDirection(RhinoDoc doc, out double altitude)
        {
            var sun = doc.Lights.Sun;
            altitude = sun.Altitude;
            // Altitude is in degrees. The out value is set even when null is returned.
            if (altitude <= 0.5) return null;       // night or disk behind the horizon – no shadows

            Vector3d d = Vector3d.Unset;
            // The sun's own light direction is tried first; an exception or an invalid or zero
            // vector falls back to the angle formula below.
            try { d = sun.Light.Direction; } catch { d = Vector3d.Unset; }
            V.V3 dir;
            if (d.IsValid && d.Length > 1e-9) dir = new V.V3(d.X, d.Y, d.Z).Unit();
            else
            {
                // h is north minus azimuth in radians. Altitude 90° gives (0, 0, -1), straight
                // down, and altitude 30° with h = 0 gives about (-0.866, 0, -0.5).
                double az = RhinoMath.ToRadians(sun.Azimuth), north = RhinoMath.ToRadians(sun.North);
                double al = RhinoMath.ToRadians(altitude), h = north - az;
                dir = new V.V3(-Math.Cos(al) * Math.Cos(h), -Math.Cos(al) * Math.Sin(h), -Math.Sin(al));
            }
            // Flips any upward vector, so Z is never positive.
            return dir.Z > 0 ? -dir : dir;          // always travel downwards toward the ground
        }

        private static IEnumerable<RhinoObject> VisibleObjects(RhinoDoc doc)
        {
            // Hidden objects, lights and grips are excluded, while locked and reference objects
            // are included. Only the listed geometry types are enumerated.
            var es = new ObjectEnumeratorSettings { VisibleFilter = true, HiddenObjects = false,
                LockedObjects = true, NormalObjects = true, ReferenceObjects = true, IncludeLights = false,
                IncludeGrips = false,
                ObjectTypeFilter = ObjectType.Curve | ObjectType.Surface | ObjectType.Brep | ObjectType.Mesh | ObjectType.InstanceReference | ObjectType.SubD | ObjectType.Extrusion
            };
            // Skip our own output layer(s) so re-running does not pick up previous results.
            // Both names: the default one and the German one.
            var outputRoots = new List<Guid>();
            foreach (var n in new[] { "VectorView", "Vektoransicht" })
            {
                // Matches by full path, so only top-level layers with these exact names count; -1
                // means the name was not found.
                int l = doc.Layers.FindByFullPath(n, -1);
                if (l >= 0) outputRoots.Add(doc.Layers[l].Id);
            }
            foreach (var o in doc.Objects.GetObjectList(es))
            {
                var layer = doc.Layers[o.Attributes.LayerIndex];
                // Skips objects on an output root layer or any of its sublayers. The filter runs
                // lazily as the caller enumerates; RunCommand materialises the list once with
                // ToList.
                if (outputRoots.Any(id => layer.Id == id || layer.IsChildOf(id))) continue;
                yield return o;
            }
        }
    }
}
