/*
 * GradientBar paints a rounded track with a rounded gradient fill whose width follows a value
 * clamped to 0..1, and repaints each time that value is set. WrapLabel turns off autosizing and
 * recomputes its own height from word-wrapped text whenever its width, text or font changes.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace CybeVo {
    class GradientBar : Control {
        double value;
        /// <summary>
        /// Out-of-range input is clamped: 1.5 stores 1 and -0.2 stores 0.
        /// </summary>
        public double Value { get { return value; } set { this.value = Math.Max(0, Math.Min(1, value)); Invalidate(); } }
        public GradientBar() { DoubleBuffered = true; Height = 10; }
        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias;
            g.Clear(Parent != null ? Parent.BackColor : Theme.Panel);
            using (GraphicsPath p = MainForm.Round(new Rectangle(0, 0, Width - 1, Height - 1), Height / 2))
            using (SolidBrush b = new SolidBrush(Theme.Panel2)) g.FillPath(b, p);
            // Width 201 and Value 0.25 give 200 × 0.25 = 50 pixels, and at 2 pixels or less no
            // fill is drawn. The brush spans the full control, so a partial fill shows only the
            // left part of the gradient.
            int w = (int)((Width - 1) * value);
            if (w > 2) using (GraphicsPath p = MainForm.Round(new Rectangle(0, 0, w, Height - 1), Height / 2))
            using (LinearGradientBrush b = new LinearGradientBrush(new Rectangle(0, 0, Width, Height), Theme.Accent2, Theme.Accent, 0f)) g.FillPath(b, p);
        }
    }

    /// <summary>
    /// Libellé dont la hauteur s'adapte au texte : il enveloppe les mots pour ne pas être tronqué.
    /// </summary>
    class WrapLabel : Label {
        public WrapLabel() { AutoSize = false; Height = 20; }
        void Fit() {
            if (Width < 20) return;
            int h = TextRenderer.MeasureText(Text, Font, new Size(Width - Padding.Horizontal, 0), TextFormatFlags.WordBreak).Height + 4;
            // Assigning Height raises OnResize, which calls Fit again; this inequality check makes
            // that second pass do nothing.
            if (h != Height) Height = h;
        }
        public override Size GetPreferredSize(Size proposed) {
            int w = Math.Max(Width, 200);
            int h = TextRenderer.MeasureText(Text, Font, new Size(w - Padding.Horizontal, 0), TextFormatFlags.WordBreak).Height + 4;
            return new Size(w, h);
        }
        protected override void OnResize(EventArgs e) { base.OnResize(e); Fit(); }
        protected override void OnTextChanged(EventArgs e) { base.OnTextChanged(e); Fit(); }
        protected override void OnFontChanged(EventArgs e) { base.OnFontChanged(e); Fit(); }
    }
}
