/*
 * Finds or creates the "BrickBuilder" root layer and one coloured sub-layer per kind of output,
 * and returns the layer index to put objects on. The brick and cut-brick colours are public so
 * that plan hatches can use the same colours.
 */
using Rhino;
using Rhino.DocObjects;
using System.Drawing;

namespace BrickBuilder.RhinoUI
{
    public static class Layers
    {
        public const string Root = "BrickBuilder";
        public static readonly Color BrickRed = Color.FromArgb(178, 52, 38);
        public static readonly Color CutOrange = Color.FromArgb(222, 132, 52);

        /// <summary>
        /// Labels has a name and a colour, but the code shown here never requests it.
        /// </summary>
        public enum Kind { Bricks, CutBricks, Mortar, CoursePlans, Labels }

        static string Name(Kind k)
        {
            switch (k)
            {
                case Kind.Bricks: return "Bricks";
                case Kind.CutBricks: return "Cut bricks";
                case Kind.Mortar: return "Mortar";
                case Kind.CoursePlans: return "Course plans";
                default: return "Labels";
            }
        }

        static Color ColorOf(Kind k)
        {
            switch (k)
            {
                case Kind.Bricks: return BrickRed;
                case Kind.CutBricks: return CutOrange;
                case Kind.Mortar: return Color.FromArgb(196, 192, 184);
                case Kind.CoursePlans: return Color.FromArgb(40, 40, 40);
                default: return Color.FromArgb(0, 0, 0);
            }
        }

        /// <summary>Index of the sub-layer for the given kind, created below the root layer.</summary>
        public static int Get(RhinoDoc doc, Kind k)
        {
            // The root is found by full path, so a layer named "BrickBuilder" nested under another
            // parent does not count. A missing root is created in brick red.
            int root = doc.Layers.FindByFullPath(Root, -1);
            if (root < 0)
                root = doc.Layers.Add(new Layer { Name = Root, Color = BrickRed });
            Layer parent = doc.Layers[root];

            string path = "BrickBuilder::" + Name(k);
            int index = doc.Layers.FindByFullPath(path, -1);
            // An existing sub-layer is returned as it is, so colours or other changes the user
            // made to it are kept.
            if (index >= 0) return index;

            var l = new Layer { Name = Name(k), Color = ColorOf(k), ParentLayerId = parent.Id };
            index = doc.Layers.Add(l);
            // If Rhino refuses to add the layer, objects go on the current layer instead of
            // getting a negative index.
            return index >= 0 ? index : doc.Layers.CurrentLayerIndex;
        }
    }
}
