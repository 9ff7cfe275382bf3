/*
 * Handles the conversion queue's file list. It owner-draws each ListView row in three columns: the
 * file with its thumbnail and details, a status chip, and a progress bar. It builds the presets,
 * which push settings into the form's controls through Set, and adds files by drag-and-drop or
 * dialogs. Thumbnails come from piping one JPEG frame out of an external ffmpeg process. It also
 * handles selection, removal, opening files and FFmpeg detection. Each row's Tag holds its Job and
 * Job.Item points back to the row, and drawing, refreshing and removal all depend on that two-way
 * link.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Media;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace CybeVo
{
    public partial class MainForm : Form
    {
        /* ---------------------------------------------------- ListView drawing */

        void DrawSubItem(object sender, DrawListViewSubItemEventArgs e)
        {
            Graphics g = e.Graphics;
            Job j = e.Item.Tag as Job;
            // Rows whose Tag is not a Job get nothing painted at all, not even the background.
            if (j == null) return;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;

            Rectangle r = e.Bounds;
            // Background priority is selection first, then the hovered row (hotIndex), then the
            // plain panel colour.
            Color bg = e.Item.Selected ? Color.FromArgb(52, 40, 86)
                     : (e.ItemIndex == hotIndex ? Color.FromArgb(38, 38, 56) : Theme.Panel);
            using (SolidBrush b = new SolidBrush(bg)) g.FillRectangle(b, r);
            // A faint separator is drawn along the row's last pixel line, so consecutive rows
            // appear divided.
            using (Pen sep = new Pen(Ui.Alpha(Theme.Border, 120)))
                g.DrawLine(sep, r.Left, r.Bottom - 1, r.Right, r.Bottom - 1);

            var flags = TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis;

            // Column 0 stacks a rounded thumbnail, an optional duration badge and two or three
            // lines of text.
            if (e.ColumnIndex == 0)                                       // Fichier
            {
                // repère de sélection (barre d'accent à gauche)
                if (e.Item.Selected)
                    using (LinearGradientBrush gb = new LinearGradientBrush(new Rectangle(r.X, r.Y, 4, r.Height), Theme.Accent2, Theme.Accent, 90f))
                        g.FillRectangle(gb, r.X, r.Y, Scale(3), r.Height);
                int pad = Scale(8);
                // The thumbnail fills the row height minus padding, with a 16:9 width; for a 64 px
                // row with pad 8, th = 48 and tw = 48*16/9 = 85 by integer division.
                int th = r.Height - pad * 2, tw = th * 16 / 9;
                Rectangle thumbR = new Rectangle(r.X + Scale(12), r.Y + pad, tw, th);
                using (GraphicsPath tp = Round(thumbR, Scale(6)))
                {
                    if (j.Thumb != null)
                    {
                        // Clipping to the rounded path rounds the image corners; ResetClip
                        // afterwards is needed or every later drawing call in this cell would be
                        // clipped to the thumbnail.
                        g.SetClip(tp);
                        // Center-crop: a source wider than the slot keeps full height and trims
                        // width evenly, otherwise it keeps full width and trims height; e.g. a
                        // 240×135 image (ar 1.778) in an 85×48 slot (tAr 1.771) uses a 239.06 px
                        // wide source starting at x ≈ 0.47.
                        float ar = (float)j.Thumb.Width / j.Thumb.Height, tAr = (float)tw / th;
                        RectangleF src = ar > tAr ? new RectangleF((j.Thumb.Width - j.Thumb.Height * tAr) / 2, 0, j.Thumb.Height * tAr, j.Thumb.Height)
                                                  : new RectangleF(0, (j.Thumb.Height - j.Thumb.Width / tAr) / 2, j.Thumb.Width, j.Thumb.Width / tAr);
                        g.DrawImage(j.Thumb, thumbR, src, GraphicsUnit.Pixel);
                        g.ResetClip();
                    }
                    else
                    {
                        // The music glyph appears only once analysis reports no video stream;
                        // files not yet analyzed get the video glyph.
                        bool audio = j.Info != null && !j.Info.HasVideo;
                        using (LinearGradientBrush gb = new LinearGradientBrush(thumbR, Ui.Mix(Theme.Panel2, Theme.Accent2, 0.35), Ui.Mix(Theme.Panel2, Theme.Accent, 0.25), 45f))
                            g.FillPath(gb, tp);
                        TextRenderer.DrawText(g, audio ? Icons.Music : Icons.Video, Icons.Get(14), thumbR, Ui.Alpha(Color.White, 200), TextFormatFlags.Default | TextFormatFlags.NoPadding | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                    }
                    // cerne de contour
                    using (Pen cp = new Pen(Ui.Alpha(Color.White, 25))) g.DrawPath(cp, tp);
                }
                // The duration badge is shown only for video with a known positive duration.
                if (j.Info != null && j.Info.Duration > 0 && j.Info.HasVideo)
                {
                    string ds = FormatTime(j.Info.Duration);
                    Size dsz = TextRenderer.MeasureText(ds, fSmall);
                    // The badge is 4 scaled px wider than its text and its right edge lands 2
                    // scaled px inside the thumbnail (Right - w - 6 + w + 4).
                    Rectangle badge = new Rectangle(thumbR.Right - dsz.Width - Scale(6), thumbR.Bottom - dsz.Height - Scale(3), dsz.Width + Scale(4), dsz.Height);
                    using (GraphicsPath bp = Round(badge, Scale(4)))
                    using (SolidBrush bb = new SolidBrush(Color.FromArgb(190, 0, 0, 0))) g.FillPath(bb, bp);
                    TextRenderer.DrawText(g, ds, fSmall, badge, Color.White, TextFormatFlags.Default | TextFormatFlags.NoPadding | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                }

                int tx = thumbR.Right + Scale(12), tw2 = r.Right - tx - Scale(8);
                Size s1 = TextRenderer.MeasureText("Ag", fName), s2 = TextRenderer.MeasureText("Ag", fDetail);
                bool hasNote = !string.IsNullOrEmpty(j.Note);
                // The text block is the name line plus the details line plus an optional note
                // line; "Ag" is measured so heights include ascenders and descenders, and ty
                // centers the whole block vertically.
                int total = s1.Height + s2.Height + (hasNote ? s2.Height : 0);
                int ty = r.Y + (r.Height - total) / 2;
                TextRenderer.DrawText(g, Path.GetFileName(j.Input), fName, new Rectangle(tx, ty, tw2, s1.Height), Theme.Text, flags);
                TextRenderer.DrawText(g, Details(j), fDetail, new Rectangle(tx, ty + s1.Height, tw2, s2.Height), Theme.Muted, flags);
                // The note is green once the job is finished, otherwise it takes the status
                // colour.
                if (hasNote)
                    TextRenderer.DrawText(g, j.Note, fDetail, new Rectangle(tx, ty + s1.Height + s2.Height, tw2, s2.Height), j.Status == "Terminé" ? Theme.Ok : StatusColor(j), flags);
            }
            else if (e.ColumnIndex == 1)                                  // Etat
            {
                // Column 1: colour is picked from the raw status while the displayed text is
                // translated by Lang.T.
                Color col = StatusColor(j);
                string text = Lang.T(j.Status);
                Size ts = TextRenderer.MeasureText(text, fDetail);
                int ch = ts.Height + Scale(6);
                // The chip is the text width plus 22 scaled px, capped so it never exceeds the
                // column minus its 12 px of margins; radius ch/2 gives fully round ends.
                Rectangle chip = new Rectangle(r.X + Scale(6), r.Y + (r.Height - ch) / 2,
                                               Math.Min(r.Width - Scale(12), ts.Width + Scale(22)), ch);
                using (GraphicsPath p = Round(chip, ch / 2))
                {
                    using (SolidBrush bb = new SolidBrush(Ui.Alpha(col, 38))) g.FillPath(bb, p);
                    using (Pen cp = new Pen(Ui.Alpha(col, 90))) g.DrawPath(cp, p);
                }
                using (SolidBrush db = new SolidBrush(col)) g.FillEllipse(db, chip.X + Scale(8), chip.Y + ch / 2 - Scale(3), Scale(6), Scale(6));
                TextRenderer.DrawText(g, text, fDetail, new Rectangle(chip.X + Scale(17), chip.Y, chip.Width - Scale(19), chip.Height),
                                      Ui.Mix(col, Color.White, .25), flags | TextFormatFlags.VerticalCenter);
            }
            else                                                          // Progression
            {
                // marge symétrique à gauche et à droite
                Rectangle pr = new Rectangle(r.X + Scale(8), r.Y, r.Width - Scale(16), r.Height);
                int bh = Scale(8);
                // The bar is raised 6 scaled px above the vertical center to leave room for the
                // percentage line below it, and stays at least 10 px wide in a narrow column.
                Rectangle bar = new Rectangle(pr.X, pr.Y + pr.Height / 2 - bh / 2 - Scale(6), Math.Max(10, pr.Width), bh);
                using (GraphicsPath back = Round(bar, bh / 2))
                using (SolidBrush bb = new SolidBrush(Theme.Panel2)) g.FillPath(bb, back);
                // Progress is used as a fraction where 1 means complete: a 200 px bar at 0.42
                // gives an 84 px fill and "42 %"; fills of 3 px or less are not drawn, leaving
                // just the track.
                int w = (int)(bar.Width * j.Progress);
                if (w > 3)
                {
                    Rectangle fill = new Rectangle(bar.X, bar.Y, w, bar.Height);
                    // Error states match by prefix and the finished state by exact text; the
                    // gradient brush spans the whole bar rather than the fill, so a given position
                    // keeps its colour as the fill grows.
                    Color c1 = j.Status.StartsWith("Erreur") ? Theme.Err : (j.Status == "Terminé" ? Theme.Ok : Theme.Accent2);
                    Color c2 = j.Status.StartsWith("Erreur") ? Theme.Err : (j.Status == "Terminé" ? Theme.Ok : Theme.Accent);
                    using (GraphicsPath fp = Round(fill, bh / 2))
                    using (LinearGradientBrush gb = new LinearGradientBrush(bar, c1, c2, 0f))
                        g.FillPath(gb, fp);
                }
                // The cast truncates, so 0.999 shows "99 %"; speed is appended only while the job
                // is running and speed is positive.
                string txt = (int)(j.Progress * 100) + " %";
                if (j.Status == "En cours" && j.Speed > 0) txt += "   " + F(j.Speed) + "×";
                TextRenderer.DrawText(g, txt, fSmall, new Rectangle(pr.X, bar.Bottom + Scale(4), pr.Width, Scale(18)), Theme.Muted, flags);
            }
        }

        /// <summary>
        /// Each preset pairs a name and description with an action applied to the form; the first
        /// entry has a null action. The actions call Set first because Set resets many controls, so
        /// any extra assignment must follow it or it would be overwritten.
        /// </summary>
        void BuildPresets()
        {
            presets = new[] {
                new Preset("Personnalisé", "Choisissez vous-même chaque réglage dans les onglets ci-dessus.", null),
                new Preset("MP4 – H.264 haute qualité", "Excellente qualité, lisible partout (TV, téléphones, navigateurs).", f => f.Set("mp4","h264",18,6,0,"aac",5)),
                new Preset("MP4 – H.265 compact (≈ ½ taille)", "Même qualité visuelle qu'H.264 pour environ moitié moins d'espace.", f => f.Set("mp4","hevc",25,5,0,"aac",3)),
                new Preset("YouTube 1080p", "Réglages recommandés pour la mise en ligne YouTube en Full HD.", f => { f.Set("mp4","h264",20,6,3,"aac",5); f.cbARate.SelectedIndex = 4; f.chkFaststart.Checked = true; }),
                new Preset("YouTube 4K", "Mise en ligne en Ultra HD 2160p.", f => { f.Set("mp4","h264",20,5,1,"aac",6); f.cbARate.SelectedIndex = 4; }),
                new Preset("Instagram / TikTok / Shorts (vertical)", "Format vertical 1080×1920, 30 images/s, bandes ajoutées si nécessaire.", f => { f.Set("mp4","h264",21,5,8,"aac",3); f.cbFps.SelectedIndex = 6; }),
                new Preset("WhatsApp / Messenger (léger)", "Petit fichier 720p facile à partager.", f => { f.Set("mp4","h264",28,5,4,"aac",2); f.cbFps.SelectedIndex = 6; }),
                new Preset("Discord (≤ 10 Mo)", "Calcule automatiquement le débit pour tenir sous 10 Mo.", f => { f.Set("mp4","h264",23,5,4,"aac",2); f.cbQualMode.SelectedIndex = 2; f.nudTargetMb.Value = 9.5M; }),
                new Preset("iPhone / iPad", "HEVC 1080p optimisé pour les appareils Apple.", f => f.Set("mp4","hevc",23,5,3,"aac",4)),
                new Preset("Android / tablette", "H.264 720p, compatible avec tous les appareils Android.", f => f.Set("mp4","h264",23,5,4,"aac",3)),
                new Preset("Web – WEBM VP9", "Pour les sites web : VP9 + Opus.", f => f.Set("webm","vp9",32,5,0,"opus",3)),
                new Preset("GIF animé (480p, 15 i/s)", "GIF avec palette optimisée, idéal pour les mèmes et démos.", f => { f.Set("gif","auto",23,5,5,"none",0); f.cbFps.SelectedIndex = 1; }),
                new Preset("Montage – ProRes (MOV)", "Fichier lourd mais idéal pour Premiere, Final Cut, DaVinci.", f => f.Set("mov","prores",18,5,0,"pcm",0)),
                new Preset("Changement de format rapide (sans perte)", "Copie les flux sans réencoder : instantané et sans perte de qualité.", f => f.Set("mkv","copy",23,5,0,"copy",0)),
                new Preset("Audio – MP3 320 kb/s", "Extrait la bande-son en MP3 haute qualité.", f => f.Set("mp3","auto",23,5,0,"auto",7)),
                new Preset("Audio – FLAC sans perte", "Extrait l'audio sans aucune perte de qualité.", f => f.Set("flac","auto",23,5,0,"auto",0)),
                new Preset("Audio – M4A / AAC 256 kb/s", "Format audio d'Apple, excellent rapport qualité/taille.", f => f.Set("m4a","auto",23,5,0,"auto",6)),
                new Preset("E-mail (≤ 25 Mo)", "Tient dans une pièce jointe Gmail / Outlook : 720p, débit calculé en 2 passes.", f => { f.Set("mp4","h264",23,5,4,"aac",3); f.cbQualMode.SelectedIndex = 2; f.nudTargetMb.Value = 24; f.chkTwoPass.Checked = true; }),
                new Preset("Chromecast / Smart TV 1080p", "H.264 High 4.0, 30 images/s constantes, son AAC + copie de la piste d'origine (5.1).", f => { f.Set("mp4","h264",21,5,3,"aac",5); f.cbProfile.SelectedIndex = 3; f.cbLevel.SelectedIndex = 3; f.cbFpsMode.SelectedIndex = 2; f.cbFps.SelectedIndex = 6; f.chkADual.Checked = true; }),
                new Preset("PlayStation / Xbox 1080p", "H.264 High 4.2 lisible sur les consoles, désentrelacement automatique.", f => { f.Set("mp4","h264",20,5,3,"aac",5); f.cbProfile.SelectedIndex = 3; f.cbLevel.SelectedIndex = 5; f.cbDeint.SelectedIndex = 3; }),
                new Preset("Archivage sans perte (FFV1 + FLAC)", "Conservation à long terme dans MKV : aucune perte d'image ni de son, chapitres et sous-titres gardés.", f => { f.Set("mkv","ffv1",23,5,0,"flac",0); f.chkAllAudio.Checked = true; f.cbSubs.SelectedIndex = 1; f.chkChapters.Checked = true; }),
                new Preset("Matroska AV1 (très compact)", "AV1 10 bits + Opus dans MKV : fichiers très petits, encodage lent.", f => { f.Set("mkv","av1",30,5,0,"opus",3); f.cbBitDepth.SelectedIndex = 1; }),
            };
        }

        public void Set(string ext, string vcodec, int crf, int encPreset, int res, string acodec, int abitrate)
        {
            // If no container matches ext, cbContainer keeps its previous selection; when several
            // match, the last one wins.
            for (int k = 0; k < Containers.Length; k++) if (Containers[k].Ext == ext) cbContainer.SelectedIndex = k;
            // An unknown key makes Array.IndexOf return -1, which clears the ComboBox selection.
            cbVCodec.SelectedIndex = Array.IndexOf(VCodecKeys, vcodec);
            tbCrf.Value = crf;
            cbEncPreset.SelectedIndex = encPreset;
            cbRes.SelectedIndex = res;
            // From here on, options are reset to their first entry so nothing from an earlier
            // preset leaks through; controls not listed here (such as chkFaststart or nudTargetMb)
            // keep their current values.
            cbFps.SelectedIndex = 0;
            cbQualMode.SelectedIndex = 0;
            cbACodec.SelectedIndex = Array.IndexOf(ACodecKeys, acodec);
            cbABitrate.SelectedIndex = abitrate;
            cbARate.SelectedIndex = 0;
            cbTune.SelectedIndex = 0;
            cbProfile.SelectedIndex = 0;
            cbLevel.SelectedIndex = 0;
            cbBitDepth.SelectedIndex = 0;
            cbFpsMode.SelectedIndex = 0;
            chkTwoPass.Checked = false;
            chkADual.Checked = false;
            cbDeint.SelectedIndex = 0;
        }

        /* ------------------------------------------------ drag & drop */

        void OnDragEnter(object sender, DragEventArgs e)
        {
            // Only file drops are accepted, as a copy, and the drop-zone highlight is switched on;
            // any other data leaves the effect at its default.
            if (e.Data.GetDataPresent(DataFormats.FileDrop)) { e.Effect = DragDropEffects.Copy; SetDragActive(true); }
        }
        void OnDragDrop(object sender, DragEventArgs e)
        {
            // The highlight is cleared before adding so it goes away even when the data holds no
            // paths.
            SetDragActive(false);
            string[] paths = e.Data.GetData(DataFormats.FileDrop) as string[];
            if (paths != null) AddPaths(paths);
        }

        void AddFilesDialog()
        {
            using (OpenFileDialog dlg = new OpenFileDialog())
            {
                dlg.Multiselect = true;
                dlg.Title = Lang.T("Ajouter des fichiers");
                // Builds "label|patterns|label|*.*", with each MediaExt entry prefixed by "*",
                // e.g. ".mp4" becomes "*.mp4", joined with semicolons.
                dlg.Filter = Lang.T("Fichiers multimédia") + "|" + string.Join(";", MediaExt.Select(x => "*" + x).ToArray()) + "|" + Lang.T("Tous les fichiers") + "|*.*";
                if (dlg.ShowDialog(this) == DialogResult.OK) AddPaths(dlg.FileNames);
            }
        }

        void AddFolderDialog()
        {
            using (FolderBrowserDialog dlg = new FolderBrowserDialog())
            {
                dlg.Description = Lang.T("Choisissez un dossier : toutes les vidéos et fichiers audio (sous-dossiers inclus) seront ajoutés.");
                // The chosen folder path itself is handed to AddPaths as a one-element array.
                if (dlg.ShowDialog(this) == DialogResult.OK) AddPaths(new[] { dlg.SelectedPath });
            }
        }

        /// <summary>
        /// Extracts one frame with ffmpeg as a 240 px wide JPEG on stdout (-2 keeps the aspect
        /// ratio with an even height) and returns it as a Bitmap, or null on any failure.
        /// </summary>
        static Image MakeThumb(string exe, string file, double dur)
        {
            try
            {
                // Seeks to 20% of the duration, capped at 60 s, or 0 for clips of 3 s or less: 100
                // s gives 20 s and 600 s gives 60 s.
                double t = dur > 3 ? Math.Min(dur * 0.2, 60) : 0;
                ProcessStartInfo psi = new ProcessStartInfo(exe, "-hide_banner -loglevel error -ss " + F(t) + " -i " + Q(file) +
                    " -frames:v 1 -vf \"scale=240:-2\" -c:v mjpeg -q:v 4 -f image2pipe pipe:1");
                psi.UseShellExecute = false; psi.CreateNoWindow = true; psi.RedirectStandardOutput = true; psi.RedirectStandardError = true;
                using (Process p = Process.Start(psi))
                using (MemoryStream ms = new MemoryStream())
                {
                    // Draining stderr in the background keeps ffmpeg from stalling on a full
                    // stderr pipe while stdout is read.
                    p.StandardError.ReadToEndAsync();
                    // This reads until ffmpeg closes stdout, so the 15 s wait after it only covers
                    // process exit.
                    p.StandardOutput.BaseStream.CopyTo(ms);
                    p.WaitForExit(15000);
                    // Empty output, for example when no frame could be decoded, returns null, and
                    // so does any exception, so callers must handle a missing thumbnail.
                    if (ms.Length == 0) return null;
                    ms.Position = 0;
                    // Copying into a new Bitmap detaches the image from the stream, which
                    // Image.FromStream otherwise needs kept open, before both are disposed.
                    using (Image img = Image.FromStream(ms)) return new Bitmap(img);
                }
            }
            catch { return null; }
        }

        /// <summary>
        /// Missing or unreadable files count as 0 bytes, so totals undercount rather than throw.
        /// </summary>
        static long SafeSize(string f) { try { return new FileInfo(f).Length; } catch { return 0; } }

        void RefreshItem(Job j)
        {
            // Jobs whose row has been removed from the list are ignored; only that row's bounds
            // are invalidated, and the owner-draw handler repaints it.
            if (j.Item == null || j.Item.ListView == null) return;
            j.Item.SubItems[1].Text = j.Status;
            lv.Invalidate(j.Item.Bounds);
        }

        string Details(Job j)
        {
            // Returns a placeholder until analysis fills Info; afterwards it gives duration, size
            // in pixels, codecs and file size joined by bullets, skipping empty parts except file
            // size.
            if (j.Info == null) return Lang.T("Analyse en cours…");
            List<string> p = new List<string>();
            if (j.Info.Duration > 0) p.Add(FormatTime(j.Info.Duration));
            if (j.Info.HasVideo) p.Add(j.Info.Width + "×" + j.Info.Height);
            // The slash appears only when both codec names are non-empty, e.g. "H264 / AAC" or
            // just "AAC".
            string codecs = (j.Info.VCodec + (j.Info.VCodec != "" && j.Info.ACodec != "" ? " / " : "") + j.Info.ACodec).ToUpperInvariant();
            if (codecs != "") p.Add(codecs);
            p.Add(FormatSize(j.Info.Size));
            return string.Join("  •  ", p);
        }

        void UpdateCount()
        {
            // The total uses the analyzed size when available and the on-disk size otherwise; an
            // empty list shows a blank label.
            lblCount.Text = jobs.Count == 0 ? "" : Lang.F("{0} fichier(s) • {1}", new object[] { jobs.Count, FormatSize(jobs.Sum(j => j.Info != null ? j.Info.Size : SafeSize(j.Input))) });
            // The hint control is looked up by name, and nothing happens if it is absent.
            Control hint = lv.Parent.Controls["emptyHint"];
            if (hint != null) hint.Visible = jobs.Count == 0;
            UpdateConvTab();
        }

        Job Selected() { return lv.SelectedItems.Count > 0 ? (lv.SelectedItems[0].Tag as Job) : null; }
        List<Job> SelectedJobs()
        {
            // Unlike Selected, which uses "as" and may return null, this casts every Tag directly
            // to Job.
            return lv.SelectedItems.Cast<ListViewItem>().Select(i => (Job)i.Tag).ToList();
        }

        void RemoveSelected()
        {
            // SelectedJobs returns a separate list, so removing rows from lv.Items inside the loop
            // does not disturb the enumeration.
            foreach (Job j in SelectedJobs())
            {
                // While a run is active, jobs whose status starts with the running text stay in
                // the queue.
                if (running && j.Status.StartsWith("En cours")) continue;
                jobs.Remove(j);
                lv.Items.Remove(j.Item);
            }
            UpdateCount();
        }

        void OpenSelected(bool output)
        {
            Job j = Selected();
            if (j == null) return;
            string f = output ? j.Output : j.Input;
            // A missing output gets its own message because it usually means the job has not been
            // converted yet.
            if (string.IsNullOrEmpty(f) || !File.Exists(f))
            {
                Log(Lang.T(output ? "Fichier introuvable (pas encore converti)." : "Fichier introuvable."), Theme.Warn);
                return;
            }
            // Process.Start on a file path opens it with the shell's default application.
            try { Process.Start(f); } catch (Exception ex) { Log(ex.Message, Theme.Err); }
        }

        void OpenOutputFolder(Job j)
        {
            try
            {
                // If the output exists, Explorer opens with it selected. Otherwise the folder is
                // the custom directory when mode index 1 is chosen, else the job's input folder,
                // else the first job's input folder, else txtOutDir.
                if (j != null && !string.IsNullOrEmpty(j.Output) && File.Exists(j.Output)) { Process.Start("explorer.exe", "/select,\"" + j.Output + "\""); return; }
                string dir = cbOutMode.SelectedIndex == 1 ? txtOutDir.Text : (j != null ? Path.GetDirectoryName(j.Input) : (jobs.Count > 0 ? Path.GetDirectoryName(jobs[0].Input) : txtOutDir.Text));
                if (Directory.Exists(dir)) Process.Start("explorer.exe", "\"" + dir + "\"");
                else Log(Lang.T("Le dossier n'existe pas encore : ") + dir, Theme.Warn);
            }
            catch (Exception ex) { Log(ex.Message, Theme.Err); }
        }

        /// <summary>
        /// FindExe results replace both paths; the encoder list is cleared first so stale
        /// capabilities never survive a re-detection.
        /// </summary>
        void DetectFfmpeg()
        {
            ffmpeg = FindExe("ffmpeg.exe");
            ffprobe = FindExe("ffprobe.exe");
            encoders.Clear();
            if (ffmpeg == null)
            {
                lblFfmpeg.Text = "● " + Lang.T("FFmpeg introuvable");
                lblFfmpeg.ForeColor = Theme.Err;
                btnDownload.Visible = true;
                Log(Lang.T("FFmpeg (le moteur de conversion) est introuvable. Cliquez sur « Télécharger FFmpeg » en haut à droite pour l'installer automatiquement."), Theme.Warn);
            }
            else
            {
                btnDownload.Visible = false;
                lblFfmpeg.Text = "● " + Lang.T("FFmpeg prêt");
                lblFfmpeg.ForeColor = Theme.Ok;
                Log(Lang.T("FFmpeg détecté : ") + ffmpeg, Theme.Ok);
                // Capabilities are probed only once ffmpeg is found. Jobs with no Info are
                // re-analyzed from a snapshot list, and each continuation marshals UpdateCount
                // back to the UI thread so the total size updates.
                DetectCapabilities();
                // relance les analyses pour les fichiers ajoutés avant que FFmpeg ne soit prêt
                foreach (Job j in jobs.Where(x => x.Info == null).ToList()) _ = Analyze(j).ContinueWith(_ => UI(UpdateCount));
            }
        }
    }
}
