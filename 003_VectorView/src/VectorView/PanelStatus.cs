/*
 * Holds the flags and texts of one analysis pass, and turns sun azimuth and altitude into a
 * compass word and a shadow sentence built from Compass and LengthFactor.
 */
using System;

namespace VectorView
{
    /// <summary>Outcome of one background analysis pass.</summary>
    public sealed class PanelStatus
    {
        public bool ViewOk, SunOk;
        public string View = "", Sun = "", Shadows = "";
    }

    /// <summary>Display text: compass direction of the sun and a shadow description.</summary>
    public static class SunText
    {
        private static readonly string[] Names = { "north", "north-east", "east", "south-east", "south", "south-west", "west", "north-west" };

        public static string Compass(double bearing)
        {
            // Brings any bearing into 0–360, so -30 becomes 330.
            double b = ((bearing % 360) + 360) % 360;
            // Picks the nearest 45° sector, and % 8 wraps 350 (350/45 rounds to 8) back to north.
            return Names[(int)Math.Round(b / 45.0) % 8];
        }

        /// <summary>
        /// Shadow length per unit of height is cot(altitude), so 45° gives 1.0.
        /// </summary>
        public static double LengthFactor(double altitudeDeg) =>
            1.0 / Math.Tan(altitudeDeg * Math.PI / 180.0);

        public static string Shadows(double azimuthDeg, double altitudeDeg)
        {
            if (altitudeDeg <= 0.5) return "none – the sun is below the horizon";
            double f = LengthFactor(altitudeDeg);
            string len = f > 20 ? "extremely long (sun just above the horizon)" : $"about {f:0.0}× as long as objects are tall";
            // Shadows point away from the sun, so the bearing is turned by 180°.
            return "fall to the " + Compass(azimuthDeg + 180.0) + ", " + len;
        }
    }
}
