/*
 * A fixed dark palette shared by the controls. Background shades grow lighter from Bg through
 * Panel and Panel2 to Border, text shades dim from Text through TextDim to Muted, and Ok, Err and
 * Warn are status colors.
 */
using System.Drawing;

namespace CybeVo {
    static class Theme {
        public static readonly Color Bg = Color.FromArgb(21, 21, 33);
        public static readonly Color Panel = Color.FromArgb(31, 31, 46);
        public static readonly Color Panel2 = Color.FromArgb(42, 42, 61);
        public static readonly Color Border = Color.FromArgb(58, 58, 82);
        public static readonly Color Text = Color.FromArgb(236, 236, 244);
        public static readonly Color Muted = Color.FromArgb(154, 154, 176);
        public static readonly Color TextDim = Color.FromArgb(190, 190, 208);
        /// <summary>
        /// GradientBar blends from Accent2 at its left edge to Accent at its right edge.
        /// </summary>
        public static readonly Color Accent = Color.FromArgb(219, 39, 119);
        public static readonly Color Accent2 = Color.FromArgb(124, 58, 237);
        public static readonly Color Ok = Color.FromArgb(34, 197, 94);
        public static readonly Color Err = Color.FromArgb(239, 68, 68);
        public static readonly Color Warn = Color.FromArgb(245, 158, 11);
    }
}
