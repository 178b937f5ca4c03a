/*
 * Guides the user through a command-line sequence that sets up either a planar truss along a curve
 * or a space frame over a rectangle, designs it, and adds the resulting geometry to the document.
 * Run walks an array of step methods by index. Each step loops on a Rhino getter, edits the shared
 * settings s and returns Next, Back or Cancel. Most steps call UpdatePreview, which rebuilds
 * topology and design only when the settings signature has changed, then hands the result to the
 * preview conduit. The curve step must set cf, or the rectangle step must set rf, before later
 * steps can preview anything or the final build can run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.DocObjects;
using Rhino.UI;
using TrussBuilder.Core;

namespace TrussBuilder.RhinoUI
{
    /// <summary>The console wizard. Every choice shows the result live in the viewport behind the command line.</summary>
    public sealed partial class Wizard
    {
        /// <summary>
        /// Document that receives redraws and picked input, and that gets the final geometry; it is
        /// fixed for the wizard's lifetime.
        /// </summary>
        readonly RhinoDoc doc;
        /// <summary>
        /// Settings edited by every step. They are loaded at the start of Run and saved back only
        /// when the step loop ends without Cancel or an exception.
        /// </summary>
        TrussSettings s;
        /// <summary>
        /// Set by StepCurve. While it is null, Span falls back to 10 and truss previews are
        /// skipped.
        /// </summary>
        CurveFrame cf;
        /// <summary>
        /// Last truss topology built by UpdatePreview. It is null when building failed, which makes
        /// RunDesign try a forced rebuild.
        /// </summary>
        TrussTopology topo;
        /// <summary>
        /// Created in Run and switched on by the step loop only once a frame exists.
        /// </summary>
        PreviewConduit conduit;
        /// <summary>
        /// Most recent design result, shared by both structure kinds. A non-null Error marks it as
        /// unusable for output.
        /// </summary>
        DesignResult design;
        /// <summary>
        /// Signature of the settings behind the current preview. It is set to null whenever the
        /// next UpdatePreview must rebuild even though the settings look unchanged.
        /// </summary>
        string lastSignature;
        /// <summary>
        /// When set, the start step is skipped and this kind replaces the one from the saved
        /// settings.
        /// </summary>
        readonly StructureKind? presetKind;
        /// <summary>
        /// Set by StepRect; the space-frame counterpart of cf, needed before any space preview or
        /// build.
        /// </summary>
        RectFrame rf;
        /// <summary>
        /// Last space-frame topology built by UpdateSpacePreview; null when building failed.
        /// </summary>
        SpaceTopology stopo;
        /// <summary>
        /// -1 means no default depth has been derived yet. Otherwise it holds the Span for which
        /// StepPanels last reset depth and panel count, so going Back and Next keeps the user's
        /// edits unless the span changes.
        /// </summary>
        double depthForSpan = -1;
        /// <summary>
        /// Same role for StepModules, keyed on LxM + LyM. The starting value of -1 forces the first
        /// initialisation.
        /// </summary>
        double spaceDepthFor = -1;

        /// <summary>
        /// Only stores its arguments; the settings and the conduit are created when Run starts.
        /// </summary>
        public Wizard(RhinoDoc doc, StructureKind? kind = null)
        {
            this.doc = doc;
            this.presetKind = kind;
        }

        /// <summary>Run the steps. Returns Success if the model was built.</summary>
        public Result Run()
        {
            // Without a plugin instance the wizard starts from default settings, and nothing is
            // saved at the end.
            s = TrussBuilderPlugin.Instance != null ? TrussBuilderPlugin.Instance.LoadSettings() : new TrussSettings();
            if (presetKind.HasValue) s.Kind = presetKind.Value;       // the calling command fixed the structure kind
            if (s.Kind == StructureKind.Space) s.Material = MaterialKind.Steel;     // space frames are steel tubes + balls
            // Manual section choices kept from a previous run are dropped, so the first design
            // chooses every section automatically.
            ClearOverrides();
            // A fresh conduit per run. It stays disabled until the loop enables it for a step that
            // has a frame.
            conduit = new PreviewConduit();
            // step order differs per structure kind – but both lists share the same slot numbers
            Func<Nav>[] trussSteps = { StepStart, StepCurve, StepPanels, StepType, StepShape, StepDepth, StepLoads, StepMaterialDetails, StepDesign, StepOutput };
            // Index i means the same slot in both lists (0 start, 1 frame pick, 6 loads, 8 design,
            // 9 output). Switching the kind in slot 0 therefore keeps the loop position valid in
            // the other list.
            Func<Nav>[] spaceSteps = { StepStart, StepRect, StepModules, StepSpaceType, StepSpaceDepth, StepSupports, StepLoads, StepSpaceSections, StepDesign, StepOutput };
            int first = presetKind.HasValue ? 1 : 0;              // skip the start choice if the kind is already fixed
            try
            {
                // The loop has no condition. The list is re-chosen on every pass because StepStart
                // may change s.Kind, and the exit test uses that list's length.
                for (int i = first; ; )
                {
                    var steps = s.Kind == StructureKind.Space ? spaceSteps : trussSteps;
                    if (i >= steps.Length) break;
                    // The preview stays off for the start and frame-picking slots, and until the
                    // frame for the current kind exists. For example, after Back from slot 2 to
                    // slot 1 the preview is hidden while the user picks again.
                    conduit.Enabled = i >= 2 && (s.Kind == StructureKind.Space ? rf != null : cf != null);
                    doc.Views.Redraw();
                    // Each step blocks on command-line input and returns how the user left it.
                    Nav nav = steps[i]();
                    if (nav == Nav.Cancel) return Rhino.Commands.Result.Cancel;
                    // Back never goes before the first slot. With a preset kind, Back from the
                    // curve step simply reruns the curve step.
                    if (nav == Nav.Back) { i = Math.Max(first, i - 1); continue; }
                    // Any result other than Cancel or Back advances, including a step that ended
                    // with Enter.
                    i++;
                }
            }
            catch (Exception ex)
            {
                // An exception thrown inside a step ends the wizard as Failure with the settings
                // unsaved. The finally block below still hides the preview.
                RhinoApp.WriteLine("TrussBuilder: " + ex.Message);
                return Rhino.Commands.Result.Failure;
            }
            finally
            {
                // Runs on every exit from the loop, including the Cancel return, so the conduit
                // never keeps drawing after the command ends.
                conduit.Enabled = false;
                doc.Views.Redraw();
            }
            // Settings are saved before the final design, so they persist even if the build below
            // fails.
            if (TrussBuilderPlugin.Instance != null) TrussBuilderPlugin.Instance.SaveSettings(s);
            // The last design may be missing or failed, for example if the last preview could not
            // be built. One fresh attempt is made before giving up.
            if (design == null || design.Error != null) RunDesign();
            if (design == null || design.Error != null) return Rhino.Commands.Result.Failure;
            // Stays empty if building throws; the report and the last-result record are still
            // produced.
            var created = new List<System.Guid>();
            try
            {
                if (s.Kind == StructureKind.Space)
                {
                    // Both builders are created with the current frame and design and expose the
                    // ids of the objects they added.
                    var gb = new SpaceGeometryBuilder(doc, rf, design);
                    gb.Build();
                    created = gb.Created;
                }
                else
                {
                    // preview: false marks this as the real build, unlike the preview builders
                    // created in UpdatePreview.
                    var gb = new GeometryBuilder(doc, cf, design, preview: false);
                    gb.Build();
                    created = gb.Created;
                }
            }
            catch (Exception ex)
            {
                // A geometry failure is only printed. Success is still returned because the design
                // itself is valid and is recorded below.
                RhinoApp.WriteLine(Loc.T("TrussBuilder: geometry error – ", "TrussBuilder: Fehler bei der Geometrie – ") + ex.Message);
            }
            // The same report lines are printed and passed on to SetLastResult together with the
            // created object ids.
            var report = Report.Lines(design);
            foreach (var line in report) RhinoApp.WriteLine(line);
            TrussBuilderPlugin.SetLastResult(design, report, created, doc);
            doc.Views.Redraw();
            return Rhino.Commands.Result.Success;
        }

        /// <summary>Strip accents/umlauts and anything that is not a letter, digit or underscore.</summary>
        static string Ascii(string s)
        {
            // Each German umlaut and ß expands to two ASCII letters. Every other character outside
            // a–z, A–Z, 0–9 and underscore is dropped, including spaces, hyphens and other
            // accented letters such as é. For example, "Höhe an" becomes "Hoehean".
            var b = new System.Text.StringBuilder();
            foreach (char c in s)
                switch (c)
                {
                    case 'ä': b.Append("ae"); break;
                    case 'ö': b.Append("oe"); break;
                    case 'ü': b.Append("ue"); break;
                    case 'Ä': b.Append("Ae"); break;
                    case 'Ö': b.Append("Oe"); break;
                    case 'Ü': b.Append("Ue"); break;
                    case 'ß': b.Append("ss"); break;
                    default:
                        if ((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == '_') b.Append(c);
                        break;
                }
            return b.ToString();
        }

        /// <summary>
        /// Builds a Rhino option name from display text in up to three attempts, each checked
        /// against Rhino's option-name rule, or the list-value rule when isValue is set. The
        /// attempts are: spaces removed, then transliterated by Ascii, then underscores also
        /// removed. Returns null when all three fail, for example for text with no letters or
        /// digits. For example, "Top Chord" passes at once as "TopChord".
        /// </summary>
        static string ValidName(string name, bool isValue)
        {
            string c = name.Replace(" ", "");
            Func<string, bool> ok = x => !string.IsNullOrEmpty(x)
                && (isValue ? CommandLineOption.IsValidOptionValueName(x) : CommandLineOption.IsValidOptionName(x));
            if (ok(c)) return c;
            c = Ascii(c);
            if (ok(c)) return c;
            c = c.Replace("_", "");
            return ok(c) ? c : null;
        }

        /// <summary>
        /// An unusable English name falls back to "Option", and an unusable German name falls back
        /// to the English one, so a pair is always returned.
        /// </summary>
        static LocalizeStringPair Opt(string en, string de, bool isValue = false)
        {
            // Rhino: the first string identifies the option and must be a valid name (letters/digits/underscore),
            // the second one is shown when the interface language is German.
            string e = ValidName(en, isValue) ?? "Option";
            string g = Loc.German ? (ValidName(de, isValue) ?? e) : e;
            return new LocalizeStringPair(e, g);
        }

        /// <summary>
        /// The German label is already written without an umlaut, so ValidName accepts it
        /// unchanged.
        /// </summary>
        static LocalizeStringPair Back() => Opt("Back", "Zurueck");

        /// <summary>
        /// Every step adds this option and handles it by calling ShowHelp and redrawing its prompt.
        /// </summary>
        static LocalizeStringPair HelpOpt() => Opt("Help", "Hilfe");

        /// <summary>
        /// If the message dialog throws, for example when no UI is available, the text is printed
        /// on the command line instead.
        /// </summary>
        void ShowHelp(string title, string text)
        {
            try { Dialogs.ShowMessage(text, "TrussBuilder – " + title); }
            catch { RhinoApp.WriteLine(text); }
        }

        /// <summary>
        /// Resets the four manual section slots to null, which Signature prints as "-". Steps call
        /// this whenever a setting changes member forces or section families, so a hand-picked
        /// section does not carry over to a different design.
        /// </summary>
        void ClearOverrides()
        {
            for (int i = 0; i < 4; i++) s.SectionOverride[i] = null;
        }

        /// <summary>
        /// These values are span divisors, so the larger one gives the shallower depth. For steel
        /// at 24 m span: RatioMin gives 24/15 = 1.6 m, RatioMax gives 24/10 = 2.4 m, and
        /// RatioDefault gives 24/12 = 2.0 m.
        /// </summary>
        double RatioMin => s.Material == MaterialKind.Steel ? 15 : 12;

        double RatioMax => s.Material == MaterialKind.Steel ? 10 : 8;

        double RatioDefault => s.Material == MaterialKind.Steel ? 12 : 10;

        /// <summary>
        /// Clamped to at least 0.1, so divisions by Span, or by depths derived from it, never
        /// divide by zero. The value 10 is used before a curve exists.
        /// </summary>
        double Span => cf == null ? 10 : Math.Max(0.1, cf.HorizontalSpanM);

        /// <summary>
        /// Formats a length with two decimals through Loc.F and appends the metre unit; used in
        /// every prompt that shows a length.
        /// </summary>
        static string M(double v) => Loc.F(v, 2) + " m";

        // ------------------------------ help texts (space frame) ------------------------------

        const string HelpRect =
"Pick (or draw) the rectangle the space frame covers – in the Top view, horizontal.\n\n" +
"RectangleIs\n" +
"• TopLayer: the rectangle is the top layer (roof level), the frame hangs below it.\n" +
"• BottomLayer: the rectangle is the bottom layer, the frame stands on it.\n\n" +
"The supports are on the layer of the rectangle (its edge nodes or its corners).\n\n" +
"Units: in a millimetre file a 20 m roof is a rectangle of 20000. If the size is unusual you are asked which length you mean.";

        /// <summary>
        /// Shown by the Help option of StepModules. The 1.4 × depth rule here matches the module
        /// size StepModules derives on first entry.
        /// </summary>
        const string HelpModules =
"The rectangle is divided into a grid of modules (squares or rectangles).\n\n" +
"• Each module gets one node on the top and one on the bottom layer, connected by diagonals.\n" +
"• Module size ≈ 1.4 × depth gives diagonals at about 45° – efficient and calm.\n" +
"• Typical module sizes: 1.5 – 3.0 m. Smaller modules = more members and nodes, lighter tubes.\n\n" +
"Type a module size in metres, or set ModulesX / ModulesY directly.";

        /// <summary>
        /// Shown by StepSpaceType; the option names in it match the two options that step adds.
        /// </summary>
        const string HelpSpaceType =
"• OffsetPyramids (MERO type): the bottom grid is shifted by half a module, every bottom node is connected to the 4 top nodes above it – inverted pyramids. The classic space frame: few member types, very stiff in both directions.\n" +
"• OrthogonalGrid: top and bottom grid lie on top of each other, connected by verticals and diagonals – a grid of planar trusses in both directions. The edge fields of the top layer get horizontal diagonals so the grid can't shear.\n\n" +
"Click through both – the result is shown immediately.";

        /// <summary>
        /// Shown by StepSpaceDepth, whose L15/L20/L25 buttons divide RefSpan, the shorter or longer
        /// side depending on the supports.
        /// </summary>
        const string HelpSpaceDepth =
"Depth = distance between the axes of the top and bottom layer.\n\n" +
"A space frame spans in two directions, so it can be shallower than a planar truss:\n" +
"• supported along all edges: about span/20 – span/25 (span = shorter side)\n" +
"• supported at the 4 corners: about span/15 (span = longer side)\n\n" +
"Deeper = lighter tubes and less deflection. Click L15 / L20 / L25 or type a value.";

        /// <summary>
        /// Shown by StepSupports; the two option names in it match that step's options.
        /// </summary>
        const string HelpSupports =
"• AllEdgeNodes: every node on the edge of the rectangle is supported – e.g. on walls or a ring of columns. Most efficient.\n" +
"• FourCorners: only the 4 corners are supported (4 columns). Long free edges – needs a deeper frame and bigger tubes.\n\n" +
"Supports carry vertical loads; horizontally the frame is held at three corners only, so it can expand freely with temperature.";

        /// <summary>
        /// Shown by StepSpaceSections, which offers only the steel grade and the SameChords toggle.
        /// </summary>
        const string HelpSpaceSections =
"Space frames are built from round steel tubes (CHS) connected by solid steel ball nodes – like the MERO system. Each tube end has a cone with a high-strength bolt (grade 10.9) that is screwed into the ball.\n\n" +
"• SteelGrade: S235 standard, S355 stronger (smaller tubes).\n" +
"• SameChords: top and bottom layer get the same tube.\n\n" +
"The plugin sizes the tubes per group (top layer, bottom layer, diagonals, verticals) and chooses the ball diameter from the largest tube.";

        // the preview signature skips geometry work: steps that don't change the truss redraw from cache
        string Signature()
        {
            // Every input that affects the preview goes into one string, so a single comparison
            // decides whether a rebuild is needed.
            var sb = new System.Text.StringBuilder();
            // Keys are sorted so the text does not depend on the map's enumeration order, and
            // equal settings always give equal strings.
            foreach (var kv in s.ToMap().OrderBy(k => k.Key)) sb.Append(kv.Key).Append('=').Append(kv.Value).Append(';');
            // Unset overrides are written as "-", so clearing or setting an override always
            // changes the text.
            sb.Append(string.Join(",", s.SectionOverride.Select(x => x ?? "-")));
            // "R" round-trip formatting keeps every digit, so even a slightly different curve
            // length or scale changes the signature.
            sb.Append(cf != null ? cf.LengthM.ToString("R") + "/" + cf.ToM.ToString("R") : "");
            // The rectangle part includes the origin, so picking an equal-sized rectangle
            // elsewhere still forces a rebuild.
            sb.Append(rf != null ? "|rect" + rf.LxM.ToString("R") + "/" + rf.LyM.ToString("R") + "/" + rf.Origin.ToString() : "");
            return sb.ToString();
        }

        // normalises settings, rebuilds topology and design, then shows the model in the viewport
        void UpdatePreview(bool withCopies = false)
        {
            // Space frames use their own preview path. The truss path below needs cf and returns
            // silently without it.
            if (s.Kind == StructureKind.Space) { UpdateSpacePreview(); return; }
            if (cf == null) return;
            // The panel count is corrected first, so s.Panels always holds a count the current
            // pattern accepts and the signature reflects the corrected value.
            s.Panels = TopologyBuilder.AdjustPanels(s, s.Panels, out _);
            // The output step passes withCopies, which gives a key distinct from the plain
            // preview, so entering or leaving that step always rebuilds.
            string sig = Signature() + (withCopies ? "|copies" : "");
            // Cache hit: the settings are unchanged, so only a redraw is needed.
            if (sig == lastSignature) { doc.Views.Redraw(); return; }
            lastSignature = sig;
            var copies = withCopies ? CopyOffsets() : null;
            // A topology failure is treated like an unusable result: both topo and design are
            // cleared.
            try { topo = TopologyBuilder.Build(s, cf.Stations(s.Panels)); }
            catch { topo = null; design = null; }
            // Nothing is drawn and no caption is shown until the settings give a buildable
            // topology.
            if (topo == null) { conduit.Set(null, null, null); conduit.Caption = null; doc.Views.Redraw(); return; }
            // Design exceptions are turned into an error result, so the preview can still show the
            // axes with a "Not stable" caption.
            try { design = Designer.Run(s, topo); }
            catch (Exception ex) { design = new DesignResult { Error = ex.Message }; }
            // Only the axes are drawn when the design failed, or in the output step when Axes
            // detail is selected.
            if (design.Error != null || (s.Detail == DetailLevel.Axes && withCopies))
            {
                conduit.Set(topo, cf, copies);
                conduit.Caption = design.Error != null ? Loc.T("Not stable – ", "Nicht stabil – ") + Loc.TypeName(s.Type) : null;
            }
            else
            {
                try
                {
                    var gb = new GeometryBuilder(doc, cf, design, preview: true);
                    var mode = withCopies ? s.Detail : DetailLevel.Full;   // before the output step the preview shows the full truss with its joints
                    conduit.SetSolids(topo, cf, gb.PreviewItems(mode), copies);
                }
                catch { conduit.Set(topo, cf, copies); }
                conduit.Caption = Caption();
            }
            doc.Views.Redraw();
        }

        string Caption()
        {
            // No caption without a valid design; the caller then shows none.
            if (design == null || design.Error != null) return null;
            // Groups flagged as not present are skipped, so the caption lists only member groups
            // this truss actually has.
            string[] names = design.Groups.Where(g => g.Present).Select(g => Short(g.Group) + " " + g.Name).ToArray();
            // DefaultIfEmpty(0) keeps Max from throwing when no group is present; the caption then
            // shows η 0.
            double eta = design.Groups.Where(g => g.Present).Select(g => g.Eta).DefaultIfEmpty(0).Max();
            // The mark follows design.Ok, not the maximum η computed above.
            string mark = design.Ok ? "✓" : "⚠";
            return string.Join(" · ", names) + "  η " + Report.Eta(eta) + " " + mark;
        }

        static string Short(MemberGroup g)
        {
            // Any group other than the three named ones gets the diagonal label, matching the
            // default case in GroupOpt.
            switch (g)
            {
                case MemberGroup.TopChord: return Loc.T("TC", "OG");
                case MemberGroup.BottomChord: return Loc.T("BC", "UG");
                case MemberGroup.Vertical: return Loc.T("V", "Pf");
                default: return Loc.T("D", "St");
            }
        }

        void ForcePreview(bool withCopies = false)
        {
            // Clearing the cached signature makes UpdatePreview rebuild even when no setting
            // changed. StepDesign and RunDesign rely on this to get a fresh design.
            lastSignature = null;
            UpdatePreview(withCopies);
        }

        // ---------------- starting a new truss (re-run) ----------------
        Nav StepStart()
        {
            while (true)
            {
                var go = new GetOption();
                // The default named in the prompt is the current kind and material, which Enter
                // keeps.
                string def = s.Kind == StructureKind.Space ? "SpaceFrame" : (s.Material == MaterialKind.Steel ? "SteelTruss" : "TimberTruss");
                go.SetCommandPrompt("TrussBuilder – what do you want to build? Truss along a curve (steel or timber) or a space frame over a rectangle. Enter = " + def);
                // With AcceptNothing, pressing Enter returns a non-option result instead of
                // repeating the prompt.
                go.AcceptNothing(true);
                go.AddOption(Opt("SteelTruss", "SteelTruss"));
                int iTimber = go.AddOption(Opt("TimberTruss", "TimberTruss"));
                int iSpace = go.AddOption(Opt("SpaceFrame", "SpaceFrame"));
                int iHelp = go.AddOption(HelpOpt());
                var res = go.Get();
                if (res == GetResult.Cancel) return Nav.Cancel;
                // Any non-option result, including Enter, leaves the loop with the current choice.
                if (res != GetResult.Option) break;
                int h = go.Option().Index;
                if (h == iHelp) { ShowHelp("What to build", HelpMaterial); continue; }
                // The chosen option sets both fields: SpaceFrame gives Space + Steel, TimberTruss
                // gives Truss + Timber, and SteelTruss gives Truss + Steel.
                var kind = h == iSpace ? StructureKind.Space : StructureKind.Truss;
                var mat = h == iTimber ? MaterialKind.Timber : MaterialKind.Steel;
                // Changing kind or material resets end depth and overrides, and invalidates the
                // cached preview, because those values were sized for the other structure.
                if (kind != s.Kind || mat != s.Material) { s.Kind = kind; s.Material = mat; s.EndDepth = 0; ClearOverrides(); lastSignature = null; }
                break;
            }
            if (s.Kind == StructureKind.Space) s.Material = MaterialKind.Steel;     // space frames are steel tubes + balls
            return Nav.Next;
        }

        Nav StepCurve()
        {
            // Holds the last validation message, which is put in front of the next selection
            // prompt.
            string prompt = null;
            Curve picked = null;
            bool fromRhino = false;
            // Scale factor from AskSpan; it stays 1 when the curve length needs no correction.
            double chosenSpan = 1.0;
            while (true)
            {
                var go = new GetObject();
                string p = Loc.T("Select the line/curve the truss runs along (or draw one)", "Linie/Kurve wählen, entlang der das Fachwerk verläuft (oder zeichnen)");
                if (prompt != null) p = prompt + " " + p;
                go.SetCommandPrompt(p);
                go.GeometryFilter = ObjectType.Curve;
                go.SubObjectSelect = false;
                go.EnablePreSelect(true, true);
                // Curves chosen by clicking are deselected before a new post-selection, so only
                // one curve ends up selected.
                go.DeselectAllBeforePostSelect = true;

                // The toggle value false stands for BottomChord and true for TopChord; isValue
                // true applies the list-value naming rule.
                var roleToggle = new OptionToggle(s.Role == CurveRole.TopChord, Opt("BottomChord", "Untergurt", true), Opt("TopChord", "Obergurt", true));
                int iRole = go.AddOptionToggle(Opt("CurveIs", "KurveIst"), ref roleToggle);
                int iLine = go.AddOption(Opt("DrawLine", "LinieZeichnen"));
                int iPoly = go.AddOption(Opt("DrawPolyline", "PolylinieZeichnen"));
                int iHelp = go.AddOption(HelpOpt());
                int iBack = go.AddOption(Back());

                var res = go.Get();
                // Read after every Get result, including Cancel, because clicking the toggle
                // changes its value in place and returns an option result.
                s.Role = roleToggle.CurrentValue ? CurveRole.TopChord : CurveRole.BottomChord;
                if (res == GetResult.Cancel) return Nav.Cancel;
                picked = null;
                fromRhino = false;
                if (res == GetResult.Option)
                {
                    int i = go.Option().Index;
                    if (i == iBack) return Nav.Back;
                    if (i == iHelp) { ShowHelp(Loc.T("Curve", "Kurve"), HelpCurve); continue; }
                    // A toggle click only needs the prompt redrawn showing the new value.
                    if (i == iRole) continue;
                    if (i == iLine)
                    {
                        // A cancelled line or polyline draw returns to the selection prompt
                        // instead of leaving the step.
                        if (RhinoGet.GetLine(out var ln) != Rhino.Commands.Result.Success) continue;
                        picked = new LineCurve(ln); fromRhino = true;
                    }
                    else if (i == iPoly)
                    {
                        if (RhinoGet.GetPolyline(out var pl) != Rhino.Commands.Result.Success) continue;
                        // A polyline needs at least two points to form a curve.
                        if (pl == null || pl.Count < 2) continue;
                        picked = pl.ToNurbsCurve(); fromRhino = true;
                    }
                }
                else if (res == GetResult.Object)
                {
                    picked = go.Object(0).Curve();
                    // Clearing the selection here keeps the picked curve from being preselected
                    // the next time the step runs.
                    doc.Objects.UnselectAll();
                }
                if (picked == null) continue;
                // Validate returns an error text or null. The text is printed and also kept as the
                // prefix of the next prompt.
                prompt = CurveFrame.Validate(picked, doc);
                if (prompt != null) { RhinoApp.WriteLine(prompt); continue; }
                // Back from the span question means "pick again": the loop repeats with the prompt
                // cleared.
                var n = AskSpan(picked, out chosenSpan);
                if (n == Nav.Cancel) return Nav.Cancel;
                if (n != Nav.Back) break;
                prompt = null;
            }
            // Only drawn curves are added to the document, on the axes layer for the current
            // material, and only after they passed validation and the span question.
            if (fromRhino) doc.Objects.AddCurve(picked, new ObjectAttributes { LayerIndex = Layers.Get(doc, Layers.Kind.Axes, s.Material) });
            // The frame is rebuilt on every pass through this step, so the cached preview must be
            // invalidated.
            cf = new CurveFrame(picked, doc, chosenSpan);
            lastSignature = null;
            RhinoApp.WriteLine(string.Format(Loc.T("Span: {0}", "Spannweite: {0}"), M(cf.HorizontalSpanM)));
            return Nav.Next;
        }

        // If the curve length in metres is odd (1 unit taken as given), offer likely intended spans.
        Nav AskSpan(Curve c, out double scale)
        {
            // Returns scale 1 unless the user types or accepts a span; the scale is passed on as
            // CurveFrame's third argument.
            scale = 1.0;
            double len = CurveFrame.LengthInMetres(c, doc);
            // Lengths from 2 to 150 m are taken as drawn, without asking.
            if (len >= 2.0 && len <= 150.0) return Nav.Next;
            double suggested = 0;
            // Short curves are tried at ×10, ×100 and ×1000, long ones at ×0.1, ×0.01 and ×0.001.
            // The first result inside 4–80 m becomes the default. For example, 0.24 gives 2.4 (too
            // small) and then 24 m; 2400 gives 240 and then 24 m.
            foreach (double f in len < 2.0 ? new[] { 10.0, 100.0, 1000.0 } : new[] { 0.1, 0.01, 0.001 })
                if (len * f >= 4 && len * f <= 80) { suggested = len * f; break; }
            // If no factor lands in range, for example for 0.001 m where ×1000 gives only 1, the
            // prompt offers 12 m.
            if (suggested <= 0) suggested = 12.0;
            suggested = Math.Round(suggested, 2);
            var gn = new GetNumber();
            gn.SetCommandPrompt(string.Format(len < 2
                ? Loc.T("The curve is only {0} long (model units: {1}). Type the span you mean in m", "Die Kurve ist nur {0} lang (Modelleinheit: {1}). Gemeinte Spannweite in m eingeben")
                : Loc.T("The curve is {0} long (model units: {1}). Type the span you mean in m", "Die Kurve ist {0} lang (Modelleinheit: {1}). Gemeinte Spannweite in m eingeben"),
                M(len), doc.ModelUnitSystem));
            gn.SetDefaultNumber(suggested);
            gn.SetLowerLimit(0.01, false);
            gn.AcceptNothing(true);
            gn.AddOption(Opt("UseAsDrawn", "SoVerwenden"));
            int iBack = gn.AddOption(Opt("PickAgain", "NeuWaehlen"));
            var r = gn.Get();
            if (r == GetResult.Cancel) return Nav.Cancel;
            // UseAsDrawn and PickAgain both keep scale 1; only PickAgain sends the caller back to
            // selection.
            if (r == GetResult.Option) return gn.Option().Index == iBack ? Nav.Back : Nav.Next;
            // Enter with no number accepts the suggested span.
            double span = r == GetResult.Number ? gn.Number() : suggested;
            // For example, a 0.24 m curve with a 24 m span gives scale 100.
            if (span > 0 && len > 0) scale = span / len;
            return Nav.Next;
        }

        // ---------------- number of panels ----------------
        Nav StepPanels()
        {
            // The recommended count divides Span by a depth that is itself Span / RatioDefault.
            // For steel at 24 m: depth 2.0 m, 12 panels, each 2.0 m wide; timber gives 10 panels.
            double defDepth = Span / RatioDefault;
            int recommended = Math.Max(2, (int)Math.Round(Span / defDepth));
            if (recommended % 2 == 1) recommended++;
            recommended = Math.Max(2, Math.Min(60, recommended));
            // Depth and panel count are reset together when the span differs from the one last
            // initialised, when the depth is near zero, or when it exceeds the span. Otherwise
            // values set on an earlier visit survive Back and Next.
            if (Math.Abs(depthForSpan - Span) > 1e-6 || s.Depth <= 0.005 || s.Depth > Span)
            {
                s.Depth = Math.Round(defDepth, 2);
                depthForSpan = Span;
                s.Panels = recommended;
            }
            while (true)
            {
                // The preview is refreshed at the top of each pass, so every change shows before
                // the next prompt.
                UpdatePreview();
                var gi = new GetInteger();
                gi.SetCommandPrompt(string.Format(
                    Loc.T("Number of panels – now {0} (panel width {1}); recommended {2}. Type a number, Enter = continue",
                          "Anzahl Fächer – jetzt {0} (Fachweite {1}); Empfehlung {2}. Zahl eingeben, Enter = weiter"),
                    s.Panels, M(Span / s.Panels), recommended));
                // Typed numbers outside 2–200 are rejected by the getter; Fewer and More are
                // limited only by SetPanels.
                gi.SetLowerLimit(2, false); gi.SetUpperLimit(200, false);
                gi.AcceptNothing(true);
                int iLess = gi.AddOption(Opt("Fewer", "Weniger"));
                int iMore = gi.AddOption(Opt("More", "Mehr"));
                int iHelp = gi.AddOption(HelpOpt());
                int iBack = gi.AddOption(Back());
                var r = gi.Get();
                if (r == GetResult.Cancel) return Nav.Cancel;
                // A typed count goes through SetPanels, so the pattern may still round it.
                if (r == GetResult.Number) { SetPanels(gi.Number()); continue; }
                if (r == GetResult.Enter) break;
                if (r == GetResult.Option)
                {
                    int i = gi.Option().Index;
                    if (i == iBack) return Nav.Back;
                    if (i == iHelp) { ShowHelp(Loc.T("Panels", "Fächer"), HelpPanels); continue; }
                    // Fewer and More step by 2 when the pattern needs an even count, so each click
                    // lands on an accepted value. SetPanels still raises anything below 2.
                    if (i == iLess) SetPanels(s.Panels - (NeedsEven() ? 2 : 1));
                    if (i == iMore) SetPanels(s.Panels + (NeedsEven() ? 2 : 1));
                }
            }
            return Nav.Next;
        }
        /// <summary>
        /// Tests the current pattern by asking AdjustPanels to correct 3. If it returns anything
        /// else, odd counts are not accepted with the current settings.
        /// </summary>
        bool NeedsEven() => TopologyBuilder.AdjustPanels(s, 3, out _) != 3;
        /// <summary>
        /// Values below 2 become 2 before adjustment. AdjustPanels may change the count further and
        /// returns a note explaining why, which is printed.
        /// </summary>
        void SetPanels(int n)
        {
            s.Panels = TopologyBuilder.AdjustPanels(s, Math.Max(2, n), out string note);
            if (note != null) RhinoApp.WriteLine(note);
        }

        // ---------------- type of bracing ----------------
        Nav StepType()
        {
            // The option order must match the TrussType enum order, because the clicked position
            // is cast to TrussType below.
            var items = new[]
            {
                Opt("Pratt", "Pratt"), Opt("Howe", "Howe"), Opt("Warren", "Strebenfachwerk"),
                Opt("WarrenVerticals", "StrebenMitPfosten"), Opt("KTruss", "KFachwerk"), Opt("CrossBracing", "Andreaskreuz")
            };
            while (true)
            {
                UpdatePreview();
                var go = new GetOption();
                go.SetCommandPrompt(Loc.T("Bracing pattern – now: ", "Aussteifung – jetzt: ") + Loc.TypeName(s.Type) + Loc.T(". Click to try, Enter = continue", ". Anklicken zum Ausprobieren, Enter = weiter"));
                go.AcceptNothing(true);
                // Maps each list position to the option index Rhino assigned, so a click can be
                // traced back to its position.
                int[] idx = new int[items.Length];
                for (int i = 0; i < items.Length; i++) idx[i] = go.AddOption(items[i]);
                int iHelp = go.AddOption(HelpOpt());
                int iBack = go.AddOption(Back());
                var r = go.Get();
                if (r == GetResult.Cancel) return Nav.Cancel;
                if (r == GetResult.Enter) break;
                if (r != GetResult.Option) continue;
                int o = go.Option().Index;
                if (o == iBack) return Nav.Back;
                if (o == iHelp) { ShowHelp(Loc.T("Bracing pattern", "Aussteifung"), HelpType); continue; }
                for (int i = 0; i < idx.Length; i++)
                {
                    if (o != idx[i]) continue;
                    s.Type = (TrussType)i;
                    // Choosing cross bracing in steel switches the diagonals to rods; any other
                    // pattern replaces rods with SHS.
                    if (s.Type == TrussType.XBraced && s.Material == MaterialKind.Steel) s.DiagonalFamily = SteelFamily.Rod;
                    else if (s.DiagonalFamily == SteelFamily.Rod && s.Type != TrussType.XBraced) s.DiagonalFamily = SteelFamily.SHS;
                    ClearOverrides();
                }
                // Runs after every option, so switching to a pattern that needs an even count
                // corrects the panels before the next preview.
                SetPanels(s.Panels);
            }
            return Nav.Next;
        }

        // ---------------- chord shape ----------------
        Nav StepShape()
        {
            // As in StepType, the order must match ChordShape, since the clicked position is cast
            // to it.
            var items = new[] { Opt("Parallel", "Parallel"), Opt("Gable", "Satteldach"), Opt("MonoPitch", "Pultdach"), Opt("Parabolic", "Parabel") };
            while (true)
            {
                UpdatePreview();
                var go = new GetOption();
                go.SetCommandPrompt(Loc.T("Outline of the chords – now: ", "Form der Gurte – jetzt: ") + Loc.ShapeName(s.Shape) + Loc.T(". Click to try, Enter = continue", ". Anklicken zum Ausprobieren, Enter = weiter"));
                go.AcceptNothing(true);
                int[] idx = new int[items.Length];
                for (int i = 0; i < items.Length; i++) idx[i] = go.AddOption(items[i]);
                // The end-depth option exists only for non-parallel shapes. Otherwise iEnds is -1,
                // an index no added option receives, so the branch below cannot fire.
                var end = new OptionDouble(s.EndDepth, 0, 100);
                int iEnds = s.Shape == ChordShape.Parallel
                    ? -1
                    : go.AddOptionDouble(Opt("DepthAtEnds", "HoeheAnDenEnden"), ref end, Loc.T("depth at the ends in m, 0 = pointed", "Höhe an den Enden in m, 0 = spitz"));
                int iHelp = go.AddOption(HelpOpt());
                int iBack = go.AddOption(Back());
                var r = go.Get();
                if (r == GetResult.Cancel) return Nav.Cancel;
                if (r == GetResult.Enter) break;
                if (r != GetResult.Option) continue;
                int o = go.Option().Index;
                if (o == iBack) return Nav.Back;
                if (o == iHelp) { ShowHelp(Loc.T("Chord outline", "Gurtform"), HelpShape); continue; }
                // End depth is clamped to 0..Depth; for example, typing 3 with a 2 m depth stores
                // 2.
                if (o == iEnds) { s.EndDepth = Math.Max(0, Math.Min(end.CurrentValue, s.Depth)); continue; }
                for (int i = 0; i < idx.Length; i++)
                {
                    if (o != idx[i]) continue;
                    s.Shape = (ChordShape)i;
                    ClearOverrides();
                }
                SetPanels(s.Panels);
            }
            return Nav.Next;
        }

        // ---------------- truss depth ----------------
        Nav StepDepth()
        {
            // For steel at 24 m: dMin = 24/15 = 1.6 m and dMax = 24/10 = 2.4 m, shown as the
            // recommended range.
            double dMin = Span / RatioMin, dMax = Span / RatioMax;
            while (true)
            {
                UpdatePreview();
                var gn = new GetNumber();
                gn.SetCommandPrompt(string.Format(
                    Loc.T("Truss depth (between chord axes) – now {0} = span/{1}. Recommended {2}–{3} (l/{4}–l/{5}). Type m or click, Enter = continue",
                          "Trägerhöhe (Achsabstand der Gurte) – jetzt {0} = Spannweite/{1}. Empfohlen {2}–{3} (l/{4}–l/{5}). Wert in m eingeben oder klicken, Enter = weiter"),
                    M(s.Depth), Loc.F(Span / s.Depth, 1), Loc.F(dMin, 2), Loc.F(dMax, 2), RatioMin, RatioMax));
                gn.SetLowerLimit(0.01, false);
                gn.AcceptNothing(true);
                // The buttons cover the same ratio range as RatioMin/RatioMax: L10/L12/L15 for
                // steel, L8/L10/L12 for timber.
                int[] ratios = s.Material == MaterialKind.Steel ? new[] { 10, 12, 15 } : new[] { 8, 10, 12 };
                int[] idx = new int[ratios.Length];
                for (int i = 0; i < ratios.Length; i++) idx[i] = gn.AddOption(new LocalizeStringPair("L" + ratios[i], "L" + ratios[i]));
                int iHelp = gn.AddOption(HelpOpt());
                int iBack = gn.AddOption(Back());
                var r = gn.Get();
                if (r == GetResult.Cancel) return Nav.Cancel;
                if (r == GetResult.Enter) break;
                // A typed depth is raised to at least 0.01; overrides are cleared because depth
                // changes chord forces.
                if (r == GetResult.Number) { s.Depth = Math.Max(0.01, gn.Number()); ClearOverrides(); continue; }
                if (r != GetResult.Option) continue;
                int o = gn.Option().Index;
                if (o == iBack) return Nav.Back;
                if (o == iHelp) { ShowHelp(Loc.T("Depth", "Trägerhöhe"), HelpDepth); continue; }
                // For example, span 24 with L12 sets the depth to 24/12 = 2.0 m.
                for (int i = 0; i < idx.Length; i++)
                    if (o == idx[i]) { s.Depth = Math.Round(Span / ratios[i], 2); ClearOverrides(); }
            }
            // Keeps the end depth no larger than the final depth, since the depth may have been
            // lowered after the shape step set the end depth.
            if (s.EndDepth > s.Depth) s.EndDepth = s.Depth;
            return Nav.Next;
        }

        // ---------------- loads ----------------
        Nav StepLoads()
        {
            // The order must match LoadPreset, because the list position is cast to it and the
            // current preset is used as the default position.
            var presets = new[]
            {
                Opt("LightRoof", "LeichtesDach", true),
                Opt("HeavyOrGreenRoof", "SchweresDach", true),
                Opt("HomeFloor", "DeckeWohnen", true),
                Opt("OfficeFloor", "DeckeBuero", true),
                Opt("Custom", "Eigene", true)
            };
            while (true)
            {
                UpdatePreview();
                // Line load per truss from area loads with factors 1.35 and 1.5. For example, g
                // 0.5, q 1.0 and spacing 5: (0.675 + 1.5) × 5 = 10.875, shown as 10.9 kN/m.
                double qd = (1.35 * s.Gk + 1.5 * s.Qk) * s.Spacing;         // kN/m per truss
                var go = new GetOption();
                // A space frame has no tributary strip, so its prompt shows the factored area load
                // instead of a line load.
                if (s.Kind == StructureKind.Space)
                    go.SetCommandPrompt(string.Format("Loads: {0}. The space frame carries the whole rectangle; build-up g = {1} kN/m², snow/use q = {2} kN/m² → {3} kN/m² incl. safety factors. Enter = continue",
                        Loc.LoadName(s.Load), Loc.F(s.Gk, 2), Loc.F(s.Qk, 2), Loc.F(1.35 * s.Gk + 1.5 * s.Qk, 2)));
                else
                    go.SetCommandPrompt(string.Format(Loc.T("Loads: {0}. Each truss carries a {1} wide strip; build-up g = {2} kN/m², snow/use q = {3} kN/m² → {4} kN/m incl. safety factors. Enter = continue", "Lasten: {0}. Jeder Träger trägt einen {1} breiten Streifen; Aufbau g = {2} kN/m², Schnee/Nutzung q = {3} kN/m² → {4} kN/m inkl. Sicherheit. Enter = weiter"),
                        Loc.LoadName(s.Load), M(s.Spacing), Loc.F(s.Gk, 2), Loc.F(s.Qk, 2), Loc.F(qd, 1)));
                go.AcceptNothing(true);
                int iList = go.AddOptionList(Opt("WhatIsCarried", "WasWirdGetragen"), presets, (int)s.Load);
                var spaceOpt = new OptionDouble(s.Spacing, 0.1, 50);
                // -100 marks the spacing option as not added for space frames; no added option
                // receives that index, so the spacing branch never fires.
                int iSpacing = s.Kind == StructureKind.Space ? -100 : go.AddOptionDouble(Opt("TrussSpacing", "Traegerabstand"), ref spaceOpt,
                    Loc.T("distance between parallel trusses in m", "Abstand zwischen parallelen Trägern in m"));
                var gOpt = new OptionDouble(s.Gk, 0, 50);
                int iG = go.AddOptionDouble(Opt("BuildUpLoad", "Aufbaulast"), ref gOpt, Loc.T("weight of roof/floor build-up in kN/m² (1 kN/m² ≈ 100 kg/m²)", "Gewicht Dach-/Deckenaufbau in kN/m² (1 kN/m² ≈ 100 kg/m²)"));
                var qOpt = new OptionDouble(s.Qk, 0, 50);
                int iQ = go.AddOptionDouble(Opt("SnowOrUseLoad", "SchneeNutzlast"), ref qOpt, Loc.T("snow (roof) or people/furniture (floor) in kN/m²", "Schnee (Dach) bzw. Personen/Möbel (Decke) in kN/m²"));
                int iHelp = go.AddOption(HelpOpt());
                int iBack = go.AddOption(Back());
                var r = go.Get();
                if (r == GetResult.Cancel) return Nav.Cancel;
                if (r == GetResult.Enter) break;
                if (r != GetResult.Option) continue;
                int o = go.Option().Index;
                if (o == iBack) return Nav.Back;
                if (o == iHelp) { ShowHelp(Loc.T("Loads", "Lasten"), HelpLoads); continue; }
                // Any load change clears overrides because member forces change. Help and Back
                // have already returned or continued above.
                ClearOverrides();
                // A preset fills g and q through ApplyLoadPreset. Typing g or q directly switches
                // the preset to Custom, so the shown preset never claims values it did not set.
                if (o == iList) { s.Load = (LoadPreset)go.Option().CurrentListOptionIndex; s.ApplyLoadPreset(); }
                else if (o == iSpacing) s.Spacing = spaceOpt.CurrentValue;
                else if (o == iG) { s.Gk = gOpt.CurrentValue; s.Load = LoadPreset.Custom; }
                else if (o == iQ) { s.Qk = qOpt.CurrentValue; s.Load = LoadPreset.Custom; }
            }
            return Nav.Next;
        }

        // ---------------- material and sections ----------------
        Nav StepMaterialDetails()
        {
            // Verticals are offered for every pattern except Warren.
            bool hasVertical = s.Type != TrussType.Warren;
            while (true)
            {
                UpdatePreview();
                var go = new GetOption();
                go.AcceptNothing(true);
                // The steel and timber branches each build their own prompt and loop exit; both
                // end the step on Enter.
                if (s.Material == MaterialKind.Steel)
                {
                    go.SetCommandPrompt(string.Format(Loc.T("Steel {0}: chords {1}, verticals {2}, diagonals {3}. Enter = continue", "Stahl {0}: Gurte {1}, Pfosten {2}, Streben {3}. Enter = weiter"),
                        s.SteelGrade, Loc.FamilyName(s.ChordFamily), hasVertical ? Loc.FamilyName(s.VerticalFamily) : "–", Loc.FamilyName(s.DiagonalFamily)));
                    var steels = new[] { Opt("S235", "S235", true), Opt("S355", "S355", true) };
                    int iGrade = go.AddOptionList(Opt("SteelGrade", "Stahlguete"), steels, (int)s.SteelGrade);
                    // The chord and web lists are separate arrays. A clicked list position indexes
                    // the matching array when it is read back below.
                    var chords = new[] { SteelFamily.HEA, SteelFamily.HEB, SteelFamily.IPE, SteelFamily.SHS, SteelFamily.RHS, SteelFamily.CHS };
                    var tubes = new[] { SteelFamily.SHS, SteelFamily.RHS, SteelFamily.CHS, SteelFamily.DoubleAngle, SteelFamily.Rod, SteelFamily.HEA, SteelFamily.IPE };
                    // IndexOf returns -1 for a family missing from the list, which Max turns into
                    // the first entry.
                    int iChord = go.AddOptionList(Opt("Chords", "Gurte"), chords.Select(FamOpt), Math.Max(0, Array.IndexOf(chords, s.ChordFamily)));
                    int iVert = -1;
                    // The verticals list appears only when the pattern has verticals; otherwise
                    // iVert stays -1 and is never matched.
                    if (hasVertical) iVert = go.AddOptionList(Opt("Verticals", "Pfosten"), tubes.Select(FamOpt), Math.Max(0, Array.IndexOf(tubes, s.VerticalFamily)));
                    int iDiag = go.AddOptionList(Opt("Diagonals", "Streben"), tubes.Select(FamOpt), Math.Max(0, Array.IndexOf(tubes, s.DiagonalFamily)));
                    var eqToggle = new OptionToggle(s.EqualChords, Opt("No", "Nein", true), Opt("Yes", "Ja", true));
                    go.AddOptionToggle(Opt("SameChords", "GurteGleich"), ref eqToggle);
                    var bracToggle = new OptionToggle(s.Bracing == LateralBracing.EverySecondNode, Opt("EveryNode", "JederKnoten", true), Opt("EverySecondNode", "Jeder2Knoten", true));
                    go.AddOptionToggle(Opt("TopChordHeldAt", "OGgehaltenAn"), ref bracToggle);
                    int iHelp = go.AddOption(HelpOpt());
                    int iBack = go.AddOption(Back());
                    var r = go.Get();
                    // The toggles are compared with the stored settings before they are written,
                    // so overrides are cleared only when one actually changed. This runs even on
                    // Cancel.
                    bool flags = s.EqualChords != eqToggle.CurrentValue || (s.Bracing == LateralBracing.EverySecondNode) != bracToggle.CurrentValue;
                    s.EqualChords = eqToggle.CurrentValue; s.Bracing = bracToggle.CurrentValue ? LateralBracing.EverySecondNode : LateralBracing.EveryNode;
                    if (flags) ClearOverrides();
                    if (r == GetResult.Cancel) return Nav.Cancel;
                    if (r == GetResult.Enter) break;
                    if (r != GetResult.Option) continue;
                    int o = go.Option().Index;
                    if (o == iBack) return Nav.Back;
                    if (o == iHelp) { ShowHelp(Loc.T("Sections", "Profile"), HelpSteel); continue; }
                    // CurrentListOptionIndex is the zero-based position clicked in the list that
                    // fired the option.
                    int current = go.Option().CurrentListOptionIndex;
                    if (o == iGrade) { s.SteelGrade = (SteelGrade)current; ClearOverrides(); }
                    else if (o == iChord) { s.ChordFamily = chords[current]; ClearOverrides(); }
                    else if (o == iVert) { s.VerticalFamily = tubes[current]; ClearOverrides(); }
                    else if (o == iDiag) { s.DiagonalFamily = tubes[current]; ClearOverrides(); }
                }
                else
                {
                    // The offered widths depend on the timber grade, so the list is rebuilt from
                    // the current grade on each pass.
                    double[] widths = TimberDesign.Widths(s.TimberGrade);
                    go.SetCommandPrompt(string.Format(Loc.T("Timber {0} (C24 = solid timber, GL = glulam), member width {1}. Joints: slotted-in steel plates + dowels. Enter = continue", "Holz {0} (C24 = Vollholz, GL = Brettschichtholz), Stabbreite {1}. Knoten: eingeschlitzte Stahlbleche + Stabdübel. Enter = weiter"),
                        TimberMat.Get(s.TimberGrade).Name, s.TimberWidth > 0 ? s.TimberWidth + " mm" : Loc.T("automatic", "automatisch")));
                    var grades = new[] { Opt("C24", "C24", true), Opt("GL24h", "GL24h", true), Opt("GL28h", "GL28h", true) };
                    int iGrade = go.AddOptionList(Opt("TimberGrade", "Holzart"), grades, (int)s.TimberGrade);
                    var widthItems = new List<LocalizeStringPair> { Opt("Auto", "Auto", true) };
                    widthItems.AddRange(widths.Select(w => new LocalizeStringPair("b" + w, "b" + w)));
                    // List position 0 is Auto, and a stored width maps to its array position plus
                    // one. A width not in the current list gives IndexOf -1, then 0, which shows
                    // Auto.
                    int iWidth = go.AddOptionList(Opt("MemberWidth", "Stabbreite"), widthItems, s.TimberWidth > 0 ? Math.Max(0, Array.IndexOf(widths, s.TimberWidth) + 1) : 0);
                    var eqToggle = new OptionToggle(s.EqualChords, Opt("No", "Nein", true), Opt("Yes", "Ja", true));
                    go.AddOptionToggle(Opt("SameChords", "GurteGleich"), ref eqToggle);
                    var bracToggle = new OptionToggle(s.Bracing == LateralBracing.EverySecondNode, Opt("EveryNode", "JederKnoten", true), Opt("EverySecondNode", "Jeder2Knoten", true));
                    go.AddOptionToggle(Opt("TopChordHeldAt", "OGgehaltenAn"), ref bracToggle);
                    int iHelp = go.AddOption(HelpOpt());
                    int iBack = go.AddOption(Back());
                    var r = go.Get();
                    bool flags = s.EqualChords != eqToggle.CurrentValue || (s.Bracing == LateralBracing.EverySecondNode) != bracToggle.CurrentValue;
                    s.EqualChords = eqToggle.CurrentValue; s.Bracing = bracToggle.CurrentValue ? LateralBracing.EverySecondNode : LateralBracing.EveryNode;
                    if (flags) ClearOverrides();
                    if (r == GetResult.Cancel) return Nav.Cancel;
                    if (r == GetResult.Enter) break;
                    if (r != GetResult.Option) continue;
                    int o = go.Option().Index;
                    if (o == iBack) return Nav.Back;
                    if (o == iHelp) { ShowHelp(Loc.T("Timber", "Holz"), HelpTimber); continue; }
                    int current = go.Option().CurrentListOptionIndex;
                    // Overrides are cleared for every timber option before it is applied; toggle
                    // clicks also reach here and clear them.
                    ClearOverrides();
                    // Changing the grade resets the width to automatic, because the width list
                    // depends on the grade. For the width option, position 0 stores 0 (automatic)
                    // and any other position takes widths[current - 1].
                    if (o == iGrade) { s.TimberGrade = (TimberGrade)current; s.TimberWidth = 0; }
                    else if (o == iWidth) s.TimberWidth = current == 0 ? 0 : (int)widths[current - 1];
                }
            }
            return Nav.Next;
        }

        /// <summary>
        /// DoubleAngle and Rod get translated labels; every other family uses its enum name in both
        /// languages.
        /// </summary>
        static LocalizeStringPair FamOpt(SteelFamily f)
        {
            switch (f)
            {
                case SteelFamily.DoubleAngle: return Opt("DoubleAngle", "Doppelwinkel", true);
                case SteelFamily.Rod: return Opt("Rod", "Rundstab", true);
                default: return new LocalizeStringPair(f.ToString(), f.ToString());
            }
        }

        // ---------------- results per group, optional manual override ----------------
        bool RunDesign()
        {
            // For space frames the forced preview already runs the design, so only its outcome is
            // checked.
            if (s.Kind == StructureKind.Space) { ForcePreview(); return design != null && design.Error == null; }
            // Builds the topology if none exists; the second check covers a topology that still
            // cannot be built.
            if (topo == null) ForcePreview();
            if (topo == null) return false;
            // The design is rerun on the existing topology without touching the preview; a failure
            // is printed and reported as false.
            design = Designer.Run(s, topo);
            if (design.Error != null) { RhinoApp.WriteLine("TrussBuilder: " + design.Error); return false; }
            return true;
        }

        Nav StepDesign()
        {
            // Forces a rebuild, so the design reflects the current settings even if the signature
            // cache holds a match.
            ForcePreview();
            // A failed design sends the user back one step to change settings; "?" is printed when
            // no result exists at all.
            if (design == null || design.Error != null) { RhinoApp.WriteLine("TrussBuilder: " + (design?.Error ?? "?")); return Nav.Back; }
            foreach (var line in Report.Lines(design)) RhinoApp.WriteLine(line);
            while (true)
            {
                // Normally a cache hit. A changed override alters the signature and triggers a
                // rebuild with the new section.
                UpdatePreview();
                var go = new GetOption();
                // Only present groups get an option, so the option indices depend on the truss.
                var groups = design.Groups.Where(x => x.Present).ToList();
                bool ok = design.Ok;
                string note = ok ? Loc.T("All members OK.", "Alle Stäbe OK.")
                                 : "⚠ " + (design.Hint ?? Loc.T("Some members are over-utilised.", "Einige Stäbe sind überlastet."));
                go.SetCommandPrompt(Loc.T("Result: ", "Ergebnis: ") +
                    string.Join(", ", groups.Select(x => Short(x.Group) + " " + x.Name + " (η " + Report.Eta(x.Eta) + ")")) + ". "
                    + note + Loc.T(" Click a group to choose another section, Enter = continue", " Gruppe anklicken für anderes Profil, Enter = weiter"));
                go.AcceptNothing(true);
                // Maps the index Rhino assigned to each group option back to its group, because
                // those indices vary with the present groups.
                var idx = new Dictionary<int, MemberGroup>();
                foreach (var g in groups) idx[go.AddOption(GroupOpt(g.Group))] = g.Group;
                int iAuto = go.AddOption(Opt("Automatic", "Automatisch"));
                int iHelp = go.AddOption(HelpOpt());
                int iBack = go.AddOption(Back());
                var r = go.Get();
                if (r == GetResult.Cancel) return Nav.Cancel;
                if (r == GetResult.Enter) break;
                if (r != GetResult.Option) continue;
                int o = go.Option().Index;
                if (o == iBack) return Nav.Back;
                if (o == iHelp) { ShowHelp(Loc.T("Result", "Ergebnis"), HelpDesign); continue; }
                // Automatic clears every override; the next pass shows the automatically chosen
                // sections.
                if (o == iAuto) { ClearOverrides(); continue; }
                // Only Cancel from PickSection ends the wizard; any other result redraws this
                // prompt.
                if (idx.TryGetValue(o, out var grp)) if (PickSection(grp) == Nav.Cancel) return Nav.Cancel;
            }
            // The report is printed again on leaving, so the final sections are visible after any
            // manual changes.
            if (design != null) foreach (var line in Report.Lines(design)) RhinoApp.WriteLine(line);
            return Nav.Next;
        }

        /// <summary>
        /// Any group beyond the three named ones is offered as diagonals, as in Short.
        /// </summary>
        static LocalizeStringPair GroupOpt(MemberGroup g)
        {
            switch (g)
            {
                case MemberGroup.TopChord: return Opt("TopChord", "Obergurt");
                case MemberGroup.BottomChord: return Opt("BottomChord", "Untergurt");
                case MemberGroup.Vertical: return Opt("Verticals", "Pfosten");
                default: return Opt("Diagonals", "Streben");
            }
        }

        // ---------------- output scope, copies, finish ----------------
        Nav StepOutput()
        {
            while (true)
            {
                // This preview includes the copies and uses the chosen detail level, unlike
                // earlier steps, which always show full detail.
                UpdatePreview(true);
                var go = new GetOption();
                go.SetCommandPrompt(Loc.T("Create the truss – choose what to model, Enter = create", "Fachwerk erzeugen – Umfang wählen, Enter = erzeugen"));
                go.AcceptNothing(true);
                // Both lists have three entries in the same positions, and the clicked position is
                // cast to DetailLevel.
                var details = s.Kind == StructureKind.Space
                    ? new[] { Opt("AxesOnly", "NurAchsen", true), Opt("TubesOnly", "TubesOnly", true), Opt("WithBallNodes", "WithBallNodes", true) }
                    : new[] { Opt("AxesOnly", "NurAchsen", true), Opt("Members", "Staebe", true), Opt("WithJoints", "MitKnoten", true) };
                int iDetail = go.AddOptionList(Opt("Detail", "Detaillierung"), details, (int)s.Detail);
                // The count is shown as at least 1; the option itself accepts 1–100.
                var count = new OptionInteger(Math.Max(1, s.Count), 1, 100);
                var side = new OptionToggle(s.FlipSide, Opt("Left", "Links", true), Opt("Right", "Rechts", true));
                // Copies side by side apply only to trusses, so these options are not added for
                // space frames.
                if (s.Kind != StructureKind.Space)
                {
                    go.AddOptionInteger(Opt("NumberOfTrusses", "AnzahlTraeger"), ref count, Loc.T("identical trusses side by side at the truss spacing", "gleiche Träger nebeneinander im Trägerabstand"));
                    go.AddOptionToggle(Opt("CopiesTo", "KopienNach"), ref side);
                }
                var labels = new OptionToggle(s.Labels, Opt("No", "Nein", true), Opt("Yes", "Ja", true));
                go.AddOptionToggle(Opt("Labels", "Beschriftung"), ref labels);
                int iHelp = go.AddOption(HelpOpt());
                int iBack = go.AddOption(Back());
                var r = go.Get();
                // Values are stored after every Get, including Cancel. Space frames always get a
                // count of 1.
                s.Count = s.Kind == StructureKind.Space ? 1 : count.CurrentValue;
                s.FlipSide = side.CurrentValue;
                s.Labels = labels.CurrentValue;
                if (r == GetResult.Cancel) return Nav.Cancel;
                if (r == GetResult.Enter) break;
                if (r != GetResult.Option) continue;
                int o = go.Option().Index;
                if (o == iBack) return Nav.Back;
                if (o == iHelp) { ShowHelp(Loc.T("Output", "Ausgabe"), HelpOutput); continue; }
                if (o == iDetail) s.Detail = (DetailLevel)go.Option().CurrentListOptionIndex;
            }
            return Nav.Next;
        }

        /// <summary>
        /// The first offset is a zero vector for the original truss. Further copies step along the
        /// curve-plane normal at mid-length, reversed when FlipSide is set, by Spacing × cf.FromM
        /// each. For example, Count 3 with Spacing 4 gives 0, 4·FromM and 8·FromM.
        /// </summary>
        List<Vector3d> CopyOffsets()
        {
            var res = new List<Vector3d>();
            Vector3d w = cf.PlaneNormalAtM(cf.LengthM / 2) * (s.FlipSide ? -1 : 1);
            // Math.Max makes a count of 0 still produce the original's zero offset.
            for (int i = 0; i < Math.Max(1, s.Count); i++) res.Add(w * (s.Spacing * cf.FromM * i));
            return res;
        }

        // ---------------- help texts ----------------
        string HelpMaterial =>
Loc.T(
"SteelTruss / TimberTruss – a planar truss along a line or curve you pick.\n" +
"SpaceFrame – a two-way spanning space frame (steel tubes with ball nodes, MERO type) over a rectangle you pick.\n\n" +
"STEEL\n" +
"Rolled or hollow sections, slim members. Joints with gusset plates and bolts, or welded tubes. Typical for 12–35 m spans, truss depth about span/10 to span/15.\n\n" +
"TIMBER\n" +
"Solid timber C24 (max. 240 x 280 mm) or glulam GL24h/GL28h (any depth, stronger). All members have the same width, joints are made with slotted-in steel plates and steel dowels. Typical for 10–30 m spans, depth about span/8 to span/12.\n\n" +
"From the next step on, the viewport always shows the real result.",
"STAHL\n" +
"Walz- oder Hohlprofile, schlanke Stäbe. Knoten mit Knotenblechen und Schrauben oder geschweißte Rohre. Typisch für 12–35 m Spannweite, Höhe etwa Spannweite/10 bis /15.\n\n" +
"HOLZ\n" +
"Vollholz C24 (max. 240 x 280 mm) oder Brettschichtholz GL24h/GL28h (beliebig hoch, fester). Alle Stäbe gleich breit, Knoten mit eingeschlitzten Stahlblechen und Stabdübeln. Typisch für 10–30 m Spannweite, Höhe etwa Spannweite/8 bis /12.\n\n" +
"Ab dem nächsten Schritt zeigt das Ansichtsfenster immer das echte Ergebnis.");

        /// <summary>
        /// Shown by StepCurve; its CurveIs and unit paragraphs explain the role toggle and the
        /// AskSpan question.
        /// </summary>
        string HelpCurve =>
Loc.T("Pick (or draw) the line along which the truss runs – usually the line between the two supports, drawn in plan.\n\n" +
"CurveIs\n• BottomChord: the curve is the lower edge, the truss stands on it and goes up.\n• TopChord: the curve is the upper edge, the truss hangs below it.\n\n" +
"The supports are at both ends of the curve. Verticals are always vertical, the curve may be sloped or curved in plan.\n\n" +
"Units: the plugin uses the model units. In a millimetre file a 24 m truss is a line of 24000. If the line is unusually short or long you are asked which span you mean.",
"Linie wählen (oder zeichnen), entlang der das Fachwerk verläuft – meist die Linie zwischen den beiden Auflagern, im Grundriss gezeichnet.\n\n" +
"KurveIst\n• Untergurt: Die Kurve ist die Unterkante, das Fachwerk steht darauf und geht nach oben.\n• Obergurt: Die Kurve ist die Oberkante, das Fachwerk hängt darunter.\n\n" +
"Die Auflager liegen an beiden Enden der Kurve. Pfosten stehen immer senkrecht, die Kurve darf geneigt oder im Grundriss gebogen sein.\n\n" +
"Einheiten: Das Plugin rechnet mit den Modelleinheiten. In einer Millimeter-Datei ist ein 24-m-Träger eine Linie von 24000. Ist die Linie ungewöhnlich kurz oder lang, wirst du nach der gemeinten Spannweite gefragt.");

        /// <summary>
        /// Shown by StepPanels; the even-count remark refers to the correction done in SetPanels.
        /// </summary>
        string HelpPanels =>
Loc.T("A panel is the field between two nodes (between two verticals).\n\n" +
"More panels = shorter members and more joints. Fewer panels = longer, heavier members.\n\n" +
"Rule of thumb: panel width ≈ truss depth, so the diagonals are at about 45°. Some patterns need an even number – the plugin corrects this automatically.\n\n" +
"Use Fewer / More to try it out – the viewport updates immediately.",
"Ein Fach ist das Feld zwischen zwei Knoten (zwischen zwei Pfosten).\n\n" +
"Mehr Fächer = kürzere Stäbe und mehr Knoten. Weniger Fächer = längere, schwerere Stäbe.\n\n" +
"Faustregel: Fachweite ≈ Trägerhöhe, dann stehen die Streben etwa unter 45°. Manche Typen brauchen eine gerade Anzahl – das korrigiert das Plugin automatisch.\n\n" +
"Mit Weniger / Mehr ausprobieren – das Ansichtsfenster aktualisiert sich sofort.");

        /// <summary>
        /// Shown by StepType; the option names listed here match the items array of that step.
        /// </summary>
        string HelpType =>
Loc.T("How the field between the chords is braced:\n\n" +
"• Pratt – verticals + diagonals falling towards the middle. Under load the diagonals pull (tension) → slim diagonals. Classic for steel.\n" +
"• Howe – diagonals rising towards the middle. Diagonals push (compression), verticals pull. Classic for timber.\n" +
"• Warren – diagonals only, alternating (zig-zag). Few members, calm appearance.\n" +
"• WarrenVerticals – zig-zag plus verticals, shorter chord fields.\n" +
"• KTruss – two short diagonals per field meet in the middle of a vertical. For deep trusses.\n" +
"• CrossBracing (X) – two diagonals per field. Steel: tension rods with turnbuckles. Timber / steel tubes: the diagonals are connected at the crossing.\n\n" +
"Click through the options – the result is shown immediately.",
"Wie das Feld zwischen den Gurten ausgesteift wird:\n\n" +
"• Pratt – Pfosten + zur Mitte fallende Streben. Unter Last ziehen die Streben (Zug) → schlanke Streben. Klassiker im Stahlbau.\n" +
"• Howe – zur Mitte steigende Streben. Streben drücken (Druck), Pfosten ziehen. Klassiker im Holzbau.\n" +
"• Strebenfachwerk – nur Streben im Zickzack. Wenige Stäbe, ruhiges Bild.\n" +
"• StrebenMitPfosten – Zickzack plus Pfosten, kürzere Gurtfelder.\n" +
"• KFachwerk – zwei kurze Streben pro Feld treffen sich in der Pfostenmitte. Für hohe Träger.\n" +
"• Andreaskreuz (X) – zwei Streben pro Feld. Stahl: Zugstäbe mit Spannschloss. Holz / Stahlrohre: die Streben werden im Kreuzungspunkt verbunden.\n\n" +
"Einfach durchklicken – das Ergebnis wird sofort angezeigt.");

        /// <summary>
        /// Shown by StepShape, including the DepthAtEnds option that only non-parallel shapes get.
        /// </summary>
        string HelpShape =>
Loc.T("Outline of the truss:\n\n" +
"• Parallel – top and bottom chord parallel (floors, flat roofs).\n" +
"• Gable – ridge in the middle (pitched roof).\n" +
"• MonoPitch – rising from one end to the other.\n" +
"• Parabolic – curved like a fish belly; efficient for long spans.\n\n" +
"DepthAtEnds: depth at the supports. 0 = the chords meet in a point.",
"Umriss des Trägers:\n\n" +
"• Parallel – Ober- und Untergurt parallel (Decken, Flachdächer).\n" +
"• Satteldach – First in der Mitte.\n" +
"• Pultdach – steigt von einem Ende zum anderen.\n" +
"• Parabel – gebogen wie ein Fischbauch, effizient bei großen Spannweiten.\n\n" +
"HoeheAnDenEnden: Höhe an den Auflagern. 0 = die Gurte laufen spitz zusammen.");

        /// <summary>
        /// Shown by StepDepth; its ratio ranges are the same as RatioMin and RatioMax.
        /// </summary>
        string HelpDepth =>
Loc.T("Truss depth = distance between the axes of top and bottom chord (at the highest point).\n\n" +
"Deeper trusses need smaller chords and deflect less, but take more room.\n" +
"Recommended (ETH construction tables): steel span/10 – span/15, timber span/8 – span/12.\n\n" +
"Click L10 / L12 / L15 (= span/10 …) or type a value in metres.",
"Trägerhöhe = Abstand der Achsen von Ober- und Untergurt (an der höchsten Stelle).\n\n" +
"Höhere Träger brauchen kleinere Gurte und biegen sich weniger durch, brauchen aber mehr Platz.\n" +
"Empfehlung (ETH-Konstruktionstabellen): Stahl Spannweite/10 – /15, Holz Spannweite/8 – /12.\n\n" +
"L10 / L12 / L15 anklicken (= Spannweite/10 …) oder Wert in Metern eingeben.");

        /// <summary>
        /// Shown by StepLoads; the q_d formula here is the one computed for that step's prompt.
        /// </summary>
        string HelpLoads =>
Loc.T("WhatIsCarried – what lies on the truss. Suggests typical loads:\n• LightRoof: sheet metal / timber roof with insulation (g 0.5, snow 1.0)\n• HeavyOrGreenRoof: green roof or gravel (g 2.0, snow 1.0)\n• HomeFloor / OfficeFloor: floor slab with finishes (g 3.0–3.5, use 2.8–3.8)\n\n" +
"TrussSpacing – distance between two parallel trusses. Each truss carries a strip of roof/floor of this width.\n\n" +
"BuildUpLoad (g) – permanent weight of everything lying on the truss (roof layers, slab, screed …) in kN/m². The truss itself is added automatically. 1 kN/m² ≈ 100 kg per m².\n\n" +
"SnowOrUseLoad (q) – changing load: snow on roofs, people and furniture on floors, in kN/m².\n\n" +
"Result: design load per metre of truss incl. safety factors\nq_d = (1.35·g + 1.5·q) · spacing.\nUsually you only choose WhatIsCarried and TrussSpacing.",
"WasWirdGetragen – was auf dem Träger liegt. Schlägt passende Lasten vor:\n• LeichtesDach: Blech- oder Holzdach mit Dämmung (g 0,5, Schnee 1,0)\n• SchweresDach: Gründach oder Kiesdach (g 2,0, Schnee 1,0)\n• DeckeWohnen / DeckeBuero: Decke mit Aufbau (g 3,0–3,5, Nutzung 2,8–3,8)\n\n" +
"Traegerabstand – Abstand zwischen zwei parallelen Trägern. Jeder Träger trägt einen Dach- bzw. Deckenstreifen dieser Breite.\n\n" +
"Aufbaulast (g) – ständiges Gewicht von allem, was auf dem Träger liegt (Dachschichten, Platte, Estrich …) in kN/m². Das Fachwerk selbst wird automatisch addiert. 1 kN/m² ≈ 100 kg pro m².\n\n" +
"SchneeNutzlast (q) – veränderliche Last: Schnee auf Dächern, Menschen und Möbel auf Decken, in kN/m².\n\n" +
"Ergebnis: Bemessungslast pro Meter Träger inkl. Sicherheitsbeiwerten\nq_d = (1,35·g + 1,5·q) · Abstand.\nMeist reicht es, WasWirdGetragen und Traegerabstand zu wählen.");

        /// <summary>
        /// Shown by the steel branch of StepMaterialDetails.
        /// </summary>
        string HelpSteel =>
Loc.T("SteelGrade – S235 standard steel, S355 stronger (smaller sections).\n\n" +
"Chords – section type of top and bottom chord:\n" +
"• HEA / HEB / IPE: I-sections, web members connected with gusset plates.\n" +
"• SHS / RHS / CHS: square / rectangular / round tubes, tube web members are welded on directly.\n\n" +
"Verticals / Diagonals:\n" +
"• SHS / RHS / CHS tubes\n" +
"• DoubleAngle: two angles bolted to a gusset plate\n" +
"• Rod: round steel bar, tension only, with clevis and turnbuckle (for X bracing)\n\n" +
"SameChords – top and bottom chord get the same section (usual in practice).\n" +
"TopChordHeldAt – how often the top chord is held sideways by purlins/roof: every node or every second node. Affects buckling.",
"Stahlguete – S235 Standardstahl, S355 fester (kleinere Profile).\n\n" +
"Gurte – Profiltyp von Ober- und Untergurt:\n" +
"• HEA / HEB / IPE: I-Profile, Füllstäbe mit Knotenblechen angeschlossen.\n" +
"• SHS / RHS / CHS: Quadrat-, Rechteck-, Rundrohre, Rohr-Füllstäbe direkt angeschweißt.\n\n" +
"Pfosten / Streben:\n" +
"• SHS / RHS / CHS Rohre\n" +
"• Doppelwinkel: zwei Winkel, an ein Knotenblech geschraubt\n" +
"• Rundstab: nur Zug, mit Gabelkopf und Spannschloss (für Andreaskreuz)\n\n" +
"GurteGleich – Ober- und Untergurt bekommen dasselbe Profil (üblich).\n" +
"OGgehaltenAn – wie oft der Obergurt seitlich gehalten ist (Pfetten/Dach): an jedem oder an jedem 2. Knoten. Beeinflusst das Knicken.");

        /// <summary>
        /// Shown by the timber branch of StepMaterialDetails; it refers to the steel help for the
        /// shared toggles.
        /// </summary>
        string HelpTimber =>
Loc.T("TimberGrade\n• C24: solid structural timber, max. 240 x 280 mm – enough for small spans and light roofs.\n• GL24h / GL28h: glued laminated timber, any depth, stronger – the usual choice for trusses.\n\n" +
"MemberWidth – all members have the same width so that the faces are flush (like in the reference photo). Auto picks the most economical width.\n\n" +
"Joints: steel plates are slotted into the members and fixed with steel dowels. Wide members (≥ 180 mm) can get two plates.\n\n" +
"SameChords / TopChordHeldAt – see steel.",
"Holzart\n• C24: Konstruktionsvollholz, max. 240 x 280 mm – reicht für kleine Spannweiten und leichte Dächer.\n• GL24h / GL28h: Brettschichtholz, beliebig hoch, fester – die übliche Wahl für Fachwerke.\n\n" +
"Stabbreite – alle Stäbe gleich breit, damit die Flächen bündig sind (wie im Referenzfoto). Auto wählt die wirtschaftlichste Breite.\n\n" +
"Knoten: Stahlbleche werden in die Stäbe eingeschlitzt und mit Stabdübeln befestigt. Breite Stäbe (≥ 180 mm) bekommen bei Bedarf zwei Bleche.\n\n" +
"GurteGleich / OGgehaltenAn – wie bei Stahl.");

        /// <summary>
        /// Shown by StepDesign; the Automatic option it describes clears all overrides.
        /// </summary>
        string HelpDesign =>
Loc.T("The plugin has calculated the forces in all members and chosen for each group (top chord, bottom chord, verticals, diagonals) the lightest section that is strong enough.\n\n" +
"η (eta) = utilisation. 0.80 means 80 % of the capacity is used. Up to 1.00 is OK.\n\n" +
"Click a group to choose another section – only sections that work are listed. Automatic resets your choices.\n\n" +
"This is a preliminary design for architects. It does not replace the structural engineer.",
"Das Plugin hat die Kräfte in allen Stäben berechnet und für jede Gruppe (Obergurt, Untergurt, Pfosten, Streben) das leichteste Profil gewählt, das ausreicht.\n\n" +
"η (Eta) = Ausnutzung. 0,80 heißt: 80 % der Tragfähigkeit sind ausgenutzt. Bis 1,00 ist es OK.\n\n" +
"Gruppe anklicken, um ein anderes Profil zu wählen – angeboten werden nur Profile, die halten. Automatisch setzt deine Auswahl zurück.\n\n" +
"Das ist eine Vorbemessung für Architekt:innen und ersetzt nicht den Tragwerksplaner.");

        /// <summary>
        /// Shown by StepOutput.
        /// </summary>
        string HelpOutput =>
Loc.T("Detail\n• AxesOnly – system lines only\n• Members – solid members\n• WithJoints – members plus plates, bolts, rods, dowels\n\n" +
"NumberOfTrusses – several identical trusses side by side, at the truss spacing.\nCopiesTo – on which side of the curve the copies are placed.\nLabels – section names as text dots.\n\n" +
"Every member stores its section, force and utilisation (Properties ▸ Attribute User Text).",
"Detaillierung\n• NurAchsen – nur Systemlinien\n• Staebe – Stäbe als Volumen\n• MitKnoten – Stäbe plus Bleche, Schrauben, Zugstäbe, Stabdübel\n\n" +
"AnzahlTraeger – mehrere gleiche Träger nebeneinander im Trägerabstand.\nKopienNach – auf welcher Seite der Kurve die Kopien liegen.\nBeschriftung – Profilnamen als Textpunkte.\n\n" +
"Jeder Stab speichert Profil, Kraft und Ausnutzung (Eigenschaften ▸ Attribut-Benutzertext).");

        // ============================= space frame wizard =============================

        double RefSpan => rf != null ? (s.SpaceSupport == SpaceSupport.Corners ? Math.Max(rf.LxM, rf.LyM) : Math.Min(rf.LxM, rf.LyM)) : 10;

        /// <summary>
        /// Space-frame counterpart of UpdatePreview with the same cache rule, but with no panel
        /// correction and no copies.
        /// </summary>
        void UpdateSpacePreview()
        {
            if (rf == null) return;
            string sig = Signature();
            if (sig == lastSignature) { doc.Views.Redraw(); return; }
            lastSignature = sig;
            // Built from the rectangle size in metres; a failure clears both the topology and the
            // design.
            try { stopo = SpaceBuilder.Build(s, rf.LxM, rf.LyM); }
            catch { stopo = null; design = null; }
            // Clears the preview when no topology exists; no caption or support marks are set in
            // that case.
            if (stopo == null) { conduit.Set(null, null, null); doc.Views.Redraw(); return; }
            try { design = SpaceDesigner.Run(s, stopo); }
            catch (Exception ex) { design = new DesignResult { Error = ex.Message }; }
            // Support nodes are converted from frame coordinates to model points so they can be
            // marked in the viewport.
            var support = stopo.Nodes.Where(n => n.Support).Select(n => rf.ToModel(n.X, n.Y, n.Z)).ToList();
            // Point at the rectangle's centre, with a third frame coordinate of 0.2·Depth when the
            // rectangle is the top layer and 1.2·Depth otherwise; for example, depth 1.5 gives 0.3
            // or 1.8.
            var corner = rf.ToModel(rf.LxM / 2, rf.LyM / 2, s.RectIsTop ? 0.2 * s.Depth : s.Depth * 1.2);
            if (design.Error != null)
            {
                // With a failed design nothing is drawn, but the support points below are still
                // set.
                conduit.Set(null, null, null);
                conduit.Caption = "Not stable – " + design.Error;
            }
            else
            {
                try
                {
                    var gb = new SpaceGeometryBuilder(doc, rf, design);
                    // Axes detail is previewed as Members, so the preview always shows tubes;
                    // Members stays as it is, and any other level becomes Full.
                    DetailLevel mode = s.Detail == DetailLevel.Axes ? DetailLevel.Members : (s.Detail == DetailLevel.Members ? DetailLevel.Members : DetailLevel.Full);
                    conduit.SetSolids(null, null, gb.PreviewItems(mode), null);
                }
                catch { conduit.Set(null, null, null); }
                // Appends steel weight per plan area; for example, 3000 kg over 20 × 15 = 300 m²
                // gives 10 kg/m². The Max guard avoids division by zero.
                conduit.Caption = Caption() + string.Format("  ·  {0:0} kg/m²", design.TotalSteelKg / Math.Max(1e-6, rf.LxM * rf.LyM));
            }
            // Runs on both branches, so the support marks follow every rebuild.
            conduit.SetSupportPoints(support, corner);
            doc.Views.Redraw();
        }

        /// <summary>
        /// Follows the same pick, validate and scale-question pattern as StepCurve, but for a
        /// closed rectangle.
        /// </summary>
        Nav StepRect()
        {
            string prompt = null;
            Point3d[] pts = null;
            bool fromRhino = false;
            double scale = 1.0;
            while (true)
            {
                var go = new GetObject();
                string p = "Select the rectangle the space frame covers (or draw one in the Top view)";
                if (prompt != null) p = prompt + " " + p;
                go.SetCommandPrompt(p);
                go.GeometryFilter = ObjectType.Curve;
                // Only closed curves can be picked; Corners4 then checks that the curve yields
                // four corners.
                go.GeometryAttributeFilter = Rhino.Input.Custom.GeometryAttributeFilter.ClosedCurve;
                go.SubObjectSelect = false;
                go.EnablePreSelect(true, true);
                go.DeselectAllBeforePostSelect = true;

                // The toggle value false stands for TopLayer and true for BottomLayer, hence the
                // negation on both sides of Get.
                var layerToggle = new OptionToggle(!s.RectIsTop, Opt("TopLayer", "TopLayer", true), Opt("BottomLayer", "BottomLayer", true));
                int iLayer = go.AddOptionToggle(Opt("RectangleIs", "RectangleIs"), ref layerToggle);
                int iDraw = go.AddOption(Opt("DrawRectangle", "DrawRectangle"));
                int iHelp = go.AddOption(HelpOpt());
                int iBack = go.AddOption(Back());
                var res = go.Get();
                s.RectIsTop = !layerToggle.CurrentValue;
                if (res == GetResult.Cancel) return Nav.Cancel;
                pts = null;
                fromRhino = false;
                if (res == GetResult.Option)
                {
                    int i = go.Option().Index;
                    if (i == iBack) return Nav.Back;
                    if (i == iHelp) { ShowHelp("Rectangle", HelpRect); continue; }
                    if (i == iLayer) continue;
                    if (i == iDraw)
                    {
                        // A cancelled draw, or fewer than four corners, returns to the selection
                        // prompt.
                        if (RhinoGet.GetRectangle(out pts) != Rhino.Commands.Result.Success) continue;
                        if (pts == null || pts.Length < 4) continue;
                        fromRhino = true;
                    }
                }
                else if (res == GetResult.Object) { prompt = RectFrame.Corners4(go.Object(0).Curve(), out pts); doc.Objects.UnselectAll(); if (prompt != null) { RhinoApp.WriteLine(prompt); continue; } }
                if (pts == null) continue;
                // The corner check runs for both picked and drawn rectangles.
                prompt = RectFrame.Check(pts);
                if (prompt != null) { RhinoApp.WriteLine(prompt); continue; }
                // The longest side is measured on the two edges from corner 0 and converted to
                // metres; for example, 20000 in a millimetre file is 20 m and needs no question.
                double longestM = Math.Max(pts[0].DistanceTo(pts[1]), pts[0].DistanceTo(pts[3])) * Rhino.RhinoMath.UnitScale(doc.ModelUnitSystem, UnitSystem.Meters);
                scale = 1.0;
                if (longestM < 2.0 || longestM > 150.0)
                {
                    var n = AskLength(longestM, out scale);
                    if (n == Nav.Cancel) return Nav.Cancel;
                    // Back from the length question means pick again, with the prompt cleared.
                    if (n == Nav.Back) { prompt = null; continue; }
                }
                break;
            }
            if (fromRhino)
            {
                // Closed by repeating the first corner.
                var pl = new Polyline(new[] { pts[0], pts[1], pts[2], pts[3], pts[0] });
                doc.Objects.AddPolyline(pl, new ObjectAttributes { LayerIndex = Layers.Get(doc, Layers.Kind.Axes, MaterialKind.Steel) });
            }
            // The scale from AskLength, or 1, is passed with the corners; the signature includes
            // the new size.
            rf = new RectFrame(pts, doc, scale);
            lastSignature = null;
            RhinoApp.WriteLine(string.Format("Space frame area: {0} x {1}", M(rf.LxM), M(rf.LyM)));
            return Nav.Next;
        }

        Nav AskLength(double L, out double scale)
        {
            // Same rule as AskSpan, applied to the longer rectangle side, with a fallback of 20 m.
            scale = 1.0;
            double suggested = 0;
            // For example, a 0.02 side gives 0.2, then 2, then 20 m; a side of 1 gives 10 m.
            foreach (double f in L < 2.0 ? new[] { 10.0, 100.0, 1000.0 } : new[] { 0.1, 0.01, 0.001 })
                if (L * f >= 4 && L * f <= 80) { suggested = L * f; break; }
            if (suggested <= 0) suggested = 20.0;
            suggested = Math.Round(suggested, 2);
            var gn = new GetNumber();
            gn.SetCommandPrompt(string.Format(
                "The longer side is {0} long (model units: {1}). Type the length you mean in m",
                M(L), doc.ModelUnitSystem));
            gn.SetDefaultNumber(suggested);
            gn.SetLowerLimit(0.01, false);
            gn.AcceptNothing(true);
            gn.AddOption(Opt("UseAsDrawn", "UseAsDrawn"));
            int iBack = gn.AddOption(Opt("PickAgain", "PickAgain"));
            var r = gn.Get();
            if (r == GetResult.Cancel) return Nav.Cancel;
            if (r == GetResult.Option) return gn.Option().Index == iBack ? Nav.Back : Nav.Next;
            double span = r == GetResult.Number ? gn.Number() : suggested;
            // For example, a 0.02 side with 20 m typed gives scale 1000.
            if (span > 0 && L > 0) scale = span / L;
            return Nav.Next;
        }

        Nav StepModules()
        {
            // Depth and grid are re-derived only when the rectangle size changed since the last
            // visit; this is keyed on LxM + LyM.
            if (Math.Abs(spaceDepthFor - (rf.LxM + rf.LyM)) > 1e-6)
            {
                s.Depth = Math.Round(SpaceBuilder.RecommendedDepth(rf.LxM, rf.LyM, s.SpaceSupport), 2);
                // The module size is 1.4 × depth, clamped to 0.8–4.0 m. For example, 20 × 15 m
                // with depth 1.0 gives 1.4 m modules, so 20/1.4 rounds to 14 and 15/1.4 to 11.
                double mod = Math.Max(0.8, Math.Min(4.0, 1.4 * s.Depth));
                s.ModulesX = Math.Max(1, (int)Math.Round(rf.LxM / mod));
                s.ModulesY = Math.Max(1, (int)Math.Round(rf.LyM / mod));
                spaceDepthFor = rf.LxM + rf.LyM;
            }
            while (true)
            {
                UpdatePreview();
                var gn = new GetNumber();
                gn.SetCommandPrompt(string.Format(
                    "Grid: {0} x {1} modules of {2} x {3}. Type a module size in m (≈ 1.4 × depth is ideal) or set the counts. Enter = continue",
                    s.ModulesX, s.ModulesY, M(rf.LxM / s.ModulesX), M(rf.LyM / s.ModulesY)));
                gn.SetLowerLimit(0.2, false);
                gn.AcceptNothing(true);
                var xOpt = new OptionInteger(s.ModulesX, 1, 200);
                var yOpt = new OptionInteger(s.ModulesY, 1, 200);
                int iX = gn.AddOptionInteger(Opt("ModulesX", "ModulesX"), ref xOpt, "modules along the first side");
                int iY = gn.AddOptionInteger(Opt("ModulesY", "ModulesY"), ref yOpt, "modules along the second side");
                int iLess = gn.AddOption(Opt("Fewer", "Fewer"));
                int iMore = gn.AddOption(Opt("More", "More"));
                int iHelp = gn.AddOption(HelpOpt());
                int iBack = gn.AddOption(Back());
                var r = gn.Get();
                // Count options change in place, so they are stored after every Get, including
                // Cancel.
                s.ModulesX = xOpt.CurrentValue; s.ModulesY = yOpt.CurrentValue;
                if (r == GetResult.Cancel) return Nav.Cancel;
                if (r == GetResult.Enter) break;
                if (r == GetResult.Number)
                {
                    // A typed number is a module size; for example, 2.5 on a 20 × 15 rectangle
                    // gives 8 × 6 modules.
                    double mod = gn.Number();
                    s.ModulesX = Math.Max(1, (int)Math.Round(rf.LxM / mod));
                    s.ModulesY = Math.Max(1, (int)Math.Round(rf.LyM / mod));
                    ClearOverrides();
                    continue;
                }
                if (r != GetResult.Option) continue;
                int o = gn.Option().Index;
                if (o == iBack) return Nav.Back;
                if (o == iHelp) { ShowHelp("Modules", HelpModules); continue; }
                // Fewer and More change X by one and derive Y from the side ratio, keeping the
                // modules close to square.
                double ratio = rf.LyM / rf.LxM;
                // For example, with ratio 0.75, X going from 14 to 13 sets Y to round(9.75) = 10.
                if (o == iLess) { s.ModulesX = Math.Max(1, s.ModulesX - 1); s.ModulesY = Math.Max(1, (int)Math.Round(s.ModulesX * ratio)); }
                if (o == iMore) { s.ModulesX = s.ModulesX + 1; s.ModulesY = Math.Max(1, (int)Math.Round(s.ModulesX * ratio)); }
                ClearOverrides();
            }
            return Nav.Next;
        }

        Nav StepSpaceType()
        {
            while (true)
            {
                UpdatePreview();
                var go = new GetOption();
                // The prompt names the current layout, so the effect of each click is visible in
                // both the text and the viewport.
                go.SetCommandPrompt("Layout – now: " + (s.SpaceType == SpaceType.Offset ? "Offset (pyramids, MERO type)" : "Orthogonal (grid of trusses)") + ". Click to try, Enter = continue");
                go.AcceptNothing(true);
                int iOff = go.AddOption(Opt("OffsetPyramids", "OffsetPyramids"));
                int iOrt = go.AddOption(Opt("OrthogonalGrid", "OrthogonalGrid"));
                int iHelp = go.AddOption(HelpOpt());
                int iBack = go.AddOption(Back());
                var r = go.Get();
                if (r == GetResult.Cancel) return Nav.Cancel;
                if (r == GetResult.Enter) break;
                if (r != GetResult.Option) continue;
                int o = go.Option().Index;
                if (o == iBack) return Nav.Back;
                if (o == iHelp) { ShowHelp("Layout", HelpSpaceType); continue; }
                // Either layout choice clears overrides, because member groups and forces differ
                // between layouts.
                if (o == iOff) s.SpaceType = SpaceType.Offset;
                if (o == iOrt) s.SpaceType = SpaceType.Orthogonal;
                ClearOverrides();
            }
            return Nav.Next;
        }

        Nav StepSpaceDepth()
        {
            while (true)
            {
                UpdatePreview();
                // Re-read on each pass, because RefSpan depends on the support choice and the
                // rectangle.
                double span = RefSpan;
                var gn = new GetNumber();
                gn.SetCommandPrompt(string.Format(
                    "Depth (between top and bottom layer axes) – now {0} = span/{1}. Recommended span/15 – span/25 ({2} – {3}). Type m or click, Enter = continue",
                    M(s.Depth), Loc.F(span / s.Depth, 1), Loc.F(span / 15, 2), Loc.F(span / 25, 2)));
                // Typed depths below 0.05 m are rejected by the getter, and the Max below applies
                // the same floor.
                gn.SetLowerLimit(0.05, false);
                gn.AcceptNothing(true);
                int[] ratios = { 15, 20, 25 };
                int[] idx = ratios.Select(k => gn.AddOption(new LocalizeStringPair("L" + k, "L" + k))).ToArray();
                int iHelp = gn.AddOption(HelpOpt());
                int iBack = gn.AddOption(Back());
                var r = gn.Get();
                if (r == GetResult.Cancel) return Nav.Cancel;
                if (r == GetResult.Enter) break;
                if (r == GetResult.Number) { s.Depth = Math.Max(0.05, gn.Number()); ClearOverrides(); continue; }
                if (r != GetResult.Option) continue;
                int o = gn.Option().Index;
                if (o == iBack) return Nav.Back;
                if (o == iHelp) { ShowHelp("Depth", HelpSpaceDepth); continue; }
                // For example, a 15 m reference span with L20 sets the depth to 0.75 m.
                for (int i = 0; i < idx.Length; i++) if (o == idx[i]) { s.Depth = Math.Round(span / ratios[i], 2); ClearOverrides(); }
            }
            return Nav.Next;
        }

        Nav StepSupports()
        {
            while (true)
            {
                UpdatePreview();
                var go = new GetOption();
                // The support choice also changes RefSpan, and with it the depth recommendation in
                // StepSpaceDepth.
                go.SetCommandPrompt("Supports – now: " + (s.SpaceSupport == SpaceSupport.Edges ? "all edge nodes (e.g. on walls or a ring of columns)" : "4 corners (4 columns)") + ". Click to try, Enter = continue");
                go.AcceptNothing(true);
                int iE = go.AddOption(Opt("AllEdgeNodes", "AllEdgeNodes"));
                int iC = go.AddOption(Opt("FourCorners", "FourCorners"));
                int iHelp = go.AddOption(HelpOpt());
                int iBack = go.AddOption(Back());
                var r = go.Get();
                if (r == GetResult.Cancel) return Nav.Cancel;
                if (r == GetResult.Enter) break;
                if (r != GetResult.Option) continue;
                int o = go.Option().Index;
                if (o == iBack) return Nav.Back;
                if (o == iHelp) { ShowHelp("Supports", HelpSupports); continue; }
                // Either choice clears overrides, because support conditions change member forces.
                if (o == iE) s.SpaceSupport = SpaceSupport.Edges;
                if (o == iC) s.SpaceSupport = SpaceSupport.Corners;
                ClearOverrides();
            }
            return Nav.Next;
        }

        Nav StepSpaceSections()
        {
            while (true)
            {
                UpdatePreview();
                var go = new GetOption();
                // Only the steel grade and SameChords can be changed here; space frames always use
                // round tubes.
                go.SetCommandPrompt(string.Format("Steel {0}, round tubes (CHS) with ball nodes. Enter = continue", s.SteelGrade));
                go.AcceptNothing(true);
                var steels = new[] { Opt("S235", "S235", true), Opt("S355", "S355", true) };
                int iGrade = go.AddOptionList(Opt("SteelGrade", "SteelGrade"), steels, (int)s.SteelGrade);
                var eqToggle = new OptionToggle(s.EqualChords, Opt("No", "No", true), Opt("Yes", "Yes", true));
                go.AddOptionToggle(Opt("SameChords", "SameChords"), ref eqToggle);
                int iHelp = go.AddOption(HelpOpt());
                int iBack = go.AddOption(Back());
                var r = go.Get();
                // Overrides are cleared only when the toggle actually changed, and this runs
                // before the result is checked.
                if (eqToggle.CurrentValue != s.EqualChords) { s.EqualChords = eqToggle.CurrentValue; ClearOverrides(); }
                if (r == GetResult.Cancel) return Nav.Cancel;
                if (r == GetResult.Enter) break;
                if (r != GetResult.Option) continue;
                int o = go.Option().Index;
                if (o == iBack) return Nav.Back;
                if (o == iHelp) { ShowHelp("Sections", HelpSpaceSections); continue; }
                // The list position is cast to SteelGrade, so the option order must match that
                // enum.
                if (o == iGrade) { s.SteelGrade = (SteelGrade)go.Option().CurrentListOptionIndex; ClearOverrides(); }
            }
            return Nav.Next;
        }
    }
}
