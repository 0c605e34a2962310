/*
 * Names a color by finding the palette entry with the smallest squared RGB distance to it. Alpha
 * is ignored, and no square root is taken because only the ordering of distances matters.
 */
using System.Drawing;

namespace pdComp.Data
{
    internal static class ColorNamer
    {
        /// <summary>
        /// Each entry pairs a name with its reference red, green and blue components.
        /// </summary>
        private static readonly (string Name, byte R, byte G, byte B)[] Palette = new[]
        {
            ("Black", (byte)0, (byte)0, (byte)0),
            ("Dark gray", (byte)55, (byte)55, (byte)55),
            ("Gray", (byte)128, (byte)128, (byte)128),
            ("Light gray", (byte)200, (byte)200, (byte)200),
            ("Silver", (byte)192, (byte)198, (byte)205),
            ("White", (byte)240, (byte)240, (byte)240),
            ("Cream", (byte)240, (byte)230, (byte)200),
            ("Red", (byte)200, (byte)30, (byte)30),
            ("Dark red", (byte)100, (byte)20, (byte)20),
            ("Maroon", (byte)90, (byte)20, (byte)35),
            ("Pink", (byte)230, (byte)130, (byte)180),
            ("Orange", (byte)230, (byte)110, (byte)30),
            ("Brown", (byte)110, (byte)70, (byte)40),
            ("Tan", (byte)200, (byte)170, (byte)130),
            ("Gold", (byte)210, (byte)175, (byte)60),
            ("Yellow", (byte)230, (byte)220, (byte)50),
            ("Lime", (byte)130, (byte)210, (byte)50),
            ("Green", (byte)40, (byte)130, (byte)50),
            ("Dark green", (byte)25, (byte)60, (byte)35),
            ("Teal", (byte)40, (byte)140, (byte)140),
            ("Cyan", (byte)80, (byte)200, (byte)220),
            ("Blue", (byte)40, (byte)100, (byte)210),
            ("Light blue", (byte)130, (byte)180, (byte)230),
            ("Navy", (byte)25, (byte)40, (byte)90),
            ("Purple", (byte)140, (byte)50, (byte)170),
        };

        public static string Name(Color c)
        {
            int best = int.MaxValue;
            string bestName = "Unknown";

            foreach (var (name, r, g, b) in Palette)
            {
                int dr = c.R - r, dg = c.G - g, db = c.B - b;
                int dist = dr * dr + dg * dg + db * db;

                // Strict comparison keeps the first of equally close entries. Example: (190, 195,
                // 200) is 38 from Silver and 125 from Light gray, so it is named Silver.
                if (dist < best) { best = dist; bestName = name; }
            }
            return bestName;
        }
    }
}
