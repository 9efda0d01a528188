using System;
using System.Drawing;

namespace GrooveMetronom
{
    // The dark colour theme with its accent, the window zoom for fonts.
    internal static class Theme
    {
        public static Color Bg = Color.FromArgb(18, 20, 22);
        public static Color Card = Color.FromArgb(28, 31, 34);
        public static Color Input = Color.FromArgb(40, 44, 48);
        public static Color InputHover = Color.FromArgb(54, 59, 64);
        public static Color Border = Color.FromArgb(58, 63, 68);
        public static Color Text = Color.FromArgb(228, 232, 235);
        public static Color Muted = Color.FromArgb(136, 144, 150);
        public static Color Warn = Color.FromArgb(255, 196, 92);
        public static Color Error = Color.FromArgb(240, 96, 96);
        public static Color Mint, MintBright, MintDim;
        public static float Zoom = 1f;

        // Mint, MintBright, MintDim of each accent set.
        static readonly Color[][] Sets =
        {
            new[] { Color.FromArgb(62, 207, 160), Color.FromArgb(120, 240, 200), Color.FromArgb(30, 84, 68) },
            new[] { Color.FromArgb(96, 165, 250), Color.FromArgb(150, 200, 255), Color.FromArgb(34, 64, 104) },
            new[] { Color.FromArgb(244, 150, 72), Color.FromArgb(255, 196, 140), Color.FromArgb(98, 60, 30) },
        };

        static Theme() { Set(0); }

        public static void Set(int t)
        {
            Color[] s = Sets[((t % Sets.Length) + Sets.Length) % Sets.Length];
            Mint = s[0]; MintBright = s[1]; MintDim = s[2];
        }

        public static Color Blend(Color a, Color b, float t)
        {
            t = Math.Max(0f, Math.Min(1f, t));
            return Color.FromArgb((int)Math.Round(a.A + (b.A - a.A) * t), (int)Math.Round(a.R + (b.R - a.R) * t),
                (int)Math.Round(a.G + (b.G - a.G) * t), (int)Math.Round(a.B + (b.B - a.B) * t));
        }

        public static Font Pt(string family, float size, FontStyle style = FontStyle.Regular)
        {
            return new Font(family, size * Zoom, style);
        }
    }
}
