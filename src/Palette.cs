using System;
using System.Drawing;

namespace KeyPress
{
    // The theme colours and fonts. Every colour is a property that looks at IsDark when it is
    // read, so controls pick up a theme switch on their next paint without caching anything.
    // Colours are built with Color.FromArgb once and returned as the same values each time, so a
    // theme chosen again compares equal with ==.
    internal static class Palette
    {
        private static bool _dark;

        public static bool IsDark { get { return _dark; } }

        // Set from the OS at start; animations snap to their end state when it is true.
        public static bool ReducedMotion { get; set; }

        public static void SetDark(bool dark)
        {
            _dark = dark;
        }

        // ---- surfaces ----
        private static readonly Color LightWindowBg = Color.FromArgb(0xDA, 0xDB, 0xD5);
        private static readonly Color DarkWindowBg = Color.FromArgb(0x1E, 0x20, 0x23);
        private static readonly Color LightCardBg = Color.FromArgb(0xF6, 0xF6, 0xF2);
        private static readonly Color DarkCardBg = Color.FromArgb(0x2A, 0x2D, 0x31);
        private static readonly Color LightHeaderBarBg = Color.FromArgb(0x2A, 0x2A, 0x26);
        private static readonly Color DarkHeaderBarBg = Color.FromArgb(0x13, 0x14, 0x16);
        private static readonly Color LightHeaderBarText = Color.FromArgb(0xF2, 0xF1, 0xEC);
        private static readonly Color DarkHeaderBarText = Color.FromArgb(0xE6, 0xE4, 0xDE);

        // ---- text and outlines ----
        private static readonly Color LightText = Color.FromArgb(0x1F, 0x1F, 0x1C);
        private static readonly Color DarkText = Color.FromArgb(0xEC, 0xEA, 0xE4);
        private static readonly Color LightText2 = Color.FromArgb(0x6A, 0x6A, 0x63);
        private static readonly Color DarkText2 = Color.FromArgb(0xA2, 0xA4, 0xA8);
        private static readonly Color LightInk = Color.FromArgb(0x2A, 0x2A, 0x26);
        private static readonly Color DarkInk = Color.FromArgb(0xE4, 0xE2, 0xDC);
        private static readonly Color LightDivider = Color.FromArgb(0xE0, 0xE0, 0xDA);
        private static readonly Color DarkDivider = Color.FromArgb(0x3A, 0x3D, 0x42);

        // ---- accent ----
        private static readonly Color LightAccent = Color.FromArgb(0xE0, 0x6F, 0x1F);
        private static readonly Color DarkAccent = Color.FromArgb(0xFF, 0xA4, 0x5C);
        private static readonly Color LightOnAccent = Color.FromArgb(0xFF, 0xFF, 0xFF);
        private static readonly Color DarkOnAccent = Color.FromArgb(0x1E, 0x20, 0x23);
        private static readonly Color LightAccentSoft = Color.FromArgb(0xFB, 0xE5, 0xD2);
        private static readonly Color DarkAccentSoft = Color.FromArgb(0x4A, 0x37, 0x28);

        // ---- keys, buttons and fields ----
        private static readonly Color LightKey = Color.FromArgb(0xFD, 0xFD, 0xFA);
        private static readonly Color DarkKey = Color.FromArgb(0x3A, 0x3E, 0x44);
        private static readonly Color LightKeyHover = Color.FromArgb(0xEB, 0xEB, 0xE5);
        private static readonly Color DarkKeyHover = Color.FromArgb(0x48, 0x4C, 0x53);
        private static readonly Color LightBtnBg = Color.FromArgb(0xF0, 0xF0, 0xEB);
        private static readonly Color DarkBtnBg = Color.FromArgb(0x34, 0x37, 0x3C);
        private static readonly Color LightControlBorder = Color.FromArgb(0xB8, 0xB9, 0xB1);
        private static readonly Color DarkControlBorder = Color.FromArgb(0x52, 0x56, 0x5D);
        private static readonly Color LightFieldBg = Color.FromArgb(0xFF, 0xFF, 0xFF);
        private static readonly Color DarkFieldBg = Color.FromArgb(0x21, 0x23, 0x27);
        private static readonly Color LightFieldBorder = Color.FromArgb(0xC6, 0xC7, 0xBF);
        private static readonly Color DarkFieldBorder = Color.FromArgb(0x4A, 0x4E, 0x55);
        private static readonly Color LightFieldEdge = Color.FromArgb(0x8C, 0x8D, 0x85);
        private static readonly Color DarkFieldEdge = Color.FromArgb(0x6C, 0x70, 0x77);

        // ---- states and gestures ----
        private static readonly Color LightErr = Color.FromArgb(0xC6, 0x36, 0x2C);
        private static readonly Color DarkErr = Color.FromArgb(0xFF, 0x6E, 0x61);
        private static readonly Color LightShadow = Color.FromArgb(60, 0, 0, 0);
        private static readonly Color DarkShadow = Color.FromArgb(120, 0, 0, 0);
        private static readonly Color LightTap = Color.FromArgb(0x2E, 0x7B, 0xD6);
        private static readonly Color DarkTap = Color.FromArgb(0x6C, 0xAE, 0xFF);
        private static readonly Color LightHold = Color.FromArgb(0xD9, 0x7A, 0x22);
        private static readonly Color DarkHold = Color.FromArgb(0xFF, 0xA4, 0x5C);
        private static readonly Color LightDouble = Color.FromArgb(0x86, 0x4C, 0xCC);
        private static readonly Color DarkDouble = Color.FromArgb(0xB9, 0x91, 0xFF);

        // The LCD and the status LED look the same in both themes: the LCD is always a dark
        // display with amber ink, and the LED is never recoloured by a theme switch.
        private static readonly Color LcdColor = Color.FromArgb(0x17, 0x15, 0x10);
        private static readonly Color LcdInkColor = Color.FromArgb(0xFF, 0xB1, 0x4A);
        private static readonly Color LedOnColor = Color.FromArgb(0x3C, 0xB8, 0x58);
        private static readonly Color LedOffColor = Color.FromArgb(0x8A, 0x8B, 0x85);

        public static Color WindowBg { get { return _dark ? DarkWindowBg : LightWindowBg; } }
        public static Color CardBg { get { return _dark ? DarkCardBg : LightCardBg; } }
        public static Color HeaderBarBg { get { return _dark ? DarkHeaderBarBg : LightHeaderBarBg; } }
        public static Color HeaderBarText { get { return _dark ? DarkHeaderBarText : LightHeaderBarText; } }
        public static Color Text { get { return _dark ? DarkText : LightText; } }
        public static Color Text2 { get { return _dark ? DarkText2 : LightText2; } }
        public static Color Ink { get { return _dark ? DarkInk : LightInk; } }
        public static Color Divider { get { return _dark ? DarkDivider : LightDivider; } }
        public static Color Accent { get { return _dark ? DarkAccent : LightAccent; } }
        public static Color OnAccent { get { return _dark ? DarkOnAccent : LightOnAccent; } }
        public static Color AccentSoft { get { return _dark ? DarkAccentSoft : LightAccentSoft; } }
        public static Color Key { get { return _dark ? DarkKey : LightKey; } }
        public static Color KeyHover { get { return _dark ? DarkKeyHover : LightKeyHover; } }
        public static Color BtnBg { get { return _dark ? DarkBtnBg : LightBtnBg; } }
        public static Color ControlBorder { get { return _dark ? DarkControlBorder : LightControlBorder; } }
        public static Color FieldBg { get { return _dark ? DarkFieldBg : LightFieldBg; } }
        public static Color FieldBorder { get { return _dark ? DarkFieldBorder : LightFieldBorder; } }
        public static Color FieldEdge { get { return _dark ? DarkFieldEdge : LightFieldEdge; } }
        public static Color Err { get { return _dark ? DarkErr : LightErr; } }
        public static Color Shadow { get { return _dark ? DarkShadow : LightShadow; } }
        public static Color Tap { get { return _dark ? DarkTap : LightTap; } }
        public static Color Hold { get { return _dark ? DarkHold : LightHold; } }
        public static Color Double { get { return _dark ? DarkDouble : LightDouble; } }
        public static Color Lcd { get { return LcdColor; } }
        public static Color LcdInk { get { return LcdInkColor; } }
        public static Color LedOn { get { return LedOnColor; } }
        public static Color LedOff { get { return LedOffColor; } }

        /// <summary>
        /// Linear mix from a (t = 0) to b (t = 1), alpha included; t is clamped to 0..1.
        /// </summary>
        public static Color Blend(Color a, Color b, float t)
        {
            if (t < 0f) t = 0f;
            if (t > 1f) t = 1f;
            return Color.FromArgb(
                Mix(a.A, b.A, t), Mix(a.R, b.R, t), Mix(a.G, b.G, t), Mix(a.B, b.B, t));
        }

        /// <summary>
        /// Scales the colour channels toward black by amount (0.12 keeps 88%); alpha is kept.
        /// </summary>
        public static Color Darken(Color c, float amount)
        {
            if (amount < 0f) amount = 0f;
            if (amount > 1f) amount = 1f;
            float k = 1f - amount;
            return Color.FromArgb(c.A, (int)Math.Round(c.R * k), (int)Math.Round(c.G * k), (int)Math.Round(c.B * k));
        }

        private static int Mix(int a, int b, float t)
        {
            return (int)Math.Round(a + (b - a) * t);
        }

        // ---- fonts ----

        private static string _monoFamily;

        /// <summary>
        /// A new monospace font in pixels; the caller owns and disposes it. Consolas where it is
        /// installed; elsewhere a name the system does not know silently becomes a proportional
        /// font, so the system's generic monospace family is used instead.
        /// </summary>
        public static Font Mono(float size, FontStyle style)
        {
            if (_monoFamily == null)
                _monoFamily = PickMonoFamily();
            return new Font(_monoFamily, size, style, GraphicsUnit.Pixel);
        }

        private static string PickMonoFamily()
        {
            using (Font probe = new Font("Consolas", 12f, FontStyle.Regular, GraphicsUnit.Pixel))
            {
                if (string.Equals(probe.FontFamily.Name, "Consolas", StringComparison.OrdinalIgnoreCase))
                    return probe.FontFamily.Name;
            }
            return FontFamily.GenericMonospace.Name;
        }
    }
}
