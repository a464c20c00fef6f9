// Stand-in for AutoCAD's Autodesk.AutoCAD.Colors: index colours with their RGB values, and true
// colours. The index palette is computed: 1–9 are fixed, 10–249 are 24 hues in five shades, each
// full and half saturated, and 250–255 are greys.
using System;
using System.Linq;

namespace Autodesk.AutoCAD.Colors
{
    public enum ColorMethod { ByLayer = 192, ByBlock = 193, ByColor = 194, ByAci = 195, None = 200 }

    public sealed class Color : IDisposable
    {
        static readonly System.Drawing.Color[] palette = Enumerable.Range(0, 256).Select(Index).ToArray();
        Color(ColorMethod method, short index, System.Drawing.Color value) { ColorMethod = method; ColorIndex = index; ColorValue = value; }
        public ColorMethod ColorMethod { get; }
        /// <summary>256 for ByLayer, 0 for ByBlock; a true colour gives its nearest index colour.</summary>
        public short ColorIndex { get; }
        public System.Drawing.Color ColorValue { get; }
        public static Color FromColorIndex(ColorMethod method, short index)
        {
            if (index < 0 || index > 256) throw new ArgumentOutOfRangeException(nameof(index));
            if (method == ColorMethod.ByLayer || index == 256) return new Color(ColorMethod.ByLayer, 256, palette[7]);
            if (method == ColorMethod.ByBlock || index == 0) return new Color(ColorMethod.ByBlock, 0, palette[7]);
            return new Color(ColorMethod.ByAci, index, palette[index]);
        }
        public static Color FromRgb(byte red, byte green, byte blue)
        {
            var value = System.Drawing.Color.FromArgb(red, green, blue);
            short nearest = (short)Enumerable.Range(1, 255).OrderBy(i => Math.Pow(palette[i].R - red, 2) + Math.Pow(palette[i].G - green, 2) + Math.Pow(palette[i].B - blue, 2)).First();
            return new Color(ColorMethod.ByColor, nearest, value);
        }
        public override string ToString() => ColorMethod == ColorMethod.ByColor ? ColorValue.R + "," + ColorValue.G + "," + ColorValue.B : ColorMethod == ColorMethod.ByAci ? ColorIndex.ToString() : ColorMethod.ToString().ToUpperInvariant();
        public void Dispose() { }

        static System.Drawing.Color Index(int i)
        {
            int[][] fixedColours = { new[] { 0, 0, 0 }, new[] { 255, 0, 0 }, new[] { 255, 255, 0 }, new[] { 0, 255, 0 }, new[] { 0, 255, 255 }, new[] { 0, 0, 255 }, new[] { 255, 0, 255 }, new[] { 255, 255, 255 }, new[] { 128, 128, 128 }, new[] { 192, 192, 192 } };
            if (i < 10) return System.Drawing.Color.FromArgb(fixedColours[i][0], fixedColours[i][1], fixedColours[i][2]);
            if (i >= 250) { int g = new[] { 51, 80, 105, 130, 190, 255 }[i - 250]; return System.Drawing.Color.FromArgb(g, g, g); }
            double hue = (i / 10 - 1) * 15, value = new[] { 1, 0.65, 0.5, 0.3, 0.15 }[i % 10 / 2], low = i % 2 == 1 ? 0.5 : 0;
            // Each channel runs from the shade's floor (low × value) up to value along the hue circle.
            Func<double, int> channel = offset =>
            {
                double h = ((hue + offset) % 360 + 360) % 360, level = h < 60 ? 1 : h < 120 ? (120 - h) / 60 : h < 240 ? 0 : h < 300 ? (h - 240) / 60 : 1;
                return (int)Math.Round(255 * value * (low + (1 - low) * level));
            };
            return System.Drawing.Color.FromArgb(channel(0), channel(-120), channel(120));
        }
    }
}
