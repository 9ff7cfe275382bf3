/*
 * Builds the main window's whole control tree in code: a painted header with logo, title, version
 * badge and header buttons, a footer with two progress bars and the run buttons, and a split main
 * area holding the owner-drawn file list, drop zone and journal on the left and tabbed settings
 * pages with a summary card on the right. Clicks are routed to handlers on the form, such as
 * StartConversion, TogglePause, CancelAll and ShowPage. ShowPage, FitTabs, FitColumns,
 * SetDragActive and UpdateJournalBtn all use fields that BuildUi assigns (lv, tabBtns, splitMain,
 * lvHost, dropZone, btnJournal), so BuildUi has to run before any of them.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace CybeVo
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Creates and wires every control, then adds the top-level blocks to the form. Docked
        /// controls are laid out in reverse order of addition, so the control added last takes its
        /// edge first.
        /// </summary>
        private void BuildUi()
        {
            // ======================= En-tête =======================
            Panel header = new Panel { Dock = DockStyle.Top, Height = 78, BackColor = Theme.Panel };
            // The paint code uses header.Width for the bottom gradient line, so the whole header
            // is repainted when its size changes.
            header.Resize += (s, e) => header.Invalidate();
            // The 3-pixel bottom padding keeps the docked button panel off the strip where the
            // gradient line is painted.
            header.Padding = new Padding(0, 0, 0, 3);
            header.Paint += (s, e) =>
            {
                Graphics gr = e.Graphics;
                gr.InterpolationMode = InterpolationMode.HighQualityBicubic;
                gr.SmoothingMode = SmoothingMode.AntiAlias;
                // With the header at 78 px the logo is a 56 px square drawn at (16, 11), leaving
                // 11 px above and below it.
                int logoSize = header.Height - 22;
                if (logo != null) gr.DrawImage(logo, 16, 11, logoSize, logoSize);
                using (Font fTitle = new Font("Segoe UI Semibold", 18f))
                using (Font fSub = new Font("Segoe UI", 9.5f))
                {
                    float titleH = fTitle.GetHeight(gr);
                    float subH = fSub.GetHeight(gr);
                    // Centres the title and subtitle together in the height above the 3-px line.
                    // For example, if titleH is 32 and subH is 17, top is (78 - 3 - 32 - 17) / 2 =
                    // 13.
                    float top = (header.Height - 3 - titleH - subH) / 2f;
                    // The brush rectangle starts at the title's x position and spans 300 px, with
                    // angle 0, so the title fades horizontally from white to pink.
                    using (LinearGradientBrush titleBrush = new LinearGradientBrush(new RectangleF(logoSize + 28, top, 300f, titleH), Color.White, Color.FromArgb(255, 200, 225), 0f))
                        gr.DrawString("VidéoStudio Flux", fTitle, titleBrush, logoSize + 26, top);
                    // The measured title width places the version badge just to the right of the
                    // title text.
                    float titleW = gr.MeasureString("VidéoStudio Flux", fTitle).Width;

                    // Pastille de version
                    using (Font fBadge = new Font("Segoe UI Semibold", 8f))
                    {
                        string ver = "v" + CurrentVersion.ToString(2);
                        Size verSize = TextRenderer.MeasureText(ver, fBadge);
                        // x leaves a Scale(4) gap after the title, y centres the badge on the
                        // title line, and the width and height pad the measured text by Scale(10)
                        // and Scale(2).
                        Rectangle badge = new Rectangle(
                            (int)(logoSize + 26 + titleW + Scale(4)),
                            (int)(top + (titleH - verSize.Height - Scale(4)) / 2f + Scale(2)),
                            verSize.Width + Scale(10),
                            verSize.Height + Scale(2));
                        // The corner radius is half the badge height, and the fill uses the same
                        // Accent2-to-Accent gradient as the bottom line.
                        using (GraphicsPath path = Round(badge, badge.Height / 2))
                        using (LinearGradientBrush badgeBrush = new LinearGradientBrush(badge, Theme.Accent2, Theme.Accent, 0f))
                            gr.FillPath(badgeBrush, path);
                        // NoPadding keeps the short version text centred in the small badge
                        // rectangle and stops it drifting sideways.
                        TextRenderer.DrawText(gr, ver, fBadge, badge, Color.White, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                    }

                    // The subtitle starts at top + titleH, directly under the title, and is 4 px
                    // further right than the title.
                    TextRenderer.DrawText(gr, Lang.T("Téléchargez et convertissez — YouTube et +1000 sites, 20 formats, accélération GPU"), fSub, new Point(logoSize + 30, (int)(top + titleH)), Theme.Muted, TextFormatFlags.NoPrefix);
                }
                // The bottom line is painted inside the 3-pixel padding reserved above, so no
                // child control covers it.
                using (LinearGradientBrush lineBrush = new LinearGradientBrush(new Rectangle(0, 0, header.Width, 3), Theme.Accent2, Theme.Accent, 0f))
                    gr.FillRectangle(lineBrush, 0, header.Height - 3, header.Width, 3);
            };

            // With RightToLeft flow, the first control added sits at the far right. The 20-px top
            // padding lowers the buttons toward the middle of the 78-px header.
            FlowLayoutPanel headerButtons = new FlowLayoutPanel { Dock = DockStyle.Right, AutoSize = true, FlowDirection = FlowDirection.RightToLeft, WrapContents = false, Padding = new Padding(0, 20, 14, 0), BackColor = Theme.Panel };
            FlatBtn btnAbout = new FlatBtn("À propos", Theme.Panel2) { Glyph = Icons.Info };
            tips.SetToolTip(btnAbout, "Version, moteur FFmpeg et informations");
            btnAbout.Click += (s, e) => ShowAbout();
            btnDownload = new FlatBtn("⬇ " + Lang.T("Télécharger FFmpeg"), Theme.Accent);
            // The FFmpeg download button starts hidden, and nothing in this method shows it.
            btnDownload.Visible = false;
            btnDownload.Click += (s, e) => DownloadFfmpeg(0);
            // lblFfmpeg gets no text here, so it takes no visible space until text is assigned.
            lblFfmpeg = new Label { AutoSize = true, ForeColor = Theme.Muted, Margin = new Padding(8, 9, 8, 0) };
            btnUpdate = new FlatBtn("⟳ " + Lang.T("Mise à jour"), Theme.Panel2);
            btnUpdate.Click += (s, e) => CheckUpdates();
            tips.SetToolTip(btnUpdate, "Vérifier et installer la dernière version de VidéoStudio Flux");
            // The language button shows the current language code in upper case as its caption.
            btnLang = new FlatBtn(Lang.Current.ToUpperInvariant(), Theme.Panel2) { Glyph = Icons.Globe };
            btnLang.AccessibleName = "Langue";
            btnLang.Click += (s, e) => ShowLangMenu(btnLang);
            tips.SetToolTip(btnLang, "Langue de l'interface");
            // Because the flow is RightToLeft, this order puts About at the far right, then the
            // language, update and download buttons, with lblFfmpeg leftmost.
            headerButtons.Controls.Add(btnAbout);
            headerButtons.Controls.Add(btnLang);
            headerButtons.Controls.Add(btnUpdate);
            headerButtons.Controls.Add(btnDownload);
            headerButtons.Controls.Add(lblFfmpeg);
            header.Controls.Add(headerButtons);

            // ======================= Pied : progression + actions =======================
            footer = new Panel { Dock = DockStyle.Bottom, Height = 104, BackColor = Theme.Panel, Padding = new Padding(16, 10, 16, 10) };
            // Column 0 takes all the free width for the labels and bars, and column 1 sizes itself
            // to the action buttons. Four auto-size rows hold the file label and bar, then the
            // status label and total bar.
            TableLayoutPanel progressGrid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 4, BackColor = Theme.Panel };
            progressGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            progressGrid.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            for (int row = 0; row < 4; row++)
                progressGrid.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            lblFile = new Label { AutoSize = true, ForeColor = Theme.Text, Text = "Prêt.", Margin = new Padding(0, 0, 0, 3) };
            barFile = new GradientBar { Dock = DockStyle.Top, Height = 10, Margin = new Padding(0, 0, 0, 6) };
            lblStatus = new Label { AutoSize = true, ForeColor = Theme.Muted, Text = "Glissez-déposez des fichiers dans la liste pour commencer.", Margin = new Padding(0, 0, 0, 3) };
            barTotal = new GradientBar { Dock = DockStyle.Top, Height = 10, Margin = new Padding(0) };
            progressGrid.Controls.Add(lblFile, 0, 0);
            progressGrid.Controls.Add(barFile, 0, 1);
            progressGrid.Controls.Add(lblStatus, 0, 2);
            progressGrid.Controls.Add(barTotal, 0, 3);

            // Anchored right in column 1, and later set to span all four rows, so the buttons stay
            // at the right edge beside both progress bars.
            FlowLayoutPanel actions = new FlowLayoutPanel { AutoSize = true, WrapContents = false, BackColor = Theme.Panel, Margin = new Padding(16, 6, 0, 0), Anchor = AnchorStyles.Right };
            btnStart = new FlatBtn("▶  " + Lang.T("CONVERTIR"), Theme.Accent) { Font = new Font("Segoe UI Semibold", 11.5f), Padding = new Padding(28, 12, 28, 12) };
            // Pause and Cancel start disabled, and nothing here enables them.
            btnPause = new FlatBtn("❚❚ " + Lang.T("Pause"), Theme.Panel2) { Padding = new Padding(16, 12, 16, 12), Enabled = false };
            btnCancel = new FlatBtn("■ " + Lang.T("Annuler"), Theme.Panel2) { Padding = new Padding(16, 12, 16, 12), Enabled = false };
            tips.SetToolTip(btnStart, "Lancer la conversion de tous les fichiers en attente");
            tips.SetToolTip(btnPause, "Mettre en pause / reprendre toutes les conversions");
            tips.SetToolTip(btnCancel, "Arrêter toutes les conversions en cours");
            btnStart.Click += (s, e) => StartConversion();
            btnPause.Click += (s, e) => TogglePause();
            btnCancel.Click += (s, e) => CancelAll();
            // This flow runs left to right, so Pause, Cancel and then the larger Start button end
            // up rightmost.
            actions.Controls.Add(btnPause);
            actions.Controls.Add(btnCancel);
            actions.Controls.Add(btnStart);
            progressGrid.Controls.Add(actions, 1, 0);
            progressGrid.SetRowSpan(actions, 4);
            footer.Controls.Add(progressGrid);

            // ======================= Zone principale =======================
            splitMain = new SplitContainer { Dock = DockStyle.Fill, BackColor = Theme.Bg, SplitterWidth = 6, FixedPanel = FixedPanel.Panel2 };
            splitMain.Panel1.BackColor = Theme.Bg;
            splitMain.Panel2.BackColor = Theme.Panel;
            splitMain.Panel1.Padding = new Padding(12, 12, 0, 12);
            splitLeft = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal, BackColor = Theme.Bg, SplitterWidth = 6 };
            splitLeft.Panel1.BackColor = Theme.Bg;
            splitLeft.Panel2.BackColor = Theme.Bg;

            // Barre d'outils de la liste
            FlowLayoutPanel toolbar = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, BackColor = Theme.Bg, Padding = new Padding(0, 0, 0, 6), WrapContents = true };
            FlatBtn btnAddFiles = new FlatBtn("＋ " + Lang.T("Ajouter des fichiers"), Theme.Accent2);
            FlatBtn btnAddFolder = new FlatBtn("📁 " + Lang.T("Ajouter un dossier"), Theme.Panel2);
            FlatBtn btnRemove = new FlatBtn("Retirer", Theme.Panel2) { Glyph = Icons.Remove };
            FlatBtn btnClear = new FlatBtn("Vider la liste", Theme.Panel2) { Glyph = Icons.Trash };
            FlatBtn btnReset = new FlatBtn("", Theme.Panel2) { Glyph = Icons.Reset, Padding = new Padding(10, 6, 10, 6) };
            FlatBtn btnCommand = new FlatBtn("", Theme.Panel2) { Glyph = Icons.Code, Padding = new Padding(10, 6, 10, 6) };
            btnJournal = new FlatBtn("", Theme.Panel2) { Glyph = Icons.Page, Padding = new Padding(10, 6, 10, 6) };
            btnReset.AccessibleName = "Réinitialiser statuts";
            btnCommand.AccessibleName = "Voir la commande";
            btnJournal.AccessibleName = "Journal";
            btnJournal.Click += (s, e) =>
            {
                // Shows or hides the journal pane, then recolours the button so its tint matches
                // the new state.
                splitLeft.Panel2Collapsed = !splitLeft.Panel2Collapsed;
                UpdateJournalBtn();
            };
            tips.SetToolTip(btnAddFiles, "Ajouter des vidéos ou des fichiers audio (Ctrl+O)");
            tips.SetToolTip(btnAddFolder, "Ajouter tous les fichiers d'un dossier et de ses sous-dossiers");
            tips.SetToolTip(btnRemove, "Retirer les fichiers sélectionnés (Suppr)");
            tips.SetToolTip(btnClear, "Retirer tous les fichiers de la liste");
            tips.SetToolTip(btnReset, "Remettre tous les fichiers en attente pour les reconvertir");
            tips.SetToolTip(btnCommand, "Afficher la commande FFmpeg utilisée pour le fichier sélectionné");
            tips.SetToolTip(btnJournal, "Afficher ou masquer le journal");
            lblCount = new Label { AutoSize = true, ForeColor = Theme.Muted, Margin = new Padding(10, 9, 0, 0) };
            btnAddFiles.Click += (s, e) => AddFilesDialog();
            btnAddFolder.Click += (s, e) => AddFolderDialog();
            btnRemove.Click += (s, e) => RemoveSelected();
            btnClear.Click += (s, e) =>
            {
                // Clearing is ignored during a run. The job list and the ListView rows are cleared
                // together so they stay in step, then the count label is refreshed.
                if (running) return;
                jobs.Clear();
                lv.Items.Clear();
                UpdateCount();
            };
            btnReset.Click += (s, e) =>
            {
                // Ignored during a run. Otherwise every job returns to "En attente" with zero
                // progress and no note, and each row is redrawn from the job.
                if (running) return;
                foreach (Job job in jobs)
                {
                    job.Status = "En attente";
                    job.Progress = 0d;
                    job.Note = null;
                    RefreshItem(job);
                }
            };
            btnCommand.Click += (s, e) => ShowCommand();
            // The toolbar shows controls in this order, with the count label after the buttons.
            foreach (Control ctl in new Control[] { btnAddFiles, btnAddFolder, btnRemove, btnClear, btnReset, btnCommand, btnJournal, lblCount })
                toolbar.Controls.Add(ctl);

            // Liste des fichiers (dessinée à la main)
            lv = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, OwnerDraw = true, BackColor = Theme.Panel, ForeColor = Theme.Text, BorderStyle = BorderStyle.None, HideSelection = false, AllowDrop = true };
            // DoubleBuffered is a protected property, so it is set through reflection to reduce
            // flicker when the owner-drawn rows repaint on hover and progress.
            typeof(ListView).GetProperty("DoubleBuffered", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(lv, true, null);
            fName = new Font("Segoe UI Semibold", 10f);
            fDetail = new Font("Segoe UI", 8.75f);
            fSmall = new Font("Segoe UI", 8f);
            // These column widths are only starting values; FitColumns recomputes column 0 from
            // the list's width.
            lv.Columns.Add(Lang.T("Fichier"), Scale(420));
            lv.Columns.Add(Lang.T("Statut"), Scale(118));
            lv.Columns.Add(Lang.T("Progression"), Scale(150));
            // Hauteur de ligne imposée par une image de 1 px de large
            lv.SmallImageList = new ImageList { ImageSize = new Size(1, Scale(64)) };
            lv.DrawColumnHeader += DrawHeader;
            // With OwnerDraw on, this empty handler leaves item-level painting blank, so all row
            // content comes from DrawSubItem.
            lv.DrawItem += (s, e) => { };
            lv.DrawSubItem += DrawSubItem;
            lv.DragEnter += OnDragEnter;
            lv.DragDrop += OnDragDrop;
            lv.DragLeave += (s, e) => SetDragActive(false);
            lv.DoubleClick += (s, e) => OpenSelected(false);
            lv.ContextMenuStrip = BuildContextMenu();
            // Resizing recomputes the first column's width and repaints, because the drawn rows
            // depend on the column widths.
            lv.Resize += (s, e) =>
            {
                FitColumns();
                lv.Invalidate();
            };
            lv.ColumnWidthChanging += (s, e) =>
            {
                // Users cannot drag the first column. The change is cancelled and the current
                // width is kept, because FitColumns owns that width.
                if (e.ColumnIndex == 0)
                {
                    e.Cancel = true;
                    e.NewWidth = lv.Columns[0].Width;
                }
            };
            // Tracks the row under the mouse in hotIndex and repaints only the old and new hot
            // rows when it changes. The old index is range-checked because rows may have been
            // removed since it was stored.
            lv.MouseMove += (s, e) =>
            {
                ListViewItem item = lv.GetItemAt(e.X, e.Y);
                int index = item != null ? item.Index : -1;
                if (index == hotIndex) return;
                int previous = hotIndex;
                hotIndex = index;
                if (previous >= 0 && previous < lv.Items.Count) lv.Invalidate(lv.Items[previous].Bounds);
                if (index >= 0) lv.Invalidate(item.Bounds);
            };
            lv.MouseLeave += (s, e) =>
            {
                // Leaving the list repaints the highlighted row, if it still exists, and sets
                // hotIndex to -1 so no row stays highlighted.
                if (hotIndex >= 0 && hotIndex < lv.Items.Count) lv.Invalidate(lv.Items[hotIndex].Bounds);
                hotIndex = -1;
            };

            // The drop zone shares the list's drag handlers, so a drop works the same on either
            // one, and a click on it opens the add-files dialog.
            dropZone = new DropZone { Dock = DockStyle.Fill, Name = "emptyHint" };
            dropZone.DragEnter += OnDragEnter;
            dropZone.DragDrop += OnDragDrop;
            dropZone.DragLeave += (s, e) => SetDragActive(false);
            dropZone.Click += (s, e) => AddFilesDialog();
            // The 2-px padding lets lvHost's background show as a thin frame around the list,
            // which SetDragActive turns to the accent colour.
            lvHost = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Panel, Padding = new Padding(2) };
            lvHost.Controls.Add(lv);
            lvHost.Controls.Add(dropZone);
            // BringToFront puts the drop zone above the list, so when both are visible it covers
            // the list.
            dropZone.BringToFront();
            // The filling host is added before the top toolbar, so the toolbar docks first and the
            // list fills what remains below it.
            splitLeft.Panel1.Controls.Add(lvHost);
            splitLeft.Panel1.Controls.Add(toolbar);

            // Journal
            Label journalTitle = new Label { Text = "JOURNAL", Dock = DockStyle.Top, ForeColor = Theme.Muted, Height = 24, Padding = new Padding(2, 6, 0, 0), Font = new Font("Segoe UI Semibold", 8f) };
            // Read-only and with URL detection off, so log text is shown exactly as written and
            // cannot be edited.
            log = new RichTextBox { Dock = DockStyle.Fill, ReadOnly = true, BackColor = Color.FromArgb(16, 16, 26), ForeColor = Theme.Muted, BorderStyle = BorderStyle.None, Font = new Font("Consolas", 9f), DetectUrls = false };
            splitLeft.Panel2.Controls.Add(log);
            splitLeft.Panel2.Controls.Add(journalTitle);
            splitMain.Panel1.Controls.Add(splitLeft);

            // ======================= Réglages (onglets) =======================
            FlowLayoutPanel tabBar = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, BackColor = Theme.Panel, Padding = new Padding(8, 10, 8, 0), WrapContents = false };
            // Draws a one-pixel border line along the bottom of the tab bar.
            tabBar.Paint += (s, e) =>
            {
                using (Pen pen = new Pen(Theme.Border))
                    e.Graphics.DrawLine(pen, 0, tabBar.Height - 1, tabBar.Width, tabBar.Height - 1);
            };
            settingsHost = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Panel, Padding = new Padding(10, 8, 4, 6) };

            string[] tabNames = { "Format", "Vidéo", "Filtres", "Audio", "Édition", "Sortie" };
            string[] tabGlyphs = { Icons.Film, Icons.Video, Icons.Filter, Icons.Audio, Icons.Edit, Icons.Folder };
            for (int t = 0; t < tabNames.Length; t++)
            {
                // The for-loop variable is shared across iterations, so each click handler
                // captures its own copy; otherwise every tab would open the page at the final
                // value of t.
                int idx = t;
                FlatBtn tab = new FlatBtn(tabNames[t], Theme.Panel) { Tab = true, Glyph = tabGlyphs[t], Margin = new Padding(0), Padding = new Padding(10, 8, 10, 10) };
                tab.Click += (s, e) => ShowPage(idx);
                tabBtns.Add(tab);
                tabBar.Controls.Add(tab);
            }
            summary = new SummaryCard { Dock = DockStyle.Bottom, BackColor = Theme.Panel, Font = new Font("Segoe UI", 8.75f) };
            // ShowPage indexes pages and tabBtns in parallel, so tabBtns must have at least as
            // many entries as there are pages.
            BuildFormatPage();
            BuildVideoPage();
            BuildFilterPage();
            BuildAudioPage();
            BuildEditPage();
            BuildOutputPage();
            // Every page is added to the host, and ShowPage then leaves only one of them visible.
            foreach (Panel page in pages)
                settingsHost.Controls.Add(page);
            // Added in this order so the tab bar docks at the top and the summary at the bottom
            // before the settings host fills the space between them.
            splitMain.Panel2.Controls.Add(settingsHost);
            splitMain.Panel2.Controls.Add(summary);
            splitMain.Panel2.Controls.Add(tabBar);
            ShowPage(0);

            // Tout changement de réglage met à jour le résumé
            foreach (Control cc in AllControls(settingsHost))
            {
                if (cc is ComboBox) ((ComboBox)cc).SelectedIndexChanged += (s, e) => UpdateSummary();
                else if (cc is CheckBox) ((CheckBox)cc).CheckedChanged += (s, e) => UpdateSummary();
                else if (cc is Slider) ((Slider)cc).ValueChanged += (s, e) => UpdateSummary();
                else if (cc is NumericUpDown) ((NumericUpDown)cc).ValueChanged += (s, e) => UpdateSummary();
                else if (cc is TextBox) ((TextBox)cc).TextChanged += (s, e) => UpdateSummary();
            }
            ResumeDeferred();

            // Added in reverse of their on-screen priority: the header, added last, takes the top
            // edge first, then the mode bar and footer, and splitMain fills whatever space is
            // left.
            this.Controls.Add(splitMain);
            this.Controls.Add(BuildDownloadView());
            this.Controls.Add(footer);
            this.Controls.Add(BuildModeBar());
            this.Controls.Add(header);

            SetMode(1);
            // The tray icon reuses the form's icon and starts hidden.
            tray = new NotifyIcon { Icon = Icon, Text = "VidéoStudio Flux", Visible = false };
        }

        /// <summary>
        /// Shows only the page at idx and marks only the matching tab button active. An idx outside
        /// the range hides every page and leaves no tab active.
        /// </summary>
        private void ShowPage(int idx)
        {
            for (int i = 0; i < pages.Count; i++)
            {
                pages[i].Visible = i == idx;
                if (i == idx)
                {
                    // The direct children of the newly shown page are laid out again so they size
                    // to the page as it is now.
                    foreach (Control ctl in pages[i].Controls)
                        ctl.PerformLayout();
                }
                tabBtns[i].Active = i == idx;
                tabBtns[i].Invalidate();
            }
        }

        // Onglets sans icône quand la place manque
        private void FitTabs()
        {
            // Guards against a call before BuildUi has created the tabs.
            if (tabBtns.Count == 0) return;
            // Saves the original glyphs once, so they can be restored on every call before
            // deciding again whether they fit.
            if (tabGlyphSave == null)
                tabGlyphSave = tabBtns.Select(b => b.Glyph).ToArray();
            for (int i = 0; i < tabBtns.Count; i++)
                tabBtns[i].Glyph = tabGlyphSave[i];
            // For example, if the panel is 400 px wide and Scale(20) returns 20, the tabs get 380
            // px. Preferred widths summing to 420 would remove every tab's glyph.
            int available = splitMain.Panel2.ClientSize.Width - Scale(20);
            if (tabBtns.Sum(b => b.GetPreferredSize(Size.Empty).Width) > available)
            {
                foreach (FlatBtn b in tabBtns)
                    b.Glyph = null;
            }
            foreach (FlatBtn b in tabBtns)
            {
                // Each button is resized to its preferred size after the glyph change, and then
                // the tab bar is laid out again to reflow them.
                b.Size = b.GetPreferredSize(Size.Empty);
                b.Invalidate();
            }
            tabBtns[0].Parent.PerformLayout();
        }

        private void UpdateJournalBtn()
        {
            // When the journal is shown, the button is mixed with Accent2 using a weight of 0.35.
            // When it is hidden, it returns to the plain Panel2 colour.
            btnJournal.BackColor = splitLeft.Panel2Collapsed ? Theme.Panel2 : Ui.Mix(Theme.Panel2, Theme.Accent2, 0.35);
            btnJournal.Invalidate();
        }

        private void SetDragActive(bool on)
        {
            // The accent background shows through lvHost's 2-px padding as a highlighted frame
            // during a drag, and the drop zone repaints in its active state.
            lvHost.BackColor = on ? Theme.Accent : Theme.Panel;
            dropZone.Active = on;
            dropZone.Invalidate();
        }

        // La première colonne prend toute la largeur restante
        private void FitColumns()
        {
            // Returns early while the list or its three columns do not exist yet, since Resize can
            // fire during construction.
            if (lv == null || lv.Columns.Count < 3) return;
            // For example, a 900-px client area with columns of 118 and 150 gives column 0 a width
            // of 632.
            int width = lv.ClientSize.Width - lv.Columns[1].Width - lv.Columns[2].Width;
            // The width is only set when it is above 100 px and differs from the current value, so
            // tiny widths are ignored and an unchanged width causes no extra layout.
            if (width > 100 && lv.Columns[0].Width != width)
                lv.Columns[0].Width = width;
        }
    }
}
