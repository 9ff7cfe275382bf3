/*
 * Builds the Format, Video and Filters settings pages of the main form and keeps a one-glance
 * summary of the current settings up to date. Each page builder calls NewPage to get a two-column
 * table inside a scrolling host panel. It then fills that table row by row through small factory
 * helpers that create themed controls and place them as label/control rows or full-width rows. The
 * tables are created with layout suspended and recorded in a shared list, so ResumeDeferred has to
 * run once the pages are filled. UpdateSummary reads the same controls the builders create, and
 * change handlers connect those controls to UpdateEnables, UpdateLabels and the profile methods.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO.Compression;
using System.Linq;
using System.Windows.Forms;

namespace CybeVo
{
    public partial class MainForm : Form
    {
        // Rafraîchit l'encart "Résumé".
        void UpdateSummary()
        {
            // Returns early while applyingMap is true, and also before the summary panel, the
            // container combo and the output-mode combo exist. Calls made during page construction
            // or while settings are being applied therefore do nothing.
            if (applyingMap || summary == null || cbContainer == null || cbOutMode == null) return;
            // Requires a non-negative container selection, which BuildFormatPage guarantees by
            // selecting index 0 when it builds the combo.
            Container c = Containers[cbContainer.SelectedIndex];
            var items = new List<KeyValuePair<string, string>>();
            // The format line is the extension followed by the translated container label with any
            // "Audio : " or "Audio: " prefix removed. For example, Ext "mp3" gives ".mp3  —  "
            // followed by the rest of the label.
            items.Add(new KeyValuePair<string, string>(Lang.T("Format"), "." + c.Ext + "  —  " + Lang.T(c.Label).Replace("Audio : ", "").Replace("Audio: ", "")));

            // Video details are listed only for containers not flagged as Audio.
            if (!c.Audio)
            {
                // Math.Max keeps the key lookup in range when the codec combo has no selection.
                string vk = VCodecKeys[Math.Max(0, cbVCodec.SelectedIndex)];
                string v;
                // GIF output and stream copy skip the quality, GPU, pass and bit-depth details,
                // but the resolution and frame-rate parts below are still appended.
                if (c.Ext == "gif") v = Lang.T("GIF animé, palette optimisée");
                else if (vk == "copy") v = Lang.T("copie sans réencodage");
                else
                {
                    // "auto" shows the container's default video codec in upper case, e.g. DefV
                    // "h264" becomes "H264". Any other key shows the translated name at the same
                    // index in VCodecNames.
                    v = vk == "auto" ? c.DefV.ToUpperInvariant() : Lang.T(VCodecNames[cbVCodec.SelectedIndex]);
                    // Quality mode 0 shows the CRF slider value, mode 1 the fixed bitrate, and any
                    // other mode the target size. For example, mode 0 with the slider at 23
                    // appends "  •  CRF 23".
                    v += cbQualMode.SelectedIndex == 0 ? "  •  CRF " + tbCrf.Value : cbQualMode.SelectedIndex == 1 ? "  •  " + nudBitrate.Value + " kb/s" : "  •  ≤ " + nudTargetMb.Value + " " + Lang.T("Mo");
                    // Hardware indexes 0 and 1 add nothing; index 2 and above append the GPU tag.
                    if (cbHw.SelectedIndex >= 2) v += "  •  GPU";
                    // Two-pass encoding is mentioned only when the quality mode is not CRF, even
                    // if the box is checked.
                    if (chkTwoPass.Checked && cbQualMode.SelectedIndex != 0) v += "  •  " + Lang.T("2 passes");
                    // Index 1 is the 10-bit entry created in BuildVideoPage.
                    if (cbBitDepth.SelectedIndex == 1) v += "  •  " + Lang.T("10 bits");
                }
                // Resolution index 0 adds nothing. Otherwise only the text before the first space
                // of the translated resolution name is kept.
                if (cbRes.SelectedIndex > 0) v += "  •  " + Lang.T(ResNames[cbRes.SelectedIndex]).Split(' ')[0];
                // Frame-rate index 0 adds nothing. Otherwise the FpsNames entry is placed into the
                // localized "{0} i/s" pattern.
                if (cbFps.SelectedIndex > 0) v += "  •  " + Lang.F("{0} i/s", FpsNames[cbFps.SelectedIndex]);
                items.Add(new KeyValuePair<string, string>(Lang.T("Vidéo"), v));
            }

            // GIF output carries no audio, so the audio line is omitted for it, while audio-only
            // containers still get the line.
            if (c.Ext != "gif")
            {
                string ak = ACodecKeys[Math.Max(0, cbACodec.SelectedIndex)];
                // "none", "copy" and "auto" map to fixed texts, and "auto" uses the container's
                // default audio codec with null treated as empty. Other keys use the translated
                // name at the selected index.
                string a = ak == "none" ? Lang.T("aucun son") : ak == "copy" ? Lang.T("copie sans réencodage") : ak == "auto" ? (c.DefA ?? "").ToUpperInvariant() : Lang.T(ACodecNames[cbACodec.SelectedIndex]);
                // The audio bitrate is appended only when audio is actually re-encoded and an
                // entry other than index 0 is chosen.
                if (ak != "none" && ak != "copy" && cbABitrate.SelectedIndex > 0) a += "  •  " + ABitrates[cbABitrate.SelectedIndex];
                // A volume of 100 is neutral; for example, 150 appends "volume 150 %".
                if (tbVolume.Value != 100) a += "  •  " + Lang.F("volume {0} %", tbVolume.Value);
                if (chkNorm.Checked) a += "  •  " + Lang.T("normalisé");
                items.Add(new KeyValuePair<string, string>(Lang.T("Audio"), a));
            }

            // Collects one short label for each editing operation that differs from its neutral
            // setting. The labels are joined with commas, or replaced by "aucune" when the list
            // stays empty.
            var ops = new List<string>();
            // Trimming means a start or end field holding only spaces does not count as a cut.
            if (txtStart.Text.Trim() != "" || txtEnd.Text.Trim() != "") ops.Add(Lang.T("découpe"));
            // Speed index 3 is treated as the neutral speed. Any other index shows the first word
            // of its Speeds entry.
            if (cbSpeed.SelectedIndex != 3) ops.Add(Lang.F("vitesse {0}", Speeds[cbSpeed.SelectedIndex].Split(' ')[0]));
            if (cbRotate.SelectedIndex > 0) ops.Add(Lang.T(RotNames[cbRotate.SelectedIndex]));
            // The neutral colour values are brightness 0, contrast 100 and saturation 100.
            // Changing one or more of them still yields a single "couleurs" entry.
            if (tbBright.Value != 0 || tbContrast.Value != 100 || tbSat.Value != 100) ops.Add(Lang.T("couleurs"));
            if (chkGray.Checked) ops.Add(Lang.T("noir et blanc"));
            if (cbCrop.SelectedIndex > 0) ops.Add(Lang.T("recadrage"));
            if (cbPad.SelectedIndex > 0) ops.Add(Lang.T("bordures"));
            // Either a deinterlace mode or detelecine produces the same single entry, and the
            // denoise line below likewise groups three settings.
            if (cbDeint.SelectedIndex > 0 || chkDetelecine.Checked) ops.Add(Lang.T("désentrelacement"));
            if (cbDenoise.SelectedIndex > 0 || chkDeblock.Checked || chkChromaNr.Checked) ops.Add(Lang.T("débruitage"));
            if (cbSharpen.SelectedIndex > 0) ops.Add(Lang.T("netteté"));
            // cbColor index 3 is the HDR tone-mapping option, and indexes 1 and 2 are the BT.709
            // and BT.601 conversions built in BuildFilterPage. Index 0 adds nothing.
            if (cbColor.SelectedIndex == 3) ops.Add("HDR → SDR"); else if (cbColor.SelectedIndex > 0) ops.Add(cbColor.SelectedIndex == 1 ? "BT.709" : "BT.601");
            // The chapter range counts as set when either bound is above zero.
            if (nudChapFrom.Value > 0 || nudChapTo.Value > 0) ops.Add(Lang.T("chapitres"));
            if (chkFade.Checked) ops.Add(Lang.T("fondus"));
            if (txtWatermark.Text.Trim() != "") ops.Add(Lang.T("filigrane"));
            if (txtSubFile.Text.Trim() != "") ops.Add(Lang.T("sous-titres"));
            items.Add(new KeyValuePair<string, string>(Lang.T("Édition"), ops.Count == 0 ? Lang.T("aucune") : string.Join(", ", ops)));

            // Output-mode index 0 means the source's own folder. Any other mode shows the raw
            // folder text, even when it is empty.
            items.Add(new KeyValuePair<string, string>(Lang.T("Destination"), cbOutMode.SelectedIndex == 0 ? Lang.T("même dossier que l'original") : txtOutDir.Text));
            // The label/value pairs are passed in display order: format, video, audio, editing,
            // destination.
            summary.SetLines(items);
        }

        // ---------- Construction de l'interface ----------
        TableLayoutPanel NewPage()
        {
            // The table is docked to the top and auto-sizes, so it grows with each row added.
            // Scrolling comes from the host panel, not from the table.
            var t = new TableLayoutPanel { Dock = DockStyle.Top, ColumnCount = 2, AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink, BackColor = Theme.Panel,
                Padding = new Padding(0, 0, 4, 10) };
            t.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 42)); // colonne libellés
            // The second column, 58% of the width, holds the input controls placed by Row and
            // Combo.
            t.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 58));
            // Layout stays suspended until ResumeDeferred runs, so adding many rows does not
            // trigger a layout pass for each one.
            Defer(t);
            var host = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Theme.Panel };
            host.Controls.Add(t);
            // Only the scrolling host is added to pages; the table returned to the caller is
            // reached through that host.
            pages.Add(host);
            return t;
        }

        Label Row(TableLayoutPanel t, string label, Control c)
        {
            // RowCount++ yields the old count, which serves as the zero-based index of the new row
            // while growing the table by one. For example, the fourth row added gets r = 3.
            int r = t.RowCount++;
            t.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            // UseMnemonic false keeps any ampersand in the label text visible instead of turning
            // it into an access-key underline.
            var l = new Label { UseMnemonic = false, Text = label, AutoSize = true, Anchor = AnchorStyles.Left,
                ForeColor = Theme.Muted, Margin = new Padding(2, 8, 6, 4) };
            t.Controls.Add(l, 0, r);
            // Anchoring left and right stretches the control across the whole second column.
            c.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            c.Margin = new Padding(2, 5, 2, 5);
            t.Controls.Add(c, 1, r);
            // The label is returned so callers can rewrite it later, as BuildVideoPage does for
            // the CRF row through lblCrf.
            return l;
        }

        // Accélère la construction des pages : la TableLayoutPanel (alimentée avant affichage) suspend
        // son layout jusqu'à l'appel de ResumeDeferred.
        readonly List<Control> deferred = new List<Control>();
        /// <summary>
        /// Each control suspended here must be resumed once.
        /// </summary>
        void Defer(Control c) { c.SuspendLayout(); deferred.Add(c); }
        void ResumeDeferred()
        {
            // ResumeLayout(false) re-enables layout without forcing an immediate pass. Clearing
            // the list afterwards makes a second call do nothing.
            foreach (var c in deferred) c.ResumeLayout(false);
            deferred.Clear();
        }

        /// <summary>
        /// Places a full-width row: the control starts in column 0 and spans both columns.
        /// Sections, hints, toggles, grids and button bars use this.
        /// </summary>
        void Full(TableLayoutPanel t, Control c)
        {
            int r = t.RowCount++;
            t.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            c.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            t.Controls.Add(c, 0, r);
            t.SetColumnSpan(c, 2);
        }

        void Section(TableLayoutPanel t, string title)
        {
            // Titles are upper-cased with the invariant culture. The top margin is 4 for a page's
            // first row and 16 otherwise, which separates sections.
            var l = new Label
            {
                UseMnemonic = false,
                Text = title.ToUpperInvariant(),
                AutoSize = true,
                ForeColor = Theme.Accent,
                Font = new Font("Segoe UI Semibold", 8.5f),
                Margin = new Padding(2, t.RowCount == 0 ? 4 : 16, 2, 4)
            };
            Full(t, l);
        }

        ComboBox Combo(string name, string[] items, int sel)
        {
            var c = new DarkCombo { Name = name };
            // Items are translated through Lang.T, while the control name stays untranslated so it
            // can be used for lookups.
            c.Items.AddRange(items.Select(Lang.T).ToArray());
            // The callers attach their handlers only after this returns, so this initial selection
            // triggers none of them.
            c.SelectedIndex = sel;
            // While the drop-down is closed, wheel events are marked handled, so scrolling the
            // page over a combo does not change its value. The cast relies on WinForms passing
            // HandledMouseEventArgs for wheel events.
            c.MouseWheel += (s, e) => { if (!c.DroppedDown) ((HandledMouseEventArgs)e).Handled = true; };
            return c;
        }

        CheckBox Check(string name, string text, bool val)
        {
            // Returns a Toggle through the CheckBox return type, so Toggle must derive from
            // CheckBox.
            return new Toggle { Name = name, Text = text, Checked = val, AutoSize = false,
                ForeColor = Theme.Text, Margin = new Padding(2, 4, 2, 4) };
        }

        Slider Track(string name, int min, int max, int val, int tick)
        {
            // The name doubles as the slider's text and accessible name.
            var t = new Slider { Name = name, Text = name, AccessibleName = name, Minimum = min, Maximum = max, TickFrequency = tick,
                Height = 30, BackColor = Theme.Panel };
            // Value is assigned after Minimum and Maximum so that it is set within the slider's
            // range. DefaultValue keeps the value for the double-click reset described in the
            // tooltip.
            t.Value = val;
            t.DefaultValue = val;
            tips.SetToolTip(t, "Double-clic pour revenir à la valeur par défaut");
            return t;
        }

        NumericUpDown Num(string name, decimal min, decimal max, decimal val, int dec)
        {
            // The initializer sets Minimum and Maximum before Value, so the initial value is
            // checked against the new range; NumericUpDown rejects a value outside it.
            return new NumericUpDown { Name = name, Minimum = min, Maximum = max, Value = val, DecimalPlaces = dec,
                BackColor = Theme.Panel2, ForeColor = Theme.Text, BorderStyle = BorderStyle.FixedSingle };
        }

        Panel Box(Control c)
        {
            // 28px = hauteur des contrôles encapsulés
            var p = new Panel { Height = 28, BackColor = Theme.Panel };
            // The wrapped control fills the fixed-height panel, so the table row takes its height
            // from the panel.
            c.Dock = DockStyle.Fill;
            p.Controls.Add(c);
            return p;
        }

        TextBox Txt(string name, string val)
        {
            return new TextBox { Name = name, Text = val, BackColor = Theme.Panel2, ForeColor = Theme.Text, BorderStyle = BorderStyle.FixedSingle };
        }

        Label Hint(string text)
        {
            // Hints use a smaller muted font and a 6-pixel bottom margin that separates them from
            // the next row.
            return new WrapLabel { UseMnemonic = false, Text = text, ForeColor = Theme.Muted, Font = new Font("Segoe UI", 8.5f), Margin = new Padding(2, 0, 2, 6) };
        }

        // ---------- Page Format ----------
        void BuildFormatPage()
        {
            var t = NewPage();
            Section(t, "Profil prédéfini");
            // Liste déroulante volontairement masquée (doublon avec les vignettes) : la logique subsiste.
            cbPreset = Combo("cbPreset", presets.Select(p => p.Name).ToArray(), 0);
            // The combo is hidden but still added to the table, because tile clicks and preset
            // application both go through its selection events.
            cbPreset.Visible = false;
            Full(t, cbPreset);
            var grid = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, BackColor = Theme.Panel, Margin = new Padding(0, 2, 0, 4) };
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            // Tiles are laid out two per row: tile i goes to column i % 2 and row i / 2, so tile 5
            // lands in column 1, row 2. A row style is added at each even index.
            for (int i = 0; i < presets.Length; i++)
            {
                // A per-iteration copy lets each click closure capture its own index.
                int idx = i;
                // PresetGlyphs and PresetShort are indexed in parallel with presets, so each needs
                // at least presets.Length entries.
                var pt = new PresetTile(PresetGlyphs[i], PresetShort[i]) { Dock = DockStyle.Fill, BackColor = Theme.Panel };
                // Resetting to -1 before setting the target index makes SelectedIndexChanged fire
                // even when the same tile is clicked again, so that preset is reapplied.
                pt.Click += (s, e) => { cbPreset.SelectedIndex = -1; cbPreset.SelectedIndex = idx; };
                tips.SetToolTip(pt, Lang.T(presets[i].Name) + "\n" + Lang.T(presets[i].Desc));
                tiles.Add(pt);
                if (i % 2 == 0) grid.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                grid.Controls.Add(pt, i % 2, i / 2);
            }
            Full(t, grid);
            lblPresetDesc = Hint("");
            Full(t, lblPresetDesc);
            cbPreset.SelectedIndexChanged += (s, e) =>
            {
                // Ignores the -1 reset that tile clicks perform first.
                if (cbPreset.SelectedIndex < 0) return;
                var p = presets[cbPreset.SelectedIndex];
                lblPresetDesc.Text = Lang.T(p.Desc);
                // Exactly one tile is highlighted, the one matching the selected preset index.
                for (int i = 0; i < tiles.Count; i++) tiles[i].Active = (i == cbPreset.SelectedIndex);
                // A preset without Apply only updates the description and the highlight.
                if (p.Apply != null) { p.Apply(this); Log(Lang.T("Profil appliqué : ") + Lang.T(p.Name), Theme.Accent); }
            };
            // The combo's initial selection happened before the handler existed, so the first tile
            // and its description are set here directly.
            tiles[0].Active = true;
            lblPresetDesc.Text = Lang.T(presets[0].Desc);

            // Profils personnalisés : liste déroulante + Enregistrer/Supprimer + Importer/Exporter.
            Section(t, "Mes profils");
            cbMyProfiles = new DarkCombo();
            cbMyProfiles.MouseWheel += (s, e) => { if (!cbMyProfiles.DroppedDown) ((HandledMouseEventArgs)e).Handled = true; };
            Full(t, cbMyProfiles);
            // The list is filled before the selection handler is attached, so filling it loads no
            // profile.
            RefreshMyProfiles(null);
            // Index 0 never loads a profile. For any later entry, the displayed text is used as
            // the profile name.
            cbMyProfiles.SelectedIndexChanged += (s, e) => { if (cbMyProfiles.SelectedIndex > 0) LoadMyProfile(cbMyProfiles.Text); };
            var mp = new FlowLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, BackColor = Theme.Panel, Margin = new Padding(0, 2, 0, 2), WrapContents = true };
            var mSave = new FlatBtn("Enregistrer…", Theme.Panel2) { Glyph = Icons.Save, Margin = new Padding(2, 2, 6, 2) };
            var mDel = new FlatBtn("Supprimer", Theme.Panel2) { Glyph = Icons.Trash, Margin = new Padding(2, 2, 6, 2) };
            var mImp = new FlatBtn("Importer…", Theme.Panel2) { Glyph = Icons.Upload, Margin = new Padding(2, 2, 6, 2) };
            var mExp = new FlatBtn("Exporter…", Theme.Panel2) { Glyph = Icons.Download, Margin = new Padding(2, 2, 6, 2) };
            mSave.Click += (s, e) => SaveMyProfile();
            mDel.Click += (s, e) => DeleteMyProfile();
            mImp.Click += (s, e) => ImportProfile();
            mExp.Click += (s, e) => ExportProfile();
            mp.Controls.AddRange(new Control[] { mSave, mDel, mImp, mExp });
            Full(t, mp);
            Full(t, Hint("Enregistrez tous vos réglages actuels sous un nom pour les retrouver en un clic, ou partagez-les dans un fichier .vfprofile."));

            Section(t, "Format de sortie");
            // Combo selects index 0 before the description handler below is attached.
            cbContainer = Combo("cbContainer", Containers.Select(c => c.Label).ToArray(), 0);
            Full(t, cbContainer);
            var info = Hint("");
            Full(t, info);
            cbContainer.SelectedIndexChanged += (s, e) =>
            {
                // The checks run in order: audio-only containers first, then GIF, then WEBM, then
                // every other container.
                var c = Containers[cbContainer.SelectedIndex];
                if (c.Audio) info.Text = Lang.T("Format audio : la piste vidéo sera ignorée. Réglez la qualité dans l'onglet Audio.");
                else if (c.Ext == "gif") info.Text = Lang.T("GIF animé avec palette optimisée (sans son). Conseil : 480p et 10–15 images/s pour un fichier léger.");
                else if (c.Ext == "webm") info.Text = Lang.T("WEBM accepte uniquement VP9/AV1/VP8 pour la vidéo et Opus/Vorbis pour l'audio (choix automatique).");
                else info.Text = Lang.F("Extension : .{0}   •   Codec vidéo par défaut : {1}   •   Audio : {2}", c.Ext, c.DefV.ToUpperInvariant(), c.DefA.ToUpperInvariant());
            };
            // Selecting 0 while 0 is already selected raises no change event, so the next line
            // writes the description text with fixed values.
            cbContainer.SelectedIndex = 0;
            info.Text = Lang.F("Extension : .{0}   •   Codec vidéo par défaut : {1}   •   Audio : {2}", "mp4", "H264", "AAC");
            Section(t, "Astuces");
            Full(t, Hint("• Glissez-déposez des fichiers ou dossiers entiers dans la liste.\n• Clic droit sur un fichier : infos détaillées, miniature, lecture…\n• « Copier (sans réencodage) » change le format en quelques secondes sans perte.\n• Plusieurs fichiers sont convertis en même temps (onglet Vidéo → Performance).\n• Vos réglages sont mémorisés automatiquement."));
        }

        // ---------- Page Vidéo ----------
        void BuildVideoPage()
        {
            var t = NewPage();
            Section(t, "Encodage");
            cbVCodec = Combo("cbVCodec", VCodecNames, 0);
            Row(t, "Codec vidéo", cbVCodec);
            cbHw = Combo("cbHwMode", HwNames, 0);
            Row(t, "Accélération matérielle", cbHw);
            // Index 5, the balanced speed, is preselected.
            cbEncPreset = Combo("cbEncPreset", new string[] { "Ultra rapide", "Super rapide", "Très rapide", "Plus rapide", "Rapide", "Moyen (équilibré)", "Lent (meilleur)", "Plus lent", "Très lent (max)" }, 5);
            Row(t, "Vitesse d'encodage", cbEncPreset);
            cbTune = Combo("cbTune", TuneNames, 0);
            Row(t, "Optimiser pour (tune)", cbTune);
            cbProfile = Combo("cbProfile", new string[] { "Auto", "Baseline (très anciens appareils)", "Main", "High (recommandé)" }, 0);
            Row(t, "Profil H.264 / H.265", cbProfile);
            cbLevel = Combo("cbLevel", LevelNames, 0);
            Row(t, "Niveau", cbLevel);
            cbBitDepth = Combo("cbBitDepth", new string[] { "8 bits (le plus compatible)", "10 bits (dégradés plus lisses, HDR)" }, 0);
            Row(t, "Profondeur de couleur", cbBitDepth);

            Section(t, "Qualité");
            cbQualMode = Combo("cbQualMode", new string[] { "Qualité constante (CRF)", "Débit fixe (kb/s)", "Taille de fichier cible (Mo)" }, 0);
            Row(t, "Mode", cbQualMode);
            // The CRF slider spans 0 to 51 with a default of 23 and a tick every step.
            tbCrf = Track("tbCrf", 0, 51, 23, 1);
            // The row label starts empty. UpdateLabels fills it in, and it runs whenever the
            // slider value changes.
            lblCrf = Row(t, "", tbCrf);
            tbCrf.ValueChanged += (s, e) => UpdateLabels();
            nudBitrate = Num("nudBitrate", 100, 200000, 5000, 0);
            // The arrow keys and spin buttons move the bitrate by 500 kb/s.
            nudBitrate.Increment = 500;
            Row(t, "Débit vidéo (kb/s)", Box(nudBitrate));
            // The target size allows one decimal place, from 1 to 100000.
            nudTargetMb = Num("nudTargetMb", 1, 100000, 50, 1);
            Row(t, "Taille cible (Mo)", Box(nudTargetMb));
            cbQualMode.SelectedIndexChanged += (s, e) => UpdateEnables();
            chkTwoPass = Check("chkTwoPass", "Encodage en 2 passes (débit et taille cible plus précis)", false);
            Full(t, chkTwoPass);
            chkTurbo = Check("chkTurbo", "Première passe rapide (turbo)", true);
            Full(t, chkTurbo);
            chkTwoPass.CheckedChanged += (s, e) => UpdateEnables();

            Section(t, "Image");
            cbRes = Combo("cbRes", ResNames, 0);
            Row(t, "Résolution", cbRes);
            // Width and height each take half of the row, with the auto-sized "×" label between
            // them.
            var row = new TableLayoutPanel { ColumnCount = 3, RowCount = 1, Height = 28, BackColor = Theme.Panel, Margin = new Padding(0) };
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            // Width is limited to 16–7680 and height to 16–4320, with a default of 1280 × 720.
            nudW = Num("nudW", 16, 7680, 1280, 0);
            nudH = Num("nudH", 16, 4320, 720, 0);
            nudW.Dock = DockStyle.Fill; nudW.Margin = new Padding(0);
            nudH.Dock = DockStyle.Fill; nudH.Margin = new Padding(0);
            row.Controls.Add(nudW, 0, 0);
            row.Controls.Add(new Label { Text = "×", AutoSize = true, ForeColor = Theme.Muted, Anchor = AnchorStyles.None, Margin = new Padding(6, 0, 6, 0) }, 1, 0);
            row.Controls.Add(nudH, 2, 0);
            Row(t, "Taille personnalisée", row);
            // Changing the resolution runs UpdateEnables, as the other mode combos do.
            cbRes.SelectedIndexChanged += (s, e) => UpdateEnables();
            cbFps = Combo("cbFps", FpsNames, 0);
            Row(t, "Images par seconde", cbFps);
            cbFpsMode = Combo("cbFpsMode", new string[] { "Identique à la source", "Constante (CFR)", "Maximale (peak : réduit seulement si plus élevé)" }, 0);
            Row(t, "Mode de fréquence", cbFpsMode);
            chkYuv420 = Check("chkYuv420", "Compatibilité maximale (yuv420p, recommandé)", true);
            Full(t, chkYuv420);
            Full(t, Hint("CRF : 18 = quasi sans perte, 23 = excellent, 28 = fichier léger. Avec le GPU, la même échelle est utilisée."));

            Section(t, "Performance");
            // Index 0 is the automatic choice; indexes 1 to 4 match the number of simultaneous
            // conversions.
            cbParallel = Combo("cbParallel", new string[] { "Automatique (selon le processeur)", "1 à la fois", "2 en même temps", "3 en même temps", "4 en même temps" }, 0);
            Row(t, "Conversions simultanées", cbParallel);
            cbPriority = Combo("cbPriority", new string[] { "Normale (plus rapide)", "Basse (PC plus réactif)" }, 0);
            Row(t, "Priorité", cbPriority);
            chkSmart = Check("chkSmart", "Copie intelligente : pas de réencodage quand c'est inutile", true);
            Full(t, chkSmart);
            chkHwDec = Check("chkHwDec", "Décodage matériel quand l'encodage se fait sur le GPU", true);
            Full(t, chkHwDec);
            Full(t, Hint("La copie intelligente change le format en quelques secondes, sans perte, quand le codec d'origine convient déjà. En cas d'échec avec le GPU, VidéoStudio Flux réessaie automatiquement en mode compatible."));

            Section(t, "Avancé");
            txtEncOpts = Txt("txtEncOpts", "");
            Row(t, "Options FFmpeg supplémentaires", txtEncOpts);
            Full(t, Hint("Pour experts : ajoutées telles quelles à la commande (ex. -x264-params ref=5:bframes=5 ou -g 120)."));
        }

        // ---------- Page Filtres ----------
        void BuildFilterPage()
        {
            var t = NewPage();
            Section(t, "Recadrage");
            cbCrop = Combo("cbCrop", new string[] { "Aucun", "Automatique (supprime les bandes noires)", "Personnalisé" }, 0);
            Row(t, "Mode", cbCrop);
            // The grid is four equal columns: labels go in row 0 and the boxed inputs go in row 1.
            var cg = new TableLayoutPanel { ColumnCount = 4, RowCount = 2, AutoSize = true, BackColor = Theme.Panel, Margin = new Padding(0) };
            for (int i = 0; i < 4; i++) cg.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25));
            nudCropT = Num("nudCropT", 0, 4000, 0, 0);
            nudCropB = Num("nudCropB", 0, 4000, 0, 0);
            nudCropL = Num("nudCropL", 0, 4000, 0, 0);
            nudCropR = Num("nudCropR", 0, 4000, 0, 0);
            string[] cl = { "Haut", "Bas", "Gauche", "Droite" };
            // The labels and inputs are parallel arrays in the order top, bottom, left, right.
            NumericUpDown[] cn = { nudCropT, nudCropB, nudCropL, nudCropR };
            for (int i = 0; i < 4; i++)
            {
                cg.Controls.Add(new Label { Text = cl[i], AutoSize = true, ForeColor = Theme.Muted, Font = new Font("Segoe UI", 8.5f), Margin = new Padding(2, 0, 2, 0) }, i, 0);
                var bx = Box(cn[i]);
                bx.Dock = DockStyle.Fill;
                bx.Margin = new Padding(2, 0, 2, 0);
                cg.Controls.Add(bx, i, 1);
            }
            Row(t, "Pixels à retirer", cg);
            cbCrop.SelectedIndexChanged += (s, e) => UpdateEnables();

            // Any choice other than index 0 appears as "bordures" in the summary.
            cbPad = Combo("cbPad", new string[] { "Aucune", "Compléter en 16:9", "Compléter en 4:3", "Compléter en carré 1:1", "Compléter en vertical 9:16", "Compléter en cinéma 2.39:1" }, 0);
            Row(t, "Bordures", cbPad);
            cbPadColor = Combo("cbPadColor", new string[] { "Noir", "Blanc", "Gris" }, 0);
            Row(t, "Couleur des bordures", cbPadColor);
            cbPad.SelectedIndexChanged += (s, e) => UpdateEnables();

            Section(t, "Entrelacement");
            chkDetelecine = Check("chkDetelecine", "Détélécinage (films NTSC 29,97 → 23,976 i/s)", false);
            Full(t, chkDetelecine);
            // Any choice other than index 0, or detelecine, appears as deinterlacing in the
            // summary.
            cbDeint = Combo("cbDeint", new string[] { "Désactivé", "Yadif (rapide)", "Bwdif (meilleure qualité)", "Decomb : seulement les images entrelacées" }, 0);
            Row(t, "Désentrelacement", cbDeint);

            Section(t, "Nettoyage de l'image");
            cbDenoise = Combo("cbDenoise", new string[] { "Désactivé", "HQDN3D léger", "HQDN3D moyen", "HQDN3D fort", "NLMeans léger (lent, meilleure qualité)", "NLMeans moyen (lent)", "NLMeans fort (lent)" }, 0);
            Row(t, "Débruitage", cbDenoise);
            cbSharpen = Combo("cbSharpen", new string[] { "Désactivé", "Unsharp léger", "Unsharp moyen", "Unsharp fort", "Adaptatif (CAS)" }, 0);
            Row(t, "Netteté", cbSharpen);
            chkDeblock = Check("chkDeblock", "Supprimer les blocs de compression (deblock)", false);
            Full(t, chkDeblock);
            chkChromaNr = Check("chkChromaNr", "Lisser le bruit des couleurs (chroma)", false);
            Full(t, chkChromaNr);

            Section(t, "Espace colorimétrique");
            cbColor = Combo("cbColor", new string[] { "Inchangé", "Convertir en BT.709 (HD)", "Convertir en BT.601 (SD)", "HDR → SDR (tone mapping)" }, 0);
            Row(t, "Conversion", cbColor);
            Full(t, Hint("HDR → SDR rend les vidéos HDR (iPhone, 4K HDR) lisibles avec des couleurs correctes sur les écrans normaux."));

            Section(t, "Aperçu");
            var pv = new FlatBtn("Générer un aperçu de 10 s", Theme.Panel2) { Glyph = Icons.Eye, Anchor = AnchorStyles.Left };
            // The button only calls MakePreview; the hint below describes what the preview
            // encodes.
            pv.Click += (s, e) => MakePreview();
            Full(t, pv);
            // Full overwrites Anchor with top, left and right, so the left-only anchor is set
            // again afterwards to keep the button at its natural width.
            pv.Anchor = AnchorStyles.Left;
            Full(t, Hint("Encode 10 secondes au milieu du fichier sélectionné avec tous vos réglages, puis l'ouvre : idéal pour vérifier le recadrage et les filtres."));
        }
    }
}
