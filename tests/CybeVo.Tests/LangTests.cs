/*
 * Tests Lang's translation tables, its choice of starting language, and the language menu of the
 * running window. Col and Holes read a language's raw column and the format placeholders of a
 * string, which the alignment test compares line by line against French. Lang keeps one current
 * language for the whole process, so each test that loads another language reloads "fr" in a
 * finally block, which keeps the next French-reading test valid. The menu test also rewrites
 * settings.ini and restores its earlier content afterwards.
 */
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace CybeVo.Tests
{
    public class LangTests
    {
        /// <summary>
        /// Reaches Lang's static Column through reflection; entry i of each code's array is meant
        /// to hold the same string as entry i of the French array.
        /// </summary>
        static string[] Col(string code) { return (string[])H.Call(typeof(Lang), "Column", code); }

        /// <summary>
        /// Sorted, distinct placeholders: "{1} sur {0} {1}" gives ["{0}", "{1}"], so a translation
        /// may reorder or repeat them and still match.
        /// </summary>
        static string[] Holes(string s) { return Regex.Matches(s, @"\{\d+\}").Cast<Match>().Select(m => m.Value).Distinct().OrderBy(x => x).ToArray(); }

        // ShowLangMenu keeps its ContextMenuStrip local; Mono's ToolStripManager lists every
        // ToolStrip it has created, which is how the shown menu is found.
        static ContextMenuStrip ShownLangMenu()
        {
            // The field holds WeakReferences, whose Target is null once a strip is collected;
            // OfType drops those nulls.
            var all = (IList)typeof(ToolStripManager).GetField("toolstrips", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            // The newest visible menu with a "Deutsch" item is taken, so an older menu still
            // listed is not picked.
            return all.Cast<WeakReference>().Select(w => w.Target).OfType<ContextMenuStrip>()
                .LastOrDefault(m => m.Visible && m.Items.OfType<ToolStripMenuItem>().Any(i => i.Text == "Deutsch"));
        }

        [Fact]
        public void ChoosingDeutschInTheLanguageMenuTranslatesTheEnglishWindowAndIsKeptForTheNextStart()
        {
            // The current file is kept so that the finally block can put it back, or delete it if
            // none existed.
            string ini = Path.Combine(H.Get<string>(typeof(MainForm), "AppData"), "settings.ini");
            string before = File.Exists(ini) ? File.ReadAllText(ini) : null;
            Directory.CreateDirectory(Path.GetDirectoryName(ini));
            // A saved "en" wins over the fr-FR culture that OnForm sets, so the window opens in
            // English; KeepSettings stops OnForm deleting this file.
            File.WriteAllText(ini, "lang=en\n");
            H.KeepSettings = true;
            try
            {
                H.OnForm(f =>
                {
                    var start = H.Get<FlatBtn>(f, "btnStart");
                    Assert.Equal("▶  CONVERT", start.Text);
                    Assert.Equal("Normalize volume (EBU R128)", f.Controls.Find("chkNorm", true)[0].Text);
                    H.Get<FlatBtn>(f, "btnLang").PerformClick();
                    ContextMenuStrip menu = null;
                    Assert.True(H.Pump(() => (menu = ShownLangMenu()) != null, 5000), "language menu not shown");
                    menu.Items.OfType<ToolStripMenuItem>().Single(i => i.Text == "Deutsch").PerformClick();
                    menu.Close();

                    // The language button shows the chosen code in capitals.
                    Assert.Equal("DE", H.Get<FlatBtn>(f, "btnLang").Text);
                    Assert.Equal("▶  KONVERTIEREN", start.Text);
                    Assert.Equal("Alle wartenden Dateien konvertieren", H.Get<ToolTip>(f, "tips").GetToolTip(start));
                    Assert.Equal("Konvertieren", H.Get<FlatBtn>(f, "tabConv").Text);
                    Assert.Equal("Lautstärke normalisieren (EBU R128)", f.Controls.Find("chkNorm", true)[0].Text);
                    Assert.Contains(H.Call(f, "AllControls", f) as System.Collections.Generic.IEnumerable<Control>, c => c.Text == "AUDIOKODIERUNG");
                    Assert.StartsWith("Qualität (CRF): 23", H.Get<Label>(f, "lblCrf").Text);
                    // The choice is written at once, while the form is still open, not only when
                    // it closes.
                    Assert.Contains("lang=de", File.ReadAllLines(ini));

                    // A second form built without being shown reads the saved "de" in its
                    // constructor; its autoTimer is stopped so no tick runs during the checks.
                    using (var next = new MainForm(new string[0]))
                    {
                        H.Get<System.Windows.Forms.Timer>(next, "autoTimer").Stop();
                        Assert.Equal("de", Lang.Current);
                        Assert.Equal("Herunterladen", H.Get<FlatBtn>(next, "tabDl").Text);
                        Assert.Equal("Bereit.", H.Get<Label>(next, "lblFile").Text);
                    }
                });
            }
            finally
            {
                H.KeepSettings = false;
                // Every other test expects French strings, so Lang's global state is reset here.
                Lang.Load("fr");
                if (before == null) File.Delete(ini); else File.WriteAllText(ini, before);
            }
        }

        [Fact]
        public void EveryColumnIsAlignedWithFrenchAndKeepsTheFormatPlaceholders()
        {
            string[] fr = Col("fr");
            Assert.True(fr.Length > 500, "fr has " + fr.Length + " lines");
            // Lang.T takes the French text as its key, so two equal French lines would make the
            // lookup ambiguous.
            Assert.Equal(fr.Length, fr.Distinct().Count());
            // Ten arguments, x0 to x9, fill any placeholder from {0} to {9}.
            var args = Enumerable.Range(0, 10).Select(i => (object)("x" + i)).ToArray();
            try
            {
                foreach (string code in Lang.Codes)
                {
                    string[] col = Col(code);
                    Assert.True(col.Length == fr.Length, code + " has " + col.Length + " lines, fr " + fr.Length);
                    Lang.Load(code);
                    for (int i = 0; i < fr.Length; i++)
                    {
                        // An empty cell is left out of every check on that line.
                        if (col[i].Length == 0) continue;
                        // Line breaks are stored as the two characters backslash and n.
                        string a = fr[i].Replace("\\n", "\n"), b = col[i].Replace("\\n", "\n");
                        Assert.Equal(b, Lang.T(a));
                        if (Holes(a).Length == 0) continue;
                        Assert.True(Holes(a).SequenceEqual(Holes(b)), code + " line " + (i + 1) + ": " + b);
                        // String formatting throws if a placeholder has no argument, so this fails
                        // on a broken format string.
                        Assert.NotNull(Lang.F(a, args));
                    }
                }
            }
            finally { Lang.Load("fr"); }
        }

        [Fact]
        public void DetectKeepsASupportedSavedCodeElseTheSystemLanguageElseEnglish()
        {
            var ui = Thread.CurrentThread.CurrentUICulture;
            try
            {
                Thread.CurrentThread.CurrentUICulture = new CultureInfo("de-DE");
                // Under de-DE: a supported saved code is kept ("ja", "fr"); "xx" and null fall
                // back to the culture's "de".
                Assert.Equal("ja", Lang.Detect("ja"));
                Assert.Equal("fr", Lang.Detect("fr"));
                Assert.Equal("de", Lang.Detect("xx"));
                Assert.Equal("de", Lang.Detect(null));
                Thread.CurrentThread.CurrentUICulture = new CultureInfo("sv-SE");
                // Swedish is neither a supported saved code nor a supported culture here, so the
                // result is English.
                Assert.Equal("en", Lang.Detect("sv"));
                Assert.Equal("ko", Lang.Detect("ko"));
                Thread.CurrentThread.CurrentUICulture = CultureInfo.InvariantCulture;
                Assert.Equal("en", Lang.Detect(""));
            }
            finally { Thread.CurrentThread.CurrentUICulture = ui; }
        }
    }
}
