/*
 * Builds the download screen of the main window and keeps its controls consistent with each other.
 * BuildDownloadView creates three areas: a bottom bar with status labels, a progress bar and
 * action buttons; a settings page on the left of a split container; and a download list with a
 * hidden log on the right. It stores the controls in form fields that the other methods read.
 * Changing an option calls UpdateDlEnables, which shows or hides the panels that depend on it, and
 * typing an address restarts a 700 ms timer so analysis starts only after input pauses.
 * PaintPreview draws the preview card from the prev* fields, while SetDlStatus and DlLog write
 * status text and log lines; several methods return early while their controls are still null.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Design;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Collections;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Reflection;
using System.Threading;
using System.Collections.Concurrent;
using System.Windows.Forms;
using System.Runtime.CompilerServices;
using Microsoft.Win32;

namespace CybeVo
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Creates each control of the view, assigns it to its field, wires the events and returns
        /// the root panel. Event handlers that call UpdateDlEnables are attached only at the end,
        /// once every control they read exists.
        /// </summary>
        Panel BuildDownloadView()
        {
            // The view starts hidden; the caller decides when to show it.
            dlView = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Bg, Visible = false };
            var bar = new Panel { Dock = DockStyle.Bottom, Height = 96, BackColor = Theme.Panel,
                Padding = new Padding(16, 12, 16, 12) };
            // table : statut ; barre ; détail | [Télécharger] [Annuler] — tout centré verticalement
            var hdr = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 3,
                BackColor = Theme.Panel };
            // Column 0 takes all spare width for the status, bar and detail; column 1 sizes itself
            // to the button group.
            hdr.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            hdr.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            for (int r = 0; r < 3; r++) hdr.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            lblDlStatus = new Label { AutoSize = true, ForeColor = Theme.Text,
                Text = "Collez un lien pour commencer.", Margin = new Padding(0, 0, 0, 4), UseMnemonic = false };
            dlBar = new GradientBar { Dock = DockStyle.Top, Height = 10, Margin = new Padding(0, 0, 0, 6) };
            lblDlSub = new Label { AutoSize = true, ForeColor = Theme.Muted, Text = "",
                Margin = new Padding(0), UseMnemonic = false };
            hdr.Controls.Add(lblDlStatus, 0, 0);
            hdr.Controls.Add(dlBar, 0, 1);
            hdr.Controls.Add(lblDlSub, 0, 2);
            var right = new FlowLayoutPanel {
                AutoSize = true, WrapContents = false, BackColor = Theme.Panel,
                Margin = new Padding(16, 4, 0, 0), Anchor = AnchorStyles.Right };
            btnDlGo = new FlatBtn(Lang.T("TÉLÉCHARGER"), Theme.Accent) { Glyph = Icons.Download, Font = new Font("Segoe UI Semibold", 11.5f),
                Padding = new Padding(26, 12, 26, 12) };
            btnDlCancel = new FlatBtn("Annuler", Theme.Panel2) { Glyph = Icons.Stop, Padding = new Padding(16, 12, 16, 12), Enabled = false };
            btnDlTools = new FlatBtn("Mettre à jour les outils", Theme.Panel2) { Glyph = Icons.Refresh, Padding = new Padding(16, 12, 16, 12) };
            tips.SetToolTip(btnDlGo, "Télécharger la vidéo (ou l'ajouter à la file si un téléchargement est en cours)");
            tips.SetToolTip(btnDlCancel, "Arrêter le téléchargement en cours");
            tips.SetToolTip(btnDlTools, "Mettre à jour yt-dlp et Deno (à faire si un site ne marche plus)");
            // The three buttons route to QueueDownload, CancelDownload and DlToolsAsync, so the
            // same actions can be reached from other controls, such as Enter in the address box.
            btnDlGo.Click += (s, e) => QueueDownload();
            btnDlCancel.Click += (s, e) => CancelDownload();
            btnDlTools.Click += (s, e) => DlToolsAsync();
            // The flow runs left to right, so adding Tools, Cancel, then Download leaves the main
            // button at the far right.
            right.Controls.Add(btnDlTools); right.Controls.Add(btnDlCancel); right.Controls.Add(btnDlGo);
            // Spanning all three rows lets the group sit beside the status, bar and detail
            // together instead of only the first row.
            hdr.Controls.Add(right, 1, 0); hdr.SetRowSpan(right, 3);
            bar.Controls.Add(hdr);

            // FixedPanel.Panel2 keeps the download list's width when the window is resized, so
            // extra width goes to the settings page.
            dlSplit = new SplitContainer { Dock = DockStyle.Fill, BackColor = Theme.Bg, SplitterWidth = 6,
                FixedPanel = FixedPanel.Panel2 };
            dlSplit.Panel1.BackColor = Theme.Panel;
            dlSplit.Panel2.BackColor = Theme.Bg;
            dlSplit.Panel2.Padding = new Padding(6, 12, 12, 12);
            // page is the container that Section, Full, Pills and the other helpers below add rows
            // to, in display order.
            var page = DlPage(dlSplit.Panel1);
            // Lien
            Section(page, "Adresse de la vidéo");
            var linkRow = new TableLayoutPanel { ColumnCount = 2, RowCount = 1, AutoSize = true,
                BackColor = Theme.Panel, Margin = new Padding(0, 2, 0, 2) };
            linkRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            linkRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            txtUrl = new TextBox { BackColor = Theme.Panel2, ForeColor = Theme.Text,
                BorderStyle = BorderStyle.FixedSingle, Font = new Font("Segoe UI", 12f),
                Anchor = AnchorStyles.Left | AnchorStyles.Right, Margin = new Padding(0, 4, 8, 0) };
            txtUrl.AccessibleName = "Adresse de la vidéo";
            var btnPaste = new FlatBtn("Coller", Theme.Accent2) { Glyph = Icons.Page, Padding = new Padding(16, 8, 16, 8),
                Margin = new Padding(0) };
            tips.SetToolTip(btnPaste, "Coller le lien copié (Ctrl+V)");
            btnPaste.Click += (s, e) =>
            {
                // Reading the clipboard can throw when another program holds it open; the error is
                // ignored and the current text is analysed instead.
                try { if (Clipboard.ContainsText()) { txtUrl.Text = Clipboard.GetText().Trim(); } }
                catch { }
                // Setting Text above raises TextChanged, which restarts anaDelay; stopping it here
                // prevents a second analysis 700 ms later after this immediate one.
                anaDelay.Stop(); StartAnalysis(txtUrl.Text.Trim());
            };
            linkRow.Controls.Add(txtUrl, 0, 0);
            linkRow.Controls.Add(btnPaste, 1, 0);
            Full(page, linkRow);
            lblUrlHint = Hint("YouTube, Facebook, TikTok, Instagram, Vimeo, SoundCloud et plus de 1000 sites. Collez le lien : l'aperçu apparaît tout seul.");
            Full(page, lblUrlHint);
            // Debounce timer: each keystroke restarts it, so StartAnalysis runs once, 700 ms after
            // the last change, not once per character.
            anaDelay = new System.Windows.Forms.Timer { Interval = 700 };
            // The timer is stopped before analysing so it fires only once per pause.
            anaDelay.Tick += (s, e) => { anaDelay.Stop(); StartAnalysis(txtUrl.Text.Trim()); };
            txtUrl.TextChanged += (s, e) => { anaDelay.Stop(); anaDelay.Start(); };
            txtUrl.KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Return)
                {
                    // Suppressing the key press keeps the single-line box from beeping on Enter.
                    e.SuppressKeyPress = true;
                    QueueDownload(); // Entrée dans le champ d'adresse = Télécharger
                }
            };
            // Carte d'aperçu
            prevCard = new Panel { Height = 132, BackColor = Theme.Panel, Visible = false,
                Margin = new Padding(0, 6, 0, 6) };
            // DoubleBuffered is a protected property of Control, so it is set through reflection
            // to stop the custom-painted card from flickering.
            prevCard.GetType().GetProperty("DoubleBuffered",
                BindingFlags.NonPublic | BindingFlags.Instance)
                .SetValue(prevCard, true, null);
            prevCard.Paint += PaintPreview;
            // The painted layout depends on the card size, because the image width comes from its
            // height and the text wraps to the remaining width, so every resize needs a full
            // repaint.
            prevCard.Resize += (s, e) => prevCard.Invalidate();
            Full(page, prevCard);
            // Type
            Section(page, "Format");
            // UpdateDlEnables compares the values, not the captions: "audio" here, and "flac" or
            // "wav" for the audio format group.
            pgType = Pills("type", tips, "Vidéo", "video", "Image et son", "Audio seulement", "audio", "Musique, podcast : seulement le son");
            Full(page, pgType.Panel);
            // Vidéo : format + qualité
            var vWrap = Stack();
            StackAdd(vWrap, SmallTitle(Lang.T("FORMAT VIDÉO")));
            pgVFmt = Pills("vfmt", tips,
                "MP4", "mp4", "Compatible partout (TV, téléphone, Windows)",
                "MKV", "mkv", "Garde la qualité d'origine sans conversion (idéal avec VLC)",
                "WebM", "webm", "Format ouvert du web (navigateurs, Android)");
            StackAdd(vWrap, pgVFmt.Panel);
            StackAdd(vWrap, SmallTitle(Lang.T("QUALITÉ")));
            // Values are frame heights matching the tooltips, with 0 meaning the best available.
            // These are ints, while the bitrate group below uses strings such as "320K" and "0".
            pgQual = Pills("qual", tips, "Meilleure", 0, "La meilleure qualité disponible",
                "8K", 4320, "7680 × 4320 : très gros fichiers, seulement si la vidéo existe en 8K",
                "4K", 2160, "3840 × 2160",
                "1440p", 1440, "2560 × 1440",
                "1080p", 1080, "1920 × 1080 (Full HD)",
                "720p", 720, "1280 × 720 (HD)",
                "480p", 480, "854 × 480 : petit fichier");
            StackAdd(vWrap, pgQual.Panel);
            // vPanel, aPanel and aQualPanel are kept as fields so UpdateDlEnables can swap the
            // video and audio settings, and hide the bitrate choice for lossless formats.
            vPanel = vWrap;
            Full(page, vWrap);
            // Audio : format + débit
            var aWrap = Stack();
            StackAdd(aWrap, SmallTitle(Lang.T("FORMAT AUDIO")));
            pgAFmt = Pills("afmt", tips,
                "MP3", "mp3", "Compatible partout",
                "M4A", "m4a", "Idéal pour iPhone / Apple",
                "OPUS", "opus", "Petit fichier, très bonne qualité",
                "FLAC", "flac", "Sans perte (gros fichier)",
                "WAV", "wav", "Non compressé (très gros fichier)");
            StackAdd(aWrap, pgAFmt.Panel);
            var aqWrap = Stack();
            StackAdd(aqWrap, SmallTitle(Lang.T("QUALITÉ AUDIO")));
            pgABr = Pills("abr", tips, "Meilleure", "0", "La meilleure qualité possible",
                "320 kbps", "320K", null, "256 kbps", "256K", null,
                "192 kbps", "192K", null, "128 kbps", "128K", null);
            StackAdd(aqWrap, pgABr.Panel);
            aQualPanel = aqWrap;
            StackAdd(aWrap, aqWrap);
            lblLossless = Hint("Format sans perte : la qualité est toujours la meilleure possible.");
            StackAdd(aWrap, lblLossless);
            aPanel = aWrap;
            Full(page, aWrap);

            // Its caption is rewritten by UpdateDlEnables to match the chosen type.
            chkDlList = Check("chkDlList", "Télécharger toute la playlist (dans un sous-dossier à son nom)", false);
            Full(page, chkDlList);
            // Options
            Section(page, "Options en plus");
            chkDlSubs = Check("chkDlSubs", "Sous-titres", false);
            Full(page, chkDlSubs);
            var subsWrap = Stack();
            pgSubLang = Pills("sublang", tips, "Dans ma langue", "mine", "Sous-titres dans la langue de l'interface, s'ils existent pour cette vidéo",
                "Toutes les langues", "all", "Tous les sous-titres écrits par l'auteur de la vidéo");
            StackAdd(subsWrap, pgSubLang.Panel);
            pgSubMode = Pills("submode", tips, "Dans la vidéo", "embed", "À activer dans le lecteur (VLC, Films et TV...)",
                "Fichier .srt à côté", "srt", "Un fichier de sous-titres séparé, à côté de la vidéo");
            StackAdd(subsWrap, pgSubMode.Panel);
            subsPanel = subsWrap;
            Full(page, subsWrap);
            chkDlCut = Check("chkDlCut", "Ne garder qu'un extrait", false);
            Full(page, chkDlCut);
            var cutRow = new TableLayoutPanel { ColumnCount = 4, RowCount = 1, AutoSize = true,
                BackColor = Theme.Panel, Margin = new Padding(0, 0, 0, 4) };
            for (int c = 0; c < 4; c++)
                cutRow.ColumnStyles.Add(new ColumnStyle(c % 2 == 0 ? SizeType.AutoSize : SizeType.Percent, 50));
            txtCutFrom = Txt("txtCutFrom", "");
            txtCutTo = Txt("txtCutTo", "");
            // Chained assignment sets the same anchor on both boxes so they stretch with their
            // columns.
            txtCutFrom.Anchor = txtCutTo.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            cutRow.Controls.Add(new Label { Text = "Début", AutoSize = true, ForeColor = Theme.Muted,
                Anchor = AnchorStyles.Left, Margin = new Padding(2, 6, 6, 0) }, 0, 0);
            cutRow.Controls.Add(txtCutFrom, 1, 0);
            cutRow.Controls.Add(new Label { Text = "Fin", AutoSize = true, ForeColor = Theme.Muted,
                Anchor = AnchorStyles.Left, Margin = new Padding(12, 6, 6, 0) }, 2, 0);
            cutRow.Controls.Add(txtCutTo, 3, 0);
            var cutWrap = Stack();
            StackAdd(cutWrap, cutRow);
            StackAdd(cutWrap, Hint("Exemples : 1:30 ou 1:02:15. Fin vide = jusqu'à la fin. Les sous-titres ne sont pas ajoutés à un extrait (leurs horaires seraient décalés)."));
            cutPanel = cutWrap;
            Full(page, cutWrap);
            chkDlSponsor = Check("chkDlSponsor",
                "Retirer les passages sponsorisés (YouTube, SponsorBlock)", false);
            tips.SetToolTip(chkDlSponsor, "Pubs dites par le vidéaste, autopromotion et rappels « abonnez-vous », repérés par la communauté SponsorBlock");
            Full(page, chkDlSponsor);
            // Suites possibles du téléchargement
            Section(page, "Ensuite");
            chkDlConvert = Check("chkDlConvert", "Ajouter le fichier téléchargé à l'onglet Convertir", false);
            Full(page, chkDlConvert);
            chkDlAutoConv = Check("chkDlAutoConv", "…et le convertir aussitôt avec les réglages de l'onglet Convertir", false);
            Full(page, chkDlAutoConv);
            // Dossier de destination
            Section(page, "Enregistrer dans");
            var dirRow = new TableLayoutPanel { ColumnCount = 3, AutoSize = true, BackColor = Theme.Panel,
                Margin = new Padding(0) };
            dirRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            dirRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            dirRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            // Starts at DefaultDlDir; the folder buttons below read this box's current text.
            txtDlDir = Txt("txtDlDir", DefaultDlDir());
            txtDlDir.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            var btnDlBrowse = new FlatBtn("Changer…", Theme.Panel2) { Glyph = Icons.Folder,
                Margin = new Padding(6, 0, 0, 0) };
            var btnDlOpen = new FlatBtn("Ouvrir", Theme.Panel2) { Margin = new Padding(6, 0, 0, 0) };
            tips.SetToolTip(btnDlOpen, "Ouvrir le dossier des téléchargements");
            btnDlBrowse.Click += (s, e) =>
            {
                // The dialog opens on the current folder, and the box changes only when the user
                // confirms with OK.
                using (FolderBrowserDialog fd = new FolderBrowserDialog { SelectedPath = txtDlDir.Text })
                { if (fd.ShowDialog(this) == DialogResult.OK) txtDlDir.Text = fd.SelectedPath; }
            };
            btnDlOpen.Click += (s, e) =>
            {
                // The folder is created first so Explorer can open it even before anything has
                // been downloaded. Any failure, such as an invalid path typed in the box, is shown
                // in red in the status line instead of being thrown.
                try { Directory.CreateDirectory(txtDlDir.Text); Process.Start("explorer.exe", Q(txtDlDir.Text)); }
                catch (Exception ex) { SetDlStatus("✖ " + ex.Message, "", Theme.Err); }
            };
            dirRow.Controls.Add(txtDlDir, 0, 0);
            dirRow.Controls.Add(btnDlBrowse, 1, 0);
            dirRow.Controls.Add(btnDlOpen, 2, 0);
            Full(page, dirRow);
            Full(page, Hint("Téléchargez seulement des vidéos que vous avez le droit de garder. Les sites protégés contre la copie (Netflix, Prime Video, Disney+…) ne sont pas pris en charge."));
            // Historique et journal
            var right2 = dlSplit.Panel2;
            var listHdr = new Panel { Dock = DockStyle.Top, Height = 30, BackColor = Theme.Bg };
            var lblHist = new Label { Text = Lang.T("TÉLÉCHARGEMENTS"), AutoSize = true, ForeColor = Theme.Muted,
                Font = new Font("Segoe UI Semibold", 8.5f), Location = new Point(2, 8) };
            btnDlLog = new FlatBtn("", Theme.Panel2) { Glyph = Icons.Page, Padding = new Padding(8, 4, 8, 4),
                Dock = DockStyle.Right };
            btnDlLog.AccessibleName = "Journal";
            tips.SetToolTip(btnDlLog, "Afficher ou masquer le journal technique");
            listHdr.Controls.Add(lblHist);
            listHdr.Controls.Add(btnDlLog);
            dlList = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown,
                WrapContents = false, AutoScroll = true, BackColor = Theme.Bg,
                Padding = new Padding(0, 4, 0, 0) };
            // Cards in a top-down, non-wrapping flow do not stretch by themselves, so FitCards
            // sets their widths whenever the list resizes.
            dlList.Resize += (s, e) => FitCards();
            // The placeholder sits in dlList.Controls like a card, so FitCards widens it too; its
            // Name lets it be found among the cards.
            var emptyLbl = new Label { Name = "dlEmpty", Text = Lang.T("Vos téléchargements apparaîtront ici.\nClic droit sur une ligne : ouvrir, convertir, retirer…"),
                ForeColor = Theme.Muted, AutoSize = false, Height = 60, TextAlign = ContentAlignment.MiddleCenter, UseMnemonic = false };
            dlList.Controls.Add(emptyLbl);
            // The technical log stays hidden until btnDlLog toggles it, and DlLog keeps writing to
            // it either way.
            dlLog = new RichTextBox { Dock = DockStyle.Bottom, Height = 170, ReadOnly = true,
                BackColor = Color.FromArgb(16, 16, 26), ForeColor = Theme.Muted,
                BorderStyle = BorderStyle.None, Font = new Font("Consolas", 8.5f),
                DetectUrls = false, Visible = false };
            btnDlLog.Click += (s, e) => { dlLog.Visible = !dlLog.Visible; };
            // The Fill list is added first so the Bottom log and Top header dock before it, and
            // the list takes only the space left between them.
            right2.Controls.Add(dlList); right2.Controls.Add(dlLog); right2.Controls.Add(listHdr);

            // Same docking rule: the Bottom bar is added last so it is laid out first and the
            // split fills the space above it.
            dlView.Controls.Add(dlSplit);
            dlView.Controls.Add(bar);
            // Captured by the handler below so the splitter is placed only once, leaving later
            // user drags alone.
            bool splitSet = false;
            dlSplit.SizeChanged += (s, e) =>
            {
                // Widths under 700 are skipped as not yet laid out. For a width of 1000, the
                // distance is max(420, 560) = 560; for 800 it is max(420, 360) = 420, so settings
                // never get less than 420 px.
                if (splitSet || dlSplit.Width < 700) return;
                splitSet = true;
                dlSplit.SplitterDistance = Math.Max(420, dlSplit.Width - 440);
            };
            pgType.Changed += (s, e) => UpdateDlEnables();
            pgAFmt.Changed += (s, e) => { UpdateDlEnables(); UpdateAudioSizes(); };
            chkDlSubs.CheckedChanged += (s, e) => UpdateDlEnables();
            chkDlCut.CheckedChanged += (s, e) => { UpdateDlEnables(); if (chkDlCut.Checked) txtCutFrom.Focus(); };
            chkDlList.CheckedChanged += (s, e) =>
            {
                // The note changes only when the preview shows a playlist; the card is invalidated
                // because the note is painted, not held in a label.
                if (prevIsList) { prevNote = Lang.T(chkDlList.Checked ? "Toute la playlist sera téléchargée." : "Activez « Télécharger toute la playlist » plus bas pour tout télécharger."); prevCard.Invalidate(); }
            };
            chkDlConvert.CheckedChanged += (s, e) => UpdateDlEnables();
            // One initial call makes the visible panels match the starting values of the pills and
            // checkboxes.
            UpdateDlEnables();
            ResumeDeferred();
            return dlView;
        }

        // ==================== DOWNLOAD ====================
        void UpdateDlEnables()
        {
            // chkDlAutoConv is assigned after every other control this method touches, so once it
            // is set, all of them exist.
            if (pgType == null || chkDlAutoConv == null) return;
            bool audio = (string)pgType.Value == "audio";
            vPanel.Visible = !audio;
            aPanel.Visible = audio;
            string af = (string)pgAFmt.Value;
            // Lossless formats have no bitrate to choose, so the bitrate pills give way to a hint.
            bool lossless = (af == "flac" || af == "wav");
            aQualPanel.Visible = !lossless;
            lblLossless.Visible = lossless;
            chkDlList.Text = Lang.T(audio ? "Télécharger toute la playlist (dossiers Artiste \\ Album)"
                : "Télécharger toute la playlist (dans un sous-dossier à son nom)");
            chkDlSubs.Visible = !audio;
            // Subtitle options show only for video and only while the subtitles box is ticked.
            subsPanel.Visible = !audio && chkDlSubs.Checked;
            // Subtitles are disabled while a cut is on, as the cut hint explains; this disables
            // the box but leaves its checked state as it is.
            chkDlSubs.Enabled = !chkDlCut.Checked;
            cutPanel.Visible = chkDlCut.Checked;
            // Automatic conversion only makes sense once the file is added to the Convert tab.
            chkDlAutoConv.Enabled = chkDlConvert.Checked;
        }

        /// <summary>
        /// Stretches each child of dlList to the list's inner width minus its own horizontal margin
        /// and 2 px. For example, a client width of 400 and margins of 3+3 give 392.
        /// </summary>
        void FitCards()
        {
            if (dlList == null) return;
            foreach (Control c in dlList.Controls)
            {
                int w = dlList.ClientSize.Width - c.Margin.Horizontal - 2;
                // Width is assigned only when it differs, which avoids triggering a relayout for
                // cards already at the right size.
                if (c.Width != w) c.Width = w;
            }
        }

        /// <summary>
        /// Sets the main status text and colour and the grey detail line; a null detail shows as
        /// empty text.
        /// </summary>
        void SetDlStatus(string main, string sub, Color c)
        {
            if (lblDlStatus == null) return;
            lblDlStatus.Text = main;
            lblDlStatus.ForeColor = c;
            lblDlSub.Text = sub ?? "";
        }

        /// <summary>
        /// Appends one coloured line to the technical log. Callers pick the colour, for example an
        /// error colour.
        /// </summary>
        void DlLog(string msg, Color c)
        {
            if (dlLog == null) return;
            // The log is capped at about 100000 characters by cutting the oldest text. At 100500
            // characters the first 100000 are removed and the last 500 stay before the new line is
            // added.
            if (dlLog.TextLength > 100000) { dlLog.Select(0, 100000); dlLog.SelectedText = ""; }
            // The caret is moved to the end and the colour set before appending, so the new text
            // takes this colour instead of the previous one.
            dlLog.SelectionStart = dlLog.TextLength;
            dlLog.SelectionColor = c;
            dlLog.AppendText(msg + "\n");
            // Scrolling happens only when the log is shown; the text is still appended while it is
            // hidden.
            if (dlLog.Visible) dlLog.ScrollToCaret();
        }

        /// <summary>
        /// Draws the preview card by hand from prevImg, prevBusy, prevBadge, prevLive, prevTitle,
        /// prevChannel, prevMeta and prevNote. Whoever changes these fields must invalidate
        /// prevCard, as the playlist checkbox handler does.
        /// </summary>
        void PaintPreview(object sender, PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            // One pixel is taken off the width and height so the rounded edge stays inside the
            // control.
            Rectangle b = new Rectangle(0, 0, prevCard.Width - 1, prevCard.Height - 1);
            using (GraphicsPath p = Round(b, Scale(12)))
            using (SolidBrush bg = new SolidBrush(Theme.Panel2)) g.FillPath(bg, p);
            // The image box is the card height minus top and bottom margins, at a 16:9 ratio. If
            // Scale(20) is 20 on a 132 px card, the box is 112 high and 112*16/9 = 199 wide.
            int imgH = prevCard.Height - Scale(20), imgW = imgH * 16 / 9;
            Rectangle ar = new Rectangle(Scale(10), Scale(10), imgW, imgH);
            using (GraphicsPath pi = Round(ar, Scale(8)))
            {
                if (prevImg != null)
                {
                    g.SetClip(pi);
                    // Cover scaling: the larger ratio fills the whole box and the clip crops the
                    // overflow. A 400×300 image in 199×112 gives ratios 0.4975 and 0.373, so it is
                    // drawn 199×149, shifted up by (112-149)/2 = -18 to stay centred.
                    double sc = Math.Max((double)ar.Width / prevImg.Width, (double)ar.Height / prevImg.Height);
                    int iw = (int)(prevImg.Width * sc), ih = (int)(prevImg.Height * sc);
                    g.DrawImage(prevImg, ar.X + (ar.Width - iw) / 2, ar.Y + (ar.Height - ih) / 2, iw, ih);
                    g.ResetClip();
                }
                else
                {
                    using (SolidBrush bg = new SolidBrush(Theme.Bg)) g.FillPath(bg, pi);
                    // With no image, a placeholder glyph shows instead: the sync icon while
                    // prevBusy is set, the video icon otherwise.
                    TextRenderer.DrawText(g, prevBusy ? Icons.Sync : Icons.Video, Icons.Get(18f), ar, Theme.Muted,
                        TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                }
            }
            // The badge sits at the bottom right of the image, red when prevLive is set and
            // translucent black otherwise.
            if (prevBadge != "")
            {
                using (Font f = new Font("Segoe UI Semibold", 8f))
                {
                    Size sz = TextRenderer.MeasureText(prevBadge, f);
                    Rectangle br = new Rectangle(ar.Right - sz.Width - Scale(14), ar.Bottom - sz.Height - Scale(8),
                        sz.Width + Scale(8), sz.Height + Scale(2));
                    using (GraphicsPath pb = Round(br, Scale(4)))
                    using (SolidBrush bb = new SolidBrush(prevLive ? Color.FromArgb(225, 29, 72) : Color.FromArgb(200, 0, 0, 0)))
                        g.FillPath(bb, pb);
                    TextRenderer.DrawText(g, prevBadge, f, br, Color.White,
                        TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                }
            }
            // The text column starts to the right of the image, and maxW is the width left before
            // the right margin.
            int tx = ar.Right + Scale(14), maxW = prevCard.Width - tx - Scale(12), y = Scale(10);
            using (Font f = new Font("Segoe UI Semibold", 11.5f))
            {
                // The title wraps with an ellipsis and is capped at Scale(44) high, and y moves
                // down by the height actually used.
                int h = Math.Min(TextRenderer.MeasureText(prevTitle, f, new Size(maxW, 0),
                    TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak).Height, Scale(44));
                TextRenderer.DrawText(g, prevTitle, f, new Rectangle(tx, y, maxW, h), Theme.Text,
                    TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak);
                y += h + Scale(2);
            }
            using (Font f2 = new Font("Segoe UI", 9f))
            {
                // The channel line takes space only when there is a channel, so the lines below
                // move up when it is empty.
                if (prevChannel != "")
                {
                    TextRenderer.DrawText(g, prevChannel, f2, new Rectangle(tx, y, maxW, Scale(18)),
                        Color.FromArgb(200, 180, 255), TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
                    y += Scale(19);
                }
                TextFormatFlags fl = TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak;
                TextRenderer.DrawText(g, prevMeta, f2, new Rectangle(tx, y, maxW, Scale(34)),
                    Theme.Muted, fl);
                // The meta block is measured with the same flags and the same 34 px cap as when
                // drawn, so the note starts right under it and fills the rest of the card down to
                // a 6 px margin.
                y += Math.Min(TextRenderer.MeasureText(prevMeta, f2, new Size(maxW, 0), fl).Height, Scale(34)) + Scale(2);
                TextRenderer.DrawText(g, prevNote, f2, new Rectangle(tx, y, maxW, prevCard.Height - y - Scale(6)),
                    Theme.Muted, fl);
            }
        }

        /// <summary>
        /// Calls SetSub(null, true) on every pill of the quality and bitrate groups, puts the
        /// lossless hint back to its default text, and zeroes prevDur and prevAudioSize.
        /// </summary>
        void ResetQualityPills()
        {
            foreach (Pill p in pgQual.Items) p.SetSub(null, true);
            foreach (Pill p in pgABr.Items) p.SetSub(null, true);
            lblLossless.Text = Lang.T("Format sans perte : la qualité est toujours la meilleure possible.");
            prevDur = 0; prevAudioSize = 0;
        }
    }
}
