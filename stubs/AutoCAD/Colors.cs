// Stand-in for the AutoCAD .NET API (AutoCAD is not on this machine): colors (ACI, true color, by layer/block).
namespace Autodesk.AutoCAD.Colors
{
    public enum ColorMethod { ByAci = 195, ByBlock = 193, ByColor = 194, ByLayer = 192, None = 200 }

    public partial class Color
    {
        private static readonly System.Drawing.Color[] Aci =
        {
            System.Drawing.Color.Black, System.Drawing.Color.FromArgb(255, 0, 0), System.Drawing.Color.FromArgb(255, 255, 0),
            System.Drawing.Color.FromArgb(0, 255, 0), System.Drawing.Color.FromArgb(0, 255, 255), System.Drawing.Color.FromArgb(0, 0, 255),
            System.Drawing.Color.FromArgb(255, 0, 255), System.Drawing.Color.FromArgb(255, 255, 255),
            System.Drawing.Color.FromArgb(128, 128, 128), System.Drawing.Color.FromArgb(192, 192, 192)
        };

        private Color(ColorMethod method, short index, byte r, byte g, byte b)
        {
            ColorMethod = method; ColorIndex = index; Red = r; Green = g; Blue = b;
        }

        public ColorMethod ColorMethod { get; }
        public short ColorIndex { get; }
        public byte Red { get; }
        public byte Green { get; }
        public byte Blue { get; }

        public static Color ByLayer => new Color(ColorMethod.ByLayer, 256, 255, 255, 255);
        public static Color ByBlock => new Color(ColorMethod.ByBlock, 0, 255, 255, 255);

        public static Color FromRgb(byte red, byte green, byte blue) => new Color(ColorMethod.ByColor, -1, red, green, blue);


        public static Color FromColorIndex(ColorMethod method, short index)
        {
            if (method == ColorMethod.ByLayer || index == 256) return ByLayer;
            if (method == ColorMethod.ByBlock || index == 0) return ByBlock;
            System.Drawing.Color c = AciColor(index);
            return new Color(ColorMethod.ByAci, index, c.R, c.G, c.B);
        }

        // ACI 1..9 are the named colors; the rest are approximated by a gray ramp.
        private static System.Drawing.Color AciColor(short index)
        {
            if (index >= 0 && index < Aci.Length) return Aci[index];
            // Unlike AutoCAD's fixed palette, an index from 10 up gets gray (index % 10) * 25 on
            // each channel, so 34 gives 100,100,100 and 250 gives 0,0,0.
            int v = Math.Max(0, Math.Min(255, (index % 10) * 25));
            return System.Drawing.Color.FromArgb(v, v, v);
        }

        public System.Drawing.Color ColorValue => System.Drawing.Color.FromArgb(Red, Green, Blue);

        public static Color Parse(string text)
        {
            string t = (text ?? "").Trim();
            if (t.Length == 0 || t.Equals("BYLAYER", StringComparison.OrdinalIgnoreCase)) return ByLayer;
            if (t.Equals("BYBLOCK", StringComparison.OrdinalIgnoreCase)) return ByBlock;
            string[] parts = t.Split(',');
            if (parts.Length == 3) return FromRgb(byte.Parse(parts[0]), byte.Parse(parts[1]), byte.Parse(parts[2]));
            return FromColorIndex(ColorMethod.ByAci, short.Parse(t));
        }

        public override string ToString()
        {
            switch (ColorMethod)
            {
                case ColorMethod.ByLayer: return "BYLAYER";
                case ColorMethod.ByBlock: return "BYBLOCK";
                case ColorMethod.ByAci: return ColorIndex.ToString(System.Globalization.CultureInfo.InvariantCulture);
                default: return Red + "," + Green + "," + Blue;
            }
        }

        public override bool Equals(object obj) => obj is Color c && c.ToString() == ToString();
        public override int GetHashCode() => ToString().GetHashCode();
    }
}
