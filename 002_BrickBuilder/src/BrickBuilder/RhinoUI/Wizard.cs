/*
 * Runs a command-line wizard that collects wall settings step by step, shows a live preview, then
 * lays the finished wall into the Rhino document. Run calls seven step methods in order. Each step
 * returns Next, Back or Cancel, and Run moves an index forward or back through them. All steps
 * read and write the same WallSettings and WallInput fields. Most steps call UpdatePreview, which
 * rebuilds the preview conduit from those fields on every pass of its prompt loop. The full build,
 * object creation and report happen only after the last step returns Next.
 */
using System;
using System.Linq;
using Eto.Drawing;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.Runtime;
using Rhino.UI;
using Rhino.UI.Controls;
using BrickBuilder.Core;

namespace BrickBuilder.RhinoUI
{
  /// <summary>
  /// Guided wizard in the Rhino command line: pick a curve, choose the wall side, set the
  /// height, pick a brick format and bond; the wall is previewed live while you step through.
  /// </summary>
  public sealed class Wizard
  {
    /// <summary>
    /// Document that receives the finished wall; its views are redrawn after every preview change.
    /// </summary>
    readonly RhinoDoc doc;
    /// <summary>
    /// Settings shared by every step; loaded from the plugin at the start of Run and saved back
    /// only when all steps finish.
    /// </summary>
    WallSettings s;
    /// <summary>
    /// Curve chosen in the first step, with its side and scale; stays null until a curve is
    /// accepted, and UpdatePreview draws nothing while it is null.
    /// </summary>
    WallInput input;
    /// <summary>
    /// Display conduit for the outline, bricks and caption; it is enabled for the whole step loop
    /// and disabled and cleared in Run's finally block.
    /// </summary>
    PreviewConduit conduit;
    /// <summary>
    /// Last preview wall built by UpdatePreview; StepBond prints its warnings and UpdatePreview
    /// uses its built course count to place the caption.
    /// </summary>
    WallResult preview;

    /// <summary>Bricks are shown in the live preview up to this count; on very long curves
    /// only the first courses are laid.</summary>
    const int PreviewBrickLimit = 12000;

    /// <summary>
    /// Invariant culture so every number in prompts and reports uses a dot as decimal separator,
    /// whatever the user's locale.
    /// </summary>
    static readonly System.Globalization.CultureInfo IC = System.Globalization.CultureInfo.InvariantCulture;

    public Wizard(RhinoDoc doc) { this.doc = doc; }

    // ---- entry point -------------------------------------------------------------------

    public Result Run()
    {
      // The plugin instance may be null, in which case default settings are used and nothing is
      // saved at the end.
      var plugin = BrickBuilderPlugin.Instance;
      s = plugin != null ? plugin.LoadSettings() : new WallSettings();

      // The conduit is created before the steps array because every step after the curve draws
      // into it.
      conduit = new PreviewConduit();
      // The order of this array is the wizard order; Back from the first step stays on the first
      // step because the index is clamped at 0.
      var steps = new Func<Nav>[]
      {
        StepCurve, StepSide, StepHeight, StepFormat, StepJoints, StepBond, StepOutput
      };
      int i = 0;
      try
      {
        // Enabled inside the try so the finally block always switches it off again, even on cancel
        // or an exception.
        conduit.Enabled = true;
        while (i < steps.Length)
        {
          // Each step loops on its own prompt and returns only when the user moves on, goes back
          // or cancels.
          var nav = steps[i]();
          // A return from inside the try still runs the finally block, so the preview is cleared
          // and settings are not saved on cancel.
          if (nav == Nav.Cancel) return Result.Cancel;
          if (nav == Nav.Back) i = Math.Max(0, i - 1);
          else i++;
        }
      }
      catch (BrickException ex)
      {
        // BrickException messages are shown as they are; any other exception gets the "unexpected
        // error" prefix below.
        RhinoApp.WriteLine("BrickBuilder: " + ex.Message);
        return Result.Failure;
      }
      catch (Exception ex)
      {
        RhinoApp.WriteLine("BrickBuilder: unexpected error – " + ex.Message);
        return Result.Failure;
      }
      finally
      {
        // Runs on every exit from the step loop: normal end, cancel or exception.
        conduit.Enabled = false;
        conduit.Clear();
        doc.Views.Redraw();
      }

      // Saved only after every step returned Next, so values changed in a cancelled run do not
      // persist.
      plugin?.SaveSettings(s);

      // ---- build -------------------------------------------------------------------------
      input.ApplySide(s.Edge, s.Flip);
      // Side is applied again here because StepOutput does not refresh the preview, so PathLeft
      // must be made to match the final Edge and Flip before the real build.
      WallResult result;
      try
      {
        // Unlike the preview, the build passes int.MaxValue as the course limit, so every course
        // is laid.
        RhinoApp.SetCommandPrompt("BrickBuilder: laying the bricks …");
        result = new Engine(input.PathLeft, s).Build(int.MaxValue, true);
      }
      catch (Exception ex)
      {
        // A build failure ends the command before any object is added to the document.
        RhinoApp.WriteLine("BrickBuilder: " + ex.Message);
        return Result.Failure;
      }

      // GeometryBuilder receives the same input and settings the engine used, so scaling and side
      // match the laid bricks.
      var builder = new GeometryBuilder(doc, input, s, result);
      // A failure while adding objects is only logged; the command still prints the report and
      // returns Success with whatever objects were added.
      try { builder.Build(); }
      catch (Exception ex) { RhinoApp.WriteLine("BrickBuilder: could not add all objects – " + ex.Message); }

      // ---- report ------------------------------------------------------------------------
      string note = input.Note;
      // For a scaled curve the scale sentence is appended to any note the input already carries,
      // separated by a space.
      if (input.Scaled)
        note = (note != null ? note + " " : "") +
               string.Format(IC, "Laid at real size and drawn at scale {0} to fit the curve (all sizes in this report are real sizes).", input.ScaleText);
      // The report takes the length of PathLeft, the side-adjusted path the engine was built on.
      var lines = Report.Lines(s, result, input.PathLeft.Length, note);
      foreach (var line in lines) RhinoApp.WriteLine(line);
      // Kept in a static property so the report can be read again after the command ends.
      BrickBuilderPlugin.LastReport = lines;
      doc.Views.Redraw();
      return Result.Success;
    }

    // ---- helpers -----------------------------------------------------------------------

    static LocalizeStringPair Opt(string en) { return new LocalizeStringPair(en, en); }

    /// <summary>Length in m for labels ("3.740 m").</summary>
    static string M(double mm) { return (mm / 1000.0).ToString("0.###", IC) + " m"; }

    /// <summary>
    /// Shows a whole number when the value is within 0.05 of one, otherwise one decimal: 240.02
    /// gives "240 mm" and 83.3 gives "83.3 mm".
    /// </summary>
    static string Mm(double v)
    {
      // The 0.05 tolerance hides tiny floating-point leftovers from derived values such as course
      // height times courses.
      return v.ToString(Math.Abs(v - Math.Round(v)) < 0.05 ? "0" : "0.#", IC) + " mm";
    }

    /// <summary>Model length converted from mm (what the math uses) into the model's own unit.</summary>
    string Model(double mm)
    {
      // Divides the millimetre value by input.K, so this can only be called once a curve is
      // loaded. Values of 100 or more are shown without decimals, smaller ones with up to three.
      double v = mm / input.K;
      return v.ToString(v >= 100 ? "0" : "0.###", IC) + " " + UnitName();
    }

    string UnitName()
    {
      // Only the five common units have short names; any other unit system falls back to its enum
      // name in lower case.
      switch (doc.ModelUnitSystem)
      {
        case UnitSystem.Millimeters: return "mm";
        case UnitSystem.Centimeters: return "cm";
        case UnitSystem.Meters: return "m";
        case UnitSystem.Inches: return "in";
        case UnitSystem.Feet: return "ft";
        default: return doc.ModelUnitSystem.ToString().ToLowerInvariant();
      }
    }

    string BondCaption()
    {
      // Normalize runs first so the bond name and thickness in the caption come from up-to-date
      // settings.
      s.Normalize();
      return WallSettings.BondName(s.Bond) + ", " + Mm(s.ThicknessMm);
    }

    /// <summary>
    /// OptionName("2DF") returns "TwoDF": only the first character is replaced, and names that do
    /// not start with a digit come back unchanged.
    /// </summary>
    static string OptionName(string format)
    {
      // Option names cannot start with a digit.
      if (format.Length > 0 && char.IsDigit(format[0]))
        return new[] { "Zero", "One", "Two", "Three", "Four", "Five", "Six", "Seven", "Eight", "Nine" }[format[0] - '0'] + format.Substring(1);
      return format;
    }

    /// <summary>
    /// Falls back to printing the text in the command history if the message box throws.
    /// </summary>
    void ShowHelp(string title, string text)
    {
      try { Dialogs.ShowMessage(text, "BrickBuilder – " + title); }
      catch { RhinoApp.WriteLine(text); }
    }

    const string HelpCurve =
      "Pick the curve that describes one face of the wall in plan – a line, polyline, arc, circle or any other curve, open or closed.\n\n" +
      "CurveIs tells BrickBuilder which face you drew:\n" +
      "• OuterEdge – the curve is the outside face (e.g. the outline of a building); the wall is built inwards.\n" +
      "• InnerEdge – the curve is the inside face (e.g. the room outline); the wall is built outwards.\n" +
      "You see the result in the next step and can still flip it there.\n\n" +
      "Corners: every kink sharper than 25° becomes a bonded corner – one wall runs through, the other butts against it, alternating from course to course. Flatter kinks are mitred (bricks are cut along the bisector). Arcs and free-form curves are laid with rectangular bricks and wedge-shaped joints.\n\n" +
      "Lengths: the bond only works out without cut bricks if the wall lengths fit the brick module (12.5 cm for NF/DF): outside lengths n × 12.5 cm − 1 cm (e.g. 2.49 m, 3.74 m). Other lengths work too – BrickBuilder then puts the cut bricks in the middle of the wall.\n\n" +
      "Units: the curve is read in your model units. In a millimetre file a 5 m wall is 5000 long. If the curve is much smaller (or larger) than a real wall, BrickBuilder asks for the real size and scales the wall to fit the curve.\n" +
      "DrawPolyline lets you draw the curve right away.";

    const string HelpScale =
      "The curve is much smaller (or larger) than a real wall – one brick alone is 24 cm long, so a curve of less than 2 m would only hold a handful of bricks, and the default height of 2.5 m would turn it into a tower.\n\n" +
      "Usually the curve is a sketch, or it was drawn in metres in a millimetre file. " +
      "Type how big the wall really is (the larger side of the curve, in m). BrickBuilder then lays the wall with real bricks at that size and scales the result so that it sits exactly on your curve – all proportions stay right. The report and the panel show the real sizes and the scale.\n\n" +
      "• UseAsDrawn – the curve really is that small (e.g. a 1 m pier): the wall is built at 1:1.\n" +
      "• PickAgain – choose another curve.\n\n" +
      "Tip: for drawings at 1:1, draw in a millimetre file with real lengths (a 5 m wall is 5000 long).";

    const string HelpSide =
      "The red arrows point into the wall body; the red outline shows its thickness.\n\n" +
      "• CurveIs switches between outer and inner edge – the wall moves to the other side of the curve.\n" +
      "• FlipSide simply puts the wall on the other side (useful for a straight line, where outer and inner are not obvious).\n\n" +
      "The thickness follows from the bond you choose later (half brick 11.5 cm, one brick 24 cm, 1½ bricks 36.5 cm, two bricks 49 cm for NF). The face you drew stays where it is; the wall grows away from it.";

    const string HelpHeight =
      "Type the height of the wall in model units. BrickBuilder rounds it to whole courses, because a brick wall can only be built in full courses.\n\n" +
      "One course = brick height + bed joint, e.g. NF: 71 + 12.3 mm = 83.3 mm, so 12 courses make 1.00 m. DF: 52 + 10.5 = 62.5 mm (16 courses per metre).\n\n" +
      "Courses lets you enter the number of courses directly.\n\n" +
      "The wall starts with a bed joint on the curve's plane, so the top of the last brick is exactly courses × course height above the curve.";

    const string HelpFormat =
      "Choose the brick size (length × width × height in mm):\n" +
      "• NF 240×115×71 – German normal format, 12 courses per metre (most common for clinker facades)\n" +
      "• DF 240×115×52 – thin format, 16 courses per metre (slimmer look)\n" +
      "• TwoDF (2DF) 240×115×113 – double thin format, 8 courses per metre\n" +
      "• RF 240×115×61 – imperial format\n" +
      "• WF 210×100×50 / WDF 210×100×65 – Waal formats (Dutch / North German facing bricks)\n" +
      "• UK 215×102.5×65 – British standard brick\n" +
      "• US 193.7×92.1×57.2 – US modular brick\n" +
      "• LF 490×115×52 – long format (only stretcher bond)\n" +
      "• Custom – type your own length, width and height.\n\n" +
      "Choosing a format also sets the usual joints, which you can change in the next step.\n" +
      "Headers (bricks seen from the end) only fit if two widths plus one joint equal one length " +
      "(e.g. 115 + 10 + 115 = 240). For bricks where this is not the case, only stretcher bond is offered.";

    const string HelpJoints =
      "• HeadJoint – the vertical joint between two bricks in a course (usually 10 mm).\n" +
      "• BedJoint – the horizontal joint between two courses (10–12 mm).\n\n" +
      "Together with the brick they define the grid of the wall:\n" +
      "• course height = brick height + bed joint (NF: 83.3 mm)\n" +
      "• brick module = (length + head joint) / 2 (NF: 125 mm). Headers, three-quarter, half and quarter bats are all made from this module, so that two headers plus a joint are exactly as long as one stretcher.\n\n" +
      "Wall lengths that are a multiple of the module (minus one joint) need no cut bricks.";

    const string HelpBond =
      "The bond is the pattern in which the bricks overlap, so that no vertical joint runs through two courses. Click a bond to see it on your wall right away.\n\n" +
      "• Stretcher (Läuferverband) – only long sides, every course shifted by half a brick. Half-brick walls and clinker facing leaves.\n" +
      "• RakingStretcher (Schleppender Läuferverband) – shifted by a quarter (Offset Third: a third) – long diagonal joint lines.\n" +
      "• Header (Binderverband) – only the ends visible, courses shifted by a quarter brick.\n" +
      "• English (Blockverband) – a stretcher course, then a header course; the stretchers line up vertically.\n" +
      "• EnglishCross (Kreuzverband) – like English, every second stretcher course shifted by half a brick; repeats after four courses and forms crosses.\n" +
      "• Flemish (Gotischer Verband) – header and stretcher alternate in every course, each header in the middle of a stretcher below.\n" +
      "• Monk (Märkischer Verband) – two stretchers and a header in every course; the header sits over the joint between two stretchers.\n" +
      "• Silesian (Schlesischer Verband) – like Flemish with three stretchers between the headers.\n" +
      "• American (Amerikanischer Verband) – a header course after several stretcher courses (HeaderCourseEvery: every 4th, 6th or 8th course). Half-brick facing leaf.\n" +
      "• Wild (Wilder Verband) – headers and stretchers mixed irregularly, but by rules: joints a quarter brick apart, never two headers side by side, at most four stretchers in a row. Shuffle gives another arrangement.\n" +
      "• Stack (Stapelverband) – every brick exactly above the one below. Continuous vertical joints: only for facing leaves with bed joint reinforcement, not load-bearing.\n\n" +
      "Thickness: HalfBrick (11.5 cm, headers are half bats – the usual clinker facing leaf), OneBrick (24 cm, real headers through the wall), OneAndHalfBrick (36.5 cm) and TwoBrick (49 cm) for English and English cross bond (values for NF/DF).\n\n" +
      "SwapCourses starts the wall with the other course.\n\n" +
      "Corners are bonded like on site: one wall runs through to the outside corner, the other butts against it, and the roles swap every course. Three-quarter bats, queen closers and quarter bats keep the joints offset. Orange bricks in the preview are cut pieces.";

    const string HelpOutput =
      "• Bricks: Blocks (light – every brick size is one block definition, ideal for large walls and rendering) or Solids (every brick an extrusion you can edit).\n" +
      "  Cut pieces (oblique corners, mitres, fitting pieces) are always solids on the layer \"Cut bricks\".\n" +
      "• Mortar: a solid wall body behind the bricks, set back by JointRecess, so the joints show mortar in renderings. Layer \"Mortar\".\n" +
      "• CoursePlans: plan drawings of the courses next to the wall, like a bond drawing (filled bricks, bats and cut pieces marked with a cross). PlanCount 0 draws one full bond cycle (2 or 4 courses).\n" +
      "• Group: puts the whole wall in one group.\n\n" +
      "Every brick stores course, piece type and size as user text (Properties ▸ Attribute User Text). The list of pieces is printed in the command history and shown in the panel.";

    /// <summary>
    /// Rebuilds the whole preview from scratch. It clears the conduit, applies the current side,
    /// draws the wall outline, and optionally lays a capped number of courses. An exception does
    /// not leave the step; its message becomes the caption and is also printed, so the user can
    /// change the setting that caused it.
    /// </summary>
    void UpdatePreview(bool bricks, string caption = null)
    {
      conduit.Clear();
      // Before a curve exists only the conduit is cleared and the views redrawn.
      if (input == null) { doc.Views.Redraw(); return; }
      try
      {
        // The side is applied on every refresh so edge and flip changes made in StepSide show at
        // once.
        input.ApplySide(s.Edge, s.Flip);
        s.Normalize();
        var eng = new Engine(input.PathLeft, s);

        // wall body
        conduit.SetOutline(input, eng.Outline(0, s.ThicknessMm, 0), bricks ? 0 : s.RealHeight);

        // The outline gets height 0 when bricks are drawn and the real height otherwise, so the
        // bricks are not hidden inside a full-height body.
        if (bricks)
        {
          // decide how many courses to lay for the preview (keeps the visible wall fast)
          int perCourse = Math.Max(1, (int)(input.PathLeft.Length / (s.L * 0.5) * Math.Max(1, s.Thickness)));
          // At least two courses are always laid so the bond's offset between courses stays
          // visible on very long paths.
          int limit = Math.Max(2, PreviewBrickLimit / perCourse);
          preview = new Engine(input.PathLeft, s).Build(limit, true);
          conduit.SetBricks(input, preview);
          // When the limit cut the wall short, the caption tells how many of the courses are
          // shown.
          if (preview.BuiltCourses < preview.Courses)
            caption += string.Format(IC, " (preview: first {0} of {1} courses)", preview.BuiltCourses, preview.Courses);
        }
        if (input.Scaled) caption = caption + " · scale " + input.ScaleText;
        conduit.Caption = caption;
        // The caption is anchored 300 mm along the first path element (or at its end if shorter)
        // and 200 mm above the top of the shown bricks, converted to world coordinates by the
        // input.
        var p0 = input.PathLeft.Elems[0];
        conduit.CaptionAt = input.ToWorld(p0.PointAt(Math.Min(p0.Length, 300)),
          (bricks ? Math.Min(s.RealHeight, (preview != null ? preview.BuiltCourses : 0) * s.CoursePitch) : s.RealHeight) + 200);
      }
      catch (Exception ex)
      {
        conduit.Caption = ex.Message;
        RhinoApp.WriteLine("BrickBuilder: " + ex.Message);
      }
      doc.Views.Redraw();
    }

    // ---- wizard steps --------------------------------------------------------------------

    // ---- 1. curve ----------------------------------------------------------------------

    Nav StepCurve()
    {
      // Holds the last error from reading a curve, shown in front of the next prompt until a curve
      // is accepted or the user picks again from the scale question.
      string status = null;
      while (true)
      {
        // A new GetObject is made on every pass because options and prompt are rebuilt each time.
        var go = new GetObject();
        string prompt = "Select the curve along the wall edge (line, polyline, arc or any curve – open or closed)";
        if (status != null) prompt = status + " " + prompt;
        go.SetCommandPrompt(prompt);
        go.GeometryFilter = ObjectType.Curve;
        go.SubObjectSelect = false;
        // Pre-selection is allowed, so a curve selected before the command is taken at once.
        go.EnablePreSelect(true, true);
        go.DeselectAllBeforePostSelect = true;

        var edgeToggle = new OptionToggle(s.Edge == EdgeKind.Inner, Opt("OuterEdge"), Opt("InnerEdge"));
        int iEdge = go.AddOptionToggle(Opt("CurveIs"), ref edgeToggle);
        int iPolyline = go.AddOption(Opt("DrawPolyline"));
        int iHelp = go.AddOption(Opt("Help"));

        var res = go.Get();
        // The edge toggle is read after every Get, whatever the result, so a change made while
        // picking is kept.
        s.Edge = edgeToggle.CurrentValue ? EdgeKind.Inner : EdgeKind.Outer;

        if (res == GetResult.Cancel) return Nav.Cancel;

        Rhino.Geometry.Curve chosen = null;
        bool drewNew = false;
        if (res == GetResult.Option)
        {
          int idx = go.Option().Index;
          // Clicking the toggle only re-prompts; its new value was already copied into the
          // settings above.
          if (idx == iEdge) continue;
          if (idx == iHelp) { ShowHelp("Curve", HelpCurve); continue; }
          if (idx == iPolyline)
          {
            Polyline created;
            // A cancelled or failed polyline draw returns to the curve prompt rather than ending
            // the wizard.
            if (RhinoGet.GetPolyline(out created) != Result.Success) continue;
            // A polyline needs at least two points to form a curve.
            if (created == null || created.Count < 2) continue;
            chosen = created.ToPolylineCurve();
            drewNew = true;
          }
        }
        else if (res == GetResult.Object)
        {
          chosen = go.Object(0).Curve();
          // Deselects the picked curve so it does not stay highlighted behind the preview.
          doc.Objects.UnselectAll();
        }

        if (chosen != null)
        {
          string err;
          var w = WallInput.FromCurve(chosen, doc, out err);
          // FromCurve returns null with an error message for curves it cannot use; the message is
          // printed and shown in the next prompt.
          if (w == null) { status = err; RhinoApp.WriteLine(err); continue; }
          // The scale question comes before the curve is accepted; PickAgain there returns to this
          // prompt and drops the candidate.
          var nav = AskScale(w);
          if (nav == Nav.Cancel) return Nav.Cancel;
          if (nav == Nav.Back) { status = null; continue; }
          // A drawn polyline is added to the document only once it has been accepted, so a
          // rejected or re-picked sketch leaves nothing behind.
          if (drewNew) doc.Objects.AddCurve(chosen);
          input = w;
          // Flip is reset for every new curve so a flip chosen for an earlier curve does not carry
          // over.
          s.Flip = false;
          if (w.Note != null) RhinoApp.WriteLine("BrickBuilder: " + w.Note);
          if (w.Scaled)
            RhinoApp.WriteLine(string.Format(IC, "Curve: {0} long as drawn = {1} at real size (scale {2}). The wall is laid with real bricks and scaled to fit the curve.",
              Model(w.LengthMm), M(w.LengthMm), w.ScaleText));
          else
            RhinoApp.WriteLine(string.Format(IC, "Curve: {0} long ({1}).",
              Model(w.LengthMm), w.Closed ? "closed" : "open"));
          return Nav.Next;
        }
      }
    }

    // ---- 1b. scale the curve up/down --------------------------------------------------

    Nav AskScale(WallInput w)
    {
      // ExtentMm is converted to metres. Curves between 2 m and 1000 m across are taken at 1:1
      // without asking.
      double ext = w.ExtentMm / 1000.0;
      if (ext >= 2.0 && ext <= 1000.0) { w.SetScale(1.0); return Nav.Next; }

      // a default a couple of wall-lengths across the curve, rounded short and sane
      double def = 0;
      // Tries scale factors in order and keeps the first that makes the size 3–80 m. Example: 0.5
      // m across gives 5 m (factor 10); 0.2 m gives 20 m (factor 100); 5000 m gives 50 m (factor
      // 0.01).
      foreach (double f in ext < 2.0 ? new double[] { 10, 100, 1000 } : new double[] { 0.1, 0.01, 0.001 })
        if (ext * f >= 3 && ext * f <= 80) { def = ext * f; break; }
      // If no factor fits, for example a curve of 0.001 m, the default falls back to 10 m.
      if (def <= 0) def = 10;
      def = Math.Round(def, 2);

      while (true)
      {
        var getExtent = new GetNumber();
        getExtent.SetCommandPrompt(string.Format(IC, ext < 2.0
          ? "The curve is only {0} across (model units: {1}) – one brick is 0.24 m. How big is the wall really, in m? (it is laid at real size and scaled to fit your curve)"
          : "The curve is {0} across (model units: {1}). How big is the wall really, in m? (it is laid at real size and scaled to fit your curve)",
          M(w.ExtentMm), UnitName()));
        getExtent.SetDefaultNumber(def);
        // The lower limit of 0.05 m is exclusive of nothing; it only rejects sizes below it.
        getExtent.SetLowerLimit(0.05, false);
        // Pressing Enter accepts the default size, handled by the fallback to def below.
        getExtent.AcceptNothing(true);
        int iAsDrawn = getExtent.AddOption(Opt("UseAsDrawn"));
        int iAgain = getExtent.AddOption(Opt("PickAgain"));
        int iHelp = getExtent.AddOption(Opt("Help"));
        var rs = getExtent.Get();
        if (rs == GetResult.Cancel) return Nav.Cancel;
        if (rs == GetResult.Option)
        {
          int idx = getExtent.Option().Index;
          if (idx == iAgain) return Nav.Back;
          if (idx == iHelp) { ShowHelp("Size of the curve", HelpScale); continue; }
          if (idx == iAsDrawn) { w.SetScale(1.0); return Nav.Next; }
          // Any other option index just repeats the question.
          continue;
        }
        // The scale factor is real size over drawn size: a curve 0.5 m across entered as 5 m gets
        // scale 10.
        double realM = rs == GetResult.Number ? getExtent.Number() : def;
        w.SetScale(realM / ext);
        return Nav.Next;
      }
    }

    /// <summary>
    /// Lets the user choose which side of the curve the wall grows to, showing the bricks after
    /// each change. Enter accepts the current side.
    /// </summary>
    Nav StepSide()
    {
      while (true)
      {
        // The preview is refreshed at the top of each pass so the last toggle or flip is visible
        // before the next prompt.
        UpdatePreview(bricks: true, caption: BondCaption());
        var go = new GetOption();
        go.SetCommandPrompt(string.Format(IC, "The arrows point into the wall ({0} thick). Curve is the {1} edge – Enter = OK",
          Mm(s.ThicknessMm), s.Edge == EdgeKind.Outer ? "outer" : "inner"));
        go.AcceptNothing(true);
        var edgeToggle = new OptionToggle(s.Edge == EdgeKind.Inner, Opt("OuterEdge"), Opt("InnerEdge"));
        int iEdge = go.AddOptionToggle(Opt("CurveIs"), ref edgeToggle);
        int iFlip = go.AddOption(Opt("FlipSide"));
        int iHelp = go.AddOption(Opt("Help"));
        int iBack = go.AddOption(Opt("Back"));

        var res = go.Get();
        if (res == GetResult.Cancel) return Nav.Cancel;
        if (res == GetResult.Option)
        {
          int idx = go.Option().Index;
          if (idx == iBack) return Nav.Back;
          if (idx == iHelp) { ShowHelp("Wall side", HelpSide); continue; }
          // Switching edge resets Flip, so the wall moves to the side that edge stands for rather
          // than staying flipped.
          if (idx == iEdge) { s.Edge = edgeToggle.CurrentValue ? EdgeKind.Inner : EdgeKind.Outer; s.Flip = false; continue; }
          // FlipSide only toggles the flag; UpdatePreview applies it on the next pass.
          if (idx == iFlip) { s.Flip = !s.Flip; continue; }
          continue;
        }
        return Nav.Next;
      }
    }

    // ---- 2+3. height: courses or model length, rounded to whole courses ------------------

    Nav StepHeight()
    {
      while (true)
      {
        UpdatePreview(bricks: true, caption: string.Format(IC, "{0} courses = {1} · {2}",
          s.Courses, Mm(s.RealHeight), BondCaption()));
        var getNumber = new GetNumber();
        // With a scaled curve the height is asked in real metres, without scaling in model units.
        bool scaled = input.Scaled;
        getNumber.SetCommandPrompt(string.Format(IC, scaled
          ? "Wall height in m at real size (rounded to whole courses: now {1} × {2} = {3}; drawn at {4})"
          : "Wall height in {0} (rounded to whole courses: now {1} × {2} = {3})",
          UnitName(), s.Courses, Mm(s.CoursePitch), Mm(s.RealHeight), input.ScaleText));
        // the default is the current height: in m when scaled, in model units when not
        getNumber.SetDefaultNumber(scaled ? s.HeightMm / 1000.0 : s.HeightMm / input.ToMm);
        // Zero is allowed as input; a height that gives fewer than one course is raised to one
        // course below.
        getNumber.SetLowerLimit(0.0, true);
        getNumber.AcceptNothing(true);
        // Course count ranges from 1 to 2000.
        var courses = new OptionInteger(s.Courses, 1, 2000);
        int iCourses = getNumber.AddOptionInteger(Opt("Courses"), ref courses, "number of courses");
        int iHelp = getNumber.AddOption(Opt("Help"));
        int iBack = getNumber.AddOption(Opt("Back"));

        var res = getNumber.Get();
        if (res == GetResult.Cancel) return Nav.Cancel;
        if (res == GetResult.Option)
        {
          int idx = getNumber.Option().Index;
          if (idx == iBack) return Nav.Back;
          if (idx == iHelp) { ShowHelp("Height", HelpHeight); continue; }
          // Setting courses writes the height as count times course pitch, e.g. 12 × 83.3 mm =
          // 999.6 mm, then re-prompts to show the new preview.
          if (idx == iCourses) { s.HeightMm = courses.CurrentValue * s.CoursePitch; continue; }
          continue;
        }
        // Enter without a number keeps the current height and moves on.
        if (res == GetResult.Number)
          s.HeightMm = scaled ? getNumber.Number() * 1000.0 : getNumber.Number() * input.ToMm;   // m when scaled, model units when not
        // A height too small for a single course becomes exactly one course.
        if (s.Courses < 1) s.HeightMm = s.CoursePitch;
        RhinoApp.WriteLine(string.Format(IC, "Height: {0} courses × {1} = {2}.", s.Courses, Mm(s.CoursePitch), Mm(s.RealHeight)));
        return Nav.Next;
      }
    }

    // ---- 4. brick format ---------------------------------------------------------------

    Nav StepFormat()
    {
      while (true)
      {
        UpdatePreview(bricks: true, caption: s.FormatLabel + " · " + BondCaption());
        var go = new GetOption();
        go.SetCommandPrompt(string.Format(IC, "Brick format (length × width × height) – now {0} mm. Enter = keep", s.FormatLabel));
        go.AcceptNothing(true);
        var presets = BrickFormat.Presets;
        // Maps each preset to the option index Rhino gave it, so a clicked index can be turned
        // back into a preset.
        var presetOptions = new int[presets.Length];
        for (int i = 0; i < presets.Length; i++)
          presetOptions[i] = go.AddOption(Opt(OptionName(presets[i].Name)));
        int iCustom = go.AddOption(Opt("Custom"));
        int iHelp = go.AddOption(Opt("Help"));
        int iBack = go.AddOption(Opt("Back"));

        var res = go.Get();
        if (res == GetResult.Cancel) return Nav.Cancel;
        if (res == GetResult.Option)
        {
          int idx = go.Option().Index;
          if (idx == iBack) return Nav.Back;
          if (idx == iHelp) { ShowHelp("Brick format", HelpFormat); continue; }
          // IndexOf returns -1 for any index that is not a preset option.
          int pi = Array.IndexOf(presetOptions, idx);
          if (pi >= 0)
          {
            // ApplyFormat also changes the joints, which are printed here and can be changed in
            // the next step.
            s.ApplyFormat(presets[pi]);
            s.Normalize();
            RhinoApp.WriteLine(string.Format(IC, "{0}: {1}. Joints set to {2} head / {3} bed.", presets[pi].Name, presets[pi].Note, Mm(s.HeadJoint), Mm(s.BedJoint)));
          }
          else if (idx == iCustom)
          {
            var nav = AskCustom();
            // Cancelling the custom dimensions leaves this loop and returns Cancel, ending the
            // wizard.
            if (nav == Nav.Cancel) break;
          }
        }
        else return Nav.Next;
      }
      return Nav.Cancel;
    }

    /// <summary>
    /// Asks for length, width and height in turn, each defaulting to the current value; Enter keeps
    /// that value. Values are accepted from 10 to 1000 mm.
    /// </summary>
    Nav AskCustom()
    {
      double len = s.L, wid = s.W, hei = s.H;
      var fields = new[] { ("length", len), ("width", wid), ("height", hei) };
      for (int i = 0; i < 3; i++)
      {
        var getDim = new GetNumber();
        getDim.SetCommandPrompt("Brick " + fields[i].Item1 + " in mm");
        getDim.SetDefaultNumber(fields[i].Item2);
        getDim.SetLowerLimit(10.0, false);
        getDim.SetUpperLimit(1000.0, false);
        getDim.AcceptNothing(true);
        var rs = getDim.Get();
        // Cancel returns before anything is written, so the settings keep the previous format.
        if (rs == GetResult.Cancel) return Nav.Cancel;
        if (rs == GetResult.Number)
        {
          if (i == 0) len = getDim.Number();
          if (i == 1) wid = getDim.Number();
          if (i == 2) hei = getDim.Number();
        }
      }
      s.FormatName = "Custom";
      // The larger of the first two numbers becomes the length: entering 115 then 240 gives L 240
      // and W 115.
      s.L = Math.Max(len, wid);
      s.W = Math.Min(len, wid);
      s.H = hei;
      s.Normalize();
      // Headers need two widths plus a head joint to equal one length; if not, only stretcher
      // bonds will be offered in StepBond.
      if (!s.HeadersPossible)
        RhinoApp.WriteLine(string.Format(IC,
          "Note: two widths plus a joint ({0}) do not make one length ({1}) – only stretcher bond is possible with this brick.",
          Mm(2 * s.W + s.HeadJoint), Mm(s.L)));
      return Nav.Next;
    }

    // ---- 5. joints ---------------------------------------------------------------------

    Nav StepJoints()
    {
      while (true)
      {
        UpdatePreview(bricks: true, caption: string.Format(IC, "joints {0} / {1} · {2}",
          Mm(s.HeadJoint), Mm(s.BedJoint), BondCaption()));
        var go = new GetOption();
        // Courses per metre is 1000 over the course pitch, e.g. 1000 / 83.3 ≈ 12.
        go.SetCommandPrompt(string.Format(IC, "Joints: head {0}, bed {1} → course height {2} ({3:0.#} courses per metre), brick module {4}. Enter = OK",
          Mm(s.HeadJoint), Mm(s.BedJoint), Mm(s.CoursePitch), 1000.0 / s.CoursePitch, Mm(s.Module)));
        go.AcceptNothing(true);
        // Both joints are limited to 0–50 mm.
        var headJ = new OptionDouble(s.HeadJoint, 0, 50);
        var bedJ = new OptionDouble(s.BedJoint, 0, 50);
        go.AddOptionDouble(Opt("HeadJoint"), ref headJ, "vertical joint between bricks in mm (usually 10)");
        go.AddOptionDouble(Opt("BedJoint"), ref bedJ, "horizontal joint between courses in mm (usually 10–12)");
        int iHelp = go.AddOption(Opt("Help"));
        int iBack = go.AddOption(Opt("Back"));

        var res = go.Get();
        // Joint values are copied after every Get, including Enter, so the last typed values are
        // kept when moving on.
        s.HeadJoint = headJ.CurrentValue;
        s.BedJoint = bedJ.CurrentValue;
        if (res == GetResult.Cancel) return Nav.Cancel;
        if (res == GetResult.Option)
        {
          int idx = go.Option().Index;
          if (idx == iBack) return Nav.Back;
          if (idx == iHelp) { ShowHelp("Joints", HelpJoints); continue; }
          // Normalize runs after a joint change so HeadersPossible reflects the new head joint
          // before the note is printed.
          s.Normalize();
          if (!s.HeadersPossible)
            RhinoApp.WriteLine(string.Format(IC,
              "Note: two brick widths plus one head joint ({0}) no longer make one brick length ({1}) – only stretcher bond is possible.",
              Mm(2 * s.W + s.HeadJoint), Mm(s.L)));
          continue;
        }
        return Nav.Next;
      }
    }

    // ---- 6. bond + thickness -------------------------------------------------------------

    static readonly BondType[] Bonds = new[]
    {
      BondType.Stretcher, BondType.RakingStretcher, BondType.Header, BondType.English,
      BondType.EnglishCross, BondType.Flemish, BondType.Monk, BondType.Silesian,
      BondType.American, BondType.Wild, BondType.Stack
    };

    /// <summary>
    /// Offers bonds, thickness and the extra settings of the current bond, with the preview updated
    /// after every click. Enter continues. Any preview warnings are printed once when leaving
    /// forward.
    /// </summary>
    Nav StepBond()
    {
      while (true)
      {
        // Normalize runs before the preview and before HeadersPossible is read for the option
        // list.
        s.Normalize();
        UpdatePreview(bricks: true, caption: BondCaption());
        var go = new GetOption();
        go.SetCommandPrompt(string.Format(IC, "Bond – now {0}, {1} thick. Click a bond to see it on the wall, Enter = continue",
          WallSettings.BondName(s.Bond), Mm(s.ThicknessMm)));
        go.AcceptNothing(true);
        var bondIdx = new int[Bonds.Length];
        for (int i = 0; i < Bonds.Length; i++)
        {
          // Bonds that are not offered get a negative entry, so a clicked option index can never
          // match them in Array.IndexOf.
          bondIdx[i] = -100 - i;                               // headers only possible for some brick lengths
          // When the brick cannot form headers, only stretcher-only bonds are added.
          if (WallSettings.IsStretcherOnly(Bonds[i]) || s.HeadersPossible)
            bondIdx[i] = go.AddOption(Opt(Bonds[i].ToString()));
        }
        var allowed = WallSettings.AllowedThickness(s.Bond);
        int iThickness = -1;
        // The thickness list appears only when the current bond allows more than one thickness;
        // its default is the current one, or the first if it is not in the list.
        if (allowed.Length > 1)
          iThickness = go.AddOptionList(Opt("Thickness"), allowed.Select(WallSettings.ThicknessName).ToList(), Math.Max(0, Array.IndexOf(allowed, s.Thickness)));
        int iOffset = -1, iEvery = -1, iShuffle = -1;
        // Offset, header spacing and shuffle appear only for the bond they belong to; their
        // indexes stay -1 otherwise, which never matches a clicked option.
        if (s.Bond == BondType.RakingStretcher)
          iOffset = go.AddOptionList(Opt("Offset"), new[] { "Quarter", "Third" }, s.Offset == StretcherOffset.Third ? 1 : 0);
        var ev = new[] { 4, 6, 8 };
        if (s.Bond == BondType.American)
          iEvery = go.AddOptionList(Opt("HeaderCourseEvery"), new[] { "Every4th", "Every6th", "Every8th" }, Math.Max(0, Array.IndexOf(ev, s.HeaderEvery)));
        if (s.Bond == BondType.Wild)
          iShuffle = go.AddOption(Opt("Shuffle"));
        var swap = new OptionToggle(s.SwapCourses, Opt("No"), Opt("Yes"));
        int iSwap = go.AddOptionToggle(Opt("SwapCourses"), ref swap);
        int iHelp = go.AddOption(Opt("Help"));
        int iBack = go.AddOption(Opt("Back"));

        var res = go.Get();
        if (res == GetResult.Cancel) return Nav.Cancel;
        if (res == GetResult.Option)
        {
          var option = go.Option();
          int idx = option.Index;
          if (idx == iBack) return Nav.Back;
          if (idx == iHelp) { ShowHelp("Bond", HelpBond); continue; }
          if (idx == iSwap) { s.SwapCourses = swap.CurrentValue; continue; }
          if (idx == iThickness)
          {
            // The list index is clamped to the allowed range before use.
            int i = Math.Max(0, Math.Min(allowed.Length - 1, option.CurrentListOptionIndex));
            s.Thickness = allowed[i];
            continue;
          }
          if (idx == iOffset)
          {
            s.Offset = option.CurrentListOptionIndex == 1 ? StretcherOffset.Third : StretcherOffset.Quarter;
            continue;
          }
          if (idx == iEvery)
          {
            s.HeaderEvery = ev[Math.Max(0, Math.Min(2, option.CurrentListOptionIndex))];
            continue;
          }
          // Shuffle only changes the seed, which gives a new Wild arrangement on the next preview.
          if (idx == iShuffle) { s.WildSeed = s.WildSeed + 1; continue; }
          int bi = Array.IndexOf(bondIdx, idx);
          if (bi >= 0)
          {
            s.Bond = Bonds[bi];
            var ok = WallSettings.AllowedThickness(s.Bond);
            // A new bond keeps the current thickness if allowed; otherwise it takes 2 if that is
            // allowed, else the first allowed value.
            if (!ok.Contains(s.Thickness)) s.Thickness = ok.Contains(2) ? 2 : ok[0];
            RhinoApp.WriteLine(WallSettings.BondName(s.Bond) + ": " + WallSettings.BondDescription(s.Bond));
          }
        }
        else break;
      }
      // Warnings come from the last preview, so they refer to the settings just accepted.
      if (preview != null)
        foreach (string w in preview.Warnings) RhinoApp.WriteLine("BrickBuilder: " + w);
      return Nav.Next;
    }

    // ---- 7. output ---------------------------------------------------------------------

    Nav StepOutput()
    {
      while (true)
      {
        var go = new GetOption();
        go.SetCommandPrompt("Output – Enter = build the wall");
        go.AcceptNothing(true);
        var kind = new OptionToggle(s.Output == OutputKind.Solids, Opt("Blocks"), Opt("Solids"));
        go.AddOptionToggle(Opt("Bricks"), ref kind);
        var mortar = new OptionToggle(s.Mortar, Opt("No"), Opt("Yes"));
        go.AddOptionToggle(Opt("Mortar"), ref mortar);
        // Joint recess is limited to 0–30 mm and only offered while Mortar is on.
        var mortarRecess = new OptionDouble(s.MortarRecess, 0, 30);
        if (s.Mortar) go.AddOptionDouble(Opt("JointRecess"), ref mortarRecess, "how far the mortar sits behind the brick face, in mm");
        var plans = new OptionToggle(s.CoursePlans, Opt("No"), Opt("Yes"));
        go.AddOptionToggle(Opt("CoursePlans"), ref plans);
        // Plan count ranges 0–50, where 0 means one full bond cycle; it is only offered while
        // CoursePlans is on.
        var count = new OptionInteger(s.CoursePlanCount, 0, 50);
        if (s.CoursePlans) go.AddOptionInteger(Opt("PlanCount"), ref count, "number of course plans, 0 = one full bond cycle");
        var group = new OptionToggle(s.Group, Opt("No"), Opt("Yes"));
        go.AddOptionToggle(Opt("Group"), ref group);
        int iHelp = go.AddOption(Opt("Help"));
        int iBack = go.AddOption(Opt("Back"));

        var res = go.Get();
        // All toggles are copied after every Get, so switching Mortar or CoursePlans on shows
        // their extra option on the next pass.
        s.Output = kind.CurrentValue ? OutputKind.Solids : OutputKind.Blocks;
        s.Mortar = mortar.CurrentValue;
        s.MortarRecess = mortarRecess.CurrentValue;
        s.CoursePlans = plans.CurrentValue;
        s.CoursePlanCount = count.CurrentValue;
        s.Group = group.CurrentValue;
        if (res == GetResult.Cancel) return Nav.Cancel;
        if (res == GetResult.Option)
        {
          int idx = go.Option().Index;
          if (idx == iBack) return Nav.Back;
          if (idx == iHelp) { ShowHelp("Output", HelpOutput); continue; }
          // Options re-prompt with the rebuilt list; only Enter returns Next and starts the build
          // in Run.
          continue;
        }
        return Nav.Next;
      }
    }
  }
}
