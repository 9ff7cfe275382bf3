using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace CybeVo
{
    /// <summary>
    /// French strings are the lookup keys. Translations are embedded compressed columns aligned
    /// line by line with the French column.
    /// </summary>
    internal static class Lang
    {
        public static readonly string[] Codes = { "fr", "en", "es", "de", "it", "pt", "nl", "pl", "ru", "tr", "zh", "ja", "ko" };
        public static readonly string[] Names = { "Français", "English", "Español", "Deutsch", "Italiano", "Português",
                                                  "Nederlands", "Polski", "Русский", "Türkçe", "中文 (简体)", "日本語", "한국어" };
        public static string Current = "fr";
        static Dictionary<string, string> map = new Dictionary<string, string>();
        static Dictionary<string, string> upper = new Dictionary<string, string>();
        // Texts of the language left by the last Load, mapped to the new one, for Apply only.
        static Dictionary<string, string> back = new Dictionary<string, string>();

        /// <summary>
        /// A saved code wins if supported, then the UI culture's two-letter language, otherwise
        /// English.
        /// </summary>
        public static string Detect(string saved)
        {
            if (!String.IsNullOrEmpty(saved) && Array.IndexOf(Codes, saved) >= 0) return saved;
            string c = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
            return Array.IndexOf(Codes, c) >= 0 ? c : "en";
        }

        /// <summary>
        /// Unknown codes fall back to French.
        /// </summary>
        public static void Load(string code)
        {
            string was = Current;
            Current = Array.IndexOf(Codes, code) >= 0 ? code : "fr";
            map.Clear();
            upper.Clear();
            back.Clear();
            // A window already turned into another language is not in French any more: its texts
            // are looked up in that language's column too, so Apply turns them into the new one.
            if (was != "fr" && was != Current)
            {
                try
                {
                    string[] fr = Column("fr"), col = Column(Current), old = Column(was);
                    for (int i = 0; i < old.Length && i < col.Length; i++)
                    {
                        if (old[i].Length == 0) continue;
                        string a = old[i].Replace("\\n", "\n"), b = (col[i].Length == 0 ? fr[i] : col[i]).Replace("\\n", "\n");
                        back[a.ToUpperInvariant()] = b.ToUpperInvariant();
                        back[a] = b;
                    }
                }
                catch { }
            }
            // French is index 0 and needs no map, so T returns its input unchanged.
            if (Array.IndexOf(Codes, Current) <= 0) return;
            try
            {
                string[] fr = Column("fr"), col = Column(Current);
                for (int i = 0; i < fr.Length && i < col.Length; i++)
                {
                    // Empty entries are skipped so those strings stay in French.
                    if (col[i].Length == 0) continue;
                    string a = fr[i].Replace("\\n", "\n"), b = col[i].Replace("\\n", "\n");
                    map[a] = b;
                    // A second map keyed by upper-case text covers labels stored upper-cased.
                    upper[a.ToUpperInvariant()] = b.ToUpperInvariant();
                }
            }
            catch { }
        }

        /// <summary>
        /// Reads resource "CybeVo.lang.&lt;code&gt;", Deflate-compressed UTF-8 with one string
        /// per line. Literal "\n" inside an entry stands for a line break.
        /// </summary>
        static string[] Column(string code)
        {
            using (Stream s = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("CybeVo.lang." + code))
            using (System.IO.Compression.DeflateStream z = new System.IO.Compression.DeflateStream(s, System.IO.Compression.CompressionMode.Decompress))
            using (StreamReader rd = new StreamReader(z, Encoding.UTF8))
                return rd.ReadToEnd().Split('\n');
        }

        public static string T(string fr)
        {
            if (fr == null) return null;
            string v;
            return map.TryGetValue(fr, out v) ? v : fr;
        }

        /// <summary>
        /// The translated format must use the same placeholders as the French one, or String.Format
        /// throws.
        /// </summary>
        public static string F(string fr, params object[] args)
        { return String.Format(T(fr), args); }

        /// <summary>
        /// When Icons.Split returns a glyph and a shorter core, the leading characters are kept and
        /// only the core is translated. Otherwise it tries an exact match, then an upper-case
        /// match.
        /// </summary>
        static string Any(string s)
        {
            string glyph, core = Icons.Split(s, out glyph);
            if (glyph != null && core != s) return s.Substring(0, s.Length - core.Length) + Any(core);
            string v;
            if (back.TryGetValue(s, out v) || map.TryGetValue(s, out v)) return v;
            return upper.TryGetValue(s, out v) ? v : s;
        }

        /// <summary>
        /// Walks the whole control tree, translating Text, AccessibleName and tooltips. Edit,
        /// combo, numeric and Slider controls keep their text so values are not overwritten.
        /// </summary>
        public static void Apply(Control root, ToolTip tips)
        {
            if (map.Count == 0 && back.Count == 0) return;
            foreach (Control c in root.Controls)
            {
                if (c is PresetTile)
                {
                    // For a PresetTile, Text is set from the translated Title so both stay equal.
                    PresetTile t = (PresetTile)c;
                    t.Title = Any(t.Title);
                    t.Text = t.Title;
                }
                else if (!(c is TextBoxBase) && !(c is ComboBox) && !(c is NumericUpDown) && !(c is Slider) && !String.IsNullOrEmpty(c.Text))
                    c.Text = Any(c.Text);
                if (c is ListView) foreach (ColumnHeader h in ((ListView)c).Columns) h.Text = Any(h.Text);
                if (!String.IsNullOrEmpty(c.AccessibleName) && !(c is Slider)) c.AccessibleName = Any(c.AccessibleName);
                if (tips != null)
                {
                    string tip = tips.GetToolTip(c);
                    if (!String.IsNullOrEmpty(tip)) tips.SetToolTip(c, Any(tip));
                }
                c.Invalidate();   // texts painted by the control itself (header, preset tiles) are drawn again
                Apply(c, tips);
            }
        }
    }
}
