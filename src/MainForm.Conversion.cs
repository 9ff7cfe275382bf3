/*
 * Handles self-update and batch conversion for the main form. DoUpdateAsync downloads a ZIP and
 * pulls CybeVo.exe out of it into a temp folder. It then writes a cmd script that waits for this
 * process to end, copies the new program over the running one and restarts it, and finally exits
 * the application. StartConversion resets every unfinished job and runs ConvertOne on a bounded
 * number of them at once, topping up from a queue as each one ends. It then reports the shared
 * counters (stOk, stFail, stSkip, stIn, stOut) and runs the chosen after-action. ConvertOne runs
 * ffmpeg in one or two passes, retrying once in compatible mode when a hardware-accelerated run
 * fails.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Media;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace CybeVo
{
    // L'interface graphique et le déroulement d'une conversion.
    public partial class MainForm : Form
    {
        // ====================================================================
        // Mise à jour automatique
        // ====================================================================
        private async Task DoUpdateAsync(string zipUrl, Version latest)
        {
            // The download, the extracted program and the script all sit in one temp folder that
            // later updates reuse.
            string tmp = Path.Combine(Path.GetTempPath(), "CybeVo_update");
            string zip = Path.Combine(tmp, "update.zip");
            string newExe = Path.Combine(tmp, "CybeVo.exe");
            string curExe = Application.ExecutablePath;
            // Start stays disabled for the whole download; only the catch block enables it again,
            // because the success path ends by exiting the application.
            btnStart.Enabled = false; btnUpdate.Text = Lang.T("Téléchargement…");
            lblFile.Text = Lang.F("Téléchargement de VidéoStudio Flux {0}…", latest.ToString());
            try
            {
                Directory.CreateDirectory(tmp);
                using (var wc = new WebClient())
                {
                    wc.Headers.Add("User-Agent", "CybeVo/" + CurrentVersion.ToString(3));
                    wc.DownloadProgressChanged += (s, e) =>
                    {
                        // When the server sends no total size, TotalBytesToReceive is not positive
                        // and the percentage stays 0. Example: 5 MB of 20 MB gives 25, so the bar
                        // gets 0.25, since the bar takes a fraction from 0 to 1.
                        double pct = e.TotalBytesToReceive > 0 ? e.BytesReceived * 100.0 / e.TotalBytesToReceive : 0;
                        barTotal.Value = Math.Min(100, pct) / 100;
                        lblFile.Text = Lang.F("Téléchargement… {0} %  —  {1} / {2} Mo", Math.Round(pct), (e.BytesReceived / 1048576.0).ToString("0.0"), (e.TotalBytesToReceive / 1048576.0).ToString("0.0"));
                    };
                    // The tick count makes every request URL different, so a cached copy of an
                    // older archive is not returned.
                    await wc.DownloadFileTaskAsync(new Uri(zipUrl + "?t=" + DateTime.UtcNow.Ticks), zip);
                }
                // Extraction du programme depuis le ZIP.
                await Task.Run(() =>
                {
                    // A program left over from an earlier run is deleted first, so the File.Exists
                    // check below only succeeds if this archive really held the program.
                    if (File.Exists(newExe)) File.Delete(newExe);
                    using (var archive = ZipFile.OpenRead(zip))
                    {
                        // Entries are matched on file name alone, ignoring the folder inside the
                        // archive and letter case; the first match wins.
                        var entry = archive.Entries.FirstOrDefault(en => string.Equals(en.Name, "CybeVo.exe", StringComparison.OrdinalIgnoreCase));
                        if (entry != null) entry.ExtractToFile(newExe, true);
                    }
                });
                // An archive without the program ends here and goes through the same failure path
                // as a download error.
                if (!File.Exists(newExe)) throw new IOException(Lang.T("Le fichier téléchargé ne contient pas CybeVo.exe."));
                // Script de remplacement (évite le verrouillage du fichier pendant l'exécution).
                int pid = Process.GetCurrentProcess().Id;
                string pidS = pid.ToString(Inv);
                string bat = Path.Combine(tmp, "update.cmd");
                // The script loops while tasklist still shows this PID, pausing about a second
                // through two pings, because the running program cannot be overwritten. If the
                // copy fails it starts the downloaded copy from temp instead; otherwise it
                // restarts the original path. At the end it deletes itself. It is written in the
                // OEM code page so that cmd reads non-ASCII paths correctly.
                File.WriteAllText(bat,
                    "@echo off\r\n" +
                    ":wait\r\n" +
                    "tasklist /FI \"PID eq " + pidS + "\" | find \"" + pidS + "\" >nul && (ping -n 2 127.0.0.1 >nul & goto wait)\r\n" +
                    "copy /y \"" + newExe + "\" \"" + curExe + "\" >nul || (start \"\" \"" + newExe + "\" & goto fin)\r\n" +
                    "start \"\" \"" + curExe + "\"\r\n" +
                    ":fin\r\n" +
                    "(goto) 2>nul & erase \"%~f0\"\r\n", Encoding.GetEncoding(System.Globalization.CultureInfo.CurrentCulture.TextInfo.OEMCodePage));
                Log(Lang.T("Mise à jour téléchargée. Redémarrage de VidéoStudio Flux…"), Theme.Ok);
                // Settings are saved before exit so that the restarted program finds them.
                SaveSettings();
                var psi = new ProcessStartInfo("cmd.exe", "/c \"" + bat + "\"");
                psi.CreateNoWindow = true; psi.UseShellExecute = false; psi.WindowStyle = ProcessWindowStyle.Hidden;
                Process.Start(psi);
                // Exiting lets the process end, which releases the script's wait loop.
                Application.Exit();
            }
            catch (Exception ex)
            {
                btnStart.Enabled = true;
                ShowUpdateAvailable(latest);
                barTotal.Value = 0; lblFile.Text = Lang.T("La mise à jour a échoué.");
                Log(Lang.T("Échec de la mise à jour : ") + ex.Message, Theme.Err);
                MessageBox.Show(this, Lang.F("La mise à jour a échoué :\n{0}\n\nVous pouvez la télécharger manuellement sur videostudioflux.netlify.app.", ex.Message), "VidéoStudio Flux", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        // ====================================================================
        // Conversion
        // ====================================================================
        private async void StartConversion()
        {
            // Guard against re-entry while a batch is running.
            if (running) return;
            // If no ffmpeg can be found, a download starts and this call returns; the user has to
            // start the conversion again afterwards.
            if (ffmpeg == null) { DetectFfmpeg(); if (ffmpeg == null) { DownloadFfmpeg(0); return; } }
            // Job states are French string literals, so "Terminé" must match exactly the value set
            // in ConvertOne.
            var todo = jobs.Where(j => j.Status != "Terminé").ToList();
            if (todo.Count == 0)
            {
                if (jobs.Count == 0) AddFilesDialog();
                else MessageBox.Show(this, Lang.T("Tous les fichiers sont déjà convertis.\nUtilisez « Réinitialiser statuts » pour les reconvertir."), "VidéoStudio Flux", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            SaveSettings();
            // reserved is emptied for each batch; ConvertOne removes an output path from it when a
            // conversion fails.
            running = true; cancelAll = false; paused = false;
            reserved.Clear();
            SetRunningUi(true);
            batch = todo;
            foreach (var j in todo)
            {
                j.Status = "En attente"; j.Progress = 0; j.Speed = 0; j.Note = null;
                // This value comes from the probed duration, or is 0 when the file is not yet
                // probed; ConvertOne replaces it with the value returned by BuildArgs.
                j.Expected = j.Info != null ? j.Info.Duration : 0;
                RefreshItem(j);
            }
            stOk = stFail = stSkip = 0; stIn = stOut = 0;
            var sw = Stopwatch.StartNew();
            // The slot count is capped by the number of jobs: 4 slots for 2 files gives 2.
            int slots = Math.Min(ParallelSlots(), todo.Count);
            Log("─── " + Lang.F("Conversion de {0} fichier(s) vers .{1}", todo.Count, Containers[cbContainer.SelectedIndex].Ext) + (slots > 1 ? " — " + Lang.F("{0} en parallèle", slots) : "") + " ───", Theme.Accent);

            // First the slots are filled from the queue. Then each finished task is removed and
            // another is dequeued in its place. Once cancelAll is set, no new job starts, but
            // running ones are still awaited; jobs left in the queue keep the state "En attente".
            var queue = new Queue<Job>(todo);
            var active = new List<Task>();
            while (!cancelAll && queue.Count > 0 && active.Count < slots)
                active.Add(ConvertOne(queue.Dequeue()));
            while (active.Count > 0)
            {
                var done = await Task.WhenAny(active);
                active.Remove(done);
                // If the form was closed, no control is touched any more.
                if (IsDisposed) return;
                while (!cancelAll && active.Count < slots && queue.Count > 0)
                    active.Add(ConvertOne(queue.Dequeue()));
            }
            sw.Stop();
            running = false; paused = false;
            SetRunningUi(false);
            barFile.Value = cancelAll ? 0 : 1; barTotal.Value = cancelAll ? 0 : 1;
            // Example: 3 successes and 1 failure give "3 réussi(s), 1 échec(s) — " followed by the
            // elapsed time.
            string batchSummary = Lang.F("{0} réussi(s)", stOk) + (stFail > 0 ? ", " + Lang.F("{0} échec(s)", stFail) : "") + (stSkip > 0 ? ", " + Lang.F("{0} ignoré(s)", stSkip) : "") + " — " + FormatTime(sw.Elapsed.TotalSeconds);
            lblFile.Text = Lang.T(cancelAll ? "Conversion annulée." : "Conversion terminée !");
            lblStatus.Text = batchSummary + (stOut > 0 ? "   •   " + FormatSize(stIn) + " → " + FormatSize(stOut) : "");
            Log("─── " + batchSummary + " ───", stFail > 0 ? Theme.Warn : Theme.Ok);
            Text = Lang.T("VidéoStudio Flux — Téléchargeur & convertisseur vidéo");
            // A cancelled batch gets no after-action, sound or notification.
            if (cancelAll) return;
            AfterConversionBatch();
            if (chkSound.Checked)
            {
                if (stFail > 0) SystemSounds.Exclamation.Play(); else SystemSounds.Asterisk.Play();
            }
            if (chkNotify.Checked)
            {
                tray.Visible = true;
                tray.ShowBalloonTip(5000, "VidéoStudio Flux — " + Lang.T("Conversion terminée !"), batchSummary, stFail > 0 ? ToolTipIcon.Warning : ToolTipIcon.Info);
            }
            // Index 1 opens the folder of the first finished job, 2 schedules a shutdown in 60 s,
            // 3 closes the form; any other index does nothing.
            switch (cbAfter.SelectedIndex)
            {
                case 1: OpenOutputFolder(todo.FirstOrDefault(j => j.Status == "Terminé")); break;
                case 2:
                    try { Process.Start(new ProcessStartInfo("shutdown", "/s /t 60 /c \"" + Lang.T("VidéoStudio Flux : conversion terminée. Extinction dans 60 s (shutdown /a pour annuler).") + "\"") { CreateNoWindow = true, UseShellExecute = false }); }
                    catch (Exception ex) { Log(ex.Message, Theme.Err); }
                    break;
                case 3: Close(); break;
            }
        }

        private async Task ConvertOne(Job job)
        {
            // Probing and crop detection run once per job, and the results stay on the job for
            // later runs.
            if (job.Info == null) job.Info = await Task.Run(() => Probe(job.Input));
            if (cbCrop.SelectedIndex == 1 && job.Crop == null)
            {
                job.Crop = await Task.Run(() => DetectCrop(job));
                // A crop string is only logged when it has four colon-separated parts, whose first
                // two are shown as width×height.
                if (job.Crop != null) { var wh = job.Crop.Split(':'); if (wh.Length == 4) Log("  ✂ " + Lang.F("Recadrage automatique : {0}", wh[0] + "×" + wh[1]), Theme.Muted); }
            }
            // safe is false on the first attempt and true on the retry, so a risky job loops at
            // most twice.
            bool safe = false;
            while (true)
            {
                if (cancelAll || IsDisposed) return;
                string output; double expected; string skipNote;
                // A null result means the job is not run: the skipNote "IGNORE" marks an existing
                // output, and any other text is an error message shown to the user.
                string args = BuildArgs(job, false, safe, out output, out expected, out skipNote);
                if (args == null)
                {
                    if (skipNote == "IGNORE") { job.Status = "Ignoré (existe)"; stSkip++; Log(Lang.T("Ignoré (déjà existant) : ") + Path.GetFileName(output), Theme.Warn); }
                    else { job.Status = "Erreur"; stFail++; job.Note = skipNote; Log("✖ " + Path.GetFileName(job.Input) + " : " + skipNote, Theme.Err); }
                    RefreshItem(job); UpdateTotals();
                    return;
                }
                job.Output = output; job.Expected = expected; job.Status = "En cours"; job.Progress = 0; job.Speed = 0;
                RefreshItem(job);
                // Scrolls only while the item still belongs to a list view.
                if (job.Item.ListView != null) lv.EnsureVisible(job.Item.Index);
                Log("▶ " + Path.GetFileName(job.Input) + "  →  " + output + (job.Smart ? "   ⚡ " + Lang.T("copie intelligente") : "") + ((job.Risky && !safe) ? "   ⚙ " + Lang.T("accélération matérielle") : ""), Theme.Text);
                UpdateTotals();
                var jsw = Stopwatch.StartNew();
                bool lowPrio = cbPriority.SelectedIndex == 1;
                job.ProgBase = 0; job.ProgMul = 1;
                int code;
                if (job.Pass1 != null)
                {
                    // Deux passes : l'analyse (rapide) puis l'encodage final — barre de progression sur l'ensemble.
                    job.ProgMul = 0.5;
                    Log("  " + Lang.T("Passe 1 / 2 : analyse…"), Theme.Muted);
                    code = await RunFfmpeg(job, job.Pass1, lowPrio);
                    // Pass two runs only if pass one exits with 0 and nothing was cancelled; code
                    // then holds the exit code of the last pass that ran.
                    if (code == 0 && !cancelAll && !IsDisposed)
                    {
                        job.ProgBase = 0.5;
                        Log("  " + Lang.T("Passe 2 / 2 : encodage…"), Theme.Muted);
                        code = await RunFfmpeg(job, args, lowPrio);
                    }
                    // Pass logs are cleaned whether or not pass two ran.
                    CleanPassLogs(job.PassLog);
                }
                else
                {
                    code = await RunFfmpeg(job, args, lowPrio);
                }
                // Base and factor go back to covering the whole range before the job's final state
                // is set.
                job.ProgBase = 0; job.ProgMul = 1;
                jsw.Stop();
                if (IsDisposed) return;
                if (cancelAll)
                {
                    job.Status = "Annulé"; job.Progress = 0;
                    // A cancelled job's partial output is deleted.
                    TryDelete(output);
                }
                else if (code == 0 && SafeSize(output) > 0)
                {
                    job.Status = "Terminé"; job.Progress = 1;
                    stOk++;
                    long outSize = SafeSize(output), inSize = SafeSize(job.Input);
                    stIn += inSize; stOut += outSize;
                    // The change is computed in whole percent with integer division: 200 MB in and
                    // 50 MB out gives −75 %, and 300 MB out gives +50 %. With an input size of 0
                    // the percentage is left out, which avoids dividing by zero.
                    job.Note = "✔ " + Path.GetFileName(output) + "  •  " + FormatSize(outSize)
                        + (inSize > 0 ? "  (" + (outSize <= inSize ? "−" + (100 - outSize * 100 / inSize) : "+" + (outSize * 100 / inSize - 100)) + " %)" : "")
                        + "  •  " + FormatTime(jsw.Elapsed.TotalSeconds) + (job.Smart ? "  •  ⚡ " + Lang.T("copie intelligente") : "");
                    Log(Lang.F("✔ {0} en {1}", Path.GetFileName(output), FormatTime(jsw.Elapsed.TotalSeconds)) + " — " + FormatSize(inSize) + " → " + FormatSize(outSize)
                        + (inSize > 0 ? "  (" + (outSize <= inSize ? "-" + (100 - outSize * 100 / inSize) : "+" + (outSize * 100 / inSize - 100)) + " %)" : ""), Theme.Ok);
                }
                else
                {
                    TryDelete(output);
                    // Un échec peut venir du renfort matériel : on retente en mode compatible.
                    reserved.Remove(output);
                    // Only a hardware-accelerated first attempt is retried; a failure in
                    // compatible mode is final.
                    if (job.Risky && !safe)
                    {
                        Log("  ⚠ " + Lang.T("Échec avec l'accélération matérielle : nouvel essai en mode compatible…"), Theme.Warn);
                        safe = true;
                        continue;
                    }
                    job.Status = "Erreur"; stFail++;
                    job.Note = Lang.F("Échec de la conversion (code {0}) — détails dans le journal", code);
                    Log("✖ " + Path.GetFileName(job.Input) + " : " + Lang.F("échec (code {0}). Consultez les messages ci-dessus.", code), Theme.Err);
                }
                job.Speed = 0; RefreshItem(job); UpdateTotals();
                // Every outcome except the retry leaves the loop here.
                break;
            }
        }

        // ====================================================================
        // Utilitaires divers
        // ====================================================================
        private async void MakeThumbnail()
        {
            var job = Selected();
            if (job == null || ffmpeg == null) return;
            // The frame is taken at 30 % of the duration: 120 s gives 36 s. With no known duration
            // it falls back to 1 s.
            double t = job.Info != null && job.Info.Duration > 0 ? job.Info.Duration * 0.3 : 1;
            // Index 1 writes to the chosen output folder; any other choice writes next to the
            // source file.
            string dir = cbOutMode.SelectedIndex == 1 ? txtOutDir.Text : Path.GetDirectoryName(job.Input);
            string outp = Path.Combine(dir, Path.GetFileNameWithoutExtension(job.Input) + "_miniature.jpg");
            // A failure to create the folder is ignored; ffmpeg then cannot write, and the missing
            // file is reported below.
            try { Directory.CreateDirectory(dir); } catch { }
            // -ss before -i seeks in the input, -frames:v 1 writes a single image, -q:v 2 sets
            // JPEG quality, and -y overwrites an existing thumbnail.
            string args = "-hide_banner -loglevel error -y -ss " + F(t) + " -i " + Q(job.Input) + " -frames:v 1 -q:v 2 " + Q(outp);
            Log(Lang.T("Extraction de la miniature…"), Theme.Text);
            await Task.Run(() => RunCapture(ffmpeg, args));
            if (File.Exists(outp))
            {
                Log("✔ " + Lang.T("Miniature : ") + outp, Theme.Ok);
                // Opens the image with its default program; any error from that is ignored.
                try { Process.Start(outp); } catch { }
            }
            else Log("✖ " + Lang.T("Impossible d'extraire la miniature."), Theme.Err);
        }
    }
}
