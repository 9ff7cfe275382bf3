/*
 * Three self-painted WinForms controls that share Theme colours and MainForm.Round rounded paths:
 * a dark drop-down list, a dashed drop target and a selectable preset tile. DarkCombo lets the
 * native combo paint first. It then paints over its whole window, frame included, after each
 * WM_PAINT and WM_NCPAINT, while OnDrawItem draws the list rows and a clip Region hides the
 * outermost pixel ring. DropZone and PresetTile do all their painting in OnPaint with double
 * buffering, and repaint when their hover or active flags change.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace CybeVo
{
    // ComboBox sombre : boîte arrondie + flèche sobre
    internal class DarkCombo : ComboBox
    {
        /// <summary>
        /// Set by mouse enter and leave; PaintBox uses it to lighten the fill and the border.
        /// </summary>
        bool hover;

        /// <summary>
        /// GetWindowDC gives a DC whose origin is the window's top-left corner, frame included, so
        /// PaintBox can cover the native border; each call is paired with ReleaseDC.
        /// </summary>
        [DllImport("user32.dll")] private static extern IntPtr GetWindowDC(IntPtr h);
        [DllImport("user32.dll")] private static extern int ReleaseDC(IntPtr h, IntPtr dc);

        public DarkCombo()
        {
            // OwnerDrawFixed sends row painting to OnDrawItem, and DropDownList gives a closed box
            // with no editable text field.
            DrawMode = DrawMode.OwnerDrawFixed;
            DropDownStyle = ComboBoxStyle.DropDownList;
            FlatStyle = FlatStyle.Flat;
            BackColor = Theme.Panel2;
            ForeColor = Theme.Text;
            // Without IntegralHeight the list height does not snap to whole rows; at most 14 rows
            // show before scrolling.
            IntegralHeight = false;
            MaxDropDownItems = 14;
        }

        protected override void OnDrawItem(DrawItemEventArgs e)
        {
            // Index is negative when there is no item to draw, so only real items get a row.
            if (e.Index < 0) return;
            bool box = (e.State & DrawItemState.ComboBoxEdit) != 0;
            // The closed box's own area carries ComboBoxEdit and is never highlighted, so only
            // open-list rows get the Accent2 selection fill.
            bool sel = (e.State & DrawItemState.Selected) != 0 && !box;
            using (var b = new SolidBrush(sel ? Theme.Accent2 : Theme.Panel2)) e.Graphics.FillRectangle(b, e.Bounds);
            var r = new Rectangle(e.Bounds.X + Ui.S(8), e.Bounds.Y, e.Bounds.Width - Ui.S(10), e.Bounds.Height);
            TextRenderer.DrawText(e.Graphics, Convert.ToString(Items[e.Index]), Font, r, Theme.Text,
                TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
        }

        protected override void WndProc(ref Message m)
        {
            // Base painting runs first and the custom box is drawn over it; in the other order the
            // native paint would cover it.
            base.WndProc(ref m);
            if (m.Msg == 0xF /*WM_PAINT*/ || m.Msg == 0x85 /*WM_NCPAINT*/)
            {
                IntPtr dc = GetWindowDC(Handle);
                try
                {
                    using (Graphics g = Graphics.FromHdc(dc)) PaintBox(g);
                }
                finally { ReleaseDC(Handle, dc); }
            }
        }

        void PaintBox(Graphics g)
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // Inset by 1 and shrunk by 3, so the outline runs over pixels 1 through Width-2,
            // exactly the span Clip leaves visible; with Width 200 both end at x 198.
            var rc = new Rectangle(1, 1, Width - 3, Height - 3);
            // Hover or an open list mixes the fill slightly toward white; a disabled box mixes it
            // halfway toward Theme.Panel.
            Color fill = Enabled ? (hover || DroppedDown ? Ui.Mix(Theme.Panel2, Color.White, 0.06) : Theme.Panel2)
                                 : Ui.Mix(Theme.Panel2, Theme.Panel, 0.5);
            // fond = couleur du parent pour les coins
            using (SolidBrush pb = new SolidBrush(Ui.ParentBack(this))) g.FillRectangle(pb, 0, 0, Width, Height);
            // The corners left outside this path keep the parent colour painted just before.
            using (GraphicsPath p = MainForm.Round(rc, Ui.S(7)))
            {
                using (SolidBrush b = new SolidBrush(fill)) g.FillPath(b, p);
                // Border priority: focus or open list gives Accent, then hover gives a lightened
                // border, otherwise the plain border.
                using (Pen pn = new Pen(Focused || DroppedDown ? Theme.Accent : (hover ? Ui.Mix(Theme.Border, Color.White, 0.15) : Theme.Border))) g.DrawPath(pn, p);
            }
            // bw reserves room for the chevron. If Ui.S returns its argument and Width is 200,
            // text spans x 9 to 190 and the chevron rectangle x 170 to 196.
            int bw = Ui.S(26);
            // With no selection the box shows no text.
            string txt = SelectedIndex >= 0 ? Convert.ToString(Items[SelectedIndex]) : "";
            TextRenderer.DrawText(g, txt, Font, new Rectangle(Ui.S(9), 0, Width - bw - Ui.S(10), Height),
                Enabled ? Theme.Text : Theme.Muted, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
            // flèche chevron
            TextRenderer.DrawText(g, Icons.Chevron, Icons.Get(Font.Size - 1.5f), new Rectangle(Width - bw - Ui.S(4), 0, bw, Height),
                Theme.Muted, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        }

        /// <summary>
        /// Called from every handler below whose state changes PaintBox's output: hover, focus,
        /// open list, selection and enabled.
        /// </summary>
        void Repaint() { if (IsHandleCreated) Invalidate(); }
        /// <summary>
        /// Drops the outer one-pixel ring to hide the native flat border; skipped at 4 px or less,
        /// where the inner rectangle would be degenerate.
        /// </summary>
        void Clip() { if (Width > 4 && Height > 4) Region = new Region(new Rectangle(1, 1, Width - 2, Height - 2)); }

        protected override void OnResize(EventArgs e) { base.OnResize(e); Clip(); }
        /// <summary>
        /// Row height is fixed at Ui.S(24) once the handle exists, and the clip is applied to the
        /// new window.
        /// </summary>
        protected override void OnHandleCreated(EventArgs e) { base.OnHandleCreated(e); if (ItemHeight != Ui.S(24)) ItemHeight = Ui.S(24); Clip(); }
        protected override void OnMouseEnter(EventArgs e) { hover = true; Repaint(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { hover = false; Repaint(); base.OnMouseLeave(e); }
        protected override void OnGotFocus(EventArgs e) { Repaint(); base.OnGotFocus(e); }
        protected override void OnLostFocus(EventArgs e) { Repaint(); base.OnLostFocus(e); }
        protected override void OnDropDownClosed(EventArgs e) { Repaint(); base.OnDropDownClosed(e); }
        protected override void OnSelectedIndexChanged(EventArgs e) { Repaint(); base.OnSelectedIndexChanged(e); }
        protected override void OnEnabledChanged(EventArgs e) { Repaint(); base.OnEnabledChanged(e); }
    }

    // Zone de dépôt : le grand rectangle en pointillés
    internal class DropZone : Control
    {
        /// <summary>
        /// Public field with no setter logic, so a caller must Invalidate after changing it; it
        /// gives a stronger fill than hover and changes the headline.
        /// </summary>
        public bool Active;
        bool hover;

        public DropZone()
        {
            // All drawing happens in OnPaint, double-buffered, and ResizeRedraw repaints on resize
            // because the layout is derived from the size.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Cursor = Cursors.Hand;
            // Lets the control receive drag-and-drop events.
            AllowDrop = true;
        }
        protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { hover = false; Invalidate(); base.OnMouseLeave(e); }

        protected override void OnPaint(PaintEventArgs pe)
        {
            Graphics g = pe.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.Clear(Theme.Panel);
            bool act = Active || hover;
            int m = Ui.S(18);
            var rc = new Rectangle(m, m, Width - 2 * m, Height - 2 * m);
            // Below 50 px in either direction only the cleared background is shown.
            if (rc.Width < 50 || rc.Height < 50) return;
            using (GraphicsPath p = MainForm.Round(rc, Ui.S(16)))
            {
                // Fill only while active or hovered, alpha 40 when Active, 18 for hover alone.
                if (act) using (SolidBrush b = new SolidBrush(Ui.Alpha(Theme.Accent2, Active ? 40 : 18))) g.FillPath(b, p);
                // GDI+ dash lengths are multiples of pen width: 4 widths drawn, 3 widths gap.
                using (Pen pen = new Pen(act ? Theme.Accent : Theme.Border, Ui.S(2)) { DashStyle = DashStyle.Dash, DashPattern = new float[] { 4, 3 } })
                    g.DrawPath(pen, p);
            }
            int box = Ui.S(84);
            // The icon circle sits Ui.S(40) above the rectangle's middle, leaving room for three
            // text lines below it.
            int cy = rc.Y + rc.Height / 2 - Ui.S(40);
            // Centred horizontally; e.g. rc at x 18 and 400 wide with box 84 gives ib.X 18 + 158 =
            // 176.
            var ib = new Rectangle(rc.X + (rc.Width - box) / 2, cy - box / 2, box, box);
            using (LinearGradientBrush b = new LinearGradientBrush(ib, Theme.Accent2, Theme.Accent, 45f)) g.FillEllipse(b, ib);
            TextRenderer.DrawText(g, Icons.Upload, Icons.Get(26f), ib, Color.White, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            // Both fonts are created on each paint and disposed at the end of this block.
            using (Font f = new Font("Segoe UI Semibold", 15f))
            using (Font f2 = new Font("Segoe UI", 10f))
            {
                // The three lines sit at ty, ty+36 and ty+64 (scaled), each spanning rc's width.
                int ty = ib.Bottom + Ui.S(18);
                TextFormatFlags cf = TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix;
                TextRenderer.DrawText(g, Lang.T(Active ? "Déposez pour ajouter !" : "Glissez-déposez vos vidéos et fichiers audio"),
                    f, new Rectangle(rc.X, ty, rc.Width, Ui.S(34)), Theme.Text, cf);
                TextRenderer.DrawText(g, Lang.T("ou cliquez ici pour les choisir  •  dossiers entiers acceptés"),
                    f2, new Rectangle(rc.X, ty + Ui.S(36), rc.Width, Ui.S(24)), Theme.Muted, cf);
                // The extension list is drawn as-is, without Lang.T.
                TextRenderer.DrawText(g, "MP4 · MKV · MOV · AVI · WEBM · WMV · FLV · MP3 · WAV · FLAC · M4A …", f2,
                    new Rectangle(rc.X, ty + Ui.S(64), rc.Width, Ui.S(24)), Ui.Alpha(Theme.Muted, 170), cf);
            }
        }
    }

    // vignette de preset : grand pictogramme + titre, mise en surbrillance
    internal class PresetTile : Control
    {
        bool active, hover;
        public string Glyph, Title;
        /// <summary>
        /// Repaints only on an actual change.
        /// </summary>
        public bool Active { get { return active; } set { if (active != value) { active = value; Invalidate(); } } }
        public PresetTile(string glyph, string title)
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Glyph = glyph; Title = title; Text = title;
            // Height 54 is set directly, not through Ui.S.
            Cursor = Cursors.Hand; Height = 54; Margin = new Padding(3);
        }
        protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { hover = false; Invalidate(); base.OnMouseLeave(e); }

        protected override void OnPaint(PaintEventArgs pe)
        {
            Graphics g = pe.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // Clears with the parent colour so the corners outside the rounded path blend in.
            g.Clear(Ui.ParentBack(this));
            // One pixel smaller so the right and bottom outline stay inside the client area.
            var rc = new Rectangle(0, 0, Width - 1, Height - 1);
            using (GraphicsPath p = MainForm.Round(rc, Ui.S(10)))
            {
                Color fill = active ? Ui.Mix(Theme.Panel2, Theme.Accent2, 0.28) : (hover ? Ui.Mix(Theme.Panel2, Color.White, 0.06) : Theme.Panel2);
                using (SolidBrush b = new SolidBrush(fill)) g.FillPath(b, p);
                // Active tiles get a 2-wide gradient border; others get a faint white outline,
                // alpha 30 on hover and 12 otherwise.
                if (active) using (LinearGradientBrush gb = new LinearGradientBrush(rc, Theme.Accent2, Theme.Accent, 0f)) using (Pen pn = new Pen(gb, Ui.S(2))) g.DrawPath(pn, p);
                else using (Pen pn = new Pen(Ui.Alpha(Color.White, hover ? 30 : 12))) g.DrawPath(pn, p);
            }
            int box = Ui.S(30);
            // Vertically centred; Height 54 and box 30 give y 12.
            var b2 = new Rectangle(Ui.S(9), (Height - box) / 2, box, box);
            using (GraphicsPath p = MainForm.Round(b2, Ui.S(8)))
            {
                if (active) using (LinearGradientBrush b = new LinearGradientBrush(b2, Theme.Accent2, Theme.Accent, 45f)) g.FillPath(b, p);
                else using (SolidBrush b = new SolidBrush(Ui.Alpha(Theme.Accent2, 45))) g.FillPath(b, p);
            }
            TextRenderer.DrawText(g, Glyph, Icons.Get(11f), b2, active ? Color.White : Color.FromArgb(200, 180, 255), TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            // Title fills the space right of the glyph box; WordBreak allows wrapping and
            // EndEllipsis trims overflow.
            var tr = new Rectangle(b2.Right + Ui.S(8), Ui.S(3), Width - b2.Right - Ui.S(12), Height - Ui.S(6));
            TextRenderer.DrawText(g, Title, Font, tr, active ? Color.White : Theme.Text, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
        }
    }
}
