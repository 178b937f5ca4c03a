/*
 * Holds the user-facing help text as static string arrays, one array per topic, with each element
 * being one paragraph or bullet line. The arrays contain only text; what reads them and how they
 * are shown is not decided here.
 */
namespace BrickBuilder.RhinoUI
{
    internal static class Help
    {
        /// <summary>
        /// Short introduction of three paragraphs: what the tool produces, what the user supplies,
        /// and that the picked curve is left unchanged.
        /// </summary>
        public static readonly string[] WhatItDoes =
        {
            "BrickBuilder lays a brick wall along a curve – brick by brick, in a real masonry bond, with correct corners, wall ends and closers, like a bricklayer would build it.",
            "You draw one face of the wall in plan, give the height, the brick and the bond; the preview shows the bricks right away. The result is a 3D wall of individual bricks (blocks or solids), optionally with a mortar body and course plans.",
            "Your curve is not changed."
        };

        /// <summary>
        /// Walk-through of the command. Numbered steps are mixed with two unnumbered notes, so the
        /// numbers live in the strings themselves and not in the array positions. Words such as
        /// CurveIs, FlipSide and BrickBuilderPanel are names the user is told to click or type.
        /// </summary>
        public static readonly string[] Steps =
        {
            "1. Draw the outer or inner face of the wall in plan – a line, polyline, arc or any curve, open or closed (e.g. a building outline).",
            "2. Click \"Build a brick wall\" (or type BrickBuilder) and pick the curve. CurveIs says whether it is the outer or the inner edge. If the curve is much smaller than a real wall (a sketch, or metres in a millimetre file), you are asked for its real size; the wall is then laid with real bricks and scaled to fit the curve.",
            "3. Check the red arrows: they point into the wall. FlipSide puts the wall on the other side.",
            "4. Type the height. It is rounded to whole courses (NF: 12 courses = 1.00 m).",
            "5. Choose the brick format (NF, DF, 2DF, … or Custom).",
            "6. Check the joints. The prompt shows the course height and the brick module that follow from them.",
            "7. Choose the bond and the wall thickness. Every click updates the preview on your wall.",
            "From step 3 on, the viewport shows the real bricks with your current settings – every change (height, format, joints, bond) is visible immediately.",
            "8. Choose the output and press Enter. The pieces list appears in the command history and below under Last wall.",
            "Every step has Help with more details. Back goes one step back, Esc cancels."
        };

        /// <summary>
        /// The first element explains why bricks overlap and gives the quarter-brick rule. Each "•"
        /// line then describes one bond with its German name in brackets, and the last element
        /// gives wall thicknesses for NF/DF.
        /// </summary>
        public static readonly string[] Bonds =
        {
            "The bond is the pattern in which the bricks overlap, so that no vertical joint runs through two courses. BrickBuilder keeps every joint at least a quarter brick (about 6 cm) away from the joints of the course below.",
            "• Stretcher bond (Läuferverband) – only long sides visible, each course shifted by half a brick; half bats at every second wall end. The standard for half-brick walls and clinker facing leaves.",
            "• Raking stretcher bond (Schleppender Läuferverband) – shifted by a quarter (or a third) of a brick; the joints form long diagonals.",
            "• Header bond (Binderverband) – only the ends visible, courses shifted by a quarter brick. Fine, dense texture; good for curved walls.",
            "• English bond (Blockverband) – one course of stretchers, one of headers. The stretcher course starts with a three-quarter bat at corners and ends.",
            "• English cross bond (Kreuzverband) – like English bond, but every second stretcher course is shifted by half a brick. Repeats after four courses; seen from a distance it forms crosses.",
            "• Flemish bond (Gotischer Verband) – header and stretcher alternate in every course; each header sits in the middle of a stretcher below. Queen closers next to the corner header.",
            "• Monk bond (Märkischer Verband) – two stretchers and one header in every course; each header sits over the joint between two stretchers above and below.",
            "• Silesian bond (Schlesischer Verband) – like Flemish bond with three stretchers between the headers; calmer, more long sides.",
            "• American bond (Amerikanischer Verband) – a header course after several stretcher courses (every 4th, 6th or 8th course – \"Headers\" above). Half-brick facing leaf with half bats.",
            "• Wild bond (Wilder Verband) – headers and stretchers look random but follow rules: joints always a quarter brick apart, never two headers side by side, at most four stretchers in a row. \"Variation\" (or Shuffle in the command) gives another arrangement. Typical for North German clinker facades.",
            "• Stack bond (Stapelverband) – every brick exactly above the one below. Continuous vertical joints: only for facing leaves with bed joint reinforcement, not a load-bearing bond.",
            "Thickness: half brick 11.5 cm (headers are half bats – the usual clinker facing leaf), one brick 24 cm (real headers through the wall), 1½ bricks 36.5 cm and two bricks 49 cm for English and English cross bond (values for NF/DF)."
        };

        /// <summary>
        /// Describes corner, wall-end, mitre and oblique-corner handling, plus the module rule for
        /// wall lengths. For example with n = 8, the outside length is 8 × 12.5 − 1 = 99 cm and the
        /// opening is 8 × 12.5 + 1 = 101 cm.
        /// </summary>
        public static readonly string[] Corners =
        {
            "Corners are bonded like on site: in one course the first wall runs through to the outside corner and the second butts against it; in the next course it is the other way round. That ties the two walls together.",
            "• English bonds: at every corner a stretcher course of one wall meets a header course of the other – the face changes from stretchers to headers around the corner.",
            "• Wall ends get the same closers as corners (three-quarter bats, half bats, queen closers), so the bond is complete up to the end.",
            "• Kinks flatter than 25° are not bonded but mitred: the bricks are cut along the bisector.",
            "• Oblique corners are possible; the bricks at the corner are cut to the angle (orange in the preview).",
            "Lengths: the bond works out without cut bricks if every wall length fits the brick module (12.5 cm for NF/DF). The panel shows suitable lengths under Right now (outside n × 12.5 − 1 cm, openings n × 12.5 + 1 cm). For any other length BrickBuilder puts the cut bricks in the middle of the wall, where they are least visible, and staggers them from course to course."
        };

        /// <summary>
        /// The figures in this text add up as stated: 71 + 12.3 = 83.3 mm and 12 × 83.3 ≈ 1000 mm;
        /// 52 + 10.5 = 62.5 mm and 16 × 62.5 = 1000 mm; (240 + 10) / 2 = 125 mm; and 115 + 10 + 115
        /// = 240, so two headers and a joint make one stretcher.
        /// </summary>
        public static readonly string[] Formats =
        {
            "The format sets length × width × height of the brick. NF (240×115×71) and DF (240×115×52) are the usual German clinker formats, WF/WDF the Dutch ones; UK and US standard bricks are included too. Custom accepts any size.",
            "• Course height = brick height + bed joint. NF 71 + 12.3 = 83.3 mm (12 courses per metre), DF 52 + 10.5 = 62.5 mm (16 per metre).",
            "• Brick module = (length + head joint) / 2 = 125 mm for NF/DF. All pieces come from this module: header / half bat 115, three-quarter bat 177.5, quarter bat 52.5 mm – so two headers plus a joint are exactly one stretcher.",
            "• Headers only fit if two widths plus a joint equal one length. If not (e.g. long formats), only stretcher bond is offered.",
            "• The height you type is rounded to whole courses; the result shows the real height."
        };

        /// <summary>
        /// Describes what a finished wall leaves in the document: the layers, blocks or solids,
        /// mortar, course plans, user text, the group, and the pieces list. The layer names and the
        /// block-name pattern quoted here are the ones a user will look for.
        /// </summary>
        public static readonly string[] Result =
        {
            "• Layer BrickBuilder with Bricks (red), Cut bricks (orange: oblique corners, mitres, fitting pieces), Mortar and Course plans.",
            "• Blocks: every brick size is one block definition (\"BrickBuilder NF 240x115x71\", \"… 177.5x115x71\" for three-quarter bats …). Light even for thousands of bricks and ideal for rendering – change the block once and every brick follows.",
            "• Solids: every brick is an extrusion you can move, delete or edit.",
            "• Mortar: one solid behind the bricks, set back by the joint recess, so renders show mortar in the joints.",
            "• Course plans: plan drawings of the first courses next to the wall, bats and cut pieces marked with a cross – like a bond drawing.",
            "• Each brick stores course, piece type and size as user text (Properties ▸ Attribute User Text). The whole wall is one group; Undo removes it.",
            "• Pieces list and bricks to order (by volume, plus 3–5 % for cutting) are printed in the command history and shown under Last wall."
        };

        /// <summary>
        /// Troubleshooting lines, each written as "symptom → remedy".
        /// </summary>
        public static readonly string[] Trouble =
        {
            "• Wall on the wrong side → CurveIs / FlipSide in the second step.",
            "• Wall looks like a tower / bricks far too big → the curve is drawn much smaller than a real wall (or in metres in a millimetre file). BrickBuilder then asks for the real size and scales the wall to fit the curve – type the real length in m, or UseAsDrawn if it really is that small.",
            "• Many orange (cut) bricks → the lengths don't fit the brick module, or corners are oblique. Use the lengths shown under Right now.",
            "• \"Overlap of joints\" warning → happens at oblique corners, tight curves and odd lengths; for straight walls with module lengths it doesn't occur.",
            "• Only stretcher bond offered → the brick's width doesn't fit its length (check format and head joint).",
            "• Slow → large walls with Solids; use Blocks. The preview shows only the first courses of very large walls.",
            "• Panel closed → type BrickBuilderPanel."
        };
    }
}
