/*
 * A horizontal integer slider drawn as a rounded track, a gradient fill and a round thumb. Every
 * input (drag, wheel, arrow and page keys, Home/End, double-click reset) goes through Value, which
 * clamps to Minimum..Maximum, repaints and raises ValueChanged only when the clamped value
 * changes. Pos and SetFromX map values to x positions and back, inside a Pad margin on both sides.
 * When the range spans zero, the fill grows from zero instead of from the left end.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace CybeVo {
    public class Slider : Control {
        /// <summary>
        /// Range defaults to 0..100; def is the value a double-click restores.
        /// </summary>
        int min; int max = 100; int val; int def; bool drag; bool hover;
        public event EventHandler ValueChanged;
        public int TickFrequency;
        public Slider() {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            TabStop = true;
            Cursor = Cursors.Hand;
            Height = 30;
        }
        /// <summary>
        /// Raising Minimum above the current value pushes it up through Value, which also raises
        /// ValueChanged.
        /// </summary>
        public int Minimum { get { return min; } set { min = value; if (val < min) Value = min; Invalidate(); } }
        public int Maximum { get { return max; } set { max = value; if (val > max) Value = max; Invalidate(); } }
        /// <summary>
        /// Stored unclamped; clamping happens only when a double-click assigns it to Value.
        /// </summary>
        public int DefaultValue { get { return def; } set { def = value; } }
        public int Value {
            get { return val; }
            // Clamps before comparing: with range 0..100 and val 100, setting 150 gives 100, which
            // returns early with no event.
            set { int v = Math.Max(min, Math.Min(max, value)); if (v == val) return; val = v; Invalidate(); if (ValueChanged != null) ValueChanged(this, EventArgs.Empty); }
        }
        int Pad { get { return Ui.S(10); } }
        /// <summary>
        /// Value to x: Width 220, Pad 10, range 0..100, v 25 gives 10 + 200 × 0.25 = 60. An empty
        /// range puts the thumb at Pad.
        /// </summary>
        float Pos(int v) { return Pad + (Width - 2 * Pad) * (max == min ? 0 : (float)(v - min) / (max - min)); }
        /// <summary>
        /// Inverse of Pos: x 60 gives 50 / 200 × 100 = 25. Clicks inside the pad are clamped by
        /// Value, and Math.Max(1, …) avoids dividing by zero on very narrow controls.
        /// </summary>
        void SetFromX(int x) { Value = (int)Math.Round(min + (float)(x - Pad) / Math.Max(1, Width - 2 * Pad) * (max - min)); }
        /// <summary>
        /// One fiftieth of the range, at least 1: range 0..100 gives 2, page keys move 10.
        /// </summary>
        int Step { get { return Math.Max(1, (max - min) / 50); } }

        /// <summary>
        /// Takes focus first, because wheel and keys act only when focused; only the left button
        /// starts a drag.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e) { Focus(); if (e.Button == MouseButtons.Left) { drag = true; SetFromX(e.X); } base.OnMouseDown(e); }
        protected override void OnMouseMove(MouseEventArgs e) { if (drag) SetFromX(e.X); base.OnMouseMove(e); }
        protected override void OnMouseUp(MouseEventArgs e) { drag = false; Invalidate(); base.OnMouseUp(e); }
        protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { hover = false; Invalidate(); base.OnMouseLeave(e); }
        protected override void OnDoubleClick(EventArgs e) { Value = def; base.OnDoubleClick(e); }
        /// <summary>
        /// Uses only the sign of Delta, so each call moves exactly one Step.
        /// </summary>
        protected override void OnMouseWheel(MouseEventArgs e) { if (Focused) Value += Math.Sign(e.Delta) * Step; base.OnMouseWheel(e); }
        protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
        protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }
        protected override void OnEnabledChanged(EventArgs e) { Invalidate(); base.OnEnabledChanged(e); }
        /// <summary>
        /// Marking arrows as input keys sends them to OnKeyDown instead of letting them move focus.
        /// </summary>
        protected override bool IsInputKey(Keys k) {
            if (k == Keys.Left || k == Keys.Right || k == Keys.Up || k == Keys.Down) return true;
            return base.IsInputKey(k);
        }
        protected override void OnKeyDown(KeyEventArgs e) {
            // Arrows move by 1; Next (Page Down) and Prior (Page Up) move by five Steps.
            if (e.KeyCode == Keys.Left || e.KeyCode == Keys.Down) Value -= 1;
            else if (e.KeyCode == Keys.Right || e.KeyCode == Keys.Up) Value += 1;
            else if (e.KeyCode == Keys.Next) Value -= Step * 5;
            else if (e.KeyCode == Keys.Prior) Value += Step * 5;
            else if (e.KeyCode == Keys.Home) Value = min;
            else if (e.KeyCode == Keys.End) Value = max;
            base.OnKeyDown(e);
        }
        protected override void OnPaint(PaintEventArgs pe) {
            Graphics g = pe.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.Clear(Ui.ParentBack(this));
            int th = Ui.S(6);
            int cy = Height / 2;
            Rectangle track = new Rectangle(Pad, cy - th / 2, Width - 2 * Pad, th);
            using (GraphicsPath p = MainForm.Round(track, th / 2)) using (SolidBrush b = new SolidBrush(Theme.Panel2)) g.FillPath(b, p);
            float x = Pos(val);
            // With range -50..50 and Width 220, x0 = Pos(0) = 110; val 20 puts x at 150 and fills
            // 110 to 150.
            float x0 = min < 0 && max > 0 ? Pos(0) : Pad;
            float lo = Math.Min(x0, x), len = Math.Abs(x - x0);
            if (len >= 1) {
                // At least 2 px wide so a short fill still shows.
                Rectangle fill = new Rectangle((int)lo, track.Y, (int)Math.Max(2, len), th);
                using (GraphicsPath p = MainForm.Round(fill, th / 2))
                using (LinearGradientBrush b = new LinearGradientBrush(new Rectangle(track.X - 1, track.Y, track.Width + 2, th), Enabled ? Theme.Accent2 : Theme.Border, Enabled ? Theme.Accent : Theme.Border, 0f))
                    g.FillPath(b, p);
            }
            float r = Ui.S(hover || drag ? 9 : 8);
            // Focus halo extends 4 px beyond the thumb on every side.
            if (Focused) using (SolidBrush b = new SolidBrush(Ui.Alpha(Theme.Accent, 60))) g.FillEllipse(b, x - r - 4, cy - r - 4, 2 * r + 8, 2 * r + 8);
            using (SolidBrush b = new SolidBrush(Enabled ? Color.White : Theme.Muted)) g.FillEllipse(b, x - r, cy - r, 2 * r, 2 * r);
            // Inset by 1 so the 2-wide outline stays over the white disc.
            using (Pen pn = new Pen(Enabled ? Theme.Accent : Theme.Border, Ui.S(2))) g.DrawEllipse(pn, x - r + 1, cy - r + 1, 2 * r - 2, 2 * r - 2);
        }
    }
}
