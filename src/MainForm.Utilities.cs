/*
 * Helpers behind the conversion batch: the named controls are saved as name=value settings lines,
 * ffmpeg is run for crop detection and conversions, chapter files are written, and job progress is
 * turned into on-screen totals. RunFfmpeg runs each process on a thread-pool task and adds it to
 * the shared procs list under a lock. It sends progress and stderr lines to the UI thread through
 * UI, where OnProgress and UpdateTotals fold them into job fields, bars and an ETA. TogglePause
 * and CancelAll work on a snapshot of procs and on the shared paused and cancelAll flags, so a
 * process launched while paused is suspended straight after it starts.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace CybeVo
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Pre-order walk that yields root first, then every descendant depth-first.
        /// </summary>
        private IEnumerable<Control> AllControls(Control root) { yield return root; foreach (Control c in root.Controls) foreach (Control sub in AllControls(c)) yield return sub; }
        private string SettingsText(bool window)
        {
            StringBuilder sb = new StringBuilder();
            foreach (Control c in AllControls(this))
            {
                // A control needs a name to be stored, and emptyHint is skipped by name.
                if (string.IsNullOrEmpty(c.Name) || c.Name == "emptyHint") continue;
                string val = null;
                // Combo boxes store their index rather than their text, so changing the order of a
                // list changes what a saved value means.
                if (c is ComboBox) val = ((ComboBox)c).SelectedIndex.ToString(Inv);
                else if (c is CheckBox) val = ((CheckBox)c).Checked ? "1" : "0";
                else if (c is Slider) val = ((Slider)c).Value.ToString(Inv);
                else if (c is NumericUpDown) val = ((NumericUpDown)c).Value.ToString(Inv);
                else if (c is TextBox) val = ((TextBox)c).Text.Replace("\r", "").Replace("\n", " ");
                // Controls of any other type leave val null and are not written.
                if (val != null) sb.AppendLine(c.Name + "=" + val);
            }
            // Pill groups are written separately with a "pg." prefix and their selected Index.
            foreach (KeyValuePair<string, PillGroup> kv in pillGroups) sb.AppendLine("pg." + kv.Key + "=" + kv.Value.Index.ToString(Inv));
            // Window state is only added when window is true; a minimized window writes neither
            // win nor max.
            if (window) { if (WindowState == FormWindowState.Normal) sb.AppendLine("win=" + Width + "," + Height); else if (WindowState == FormWindowState.Maximized) sb.AppendLine("max=1"); sb.AppendLine("journal=" + (splitLeft.Panel2Collapsed ? "0" : "1")); sb.AppendLine("lang=" + Lang.Current); sb.AppendLine("mode=" + mode); }
            return sb.ToString();
        }

        private void SaveSettings()
        {
            // Any failure is swallowed, so a failed save leaves the previous file as it was.
            try { Directory.CreateDirectory(AppData); File.WriteAllText(Path.Combine(AppData, "settings.ini"), SettingsText(true), Encoding.UTF8); }
            catch { }
        }

        // ----------------------------------------------------------------
        // UTILITAIRES
        // ----------------------------------------------------------------
        private static string WriteChapters(Job job, MediaInfo mi, double s0, double e0, double speed)
        {
            // Builds an FFMETADATA chapter file whose times are relative to the trimmed start and
            // scaled by playback speed.
            StringBuilder sb = new StringBuilder(";FFMETADATA1\n");
            int n = 0;
            for (int i = 0; i < mi.Chapters.Count; i++)
            {
                // Each chapter is clipped to the window [s0, e0]. Example: chapter 10–70 s, s0=30,
                // e0=60, speed 2 gives a=30, b=60, START=0, END=15000 ms.
                double a = Math.Max(mi.Chapters[i][0], s0), b = Math.Min(mi.Chapters[i][1], e0);
                // Chapters shorter than half a second after clipping are dropped; this includes
                // chapters wholly outside the window, whose length comes out negative.
                if (b - a < 0.5) continue;
                sb.Append("[CHAPTER]\nTIMEBASE=1/1000\nSTART=" + (long)((a - s0) / speed * 1000) + "\nEND=" + (long)((b - s0) / speed * 1000) + "\n");
                string title = i < mi.ChapterTitles.Count ? mi.ChapterTitles[i] : "";
                // Escapes =, ;, #, backslash and newline with a backslash, as the FFMETADATA
                // format requires.
                if (title != "") sb.Append("title=" + Regex.Replace(title, @"([=;#\\\n])", @"\$1") + "\n");
                n++;
            }
            // Returns "" when no chapter survives, null when writing fails, and the file path
            // otherwise.
            if (n == 0) return "";
            try
            {
                Directory.CreateDirectory(PassDir);
                // The uint cast keeps a negative hash from adding a minus sign to the file name.
                string p = Path.Combine(PassDir, "vfchap_" + ((uint)job.Input.GetHashCode()).ToString(Inv) + ".txt");
                File.WriteAllText(p, sb.ToString(), new UTF8Encoding(false)); return p;
            }
            catch { return null; }
        }

        private static bool IsImageSub(string codec)
        { return codec == "hdmv_pgs_subtitle" || codec == "dvd_subtitle" || codec == "dvb_subtitle" || codec == "xsub"; }

        private static List<string> ParseLangs(string s)
        {
            // Splits on commas, semicolons and spaces and lowercases each code; null gives an
            // empty list.
            var raw = (s ?? "").Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim().ToLowerInvariant()).Where(x => x != "").ToList();
            var all = new List<string>(raw);
            // A code found in any alias group adds every member of that group, so either spelling
            // of a language matches.
            foreach (string x in raw) foreach (string[] grp in LangAliases) if (grp.Contains(x)) all.AddRange(grp);
            // Distinct removes the repeats caused by groups overlapping with the raw codes.
            return all.Distinct().ToList();
        }

        private static void AddTag(StringBuilder a, string key, string val, string srcName)
        {
            // Null, empty or whitespace-only values add no tag.
            val = (val ?? "").Trim(); if (val == "") return;
            // {nom} becomes the source name, and double quotes become single quotes before Q wraps
            // the value.
            val = val.Replace("{nom}", srcName).Replace("\"", "'");
            a.Append("-metadata " + key + "=" + Q(val) + " ");
        }

        private string ExpandTokens(string s, MediaInfo mi, string codec)
        {
            // Text without a brace is returned unchanged, or as "" when it is null.
            if (string.IsNullOrEmpty(s) || s.IndexOf('{') < 0) return s ?? "";
            int rh = ResHeights[cbRes.SelectedIndex];
            // Positive heights give "720p" style text, -1 and -2 give fixed sizes, and -3 uses the
            // custom width and height fields. Any other value falls back to the source's shorter
            // side, so a 1920x1080 source gives "1080p", or "" if the height is unknown.
            string res = rh > 0 ? rh + "p" : rh == -1 ? "1080x1920" : rh == -2 ? "1080x1080" : rh == -3 ? ((int)nudW.Value) + "x" + ((int)nudH.Value) : (mi.Height > 0 ? Math.Min(mi.Width, mi.Height) + "p" : "");
            // A preset index outside PresetShort gives an empty profile token.
            string prof = cbPreset.SelectedIndex >= 0 && cbPreset.SelectedIndex < PresetShort.Length ? Lang.T(PresetShort[cbPreset.SelectedIndex]) : "";
            // {heure} renders as, for example, "14h05".
            return s.Replace("{date}", DateTime.Now.ToString("yyyy-MM-dd", Inv)).Replace("{heure}", DateTime.Now.ToString("HH'h'mm", Inv)).Replace("{res}", res).Replace("{codec}", (codec ?? "").ToUpperInvariant()).Replace("{profil}", prof);
        }

        // ---- recadrage auto : 3 analyses (début / milieu / fin) ----
        private string DetectCrop(Job job)
        {
            MediaInfo mi = job.Info;
            if (mi == null || !mi.HasVideo || ffmpeg == null || mi.Width <= 0) return "";
            double dur = mi.Duration;
            // Files over 30 s are probed at 15%, 50% and 80%. Shorter ones get one probe at the
            // midpoint, or at 0 when they are 4 s or less.
            double[] spots = dur > 30 ? new[] { dur * 0.15, dur * 0.50, dur * 0.80 } : new[] { dur > 4 ? dur / 2 : 0.0 };
            int minX = int.MaxValue, minY = int.MaxValue, maxR = -1, maxB = -1;
            foreach (double s in spots)
            {
                // Each probe decodes 30 frames with cropdetect and no audio, subtitle or data
                // streams; a failed run just skips that spot.
                string res; try { res = RunCapture(ffmpeg, "-hide_banner -nostdin -ss " + F(s) + " -i " + Q(job.Input) + " -frames:v 30 -vf cropdetect=limit=24:round=2:reset=0 -an -sn -dn -f null -"); }
                catch { continue; }
                // With reset=0 the detection is cumulative, so the last crop= line covers all
                // analysed frames.
                var ms = Regex.Matches(res, @"crop=(\d+):(\d+):(\d+):(\d+)"); if (ms.Count == 0) continue;
                var last = ms[ms.Count - 1].Groups; int w = int.Parse(last[1].Value), h = int.Parse(last[2].Value), x = int.Parse(last[3].Value), y = int.Parse(last[4].Value);
                // Takes the union of the rectangles from all probes, so the crop keeps any area
                // that was image in any probe.
                if (w <= 0 || h <= 0) continue; minX = Math.Min(minX, x); minY = Math.Min(minY, y); maxR = Math.Max(maxR, x + w); maxB = Math.Max(maxB, y + h);
            }
            // maxR still at -1 means no probe reported a usable crop.
            if (maxR < 0) return "";
            // Size is rounded down to even numbers; a union 1919 wide gives 1918.
            int w2 = (maxR - minX) / 2 * 2, h2 = (maxB - minY) / 2 * 2; int side = Math.Min(mi.Width, mi.Height);
            // Returns "" when either side is under a quarter of the source's shorter side.
            if (w2 < side / 4 || h2 < side / 4) return "";
            // A crop within 4 px of the full frame, in either orientation, counts as no crop;
            // 1918x1080 on a 1920x1080 source returns "".
            if ((w2 >= mi.Width - 4 && h2 >= mi.Height - 4) || (w2 >= mi.Height - 4 && h2 >= mi.Width - 4)) return "";
            return w2 + ":" + h2 + ":" + minX + ":" + minY;
        }

        // ---- débit audio effectif ----
        private int AudioKbps(string akey)
        {
            // Index 0 means automatic; any other entry such as "192k" is parsed after stripping
            // the k.
            if (cbABitrate.SelectedIndex > 0) return int.Parse(ABitrates[cbABitrate.SelectedIndex].TrimEnd('k'));
            // Per-codec default bitrate in kbit/s when automatic is chosen.
            switch (akey) { case "opus": return 128; case "mp3": return 192; case "ac3": case "eac3": return 384; case "vorbis": return 160; case "mp2": return 192; default: return 160; }
        }

        /// <summary>
        /// Statuses are compared as literal strings; the prefix tests let "Erreur" and "Ignoré"
        /// carry extra detail.
        /// </summary>
        private static bool IsFinal(Job j) { return j.Status == "Terminé" || j.Status == "Annulé" || j.Status.StartsWith("Erreur") || j.Status.StartsWith("Ignoré"); }

        private int ParallelSlots()
        {
            // A non-zero choice is used directly as the number of slots.
            if (cbParallel.SelectedIndex > 0) return cbParallel.SelectedIndex;
            int cores = Environment.ProcessorCount; Container c = Containers[cbContainer.SelectedIndex];
            // Audio containers use half the cores, from 1 to 6; 8 cores give 4.
            if (c.Audio) return Math.Max(1, Math.Min(6, cores / 2));
            string v = VCodecKeys[cbVCodec.SelectedIndex]; if (v == "auto") v = c.DefV;
            if (v == "copy") return 4;
            // vp9, av1 and gif use a quarter of the cores, from 1 to 4; 8 cores give 2.
            if (v == "vp9" || v == "av1" || v == "gif") return Math.Max(1, Math.Min(4, cores / 4));
            return cores >= 16 ? 3 : (cores >= 8 ? 2 : 1);
        }

        // ---- exécution d'ffmpeg (lecture asynchrone des sorties) ----
        private Task<int> RunFfmpeg(Job job, string args, bool lowPriority)
        {
            return Task.Run(() => {
            ProcessStartInfo psi = new ProcessStartInfo(ffmpeg, args);
            // Redirecting stdout and stderr requires UseShellExecute to be false.
            psi.UseShellExecute = false; psi.CreateNoWindow = true; psi.RedirectStandardOutput = true; psi.RedirectStandardError = true;
            psi.StandardOutputEncoding = Encoding.UTF8; psi.StandardErrorEncoding = Encoding.UTF8;
            // If PassDir can't be created, the default working directory is kept.
            try { Directory.CreateDirectory(PassDir); psi.WorkingDirectory = PassDir; } catch { }
            // outTime and speed are shared between progress lines; lastUi throttles UI updates.
            Process proc = new Process { StartInfo = psi }; double outTime = 0; double speed = 0; Stopwatch lastUi = Stopwatch.StartNew();
            string name = Path.GetFileName(job.Input);
            proc.OutputDataReceived += delegate(object s, DataReceivedEventArgs e) {
                if (e.Data == null) return;
                int eq = e.Data.IndexOf('='); if (eq < 0) return;
                string key = e.Data.Substring(0, eq), val = e.Data.Substring(eq + 1).Trim();
                long us;
                // Both keys are divided by 1,000,000; zero or unparsable values keep the previous
                // time.
                if ((key == "out_time_us" || key == "out_time_ms") && long.TryParse(val, out us) && us > 0) { outTime = us / 1000000.0; }
                else if (key == "speed") { double sp; if (double.TryParse(val.TrimEnd('x'), NumberStyles.Float, Inv, out sp)) speed = sp; }
                else if (key == "progress")
                {
                    // Forwards at most one update every 250 ms, but the final "end" block is
                    // always passed on.
                    if (lastUi.ElapsedMilliseconds < 250 && val != "end") return; lastUi.Restart();
                    // Copied into locals so the queued lambda uses the values of this moment.
                    double t = outTime, spd = speed; UI(() => OnProgress(job, t, spd));
                }
            };
            proc.ErrorDataReceived += delegate(object s, DataReceivedEventArgs e) {
                if (string.IsNullOrWhiteSpace(e.Data)) return; string line = e.Data;
                UI(() => Log("   [" + name + "] " + line, Theme.Muted));
            };
            // A launch failure is logged and returns -1 without registering the process.
            try { proc.Start(); } catch (Exception ex) { UI(() => Log(Lang.T("Impossible de lancer FFmpeg : ") + ex.Message, Theme.Err)); return -1; }
            // Registered so that pause and cancel can reach it.
            lock (procs) procs.Add(proc);
            try
            {
                if (lowPriority) proc.PriorityClass = ProcessPriorityClass.BelowNormal;
                // A process started while the batch is paused is suspended at once; priority or
                // suspend errors are ignored.
                if (paused) NtSuspendProcess(proc.Handle);
            }
            catch { }
            // Asynchronous reads start before waiting, so a full pipe can't stall the child
            // process.
            proc.BeginOutputReadLine(); proc.BeginErrorReadLine();
            proc.WaitForExit();
            // ExitCode is read before the process is removed and disposed.
            int code = proc.ExitCode;
            lock (procs) procs.Remove(proc);
            proc.Dispose();
            return code;
            });
        }

        private void OnProgress(Job job, double t, double speed)
        {
            // Late progress for a finished job is ignored.
            if (IsFinal(job)) return;
            // ProgBase and ProgMul map this pass into the job's range. Example: base 0.5, mul 0.5,
            // t=30, Expected=60 gives 0.75; Expected 0 leaves only the base.
            job.Progress = job.ProgBase + job.ProgMul * (job.Expected > 0 ? Math.Min(1.0, t / job.Expected) : 0);
            job.Speed = speed; job.Status = paused ? "En pause" : "En cours";
            RefreshItem(job); UpdateTotals();
        }

        private void UpdateTotals()
        {
            if (batch == null || batch.Count == 0 || !running) return;
            var act = batch.Where(j => j.Status == "En cours" || j.Status == "En pause").ToList();
            int done = batch.Count(IsFinal);
            // Final jobs count as 1 whatever their Progress.
            double total = batch.Sum(j => IsFinal(j) ? 1.0 : j.Progress) / batch.Count;
            barTotal.Value = total; barFile.Value = act.Count > 0 ? act.Average(j => j.Progress) : 0;
            double speed = act.Sum(j => j.Speed);
            // Remaining media seconds, counted twice for jobs with a first pass. Expected 100,
            // Progress 0.25, two-pass gives 150; at a total speed of 3 that is an ETA of 50 s.
            double remW = batch.Where(j => !IsFinal(j)).Sum(j => j.Expected * (1.0 - j.Progress) * (j.Pass1 != null ? 2 : 1));
            string eta = (speed > 0 && remW > 0) ? "   •   " + Lang.F("temps restant ≈ {0}", FormatTime(remW / speed)) : "";
            // One active job shows its (done+1)/count position; with several, at most three names
            // are listed.
            if (act.Count == 1) lblFile.Text = "(" + (done + 1) + "/" + batch.Count + ")  " + Path.GetFileName(act[0].Input) + "  →  " + Path.GetFileName(act[0].Output);
            else if (act.Count > 1) lblFile.Text = Lang.F("{0} conversions en parallèle : ", act.Count) + string.Join(", ", act.Take(3).Select(j => Path.GetFileName(j.Input))) + (act.Count > 3 ? "…" : "");
            lblStatus.Text = (paused ? "⏸ " + Lang.T("En pause") + "   •   " : "") + Lang.F("Total : {0} %", (int)(total * 100)) + "  (" + done + "/" + batch.Count + ")" + (speed > 0 ? "   •   " + Lang.F("vitesse {0}", F(speed) + "×") : "") + eta;
            Text = ((int)(total * 100)) + " % — VidéoStudio Flux";
        }
        /// <summary>
        /// Settings are disabled while a batch runs.
        /// </summary>
        private void SetRunningUi(bool on) { btnStart.Enabled = !on; btnStart.Text = on ? Lang.T("Conversion…") : "▶  " + Lang.T("CONVERTIR"); btnPause.Enabled = on; btnCancel.Enabled = on; btnPause.Text = "❚❚ " + Lang.T("Pause"); settingsHost.Enabled = !on; }

        /// <summary>
        /// Copies the list under the lock so callers can iterate it without holding the lock.
        /// </summary>
        private List<Process> ActiveProcs() { lock (procs) return procs.ToList(); }

        private void TogglePause()
        {
            if (!running) return;
            paused = !paused;
            // Errors are caught per process, so one exited process doesn't stop the rest.
            foreach (Process p in ActiveProcs()) { try { if (paused) NtSuspendProcess(p.Handle); else NtResumeProcess(p.Handle); } catch { } }
            btnPause.Text = paused ? "▶ " + Lang.T("Reprendre") : "❚❚ " + Lang.T("Pause");
            Log(Lang.T(paused ? "Pause." : "Reprise."), paused ? Theme.Warn : Theme.Text);
            // Running and paused statuses are flipped to match the new state.
            if (batch != null) foreach (Job j in batch.Where(x => x.Status == "En cours" || x.Status == "En pause")) { j.Status = paused ? "En pause" : "En cours"; RefreshItem(j); }
            UpdateTotals();
        }

        private void CancelAll()
        {
            if (!running) return;
            cancelAll = true;
            // Processes that are still running are resumed if paused, then killed; errors are
            // ignored.
            foreach (Process p in ActiveProcs()) { try { if (!p.HasExited) { if (paused) NtResumeProcess(p.Handle); p.Kill(); } } catch { } }
            Log(Lang.T("Conversion annulée."), Theme.Warn);
        }

        /// <summary>
        /// Null paths, missing files and delete errors are all ignored.
        /// </summary>
        private static void TryDelete(string f) { try { if (f != null && File.Exists(f)) File.Delete(f); } catch { } }

        private void ShowCommand()
        {
            // Falls back to the first job when nothing is selected.
            Job j = Selected() ?? jobs.FirstOrDefault();
            if (j == null) { MessageBox.Show(this, Lang.T("Ajoutez d'abord un fichier."), "VidéoStudio Flux"); return; }
            // Probe data and auto crop (index 1) are computed on demand and stored on the job.
            if (j.Info == null) j.Info = Probe(j.Input);
            if (cbCrop.SelectedIndex == 1 && j.Crop == null) j.Crop = DetectCrop(j);
            string o, e; double ex;
            string args = BuildArgs(j, true, false, out o, out ex, out e);
            // For two passes, the first command comes first, then a blank line; progress flags are
            // removed for display only.
            if (args != null && j.Pass1 != null) args = j.Pass1.Replace("-progress pipe:1 -nostats ", "") + "\r\n\r\nffmpeg " + args;
            ShowText(Lang.T("Commande FFmpeg"), args == null ? Lang.T("Erreur : ") + e : "ffmpeg " + args.Replace("-progress pipe:1 -nostats ", ""));
        }

        private void ShowDetails()
        {
            Job j = Selected(); if (j == null || ffprobe == null) return;
            // If ffprobe can't run, its error message is shown in place of the output.
            string outp = ""; try { outp = RunCapture(ffprobe, "-hide_banner -show_format -show_streams -pretty \"" + j.Input + "\""); } catch (Exception ex) { outp = ex.Message; }
            // The TextBox needs \r\n to break lines.
            ShowText(Lang.T("Informations — ") + Path.GetFileName(j.Input), outp.Replace("\n", "\r\n"));
        }

        private void ShowText(string title, string text)
        {
            // Modal, read-only text window with Close and Copy buttons.
            Form f = new Form { AutoScaleDimensions = new SizeF(96f, 96f), AutoScaleMode = AutoScaleMode.Dpi, Font = Font, Text = title, Size = new Size(820, 560), StartPosition = FormStartPosition.CenterParent, BackColor = Theme.Bg, Icon = Icon, ShowInTaskbar = false };
            f.HandleCreated += delegate { Native.DarkTitle(f); Native.ThemeTree(f); };
            TextBox tb = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = true, Dock = DockStyle.Fill, Text = text, BackColor = Color.FromArgb(16, 16, 26), ForeColor = Theme.Text, Font = new Font("Consolas", 10), BorderStyle = BorderStyle.None };
            FlowLayoutPanel bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.RightToLeft, BackColor = Theme.Panel, Padding = new Padding(8) };
            FlatBtn ok = new FlatBtn(Lang.T("Fermer"), Theme.Accent); ok.Click += delegate { f.Close(); };
            // Clipboard errors are ignored.
            FlatBtn copy = new FlatBtn(Lang.T("Copier"), Theme.Panel2); copy.Click += delegate { try { Clipboard.SetText(text); } catch { } };
            bottom.Controls.Add(ok); bottom.Controls.Add(copy);
            f.Controls.Add(tb); f.Controls.Add(bottom);
            // Disposes the dialog and its Consolas font once it closes.
            using (f) using (tb.Font) f.ShowDialog(this);
        }

        private void ShowAbout()
        {
            Form a = new Form { AutoScaleDimensions = new SizeF(96f, 96f), AutoScaleMode = AutoScaleMode.Dpi, Font = Font, Text = Lang.T("À propos de VidéoStudio Flux"), Size = new Size(460, 380), StartPosition = FormStartPosition.CenterParent, BackColor = Theme.Panel, ForeColor = Theme.Text, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, Icon = Icon, ShowInTaskbar = false };
            a.HandleCreated += delegate { Native.DarkTitle(a); };
            PictureBox pb = new PictureBox { Image = logo, SizeMode = PictureBoxSizeMode.Zoom, Size = new Size(110, 110), Location = new Point(165, 18) };
            // Shows the ffmpeg path, or a not-installed notice when it is null.
            Label lab = new Label { Text = "VidéoStudio Flux " + CurrentVersion.ToString(3) + "\n\n" + Lang.T("Convertisseur vidéo et audio") + "\nMP4 · MKV · MOV · AVI · WEBM · GIF · MP3 · FLAC…\n\n" + Lang.T("Moteur : FFmpeg (ffmpeg.org, licence LGPL/GPL)") + "\n" + (ffmpeg ?? Lang.T("FFmpeg non installé")), TextAlign = ContentAlignment.TopCenter, Location = new Point(10, 140), Size = new Size(425, 150), ForeColor = Theme.Text };
            FlatBtn ok = new FlatBtn("OK", Theme.Accent) { Location = new Point(195, 295), AutoSize = false, Size = new Size(70, 32) }; ok.Click += delegate { a.Close(); };
            a.Controls.Add(pb); a.Controls.Add(lab); a.Controls.Add(ok);
            a.ShowDialog(this);
        }

        private void Log(string msg, Color c)
        {
            if (log == null) return;
            // Once the log passes 400000 characters, its first 100000 are deleted.
            if (log.TextLength > 400000) { log.Select(0, 100000); log.SelectedText = ""; }
            log.SelectionStart = log.TextLength; log.SelectionLength = 0;
            // The timestamp is written in grey, then the message in the given color; scrolling
            // happens only while visible.
            log.SelectionColor = Color.FromArgb(100, 100, 130); log.AppendText(DateTime.Now.ToString("HH:mm:ss") + "  ");
            log.SelectionColor = c; log.AppendText(msg + "\n"); if (log.Visible) log.ScrollToCaret();
        }
        private static string FormatSize(long b)
        {
            // Zero or less gives "—". The value is divided by 1024 up to the last unit; 1536 gives
            // "1.5" with the second unit, and bytes show no decimals.
            if (b <= 0) return "—"; string[] u = { Lang.T("o"), Lang.T("Ko"), Lang.T("Mo"), Lang.T("Go"), Lang.T("To") }; double v = b; int i = 0;
            while (v >= 1024 && i < u.Length - 1) { v /= 1024; i++; } return v.ToString(i == 0 ? "0" : "0.0", CultureInfo.CurrentCulture) + " " + u[i];
        }
        private static string FormatTime(double s)
        {
            // 3725 gives "1:02:05" and 50 gives "0:50"; NaN, infinite or negative values give "—".
            if (double.IsNaN(s) || double.IsInfinity(s) || s < 0) return "—";
            TimeSpan t = TimeSpan.FromSeconds(s); return t.TotalHours >= 1 ? string.Format("{0}:{1:00}:{2:00}", (int)t.TotalHours, t.Minutes, t.Seconds) : string.Format("{0}:{1:00}", t.Minutes, t.Seconds);
        }
        /// <summary>
        /// Splits each line at its first '=' without trimming; lines without a key are skipped,
        /// later duplicates overwrite earlier ones, and read errors reach the caller.
        /// </summary>
        private static Dictionary<string, string> ReadMap(string f) { var m = new Dictionary<string, string>(); foreach (string l in File.ReadAllLines(f, Encoding.UTF8)) { int i = l.IndexOf('='); if (i > 0) m[l.Substring(0, i)] = l.Substring(i + 1); } return m; }
    }
}
