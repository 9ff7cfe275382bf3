/*
 * Custom-drawn WinForms controls: a wrapping panel that sets its own height, selectable "pill"
 * buttons kept as a single choice by PillGroup, a download card with thumbnail and progress bar,
 * and a summary card of key/value rows. A Pill raises Picked from a click, from Space or Return,
 * or from its accessibility default action. PillGroup subscribes to Picked and turns it into
 * Select, which checks the chosen pill, unchecks the others and raises Changed. Each control
 * paints itself in OnPaint with Theme colours and MainForm.Round paths. Each first clears to the
 * parent's background so its rounded corners blend in.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace CybeVo
{
    /// <summary>
    /// With AutoSize off, the panel keeps its width and computes its own Height from how its
    /// children wrap at that width.
    /// </summary>
    internal class WrapFlow : FlowLayoutPanel
    {
        public WrapFlow()
        {
            WrapContents = true; AutoSize = false; Height = 40; Margin = new Padding(0, 2, 0, 4);
        }

        /// <summary>
        /// Asks for the preferred size at the current Width (a height of 0 leaves height open) and
        /// adopts that height. Below 40 pixels wide, or on a zero result, Height is left as it is.
        /// </summary>
        void Fit()
        {
            if (Width < 40) return;
            int h = GetPreferredSize(new Size(Width, 0)).Height;
            if (h > 0 && h != Height) Height = h;
        }

        /// <summary>
        /// Resizing changes where children wrap, and adding or resizing children raises layout, so
        /// both paths refit the height.
        /// </summary>
        protected override void OnResize(EventArgs e) { base.OnResize(e); Fit(); }
        protected override void OnLayout(LayoutEventArgs e) { base.OnLayout(e); Fit(); }
    }

    internal class Pill : Control
    {
        /// <summary>
        /// Sub is an optional smaller second line drawn under Text and measured into the preferred
        /// size; PillGroup.Add stores the tooltip text in Tip.
        /// </summary>
        public string Sub, Tip;
        public Object Value;
        bool hover, check;

        public event EventHandler Picked;

        public bool Checked
        {
            get { return check; }
            set { if (check != value) { check = value; Invalidate(); } }
        }

        public Pill(string text, Object value)
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Text = text; Value = value;
            Cursor = Cursors.Hand;
            AutoSize = true;
            TabStop = true;
            Margin = new Padding(0, 0, 6, 6);
            Font = new Font("Segoe UI Semibold", 9.5f);
        }

        /// <summary>
        /// Width is the wider of the two text lines plus Ui.S(26). Height stacks both lines,
        /// overlapping them by Ui.S(2), then adds Ui.S(14). Floors are Ui.S(64) and Ui.S(34). If
        /// Ui.S returned its argument, a 50x17 label with no Sub would give max(64,76)=76 by
        /// max(34,31)=34.
        /// </summary>
        public override Size GetPreferredSize(Size proposed)
        {
            Size t = TextRenderer.MeasureText(Text, Font, Size.Empty, TextFormatFlags.NoPrefix);
            int w = t.Width, h = t.Height;
            if (!String.IsNullOrEmpty(Sub))
            {
                using (Font f = new Font("Segoe UI", 8f))
                {
                    Size s = TextRenderer.MeasureText(Sub, f, Size.Empty, TextFormatFlags.NoPrefix);
                    w = Math.Max(w, s.Width); h += s.Height - Ui.S(2);
                }
            }
            return new Size(Math.Max(Ui.S(64), w + Ui.S(26)), Math.Max(Ui.S(34), h + Ui.S(14)));
        }

        /// <summary>
        /// Sub and Enabled change the size and look together, so the parent is re-laid out to pick
        /// up the new preferred size.
        /// </summary>
        public void SetSub(string sub, bool enabled)
        {
            Sub = sub; Enabled = enabled; Invalidate();
            if (Parent != null) Parent.PerformLayout();
        }

        protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { hover = false; Invalidate(); base.OnMouseLeave(e); }
        protected override void OnEnabledChanged(EventArgs e) { Invalidate(); base.OnEnabledChanged(e); }
        protected override void OnTextChanged(EventArgs e)
        {
            base.OnTextChanged(e);
            Invalidate();
            if (Parent != null) Parent.PerformLayout();
        }

        protected override void OnClick(EventArgs e) { base.OnClick(e); Pick(); }

        /// <summary>
        /// Click, Space or Return, and the accessible default action all go through here; a
        /// disabled pill raises nothing.
        /// </summary>
        public void Pick() { if (Enabled && Picked != null) Picked(this, EventArgs.Empty); }

        /// <summary>
        /// Marking Space and Return as input keys makes them reach OnKeyDown instead of being
        /// handled as dialog keys.
        /// </summary>
        protected override bool IsInputKey(Keys k)
        {
            return k == Keys.Space || k == Keys.Return || base.IsInputKey(k);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (e.KeyCode == Keys.Space || e.KeyCode == Keys.Return) { Pick(); e.Handled = true; }
        }

        protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Invalidate(); }
        protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); Invalidate(); }

        /// <summary>
        /// Screen readers see the pill as a radio button whose checked state follows Checked. Sub
        /// serves as the description, and "Choisir" is the French name of the default action.
        /// </summary>
        class PillAccessible : ControlAccessibleObject
        {
            readonly Pill pill;
            public PillAccessible(Pill p) : base(p) { pill = p; }
            public override AccessibleRole Role { get { return AccessibleRole.RadioButton; } }
            public override AccessibleStates State { get { return base.State | (pill.Checked ? AccessibleStates.Checked : 0); } }
            public override string DefaultAction { get { return "Choisir"; } }
            public override string Description { get { return pill.Sub; } }
            public override void DoDefaultAction() { pill.Pick(); }
        }

        protected override AccessibleObject CreateAccessibilityInstance()
        {
            return new PillAccessible(this);
        }

        protected override void OnPaint(PaintEventArgs pe)
        {
            Graphics g = pe.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.Clear(Ui.ParentBack(this));
            // One pixel is taken off width and height so the outline's right and bottom edges fall
            // inside the control.
            Rectangle r = new Rectangle(0, 0, Width - 1, Height - 1);
            using (GraphicsPath path = MainForm.Round(r, Ui.S(9)))
            {
                // Checked takes priority over hover, and hover only brightens when the pill is
                // enabled.
                Color bg = check ? Ui.Mix(Theme.Panel2, Theme.Accent2, 0.35)
                         : hover && Enabled ? Ui.Mix(Theme.Panel2, Color.White, 0.07) : Theme.Panel2;
                using (SolidBrush be = new SolidBrush(bg)) g.FillPath(be, path);
                if (check)
                {
                    using (LinearGradientBrush lb = new LinearGradientBrush(r, Theme.Accent2, Theme.Accent, 0f))
                    using (Pen pe2 = new Pen(lb, Ui.S(2))) g.DrawPath(pe2, path);
                }
                else using (Pen pe2 = new Pen(Ui.Alpha(Color.White, hover && Enabled ? 30 : 14))) g.DrawPath(pe2, path);
            }
            // The dotted focus ring is inset by Ui.S(3) and only drawn when Windows says focus
            // cues should show.
            if (Focused && ShowFocusCues)
            {
                using (GraphicsPath foc = MainForm.Round(Rectangle.Inflate(r, -Ui.S(3), -Ui.S(3)), Ui.S(7)))
                using (Pen fp = new Pen(Ui.Alpha(Color.White, 150)) { DashStyle = DashStyle.Dot })
                    g.DrawPath(fp, foc);
            }
            Color tx = !Enabled ? Ui.Alpha(Theme.Muted, 120) : check ? Color.White : Theme.Text;
            if (String.IsNullOrEmpty(Sub))
            {
                TextRenderer.DrawText(g, Text, Font, r, tx,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
            }
            else
            {
                using (Font fs = new Font("Segoe UI", 8f))
                {
                    // The two lines are centred as one block of height th+sh-Ui.S(2). With Height
                    // 48, th 17, sh 13 and Ui.S(2)=2, top=(48-17-13+2)/2=10 and Sub is drawn at
                    // 10+17-2=25.
                    int th = TextRenderer.MeasureText(Text, Font).Height, sh = TextRenderer.MeasureText(Sub, fs).Height;
                    int top = (Height - th - sh + Ui.S(2)) / 2;
                    TextRenderer.DrawText(g, Text, Font, new Rectangle(0, top, Width, th), tx,
                        TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix);
                    TextRenderer.DrawText(g, Sub, fs, new Rectangle(0, top + th - Ui.S(2), Width, sh),
                        Enabled ? (check ? Color.FromArgb(235, 225, 255) : Theme.Muted) : Ui.Alpha(Theme.Muted, 110),
                        TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix);
                }
            }
        }
    }

    /// <summary>
    /// Holds pills in a self-sizing wrapping panel and keeps one of them checked as the current
    /// choice.
    /// </summary>
    internal class PillGroup
    {
        public readonly List<Pill> Items = new List<Pill>();
        public FlowLayoutPanel Panel = new FlowLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            WrapContents = true, BackColor = Theme.Panel, Margin = new Padding(0, 2, 0, 4) };
        public event EventHandler Changed;

        /// <summary>
        /// The Picked handler looks up the pill's position with IndexOf when the pill is picked.
        /// The first pill added starts checked, without raising Changed.
        /// </summary>
        public Pill Add(string text, Object value, ToolTip tips, string tip)
        {
            Pill p = new Pill(text, value) { Tip = tip };
            if (tips != null && tip != null) tips.SetToolTip(p, tip);
            p.Picked += delegate { Select(Items.IndexOf(p)); };
            Items.Add(p);
            Panel.Controls.Add(p);
            if (Items.Count == 1) p.Checked = true;
            return p;
        }

        /// <summary>
        /// Index is the first checked pill, or -1 when none is checked; Value is then null.
        /// </summary>
        public int Index { get { return Items.FindIndex(delegate (Pill p) { return p.Checked; }); } }
        public Object Value { get { int i = Index; return i < 0 ? null : Items[i].Value; } }

        /// <summary>
        /// Indexes out of range and disabled pills are ignored. changed is computed before the loop
        /// rewrites the Checked flags, so picking the pill that is already checked raises no
        /// Changed.
        /// </summary>
        public void Select(int i)
        {
            if (i < 0 || i >= Items.Count || !Items[i].Enabled) return;
            bool changed = Index != i;
            for (int k = 0; k < Items.Count; k++) Items[k].Checked = (k == i);
            if (changed && Changed != null) Changed(this, EventArgs.Empty);
        }
    }

    internal class DlCard : Control
    {
        public string Title = "", Status = "", Detail = "";
        public Color StatusColor = Theme.Muted;
        public Image Thumb;
        double progress;
        bool hover;

        /// <summary>
        /// Values are clamped to 0..1, so 1.3 is stored as 1 and -0.2 as 0.
        /// </summary>
        public double Progress
        {
            get { return progress; }
            set { progress = Math.Max(0, Math.Min(1, value)); Invalidate(); }
        }

        public DlCard()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Height = Ui.S(78);
            Margin = new Padding(0, 0, 0, Ui.S(8));
            Cursor = Cursors.Hand;
        }

        protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { hover = false; Invalidate(); base.OnMouseLeave(e); }

        protected override void OnPaint(PaintEventArgs pe)
        {
            Graphics g = pe.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.Clear(Ui.ParentBack(this));
            Rectangle r = new Rectangle(0, 0, Width - 1, Height - 1);
            using (GraphicsPath path = MainForm.Round(r, Ui.S(10)))
            using (SolidBrush b = new SolidBrush(hover ? Ui.Mix(Theme.Panel2, Color.White, 0.05) : Theme.Panel2))
                g.FillPath(b, path);

            // The thumbnail fills the card height less Ui.S(16), at a 16:9 width. With Height 78
            // and Ui.S as identity, th=62 and tw=62*16/9=110.
            int th = Height - Ui.S(16), tw = th * 16 / 9;
            Rectangle thumb = new Rectangle(Ui.S(8), Ui.S(8), tw, th);
            using (GraphicsPath tp = MainForm.Round(thumb, Ui.S(6)))
            {
                if (Thumb != null)
                {
                    // Fit can return a rectangle larger than the box, so drawing is clipped to the
                    // rounded thumbnail and the overflow is cut off.
                    g.SetClip(tp);
                    g.DrawImage(Thumb, Fit(Thumb, thumb));
                    g.ResetClip();
                }
                else using (SolidBrush b = new SolidBrush(Theme.Bg)) g.FillPath(b, tp);
            }
            if (Thumb == null)
                TextRenderer.DrawText(g, Icons.Download, Icons.Get(14f), thumb, Theme.Muted,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);

            // The text column starts Ui.S(12) right of the thumbnail and stops Ui.S(12) before the
            // card edge.
            int tx = thumb.Right + Ui.S(12), w = Width - tx - Ui.S(12);
            using (Font f1 = new Font("Segoe UI Semibold", 9.75f))
                TextRenderer.DrawText(g, Title, f1, new Rectangle(tx, Ui.S(8), w, Ui.S(22)), Theme.Text,
                    TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
            using (Font f2 = new Font("Segoe UI", 8.5f))
            {
                TextRenderer.DrawText(g, Status, f2, new Rectangle(tx, Ui.S(30), w, Ui.S(18)), StatusColor,
                    TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
                TextRenderer.DrawText(g, Detail, f2, new Rectangle(tx, Height - Ui.S(24), w, Ui.S(18)), Theme.Muted,
                    TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
            }

            Rectangle bar = new Rectangle(tx, Ui.S(50), w, Ui.S(5));
            using (GraphicsPath bp = MainForm.Round(bar, bar.Height / 2))
            using (SolidBrush b = new SolidBrush(Theme.Bg)) g.FillPath(b, bp);
            // Below 0.005 only the empty track shows. The fill is at least bar.Height wide so that
            // a short fill still draws as a round cap: with w=300, progress 0.01 gives 3, raised
            // to 5.
            if (progress > 0.005)
            {
                Rectangle fill = new Rectangle(tx, bar.Y, Math.Max(bar.Height, (int)(w * progress)), bar.Height);
                // The gradient spans the full bar rather than the fill, so each colour stays at
                // the same position as progress grows.
                using (GraphicsPath fp = MainForm.Round(fill, bar.Height / 2))
                using (LinearGradientBrush b = new LinearGradientBrush(bar, Theme.Accent2, Theme.Accent, 0f))
                    g.FillPath(b, fp);
            }
        }

        /// <summary>
        /// Cover scaling: the larger of the two ratios makes the image cover the whole box,
        /// centred, with one side overflowing. A 100x100 image in a 110x62 box gives
        /// s=max(1.1,0.62)=1.1, so 110x110 at Y offset (62-110)/2=-24.
        /// </summary>
        static Rectangle Fit(Image img, Rectangle box)
        {
            double s = Math.Max(box.Width / (double)img.Width, box.Height / (double)img.Height);
            int w = (int)(img.Width * s), h = (int)(img.Height * s);
            return new Rectangle(box.X + (box.Width - w) / 2, box.Y + (box.Height - h) / 2, w, h);
        }
    }

    internal class SummaryCard : Control
    {
        public List<KeyValuePair<string, string>> Lines = new List<KeyValuePair<string, string>>();
        /// <summary>
        /// Created on first paint and kept for later paints.
        /// </summary>
        Font bold;

        public SummaryCard()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Height = 150;
        }

        /// <summary>
        /// The row height is the measured height of "Ag" in the control font plus Ui.S(3).
        /// </summary>
        int LineH { get { return TextRenderer.MeasureText("Ag", Font).Height + Ui.S(3); } }

        public void SetLines(List<KeyValuePair<string, string>> lines)
        {
            Lines = lines;
            // Height is top padding Ui.S(14), header Ui.S(22), one LineH per row, then bottom
            // padding Ui.S(10). It therefore has to be recomputed here whenever the rows change.
            Height = Ui.S(14) + Ui.S(22) + lines.Count * LineH + Ui.S(10);
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs pe)
        {
            Graphics g = pe.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.Clear(Ui.ParentBack(this));
            // The card is inset by Ui.S(10) at left and right, Ui.S(4) at the top and Ui.S(6) at
            // the bottom inside the control.
            Rectangle r = new Rectangle(Ui.S(10), Ui.S(4), Width - Ui.S(20), Height - Ui.S(10));
            using (GraphicsPath p = MainForm.Round(r, Ui.S(12)))
            {
                using (LinearGradientBrush b = new LinearGradientBrush(r,
                    Ui.Mix(Theme.Panel2, Theme.Accent2, 0.12), Theme.Panel2, 90f))
                    g.FillPath(b, p);
                using (Pen pen = new Pen(Ui.Alpha(Theme.Accent2, 90))) g.DrawPath(pen, p);
            }
            if (bold == null) bold = new Font("Segoe UI Semibold", 8.5f);
            int x = r.X + Ui.S(14), y = r.Y + Ui.S(10);
            TextRenderer.DrawText(g, Icons.Check, Icons.Get(9f), new Point(x, y + Ui.S(2)), Theme.Accent, TextFormatFlags.NoPadding);
            // The header text is passed through Lang.T, then upper-cased.
            TextRenderer.DrawText(g, Lang.T("Résumé de la sortie").ToUpperInvariant(), bold,
                new Point(x + Ui.S(18), y), Theme.Accent, TextFormatFlags.NoPrefix);
            y += Ui.S(22);
            // Keys get a fixed column of Ui.S(92). Values take the remaining width less Ui.S(10)
            // and are cut with an ellipsis when too long.
            int kw = Ui.S(92);
            foreach (KeyValuePair<string, string> kv in Lines)
            {
                TextRenderer.DrawText(g, kv.Key, Font, new Rectangle(x, y, kw, LineH), Theme.Muted, TextFormatFlags.NoPrefix);
                TextRenderer.DrawText(g, kv.Value, Font, new Rectangle(x + kw, y, r.Right - x - kw - Ui.S(10), LineH), Theme.Text,
                    TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
                y += LineH;
            }
        }
    }
}
