/*
 * Holds the text and artwork for the plugin's side panel. PanelHelp keeps help paragraphs as
 * string arrays, one element per paragraph, and has three index-based functions that return one
 * description per option. PanelIcons builds embedded resource names from a shared prefix, the key,
 * the pixel size and a dark-mode suffix. It loads PNG icon pairs for Eto buttons and an .ico for
 * the panel tab. Every loader catches all exceptions and returns null, so missing or unreadable
 * artwork never stops the panel from opening.
 */
using System.IO;
using Eto.Drawing;

namespace TrussBuilder.RhinoUI;

/// <summary>
/// The catalog of dialog text. Long strings are all here rather than inlined.
/// </summary>
internal static class PanelHelp
{
    /// <summary>
    /// Introductory paragraphs. The last one points to the heading "What the preliminary design
    /// does not cover", which is the Limits array below, so renaming that section means updating
    /// this reference.
    /// </summary>
    public static readonly string[] WhatItDoes =
    [
        "TrussBuilder creates steel and timber trusses along a curve and steel space frames over a rectangle – and sizes every member on the way (preliminary design based on Eurocode 3 and 5).",
        "You answer a few questions in the command line. From the second step on, the viewport shows the real, designed result – members, plates and nodes in their actual sizes. Every change (panels, pattern, depth, loads, sections) is recalculated at once, so you can simply click through the options and watch.",
        "At the end the truss is added on its own layers. Every member stores its section, force and utilisation, and a report goes to the command history and to Last result above.",
        "Meant for design and competition stages: realistic proportions, member sizes and quantities in minutes. It does not replace the structural engineer – see \"What the preliminary design does not cover\".",
    ];

    /// <summary>
    /// The step numbers are typed into the strings, not generated, so inserting or removing a step
    /// means renumbering by hand. The final element has no number and applies to every step. Steps
    /// 4 and 7 refer by name to the Patterns and Loads sections of this class.
    /// </summary>
    public static readonly string[] TrussSteps =
    [
        "1. Click \"Truss along a curve\" (command TrussBuilder) and choose SteelTruss or TimberTruss. Enter keeps the last choice.",
        "2. Pick the line the truss runs along – usually the line between the two supports. Line, polyline or curve; it may be sloped or curved in plan, but must be open and not vertical. Selecting it before clicking the button works too (see Selected above). DrawLine / DrawPolyline draw it on the spot. CurveIs: BottomChord = the truss stands on the curve, TopChord = it hangs below it.",
        "3. Number of panels (fields between two nodes). The suggestion makes each panel about as wide as the truss is deep, so the diagonals sit at about 45°. Fewer / More to try; patterns that need an even number are corrected automatically.",
        "4. Bracing pattern: Pratt, Howe, Warren, WarrenVerticals, KTruss, CrossBracing – click through them (see \"Bracing patterns compared\").",
        "5. Outline: Parallel, Gable, MonoPitch, Parabolic. DepthAtEnds sets the depth at the supports for the sloped outlines.",
        "6. Depth between the chord axes: L10 / L12 / L15 (steel) or L8 / L10 / L12 (timber) set span/10 etc.; or type metres.",
        "7. Loads: choose WhatIsCarried and TrussSpacing – the rest is filled in (see \"Loads explained\").",
        "8. Sections: steel grade and section family per group, or timber grade and member width. SameChords and TopChordHeldAt for both.",
        "9. Result: every group with its section and utilisation η. Click a group to choose another section; Automatic undoes your choices.",
        "10. Output: AxesOnly / Members / WithJoints, NumberOfTrusses side by side at the truss spacing, CopiesTo (which side), Labels. Enter creates the truss.",
        "Every step has Help (explains the step) and Back. Esc cancels without adding anything. Undo removes the whole result in one step.",
    ];

    /// <summary>
    /// Numbered the same way as TrussSteps. Step 4 points to "Space frames", which is the
    /// SpaceFrames array. Step 9 defers to steps 9 and 10 of the truss list, so changes there may
    /// need wording changes here.
    /// </summary>
    public static readonly string[] SpaceSteps =
    [
        "1. Click \"Space frame over a rectangle\" (command TrussBuilderSpaceFrame), or choose SpaceFrame in step 1 of TrussBuilder.",
        "2. Pick a closed rectangle, drawn horizontally in the Top view, or use DrawRectangle. RectangleIs: TopLayer = the rectangle is the roof level and the frame hangs below it; BottomLayer = the frame stands on it. The supports are on the layer of the rectangle.",
        "3. Grid: type a module size in metres or set ModulesX / ModulesY. Suggested: module ≈ 1.4 × depth (diagonals at about 45°), typically 1.5–3 m.",
        "4. Layout: OffsetPyramids (MERO type) or OrthogonalGrid (see \"Space frames\").",
        "5. Depth: L15 / L20 / L25 or type metres. Suggested: span/20 of the shorter side with edge supports, span/15 of the longer side with 4 corner supports.",
        "6. Supports: AllEdgeNodes or FourCorners. The preview marks the support points.",
        "7. Loads as for trusses, but per m² of the whole rectangle – there is no spacing.",
        "8. Steel grade and SameChords. All members are round tubes (CHS).",
        "9. Result and 10. Output (AxesOnly / TubesOnly / WithBallNodes) – as for trusses.",
    ];

    /// <summary>
    /// The figures are plain text and nothing in this class derives them. Worked check of the
    /// example: 1.35·0.5 + 1.5·1.0 = 0.675 + 1.5 = 2.175 kN/m², and × 5 m = 10.875, shown as 10.9
    /// kN/m. The light-roof weight of 1 060 kg is the same baseline truss quoted in Patterns,
    /// Proportions and SteelHint, so a new baseline means editing all four.
    /// </summary>
    public static readonly string[] Loads =
    [
        "The plugin needs to know how much weight lies on each truss. You set it with two loads per square metre and one distance – the current values are shown under Right now ▸ Loads:",
        "• BuildUpLoad g – the permanent weight of everything on the truss: roofing, insulation, purlins, ceiling, slab, screed. 1 kN/m² ≈ 100 kg per m². The truss itself is added automatically.",
        "• SnowOrUseLoad q – the changing load: snow on a roof, people and furniture on a floor.",
        "• TrussSpacing – the distance between two parallel trusses. Each truss carries a strip of roof or floor this wide.",
        "WhatIsCarried fills in g and q: LightRoof 0.5 / 1.0 · HeavyOrGreenRoof 2.0 / 1.0 · HomeFloor 3.0 / 2.8 · OfficeFloor 3.5 / 3.8 kN/m². Typing your own value switches to Custom.",
        "Load per metre of truss = (1.35·g + 1.5·q) × spacing. 1.35 and 1.5 are the Eurocode safety factors. Example light roof, trusses 5 m apart: (1.35·0.5 + 1.5·1.0) × 5 = 10.9 kN/m – about 1.1 tonnes on every metre of truss.",
        "What it does to the result – 20 m steel truss, depth l/12: light roof 1\u202F060 kg · heavy roof 1\u202F704 kg · home floor 3\u202F393 kg · office floor 3\u202F920 kg. Half the spacing halves the load per truss, but you need twice as many trusses.",
        "Snow depends on the site: roughly 0.5–1.0 kN/m² in the lowlands, several kN/m² in the mountains. When your engineer gives you a value, use Custom.",
        "Space frames carry the whole rectangle, so their loads are per m² and there is no spacing.",
    ];

    /// <summary>
    /// The first element defines the example (20 m, light roof, 5 m spacing, S235 at l/12, GL24h at
    /// l/10) that every later figure in this array relies on. Keep it in step with any number that
    /// is changed.
    /// </summary>
    public static readonly string[] Patterns =
    [
        "Example for all numbers: 20 m span, light roof, trusses 5 m apart; steel S235 at depth l/12, timber GL24h at l/10.",
        "• Pratt – verticals plus diagonals falling towards the middle. The long diagonals pull (tension), the short verticals push. Long members in tension can be slim – the most economical layout in steel: 1\u202F060 kg.",
        "• Howe – diagonals rising towards the middle: the diagonals push, the verticals pull. In steel the long compression diagonals need more section (1\u202F100 kg); in timber, compression is easy to transfer at the joints – the classic timber layout (2.35 m³, Pratt 2.47 m³).",
        "• Warren – diagonals only, in a zig-zag, alternately in tension and compression. Fewest members and joints, calm appearance. The chords are only held at every second station, so they buckle over two panels and get heavier (steel 1\u202F171 kg; timber 1.91 m³ with wider members).",
        "• WarrenVerticals – the zig-zag plus verticals, which halve the chord lengths. Steel 1\u202F100 kg, timber 2.22 m³.",
        "• KTruss – two short diagonals per panel meet at mid-height of the verticals. Short compression members – for deep trusses where normal diagonals would be long and slender. More members and joints: 1\u202F253 kg.",
        "• CrossBracing (X) – two diagonals per panel. Steel: round rods with turnbuckles, tension only – of each pair only the diagonal in tension works, the other goes slack (the plugin calculates this): 1\u202F396 kg. Timber and steel tubes: both diagonals are connected at the crossing and work in tension and compression (timber 2.54 m³).",
        "The pattern also decides the look: Pratt and Howe read as a regular rhythm of verticals, Warren as a continuous zig-zag, X as a dense mesh.",
    ];

    public static readonly string[] Proportions =
    [
        "Depth: the chords carry the bending moment as a pair of forces, N = M / depth. Double the depth – half the chord force.",
        "Example 20 m steel truss, light roof: depth 2.00 m (l/10) → chord force 292 kN · 1.67 m (l/12) → 349 kN · 1.33 m (l/15) → 437 kN · 1.00 m (l/20) → 589 kN. Deflection 27 / 35 / 47 / 63 mm (limit 80 mm). The steel weight hardly changes between l/10 and l/15 (1\u202F060–1\u202F100 kg: smaller chords, but longer web members); below l/15 it rises quickly (l/20: 1\u202F248 kg) and the deflection approaches the limit.",
        "Recommended: steel span/10 – span/15, timber span/8 – span/12 (timber is less stiff and has larger joints). Space frames: span/15 – span/25.",
        "Panels: aim for diagonals between about 35° and 55°. Flat diagonals carry much more force – at 27° about 1.5 × as much as at 45° (same truss with 6 instead of 12 panels: diagonal force 219 kN instead of 151 kN).",
        "More panels = shorter compression members and lighter sections (6 panels 1\u202F231 kg, 12 panels 1\u202F060 kg, 16 panels 993 kg), but more joints – and joints cost more than steel. Fewer panels look calmer and need fewer joints.",
        "Outline: • Parallel – constant depth; simplest joints, all diagonals and verticals of equal length. • Gable / MonoPitch – follow a pitched roof. With pointed ends (DepthAtEnds 0) the depth near the supports is small: chord forces there double for Gable (662 kN instead of 349 kN) and quadruple for MonoPitch (1\u202F462 kN). DepthAtEnds of about half the depth keeps the chord forces within about 10 % of a parallel truss. • Parabolic – follows the moment curve: under an even load the chords carry almost everything and the web nearly nothing – the lightest truss (918 kg). Careful: uneven loads (snow on one side) do load the web, and the plugin does not check them.",
    ];

    /// <summary>
    /// Describes the sizing rules in words: one section per group, η = force ÷ capacity, and the
    /// limit of 1.00 that decides green or orange. The steel and timber partial factors quoted here
    /// also appear in Limits, so the two must agree.
    /// </summary>
    public static readonly string[] Design =
    [
        "Forces: a pin-jointed truss model (2D for trusses, 3D for space frames), loads at the top-chord nodes, self-weight included – calculated inside the plugin, no other software needed.",
        "Each group – top chord, bottom chord, verticals, diagonals – gets one section for its whole length: the lightest one that works for the most heavily loaded member of the group.",
        "η (eta) = utilisation = force ÷ capacity. 0.80 means 80 % of the capacity is used. Up to 1.00 is OK (green under Last result), above 1.00 not (orange) – then the plugin tells you what to change.",
        "Steel (EN 1993-1-1): tension, flexural buckling about both axes (buckling curves a–c by section type), no slender walls (class ≤ 3), slenderness ≤ 200 in compression and ≤ 350 in tension. Rods take tension only, checked at the thread.",
        "Timber (EN 1995-1-1): tension on the net section (minus the plate slots), buckling, and the dowel joints. Checked twice: permanent load alone (kmod 0.6) and the full load (kmod 0.9 roofs / 0.8 floors), γM 1.3.",
        "Buckling lengths: in the truss plane node to node; out of plane the chords buckle between lateral restraints – TopChordHeldAt EveryNode or EverySecondNode (purlins or roof bracing must really hold them there). Web members use their length (X crossing: half).",
        "Deflection with characteristic loads: limit span/250 for roofs, span/300 for floors; timber including creep (kdef 0.6) and slip in the dowel joints. If it is too large, the chords are enlarged automatically.",
        "SameChords: top and bottom chord get the same section – simpler joints and a calmer look. Otherwise each chord is sized on its own (the bottom chord is usually lighter, it only pulls).",
        "Your own choice: click a group in the Result step – only sections that work are offered, each with its η. Automatic undoes it. Hand-picked sections are marked * under Last result.",
    ];

    /// <summary>
    /// Joint descriptions for steel with I-section chords, steel tube-to-tube, timber slotted
    /// plates and space-frame ball nodes. The last paragraph names the output option shown to the
    /// user as "Members + joints", which matches the label in DetailHint's default branch.
    /// </summary>
    public static readonly string[] Joints =
    [
        "Steel with I-section chords (HEA / HEB / IPE): a gusset plate is welded into the chord at each node. Tube web members are slotted onto the plate; double angles are bolted to it (M16–M24, grade 8.8); rods connect with a clevis and pin and are tensioned with a turnbuckle. Plate thickness 10–40 mm, sized for the largest web force.",
        "Steel with tube chords (SHS / RHS / CHS) and tube web members: welded directly, no plates. The web tubes are kept no wider than the chord.",
        "Timber: all members have the same width, so the faces are flush. At each joint one or two steel plates (8–20 mm) are slotted into the members and fixed with steel dowels (Ø 12–24 mm) through wood and plates. The number of dowels follows from the force (Johansen theory, EN 1995); spacings and edge distances also set the minimum member depth at the joints. Two plates are used when one is not enough and the members are at least 180 mm wide – then all joints get two, for one consistent detail. The plates sit inside the wood: protected in a fire and calm to look at.",
        "Space frames: solid steel ball nodes (Ø 110–450 mm). Each tube ends in a cone with a high-strength bolt (10.9) screwed into the ball. The ball size follows from the largest tube and bolt.",
        "With Output \"Members + joints\" all of this is modelled: plates as solids, dowels, bolts, balls and cones as blocks (layer Fasteners or Nodes).",
    ];

    /// <summary>
    /// Layout and support options for space frames. The names OffsetPyramids, OrthogonalGrid,
    /// AllEdgeNodes and FourCorners match the command-line option names given in SpaceSteps.
    /// </summary>
    public static readonly string[] SpaceFrames =
    [
        "A space frame spans in two directions at once, like a slab. It can therefore be shallower and lighter than parallel trusses and can be supported on all four sides or only at the corners.",
        "• OffsetPyramids (MERO type): the bottom grid is shifted by half a module; each bottom node connects to the four top nodes above it – inverted pyramids. Few member types, stiff in both directions, the classic look.",
        "• OrthogonalGrid: top and bottom grid lie above each other, connected by verticals and diagonals – a grid of planar trusses in both directions. The edge fields of the top layer get horizontal diagonals so the grid cannot shear.",
        "Supports: AllEdgeNodes (on walls or a ring of columns) is the most efficient. FourCorners leaves long free edges and needs a deeper frame and bigger tubes. Horizontally the frame is held at three corners only, so it can expand with temperature.",
        "Example 24 × 18 m, light roof: supported on all edges approx. 27–37 kg/m² (depth 0.9–1.2 m); supported at 4 corners approx. 64–87 kg/m² (depth 1.6 m).",
        "All members of a group get the same tube – the most loaded one decides. In reality the tubes are graded by zone, which saves steel; treat the weight as an upper estimate.",
    ];

    /// <summary>
    /// Lists the layer names and the Attribute User Text keys (Truss.Group, Truss.Section and so
    /// on) as users will see them. If those keys are renamed, this text must change with them.
    /// </summary>
    public static readonly string[] Result =
    [
        "• Layers under TrussBuilder: System lines, Top chord, Bottom chord, Verticals, Diagonals (steel) or Diagonals rising / Diagonals falling (timber), Plates, Fasteners, Nodes and Supports (space frames), Labels. Only the layers needed are created.",
        "• Each truss (and each copy) is one group – one click selects it all. To pick a single member: Ctrl+Shift+click (Cmd+Shift+click on Mac). \"Select last result\" above selects everything from the last run.",
        "• Every member stores Attribute User Text (Properties ▸ Attribute User Text): Truss.Group, Truss.Section, Truss.Material, Truss.Length_mm, Truss.N_Ed_kN, Truss.Utilization and Truss.Mass_kg (steel) or Truss.Volume_m3 (timber). Selecting members shows these under Right now ▸ Selected. Handy for schedules (e.g. Grasshopper) and for checking single members.",
        "• The system lines are always added – they carry force and utilisation too and are a clean model for the engineer.",
        "• Dowels, bolts, ball nodes and cones are blocks – light files and easy to count (BlockManager).",
        "• Undo removes the whole result in one step. The report is in the command history; \"Copy report\" puts it on the clipboard.",
    ];

    /// <summary>
    /// Explains why timber diagonals are split into rising and falling layers. Rising is measured
    /// along the curve's own direction, from its start point to its end point, so reversing the
    /// curve swaps the two layers.
    /// </summary>
    public static readonly string[] Grain =
    [
        "Timber trusses put each direction of member on its own layer: Top chord, Bottom chord, Verticals, Diagonals rising and Diagonals falling. \"Rising\" means going up in the direction the curve was drawn (from its start point to its end point).",
        "Why: renderers that project textures in world space (box or planar mapping – common in Enscape, Twinmotion, V-Ray) give every member the same grain direction. With one material per layer you can turn the grain along each group of members.",
        "How: 1. Give the five layers a wood material each (Layers panel ▸ Material column), e.g. duplicates of one wood material. 2. Rotate the texture of each material so the grain runs along the members: chords 0°, verticals 90°, diagonals by their angle – shown under Last result – rising and falling in opposite directions. 3. Check one test render; if the grain runs across, add 90°.",
        "With Rhino's default surface mapping the grain may already follow each member, because members are built along their axis – try that first.",
        "Each timber diagonal also stores Truss.Direction = rising / falling as user text.",
    ];

    /// <summary>
    /// This is the section that WhatItDoes refers to as "What the preliminary design does not
    /// cover". Its opening element is the lead-in for the bullet list that follows.
    /// </summary>
    public static readonly string[] Limits =
    [
        "TrussBuilder gives realistic proportions and member sizes for design – it is not a structural verification. Not covered:",
        "• Load cases: only the full, even load (1.35·g + 1.5·q) on the whole span. Not checked: snow or use on one side, wind – including uplift on light roofs, which can turn tension members into compression members (rods and slim diagonals!) – point loads, cranes, earthquake.",
        "• Model: pinned joints, loads at the nodes, members carry axial force only. Purlins between nodes would bend the top chord – place them on the nodes.",
        "• Stability: the top chord is assumed held sideways at every (or every second) node – that bracing must exist in the building. Bracing of the bottom chord, of the whole roof and lateral stability of the truss are not designed.",
        "• Joints: plate thickness and the numbers of bolts and dowels are estimates. Welds, block shear, plate buckling, splitting of the timber and reinforcement are not checked. Supports, bearings and columns are not designed.",
        "• Fire, corrosion protection, vibration of floors, temperature and transport/erection are not considered.",
        "• Partial factors as in the German national annexes (steel γM1 1.1, timber γM 1.3).",
        "Use the result for proportions, sizes and cost estimates in early design; the structural engineer does the verification.",
    ];

    /// <summary>
    /// Each element pairs a message or symptom with a remedy. The span bounds of 2 m and 150 m and
    /// the quoted message texts are typed here by hand, not read from code.
    /// </summary>
    public static readonly string[] Trouble =
    [
        "• \"Closed curves are not supported\" / \"almost vertical\" → the truss needs an open curve that runs more or less horizontally (sloped is fine). Draw it in the Top view.",
        "• Asked \"type the span you mean\" → the curve is shorter than 2 m or longer than 150 m in the model units. Check Right now ▸ Units, or simply type the real span.",
        "• \"Not stable\" in the preview → the pattern cannot carry the load with these members, e.g. rods (tension only) where a diagonal must push. Choose another pattern, or SHS diagonals.",
        "• η over 1.00 (orange) → follow the hint in the command line: more depth (L10 instead of L15), smaller TrussSpacing, S355 / GL28h, a heavier family (HEB), glulam instead of C24.",
        "• Deflection too large → increase the depth; the chords are already enlarged automatically.",
        "• Members much too big or too small → check Right now ▸ Loads: TrussSpacing and WhatIsCarried have the biggest influence (a floor carries 3–4 × the load of a light roof).",
        "• Truss below instead of above the line → CurveIs (BottomChord / TopChord). Copies on the wrong side → CopiesTo.",
        "• Timber joints look crowded → wider members (MemberWidth), more depth or fewer panels give the dowels more room.",
        "• Preview slow → fewer panels or modules, or Output \"System lines only\" while trying things out.",
        "• Panel closed → type TrussBuilderPanel. Commands: TrussBuilder, TrussBuilderSpaceFrame.",
    ];

    /// <summary>
    /// Only index 1 gives the S355 text; every other value, including negatives and out-of-range
    /// numbers, falls through to S235. The "+51 %" works out as 355 / 235 ≈ 1.51.
    /// </summary>
    public static string SteelHint(int i) => i == 1
        ? "S355 – yield strength 355 N/mm² (+51 %). Members in tension get up to a third lighter; slender members in compression gain less, because buckling depends on stiffness, which is the same for both grades. Example 20 m truss: 1\u202F060 kg in S235 → 878 kg in S355."
        : "S235 – yield strength 235 N/mm². The standard grade: cheapest and available everywhere. Used for trusses and space frames.";

    /// <summary>
    /// Index 0 is C24 and index 2 is GL28h. Index 1 and any other value fall to the GL24h text, so
    /// GL24h is the fallback. The "+16 %" in tension is 22.3 / 19.2 ≈ 1.16.
    /// </summary>
    public static string TimberHint(int i) => i switch
    {
        0 => "C24 – solid structural timber: tension 14.5 / compression 21 N/mm², sections up to 240 × 280 mm. Inexpensive, but usually available only up to about 13 m long – longer chords need splices, which are not modelled. If it is not enough, the plugin suggests glulam.",
        2 => "GL28h – stronger glulam: tension 22.3 / compression 28 N/mm² (about +16 % over GL24h). Slightly more expensive; useful when GL24h sections get too large.",
        _ => "GL24h – glued laminated timber (glulam): tension 19.2 / compression 24 N/mm², any depth and length. The usual choice for timber trusses.",
    };

    /// <summary>
    /// Index 0 is system lines only and 1 is members. Every other value, including 2 and
    /// out-of-range input, returns the members-plus-joints text.
    /// </summary>
    public static string DetailHint(int i) => i switch
    {
        0 => "System lines only – one line per member with its force and utilisation as user text. Fastest; ideal for studies and for handing the geometry to the engineer.",
        1 => "Members – solid members in their real sections plus the system lines. Trusses: mitred chords and cut web members; space frames: tubes. No plates or fasteners.",
        _ => "Members + joints – adds gusset or slotted-in plates, bolts, dowels, rods with clevises and turnbuckles; for space frames ball nodes, cones and supports. The most detailed model – large frames take a few seconds.",
    };
}

/// <summary>
/// The sidebar artwork – embedded icons for the tool buttons. Every icon ships in two
/// sizes (the given size and double it for HiDPI) and two palettes: plain colours, and
/// _dark recolours for Rhino's dark mode.
/// </summary>
internal static class PanelIcons
{
    /// <summary>
    /// Prepended to every resource name. Open, PanelIconName lookups and PanelIconResource all
    /// build on it, so it must match the names under which the files are embedded.
    /// </summary>
    private const string Prefix = "TrussBuilder.Resources.";

    /// <summary>
    /// GetManifestResourceStream returns null when no resource has that name, which is how Get and
    /// PanelIcon detect missing art. The caller owns the returned stream and must dispose it.
    /// </summary>
    private static Stream? Open(string name)
        => typeof(PanelIcons).Assembly.GetManifestResourceStream(Prefix + name);

    private static bool Dark
    {
        get
        {
            // If the host query throws for any reason, the light palette is used instead of
            // failing the icon load.
            try { return Rhino.Runtime.HostUtils.RunningInDarkMode; } catch { return false; }
        }
    }

    /// <summary>
    /// This is read again on every use, so icons loaded after a theme switch pick the new palette;
    /// icons that already exist are not updated.
    /// </summary>
    private static string Variant => Dark ? "_dark" : "";

    /// <summary>A 100 % / 200 % multi-resolution icon, or null when missing (the button
    /// simply shows no image then; command and tooltip stay).</summary>
    public static Image? Get(string key, int size = 24)
    {
        // Any failure while building names or opening streams ends in the catch below, which
        // returns null instead of throwing.
        try
        {
            // Example for key K at size 24 in dark mode: one is "K_24_dark.png" and two is
            // "K_48_dark.png", the 200 % frame at double the pixel size.
            var one = key + "_" + size + Variant + ".png";
            var two = key + "_" + size * 2 + Variant + ".png";

            // The 100 % file is opened only to test that it exists and is disposed at once. The
            // 200 % file is not probed here.
            using (var check = Open(one))
            {
                if (check is null) return null;
            }

            // Each frame gets a factory rather than an open stream, so Eto opens the resource when
            // it loads that frame, not in this method. The null-forgiving operator relies on the
            // resource still being present at that point.
            return new Icon(
                new IconFrame(1f, () => Open(one)!),
                new IconFrame(2f, () => Open(two)!));
        }
        catch
        {
            return null;
        }
    }

    /// <summary>The Rhino sidebar's own tab icon (a multi-frame .ico).</summary>
    public static System.Drawing.Icon? PanelIcon()
    {
        try
        {
            // The using declaration disposes the resource stream when the method returns, after
            // the Icon has been built from it.
            using var s = Open(PanelIconName);

            // A missing resource gives null rather than an exception, so the sidebar tab can
            // simply go without an icon.
            return s is null ? null : new System.Drawing.Icon(s);
        }
        catch
        {
            // An .ico that System.Drawing cannot parse also ends here and yields null.
            return null;
        }
    }

    /// <summary>
    /// Like Variant, this is worked out on each call. In dark mode it gives
    /// "TrussBuilder_dark.ico", otherwise "TrussBuilder.ico". PanelIconResource reuses it so the
    /// full name and the loaded file always agree.
    /// </summary>
    private static string PanelIconName => "TrussBuilder" + Variant + ".ico";

    /// <summary>The embedded .ico resource name.</summary>
    public static string PanelIconResource => Prefix + PanelIconName;
}
