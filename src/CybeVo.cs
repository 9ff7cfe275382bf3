/*
 * Supplies the shared look of the interface. Icons picks an icon font once, caches one Font per
 * size and maps emoji-prefixed button labels to icon glyphs. Ui scales pixel sizes by
 * MainForm.DpiFactor and blends colors, and Native asks Windows for a dark title bar and dark
 * scrollbars. FlatBtn and Toggle are owner-drawn controls that paint themselves with these helpers
 * and the Theme colors. Each first clears to the nearest opaque ancestor's background so its
 * rounded shape sits on the panel behind it, and redraws through Invalidate on every hover, press
 * or state change.
 */
using System;
using System.Web.Script.Serialization;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Windows.Forms;
using Microsoft.Win32;
using System.IO.Compression;
using System.Threading;

namespace CybeVo
{
  /// Polices d'icônes FluentUI (Segoe Fluent Icons, installée sur Windows 11 ;
  /// Segoe MDL2 Assets sur Windows 10 : mêmes points de code pour l'essentiel).
  static class Icons
  {
    public const string Add       = "\uE710";
    public const string Folder    = "\uE8B7";
    public const string Remove    = "\uE711";
    public const string Trash     = "\uE74D"; // corbeille : vider / supprimer
    public const string Reset     = "\uE777"; // réinitialiser
    public const string Code      = "\uE943"; // journal technique
    public const string Info      = "\uE946";
    public const string Refresh   = "\uE72C";
    public const string Upload    = "\uE898";
    public const string Download  = "\uE896";
    public const string Play      = "\uE768";
    public const string Pause     = "\uE769";
    public const string Stop      = "\uE71A";
    public const string Sync      = "\uE895";
    public const string Video     = "\uE714";
    public const string Music     = "\uEC4F";
    public const string Chevron   = "\uE70D"; // menus déroulants
    public const string Settings  = "\uE713"; // paramètres (page Actions)
    public const string Star      = "\uE734"; // portraits
    public const string Tv        = "\uE7F4"; // chaînes TV
    public const string Phone     = "\uE8EA";
    public const string Message   = "\uE8BD";
    public const string Chat      = "\uE8F2";
    public const string Globe     = "\uE774";
    public const string Photo     = "\uE91B";
    public const string Edit      = "\uE70F";
    public const string Bolt      = "\uE945";
    public const string Audio     = "\uE8D6";
    public const string Page      = "\uE7C3";
    public const string Check     = "\uE73E";
    public const string Error     = "\uE783";
    public const string Film      = "\uE8B2";
    public const string Compress  = "\uE73F";
    public const string Filter    = "\uE71C";
    public const string Mail      = "\uE715";
    public const string Game      = "\uE7FC";
    public const string Archive   = "\uE7B8";
    public const string Save      = "\uE74E";
    public const string Eye       = "\uE7B3";

    /// <summary>
    /// Resolved lazily by Family and then kept for the life of the process; null means the
    /// installed fonts have not been checked yet.
    /// </summary>
    static string family;
    /// <summary>
    /// One Font per requested size, shared by every caller; Get never disposes or replaces an
    /// entry, so callers must not dispose the Font they receive.
    /// </summary>
    static readonly Dictionary<float, Font> cache = new Dictionary<float, Font>();
    public static string Family
    {
      get
      {
        if (family == null)
        {
          // The fallback is set before probing, so if enumerating installed fonts throws, the
          // empty catch leaves Segoe MDL2 Assets in place and the probe is not repeated.
          family = "Segoe MDL2 Assets";
          try
          {
            // Segoe Fluent Icons s'installe dans \Windows\Fonts : on vérifie
            // la vraie collection de polices, pas seulement le dossier.
            using (System.Drawing.Text.InstalledFontCollection fonts = new System.Drawing.Text.InstalledFontCollection())
            {
              if (fonts.Families.Any(delegate(FontFamily f) { return f.Name == "Segoe Fluent Icons"; })) family = "Segoe Fluent Icons";
            }
          }
          catch { }
        }
        return family;
      }
    }
    public static Font Get(float size)
    {
      Font f;
      // The first request for a size creates the font from Family, so Family is resolved at the
      // latest here.
      if (!cache.TryGetValue(size, out f)) { f = new Font(Family, size); cache[size] = f; }
      return f;
    }

    // Crochet "Glyphe + texte" d'une seule source : dérivé du préfixe du texte
    static readonly string[][] Prefixes = {
      new[] { "⟳ ", Refresh }, new[] { "⬆ ", Upload }, new[] { "▶  ", Play },
      new[] { "▶ ", Play }, new[] { "❚❚ ", Pause }, new[] { "■ ", Stop },
      new[] { "⬇ ", Download }, new[] { "＋ ", Add }, new[] { "📁 ", Folder }
    };
    /// Renvoie le texte sans son préfixe d'icône et l'indique dans glyph.
    public static string Split(string text, out string glyph)
    {
      glyph = null;
      // Prefixes are tried in array order and the first match wins; TrimStart then drops any extra
      // spaces, so "📁 Ajouter…" yields glyph Folder and text "Ajouter…", while text with no known
      // prefix comes back unchanged with glyph null.
      foreach (string[] p in Prefixes)
        if (text.StartsWith(p[0])) { glyph = p[1]; return text.Substring(p[0].Length).TrimStart(); }
      return text;
    }
  }

  /// Helpers de rendu (DPI + couleurs composées).
  static class Ui
  {
    public static float K { get { return MainForm.DpiFactor; } }
    /// <summary>
    /// S rounds px*K with Math.Round's default round-half-to-even, so at K = 1.5 S(8) gives 12 and
    /// S(3), which is 4.5, gives 4.
    /// </summary>
    public static int S(int px) { return (int)Math.Round(px * K); }
    public static Color Mix(Color a, Color b, double t)
    {
      // t is clamped to 0..1, then each channel, alpha included, is interpolated linearly and
      // truncated, so Mix(Black, White, 0.5) gives 127 per color channel and alpha 255.
      t = Math.Max(0, Math.Min(1, t));
      return Color.FromArgb((int)(a.A + (b.A - a.A) * t), (int)(a.R + (b.R - a.R) * t),
        (int)(a.G + (b.G - a.G) * t), (int)(a.B + (b.B - a.B) * t));
    }
    public static Color Alpha(Color c, int a) { return Color.FromArgb(a, c.R, c.G, c.B); }
    public static Color ParentBack(Control c)
    {
      // Starts at the parent, not the control itself, and skips any ancestor whose background is
      // partly transparent; Theme.Bg is returned when no opaque ancestor exists, for example
      // before the control is parented.
      for (Control p = c.Parent; p != null; p = p.Parent)
        if (p.BackColor.A == 255) return p.BackColor;
      return Theme.Bg;
    }
  }

  /// Thème sombre natif : barre de titre et barres de défilement
  /// (DwmSetWindowAttribute + uxtheme).
  static class Native
  {
    [DllImport("dwmapi.dll")]
    static extern int DwmSetWindowAttribute(IntPtr h, int attr, ref int val, int size);
    [DllImport("uxtheme.dll", CharSet = CharSet.Unicode)]
    static extern int SetWindowTheme(IntPtr h, string app, string id);

    /// <summary>
    /// Packs the color into the Win32 COLORREF layout, red in the low byte and blue in bits 16 to
    /// 23, which the DWM color attributes take.
    /// </summary>
    static int Ref(Color c) { return c.R | (c.G << 8) | (c.B << 16); }
    public static void DarkTitle(Form f)
    {
      try
      {
        int on = 1;
        // If setting attribute 20 returns a nonzero HRESULT, the same value is retried with
        // attribute 19; the three color calls below run either way and their results are ignored.
        if (DwmSetWindowAttribute(f.Handle, 20, ref on, 4) != 0) DwmSetWindowAttribute(f.Handle, 19, ref on, 4);
        int cap = Ref(Theme.Panel), txt = Ref(Theme.Text), bor = Ref(Theme.Border);
        DwmSetWindowAttribute(f.Handle, 35, ref cap, 4); // caption
        DwmSetWindowAttribute(f.Handle, 36, ref txt, 4); // texte
        DwmSetWindowAttribute(f.Handle, 34, ref bor, 4); // bordure
      }
      catch { }
    }
    static void Apply(Control c)
    {
      // ComboBox / ListView sont owner-drawn : DarkMode_Explorer change le
      // rendu des flèches et casse l'apparence. RichTextBox a sa barre de
      // défilement indépendante de TextBox : il faut le theming explicite.
      try
      {
        if (c is ComboBox || c is ListView) return;
        // RichTextBox is also a TextBoxBase, so every text box and every ScrollableControl gets
        // DarkMode_Explorer, while other control types are left untouched.
        if (c is RichTextBox || c is TextBoxBase || c is ScrollableControl)
          SetWindowTheme(c.Handle, "DarkMode_Explorer", null);
      }
      catch { }
    }
    public static void ThemeTree(Control root)
    {
      // Only controls already in the tree when ThemeTree runs are visited; controls added later
      // need another call.
      foreach (Control c in root.Controls)
      {
        Control cc = c;
        // SetWindowTheme needs a window handle, so controls without one yet are themed when their
        // handle is created; cc is a per-iteration copy so each handler themes its own control.
        if (cc.IsHandleCreated) Apply(cc); else cc.HandleCreated += delegate { Apply(cc); };
        ThemeTree(cc);
      }
    }
  }

  class FlatBtn : Button
  {
    // Design system : bouton dégradé (primaire), état hover/pressed, focus
    // anneau Accent.
    public string Glyph;     // police d'icônes FluentUI : prime sur le pictogramme MDL2
    /// <summary>
    /// Set in the constructor only when the back color equals Theme.Accent; later BackColor changes
    /// do not update it, though it can be assigned directly.
    /// </summary>
    public bool Primary;

    // Onglet inline (style navigation directe) : pas de fond plein, souligné
    // Accent2→Accent sur l'onglet actif, hover translucide léger sinon.
    public bool Tab;
    public bool Active;

    /// <summary>
    /// Set by the mouse handlers and read by OnPaint; leaving the control clears both, so a press
    /// dragged outside is not still drawn as pressed.
    /// </summary>
    bool hover, down;

    public FlatBtn(string text, Color back)
    {
      SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor
        | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
      Text = text; BackColor = back; ForeColor = Theme.Text; Cursor = Cursors.Hand;
      AutoSize = true; AutoSizeMode = AutoSizeMode.GrowAndShrink;
      Padding = new Padding(12, 6, 12, 6); Margin = new Padding(3);
      FlatStyle = FlatStyle.Flat; FlatAppearance.BorderSize = 0; UseVisualStyleBackColor = false;
      Primary = (back == Theme.Accent);
    }

    /// Découpe le texte en (pictogramme MDL2, texte) à partir du glyphe emoji
    /// initial ("📁 Ajouter…"). Le glyphe prime toujours sur le pictogramme.
    string Parts(out string glyph)
    {
      // Glyph, when set, overrides any icon derived from the text prefix, but the prefix is still
      // removed from the displayed text.
      string p = Icons.Split(Text, out glyph);
      if (Glyph != null) glyph = Glyph;
      return p;
    }
    /// <summary>
    /// Icons are drawn 1.5 points larger than the button's text font, and this size is the key into
    /// the shared Icons cache.
    /// </summary>
    float IconSize { get { return Font.Size + 1.5f; } }

    public override Size GetPreferredSize(Size proposed)
    {
      string g;
      string t = Parts(out g);
      Size tx = TextRenderer.MeasureText(t, Font, Size.Empty, TextFormatFlags.NoPrefix);
      // Width is horizontal padding plus text width, plus glyph width and a scaled 6 px gap when
      // both exist; padding 24, text 60 and glyph 16 at K = 1 give 24 + 60 + 16 + 6 = 106. Height
      // is the taller of text and glyph plus vertical padding.
      int w = Padding.Horizontal + (t.Length > 0 ? tx.Width : 0);
      int h = tx.Height;
      if (g != null)
      {
        Size gs = TextRenderer.MeasureText(g, Icons.Get(IconSize), Size.Empty, TextFormatFlags.NoPadding);
        w += gs.Width + (t.Length > 0 ? Ui.S(6) : 0); h = Math.Max(h, gs.Height);
      }
      return new Size(w, h + Padding.Vertical);
    }

    protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { hover = false; down = false; Invalidate(); base.OnMouseLeave(e); }
    protected override void OnMouseDown(MouseEventArgs e) { down = true; Invalidate(); base.OnMouseDown(e); }
    protected override void OnMouseUp(MouseEventArgs e) { down = false; Invalidate(); base.OnMouseUp(e); }
    protected override void OnEnabledChanged(EventArgs e) { Invalidate(); base.OnEnabledChanged(e); }
    protected override void OnTextChanged(EventArgs e) { base.OnTextChanged(e); Invalidate(); }
    protected override bool ShowFocusCues { get { return false; } }

    protected override void OnPaint(PaintEventArgs pe)
    {
      Graphics g = pe.Graphics;
      g.SmoothingMode = SmoothingMode.AntiAlias;
      // Clearing to the first opaque ancestor's color fills the corners outside the rounded path,
      // so no rectangle shows behind the rounding.
      g.Clear(Ui.ParentBack(this));
      // One pixel smaller than the client area so the anti-aliased path and its outline stay
      // inside the drawable pixels.
      Rectangle r = new Rectangle(0, 0, Width - 1, Height - 1);
      int rad = Ui.S(8);
      Color fg = Enabled ? ForeColor : Ui.Alpha(Theme.Muted, 150);
      if (Tab)
      {
        // Élément de navigation sans fond : hover/active = texte Text.
        if (hover && !Active)
        { // hover translucide léger façon system menu
          using (GraphicsPath p = MainForm.Round(r, rad))
          using (SolidBrush hb = new SolidBrush(Theme.Panel2)) g.FillPath(hb, p);
        }
        // In tab mode only the active or hovered tab uses full text color, others are Muted, and
        // this replaces the dimmed disabled color chosen above.
        fg = Active ? Theme.Text : (hover ? Theme.Text : Theme.Muted);
        if (Active)
        { // barre inférieure de 3px Accent2→Accent sur le padding horizontal
          // The 3 px gradient bar runs along the bottom edge, inset by half the left padding on
          // each side, with its height scaled by DPI.
          using (LinearGradientBrush br = new LinearGradientBrush(new Rectangle(0, 0, Width, 3), Theme.Accent2, Theme.Accent, 0f))
            g.FillRectangle(br, Padding.Left / 2, Height - Ui.S(3), Width - Padding.Left, Ui.S(3));
        }
      }
      else
      {
        using (GraphicsPath path = MainForm.Round(r, rad))
        {
          // A disabled primary button loses its gradient and falls to the flat branch, which
          // blends its back color halfway toward Theme.Panel.
          if (Primary && Enabled)
          {
            Color a = Theme.Accent2, b = Theme.Accent;
            // Hover lightens and press darkens both gradient ends by 12%; while pressed inside the
            // button both apply in turn.
            if (hover) { a = Ui.Mix(a, Color.White, 0.12); b = Ui.Mix(b, Color.White, 0.12); }
            if (down) { a = Ui.Mix(a, Color.Black, 0.12); b = Ui.Mix(b, Color.Black, 0.12); }
            using (LinearGradientBrush br = new LinearGradientBrush(new Rectangle(0, 0, Width, Height), a, b, 0f))
              g.FillPath(br, path);
          }
          else
          {
            Color bg = Enabled ? BackColor : Ui.Mix(BackColor, Theme.Panel, 0.5);
            if (Enabled && hover) bg = Ui.Mix(bg, Color.White, 0.08);
            if (Enabled && down) bg = Ui.Mix(bg, Color.Black, 0.1);
            using (SolidBrush br = new SolidBrush(bg)) g.FillPath(br, path);
            // Only buttons on Panel or Panel2 backgrounds get a faint white outline, alpha 30 on
            // hover and 14 otherwise.
            if (BackColor == Theme.Panel2 || BackColor == Theme.Panel)
              using (Pen bp = new Pen(Ui.Alpha(Color.White, hover && Enabled ? 30 : 14)))
                g.DrawPath(bp, path);
          }
        }
        // The Accent focus ring is inset one pixel and drawn whenever the button has focus,
        // regardless of keyboard cues.
        if (Focused && Enabled)
          using (GraphicsPath f = MainForm.Round(new Rectangle(1, 1, Width - 3, Height - 3), rad))
          using (Pen fp = new Pen(Ui.Alpha(Theme.Accent, 160), 1.5f))
            g.DrawPath(fp, f);
      }
      string glyph;
      string text = Parts(out glyph);
      TextFormatFlags fl = TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding;
      Size tw = TextRenderer.MeasureText(text, Font, Size.Empty, fl);
      int gw = 0;
      Font ic = Icons.Get(IconSize);
      if (glyph != null) gw = TextRenderer.MeasureText(glyph, ic, Size.Empty, fl).Width + (text.Length > 0 ? Ui.S(6) : 0);
      // Glyph and text are centered as one block: with Width 100, glyph plus gap 20 and text 50,
      // drawing starts at x = 15 and the text at x = 35.
      int gx = (Width - (gw + (text.Length > 0 ? tw.Width : 0))) / 2;
      if (glyph != null) { TextRenderer.DrawText(g, glyph, ic, new Rectangle(gx, 0, gw, Height), fg, fl); gx += gw; }
      if (text.Length > 0) TextRenderer.DrawText(g, text, Font, new Rectangle(gx, 0, Width - gx, Height), fg, fl);
    }
  }

  /// Interrupteur pill animé (remplace la boîte à cocher brute).
  class Toggle : CheckBox
  {
    readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 15 };
    /// <summary>
    /// Animation position from 0 (off) to 1 (on); it blends the fill and border and places the
    /// thumb.
    /// </summary>
    float anim;
    bool hover;
    public Toggle()
    {
      SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
      Cursor = Cursors.Hand;
      timer.Tick += delegate
      {
        float target = Checked ? 1 : 0;
        // Steps 0.2 toward the target every 15 ms tick and snaps once within 0.2, after which the
        // timer stops, so a full switch takes a few ticks.
        anim += Math.Sign(target - anim) * 0.2f;
        if (Math.Abs(anim - target) < 0.2f) { anim = target; timer.Stop(); }
        Invalidate();
      };
    }
    protected override void OnCheckedChanged(EventArgs e)
    {
      base.OnCheckedChanged(e);
      // Without a visible handle there is nothing to animate, so anim jumps straight to the end
      // state.
      if (IsHandleCreated && Visible) timer.Start(); else { anim = Checked ? 1 : 0; Invalidate(); }
    }
    /// <summary>
    /// Brings anim in line with a Checked value set before the handle existed.
    /// </summary>
    protected override void OnHandleCreated(EventArgs e) { base.OnHandleCreated(e); anim = Checked ? 1 : 0; }
    protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { hover = false; Invalidate(); base.OnMouseLeave(e); }
    protected override void Dispose(bool disposing) { if (disposing) timer.Dispose(); base.Dispose(disposing); }

    int TrackW { get { return Ui.S(38); } }   // track 38x20 + 10 px gap + label
    int TrackH { get { return Ui.S(20); } }

    /// Hauteur du texte une fois wrappé dans la largeur disponible.
    int TextHeight(int width)
    {
      // The label gets what remains after the track, the 10 px gap and 2 px, but never under 40
      // scaled pixels; width 200 at K = 1 leaves 150 for wrapping.
      int lw = Math.Max(Ui.S(40), width - TrackW - Ui.S(10) - 2);
      return TextRenderer.MeasureText(Text, Font, new Size(lw, 0),
        TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak).Height;
    }

    /// Réserve la hauteur nécessaire quand le libellé tient sur deux lignes
    /// (panneau étroit) ou si la police change : plus de texte coupé.
    void Fit()
    {
      // Only fixed-size toggles are fitted, and not while narrower than 60 scaled pixels, so a
      // control not yet laid out keeps its height.
      if (AutoSize || Width < Ui.S(60)) return;
      int need = Math.Max(TrackH, TextHeight(Width)) + Ui.S(6);
      // Assigning only on change lets the OnResize call this triggers find the height already
      // right and stop.
      if (need != Height) Height = need;
    }
    protected override void OnResize(EventArgs e) { base.OnResize(e); Fit(); }
    protected override void OnTextChanged(EventArgs e) { base.OnTextChanged(e); Fit(); }
    protected override void OnFontChanged(EventArgs e) { base.OnFontChanged(e); Fit(); }
    public override Size GetPreferredSize(Size proposed)
    {
      if (!AutoSize) // placé dans un panneau : wrap le libellé au besoin
      {
        // Fixed-size toggles ask for their current width, at least 200 scaled pixels, and the
        // wrapped label height; AutoSize ones ask for one unwrapped line beside the track.
        int lw = Math.Max(Width, Ui.S(200));
        return new Size(lw, Math.Max(TrackH, TextHeight(lw)) + Ui.S(6));
      }
      Size t = TextRenderer.MeasureText(Text, Font, Size.Empty, TextFormatFlags.NoPrefix);
      return new Size(TrackW + Ui.S(10) + t.Width + 2, Math.Max(TrackH, t.Height) + Ui.S(6));
    }
    protected override void OnPaint(PaintEventArgs pe)
    {
      Graphics g = pe.Graphics;
      g.SmoothingMode = SmoothingMode.AntiAlias;
      g.Clear(Ui.ParentBack(this));
      Rectangle track = new Rectangle(1, (Height - TrackH) / 2, TrackW, TrackH);
      using (GraphicsPath p = MainForm.Round(track, TrackH / 2))
      {
        Color off = (hover && Enabled) ? Ui.Mix(Theme.Panel2, Color.White, 0.08) : Theme.Panel2;
        using (SolidBrush b = new SolidBrush(off)) g.FillPath(b, p);
        if (anim > 0)
        {
          // Gradient alpha follows anim and drops to 40% when disabled; the border below fades as
          // anim rises, so mid-animation both are partly visible.
          int a = (int)(255 * anim * (Enabled ? 1 : 0.4));
          using (LinearGradientBrush br = new LinearGradientBrush(track,
            Ui.Alpha(Theme.Accent2, a), Ui.Alpha(Theme.Accent, a), 0f)) g.FillPath(br, p);
        }
        if (anim < 1) using (Pen bp = new Pen(Ui.Alpha(Theme.Border, (int)(255 * (1 - anim))), 1.2f)) g.DrawPath(bp, p);
      }
      int d = TrackH - Ui.S(6);
      // The thumb diameter is the track height less 6; at K = 1 it is 14 px and slides from x = 4
      // to x = 22, that is 1 + 3 + (38 − 14 − 6) × anim, turning white past halfway.
      float x = track.X + Ui.S(3) + (track.Width - d - Ui.S(6)) * anim;
      using (SolidBrush th = new SolidBrush(anim > 0.5f ? Color.White : Ui.Mix(Theme.Muted, Color.White, 0.3)))
        g.FillEllipse(th, x, track.Y + Ui.S(3), d, d);
      Rectangle label = new Rectangle(track.Right + Ui.S(10), 0, Width - track.Right - Ui.S(10), Height);
      // AutoSize toggles draw one vertically centered line with ellipsis; fixed-size ones wrap the
      // label into the height from TextHeight and center that block.
      if (AutoSize)
        TextRenderer.DrawText(g, Text, Font, label, Enabled ? Theme.Text : Theme.Muted,
          TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
      else
      {
        int th2 = TextHeight(Width);
        label = new Rectangle(label.X, Math.Max(0, (Height - th2) / 2), label.Width, th2 + 2);
        TextRenderer.DrawText(g, Text, Font, label, Enabled ? Theme.Text : Theme.Muted,
          TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak);
      }
    }
  }
}
