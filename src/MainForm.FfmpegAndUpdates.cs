/*
 * Locates and probes the FFmpeg tools, maps codec choices to FFmpeg encoder names, and keeps the
 * program itself up to date. FindExe resolves the executables, TestEncoder and RunCapture run
 * external processes with drained pipes, and Probe turns ffprobe JSON into a MediaInfo.
 * DownloadFfmpeg fetches a zip from each source URL in turn until both ffmpeg.exe and ffprobe.exe
 * are found. A WinForms timer drives AutoCheck, and AutoCheckPaused defers it while downloads,
 * jobs or an update run. CheckUpdates and InstallUpdate fetch the version manifest, extract the
 * new CybeVo.exe and hand the swap to a PowerShell script that waits for this process to exit.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace CybeVo
{

    public partial class MainForm : Form
    {
        // Mise à jour automatique / manuelle : dépôt public GitHub.
        static readonly string ManifestUrl = At("https://raw.githubusercontent.com/Alrenia/VidéoStudioFlux/main/version.json");

        /// <summary>
        /// Encodes one frame of a 0.1-second 256x256 black lavfi source with the given encoder into
        /// the null muxer, so an exit code of 0 means the encoder is usable here. A run still going
        /// after 15 s is killed and counts as a failure, as does any exception, such as a missing
        /// executable.
        /// </summary>
        static bool TestEncoder(string exe, string enc)
        {
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo(exe, "-hide_banner -loglevel error -f lavfi -i color=black:s=256x256:d=0.1 -frames:v 1 -c:v " + enc + " -f null -");
                psi.UseShellExecute = false; psi.CreateNoWindow = true; psi.RedirectStandardError = true; psi.RedirectStandardOutput = true;
                using (Process p = Process.Start(psi))
                {
                    p.StandardError.ReadToEndAsync();   // drainage : un encodeur qui écrit plus qu'un tube de 4 Ko bloquerait le test pour rien
                    p.StandardOutput.ReadToEndAsync();
                    if (!p.WaitForExit(15000)) { try { p.Kill(); } catch { } return false; }
                    return p.ExitCode == 0;
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// Search order is the executable's folder, its ffmpeg and ffmpeg\bin subfolders, FfDir,
        /// VfDir\outils, then every PATH entry split on ';'. The first existing file wins, and null
        /// means none was found.
        /// </summary>
        string FindExe(string name)
        {
            List<string> dirs = new List<string>();
            dirs.Add(Path.GetDirectoryName(Application.ExecutablePath));
            dirs.Add(Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "ffmpeg"));
            dirs.Add(Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "ffmpeg", "bin"));
            dirs.Add(FfDir);
            dirs.Add(Path.Combine(VfDir, "outils"));
            string path = Environment.GetEnvironmentVariable("PATH") ?? "";
            dirs.AddRange(path.Split(';'));
            foreach (string d in dirs)
            {
                try
                {
                    if (string.IsNullOrWhiteSpace(d)) continue;
                    // PATH entries may carry padding or surrounding quotes. An entry with invalid
                    // path characters throws, and the empty catch skips it so the rest of the
                    // search goes on.
                    string c = Path.Combine(d.Trim().Trim('"'), name);
                    if (File.Exists(c)) return c;
                }
                catch { }
            }
            return null;
        }

        /// <summary>
        /// Returns stdout followed by stderr as one string, both decoded as UTF-8, so callers can
        /// search either stream's text.
        /// </summary>
        static string RunCapture(string exe, string args)
        {
            ProcessStartInfo psi = new ProcessStartInfo(exe, args);
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            psi.StandardOutputEncoding = Encoding.UTF8;
            psi.StandardErrorEncoding = Encoding.UTF8;
            using (Process p = Process.Start(psi))
            {
                Task<string> errTask = p.StandardError.ReadToEndAsync();   // drainage concurrent : nvidia-smi peut charger > 4 Ko sur stderr et bloquer la capture stdout
                // Stdout is read synchronously to its end while stderr drains on the task, so
                // neither pipe can fill up and stall the child.
                string o = p.StandardOutput.ReadToEnd();
                p.WaitForExit(AutoCheckJitterMs);
                // The wait is bounded, but errTask.Result still blocks until stderr reaches end of
                // stream.
                return o + errTask.Result;
            }
        }

        /// <summary>
        /// Never returns null, because StreamTag gives "" for a missing tag. An untagged stream
        /// therefore adds "" to the language lists and keeps them aligned one-to-one with the codec
        /// lists.
        /// </summary>
        static string StreamLang(Dictionary<string, object> s)
        {
            return StreamTag(s, "language").ToLowerInvariant();
        }

        /// <summary>
        /// Looks in the stream's "tags" object for a key matching tag case-insensitively, so
        /// "language" also matches "LANGUAGE". Returns "" when there are no tags, the key is absent
        /// or tags is not an object.
        /// </summary>
        static string StreamTag(Dictionary<string, object> s, string tag)
        {
            object tagsO;
            if (s.TryGetValue("tags", out tagsO))
            {
                Dictionary<string, object> tags = tagsO as Dictionary<string, object>;
                if (tags != null)
                    foreach (KeyValuePair<string, object> kv in tags)
                        if (kv.Key.Equals(tag, StringComparison.OrdinalIgnoreCase))
                            return Convert.ToString(kv.Value);
            }
            return "";
        }

        MediaInfo Probe(string file)
        {
            // Size is set before anything else. A missing ffprobe or any failure below still
            // returns a MediaInfo with the size and whatever fields were filled before the error.
            MediaInfo m = new MediaInfo();
            m.Size = SafeSize(file);
            if (ffprobe == null) return m;
            try
            {
                // Only stdout is redirected, and "-v quiet" keeps ffprobe's own messages off it,
                // so the captured text is the JSON document alone.
                ProcessStartInfo psi = new ProcessStartInfo(ffprobe, "-v quiet -print_format json -show_format -show_streams -show_chapters \"" + file + "\"");
                psi.UseShellExecute = false; psi.CreateNoWindow = true; psi.RedirectStandardOutput = true; psi.StandardOutputEncoding = Encoding.UTF8;
                string json;
                using (Process p = Process.Start(psi))
                {
                    // Reading the output to its end before waiting avoids a deadlock when the JSON
                    // is larger than the pipe buffer.
                    json = p.StandardOutput.ReadToEnd();
                    p.WaitForExit(20000);
                }
                JavaScriptSerializer jss = new JavaScriptSerializer();
                // The serializer's default length limit is far lower and would reject long ffprobe
                // output, such as files with many streams or chapters.
                jss.MaxJsonLength = int.MaxValue;
                Dictionary<string, object> root = jss.Deserialize<Dictionary<string, object>>(json);
                if (root == null) return m;
                object fmtO;
                if (root.TryGetValue("format", out fmtO))
                {
                    Dictionary<string, object> fmt = fmtO as Dictionary<string, object>;
                    if (fmt != null && fmt.ContainsKey("duration"))
                        double.TryParse(Convert.ToString(fmt["duration"], Inv), NumberStyles.Float, Inv, out m.Duration);
                }
                object streamsO;
                if (root.TryGetValue("streams", out streamsO))
                {
                    foreach (object so in (System.Collections.IEnumerable)streamsO)
                    {
                        Dictionary<string, object> s = so as Dictionary<string, object>;
                        if (s == null) continue;
                        string type = s.ContainsKey("codec_type") ? Convert.ToString(s["codec_type"]) : "";
                        string codec = s.ContainsKey("codec_name") ? Convert.ToString(s["codec_name"]) : "";
                        bool isPic = false;
                        if (s.ContainsKey("disposition"))
                        {
                            Dictionary<string, object> disp = s["disposition"] as Dictionary<string, object>;
                            // Streams flagged as attached_pic, such as embedded cover art, are
                            // excluded so they are never taken as the main video.
                            if (disp != null && disp.ContainsKey("attached_pic") && Convert.ToInt32(disp["attached_pic"]) == 1) isPic = true;
                        }
                        // Only the first real video stream fills the video fields. Later video
                        // streams are ignored.
                        if (type == "video" && !m.HasVideo && !isPic)
                        {
                            m.HasVideo = true; m.VCodec = codec;
                            if (s.ContainsKey("pix_fmt")) m.PixFmt = Convert.ToString(s["pix_fmt"]);
                            if (s.ContainsKey("color_transfer")) m.ColorTrc = Convert.ToString(s["color_transfer"]);
                            if (s.ContainsKey("width")) m.Width = Convert.ToInt32(s["width"]);
                            if (s.ContainsKey("height")) m.Height = Convert.ToInt32(s["height"]);
                            if (s.ContainsKey("avg_frame_rate"))
                            {
                                string fr = Convert.ToString(s["avg_frame_rate"]);
                                string[] p = fr.Split('/');
                                // avg_frame_rate is a fraction: "30000/1001" gives 29.97. A value
                                // like "0/0" fails the d > 0 test and leaves Fps unchanged.
                                if (p.Length == 2 && double.TryParse(p[0], NumberStyles.Float, Inv, out double n) && double.TryParse(p[1], NumberStyles.Float, Inv, out double d) && d > 0) m.Fps = n / d;
                            }
                        }
                        if (type == "audio")
                        {
                            // ACodec keeps the first audio stream's codec, while every audio
                            // stream adds its language and codec at the same index of ALangs and
                            // ACodecs.
                            if (!m.HasAudio) { m.HasAudio = true; m.ACodec = codec; }
                            m.ALangs.Add(StreamLang(s));
                            m.ACodecs.Add(codec);
                        }
                        else if (type == "subtitle")
                        {
                            m.SLangs.Add(StreamLang(s));
                            m.SCodecs.Add(codec);
                        }

                    }
                }
                object chO;
                if (root.TryGetValue("chapters", out chO) && chO is System.Collections.IEnumerable)
                {
                    foreach (object co in (System.Collections.IEnumerable)chO)
                    {
                        Dictionary<string, object> c = co as Dictionary<string, object>;
                        // Chapters lacking either bound are skipped entirely, so Chapters and
                        // ChapterTitles stay index-aligned.
                        if (c == null || !c.ContainsKey("start_time") || !c.ContainsKey("end_time")) continue;
                        double a, b;
                        if (double.TryParse(Convert.ToString(c["start_time"], Inv), NumberStyles.Float, Inv, out a) && double.TryParse(Convert.ToString(c["end_time"], Inv), NumberStyles.Float, Inv, out b))
                        {
                            // Each chapter is stored as a {start, end} pair in seconds.
                            m.Chapters.Add(new[] { a, b });
                            m.ChapterTitles.Add(StreamTag(c, "title"));
                        }
                    }
                }
            }
            catch { }
            return m;
        }

        /// <summary>
        /// attempt is both the index into FfZipUrls and the retry count. Attempt 0 asks the user
        /// first; each failure calls this again with attempt + 1 until the list runs out.
        /// </summary>
        void DownloadFfmpeg(int attempt)
        {
            string[] urls = FfZipUrls;
            if (attempt == 0)
            {
                if (MessageBox.Show(this, Lang.F("VidéoStudio Flux utilise FFmpeg, un moteur de conversion libre et gratuit.\n\nIl va être téléchargé (environ 100 Mo) depuis :\n{0}\n\npuis installé dans :\n{1}\n\nContinuer ?", urls[0], FfDir),
                    Lang.T("Télécharger FFmpeg"), MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            }
            // Every source has been tried; the download button is re-enabled so the user can start
            // over.
            if (attempt >= urls.Length)
            {
                btnDownload.Enabled = true;
                MessageBox.Show(this, Lang.T("Le téléchargement a échoué. Vous pouvez installer FFmpeg manuellement et placer ffmpeg.exe et ffprobe.exe à côté du programme."), Lang.T("Erreur"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12; } catch { }
            // Each attempt downloads to its own temp file name, so a failed attempt's zip never
            // collides with the next one.
            string zip = Path.Combine(Path.GetTempPath(), "cybevo_ffmpeg_" + attempt + ".zip");
            btnDownload.Enabled = false; btnStart.Enabled = false;
            Log(Lang.F("Téléchargement de FFmpeg depuis {0} …", urls[attempt]), Theme.Text);
            WebClient wc = new WebClient();
            wc.Headers.Add("User-Agent", "CybeVo/1.0");
            // WebClient raises these events on the UI thread when started from it, so the controls
            // can be updated directly. TotalBytesToReceive is -1 when the server sends no length,
            // and the total is then omitted.
            wc.DownloadProgressChanged += (s, e) => { barTotal.Value = e.ProgressPercentage / 100.0; lblFile.Text = Lang.T("Téléchargement de FFmpeg…"); lblStatus.Text = FormatSize(e.BytesReceived) + (e.TotalBytesToReceive > 0 ? " / " + FormatSize(e.TotalBytesToReceive) : "") + "  (" + e.ProgressPercentage + " %)"; };
            wc.DownloadFileCompleted += (s, e) =>
                    {
                        wc.Dispose();
                        try
                        {
                            if (e.Error != null) throw e.Error;
                            lblFile.Text = Lang.T("Extraction…"); lblStatus.Text = Lang.T("Extraction de FFmpeg…");
                            // Lets the labels repaint before extraction blocks the UI thread.
                            Application.DoEvents();
                            Directory.CreateDirectory(FfDir);
                            using (ZipArchive za = ZipFile.OpenRead(zip))
                                foreach (ZipArchiveEntry en in za.Entries)
                                {
                                    string nm = en.Name.ToLowerInvariant();
                                    // Matching is on the file name only, whatever folder it sits
                                    // in inside the archive. Both executables land flat in FfDir,
                                    // overwriting older copies.
                                    if (nm == "ffmpeg.exe" || nm == "ffprobe.exe") en.ExtractToFile(Path.Combine(FfDir, en.Name), true);
                                }
                            // FindExe checks FfDir among its other folders, so success means both
                            // tools are reachable, not only that extraction ran.
                            string f1 = FindExe("ffmpeg.exe"), f2 = FindExe("ffprobe.exe");
                            if (f1 != null && f2 != null)
                            {
                                TryDelete(zip);
                                Log(Lang.T("FFmpeg installé avec succès."), Theme.Ok);
                                lblFile.Text = Lang.T("FFmpeg prêt. Déposez une vidéo pour commencer.");
                                barTotal.Value = 0; btnDownload.Visible = false; btnStart.Enabled = true; DetectFfmpeg();
                            }
                            else
                            {
                                Log(Lang.T("FFmpeg introuvable après extraction, nouvelle tentative…"), Theme.Warn);
                                TryDelete(zip);
                                DownloadFfmpeg(attempt + 1);
                            }
                        }
                        catch (Exception ex)
                        {
                            TryDelete(zip);
                            Log(Lang.F("Échec du téléchargement (source {0}) : {1}", attempt + 1, ex.Message), Theme.Warn);
                            DownloadFfmpeg(attempt + 1);
                        }
                    };
            wc.DownloadFileAsync(new Uri(urls[attempt]), zip);
        }

        void StartAutoCheck()
        {
            // Removes the CybeVo.exe that an earlier update may have left in the temp work folder.
            TryDelete(Path.Combine(Path.GetTempPath(), "CybeVo_update", "CybeVo.exe"));
            autoTimer = new Timer();
            // The first check fires at least 2 s after start, plus a random delay below
            // AutoCheckTimeoutMs. AutoCheck then sets its own interval for every later tick.
            autoTimer.Interval = 2000 + autoRandom.Next(AutoCheckTimeoutMs);
            autoTimer.Tick += async (s, e) => await AutoCheck();
            // Stops and disposes the timer with the form so no tick fires after closing.
            FormClosed += (s, e) => { autoTimer.Stop(); autoTimer.Dispose(); };
            autoTimer.Start();
        }

        bool AutoCheckPaused
        {
            get
            {
                // A visible but disabled download button means an FFmpeg download is in progress.
                // Jobs are matched on the literal status strings "En cours" and "En attente".
                return updateBusy || (btnDownload.Visible && !btnDownload.Enabled) ||
                    dlJobs.Any(j => j.Status == "En cours" || j.Status == "En attente");
            }
        }

        async Task AutoCheck()
        {
            // The timer is stopped for the whole check so a tick cannot start a second check
            // during the await. Every path below restarts it with a new interval.
            autoTimer.Stop();
            if (AutoCheckPaused)            // téléchargement/encodage/MAJ en cours : prochain essai dans 11 min
            {
                // 660000 ms plus jitter.
                autoTimer.Interval = 660000 + autoRandom.Next(AutoCheckJitterMs);
                autoTimer.Start();
                return;
            }
            try
            {
                // The ticks query string gives each request a different URL so no cache returns an
                // old manifest. With no ETag, a 304 is not expected, so res is normally non-null.
                string[] res = await Task.Run(() => FetchVersionJson(ManifestUrl + "?t=" + DateTime.UtcNow.Ticks, null));
                // The state may have changed during the await. A result that arrives once a job or
                // update has started is dropped so no notice appears mid-task.
                if (res != null && AutoCheckPaused) res = null;
                if (res != null)
                {
                    Version latest;
                    string zipUrl;
                    bool ok = TryParseManifest(res[0], out latest, out zipUrl);
                    // A manifest that fails to parse changes nothing on screen, and the normal
                    // interval still applies.
                    if (ok && latest > CurrentVersion) ShowUpdateAvailable(latest);
                    else if (ok) ShowUpToDate();
                }
                autoTimer.Interval = AutoCheckEveryMs + autoRandom.Next(AutoCheckJitterMs);   // ~10 min
            }
            catch { autoTimer.Interval = 540000 + autoRandom.Next(AutoCheckJitterMs); }   // ~9 min si le serveur n'a pas répondu
            autoTimer.Start();
        }

        /// <summary>
        /// Returns {body, ETag header}, or null when the server answers 304 Not Modified to an
        /// If-None-Match request. Any other failure propagates to the caller. Setting TLS 1.2
        /// applies to the whole process.
        /// </summary>
        static string[] FetchVersionJson(string url, string etag)
        {
            try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12; } catch { }
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.UserAgent = "VideoStudioFlux/" + CurrentVersion.ToString(3);
            req.Timeout = AutoCheckTimeoutMs;                   // couvre DNS + connexion + en-têtes
            req.ReadWriteTimeout = AutoCheckTimeoutMs;          // et la lecture du corps
            if (!string.IsNullOrEmpty(etag)) req.Headers["If-None-Match"] = etag;
            try
            {
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                    return new[] { sr.ReadToEnd(), resp.Headers["ETag"] };
            }
            catch (WebException ex)
            {
                HttpWebResponse hr = ex.Response as HttpWebResponse;
                // A 304 arrives as a WebException, so it is recognised here and turned into a null
                // result.
                if (hr != null && hr.StatusCode == HttpStatusCode.NotModified) return null;
                throw;
            }
        }

        /// <summary>
        /// The button is restyled on every call, but the log line is written only when the version
        /// differs from the last one shown. Repeated automatic checks for the same release
        /// therefore log once.
        /// </summary>
        void ShowUpdateAvailable(Version latest)
        {
            btnUpdate.Text = "⬆ " + Lang.T("Mise à jour disponible") + " (" + latest + ")";
            btnUpdate.BackColor = Theme.Ok;
            btnUpdate.FlatAppearance.MouseOverBackColor = ControlPaint.Light(Theme.Ok, 0.15f);
            if (latest != shownVersion)
                Log(Lang.F("Nouvelle version disponible : {0} (vous avez {1}). Cliquez sur « Mise à jour » pour l'installer.", latest, CurrentVersion.ToString(3)), Theme.Ok);
            shownVersion = latest;
        }

        /// <summary>
        /// Manual check started by the button. updateBusy keeps AutoCheck paused until the finally
        /// block, and the button stays disabled for the same span.
        /// </summary>
        async void CheckUpdates()
        {
            updateBusy = true;
            btnUpdate.Enabled = false;
            Log(Lang.T("Vérification des mises à jour…"), Theme.TextDim);
            try
            {
                string[] res = await Task.Run(() => FetchVersionJson(ManifestUrl + "?t=" + DateTime.UtcNow.Ticks, null));  // bouton manuel : sans If-None-Match
                Version latest = null;
                string zipUrl = null;
                // res is null only on a 304. That response and an unparsable manifest both end
                // here.
                if (res == null || !TryParseManifest(res[0], out latest, out zipUrl))
                {
                    Log(Lang.T("Vérification impossible (information invalide ou réseau indisponible)."), Theme.Warn);
                    return;
                }
                // An equal version counts as up to date, so only a strictly newer release proceeds
                // to installation.
                if (latest <= CurrentVersion)
                {
                    ShowUpToDate();
                    Log(Lang.F("Vous avez déjà la dernière version ({0}).", CurrentVersion.ToString(3)), Theme.Ok);
                    return;
                }
                ShowUpdateAvailable(latest);
                await InstallUpdate(zipUrl, latest, JS(JObj(res[0]), "notes"));
            }
            catch (Exception ex)
            {
                Log(Lang.F("Le serveur de mise à jour n'a pas pu être joint ({0}).", ex.Message), Theme.Warn);
            }
            finally
            {
                updateBusy = false;
                btnUpdate.Enabled = true;
            }
        }

        /// <summary>
        /// Declining the prompt returns before any state changes. Every other path ends in the
        /// finally block, which re-enables the button and clears updateBusy.
        /// </summary>
        async Task InstallUpdate(string zipUrl, Version latest, string notes = "")
        {
            if (MessageBox.Show(this, Lang.F("Une nouvelle version est disponible : {0}\n\nVoulez-vous la télécharger, l'installer et redémarrer le programme ?", latest) + (notes != "" ? "\n\n" + notes : ""),
                Lang.T("Mise à jour disponible"), MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            updateBusy = true;
            btnUpdate.Enabled = false;
            string dir = Path.GetDirectoryName(Application.ExecutablePath);
            string self = Application.ExecutablePath;
            string myPid = Process.GetCurrentProcess().Id.ToString(Inv);
            // Any of these executables beside the program blocks self-update. The check happens
            // before anything is downloaded or written.
            if (new[] { "ffmpeg.exe", "ffprobe.exe", "ffplay.exe" }.Any(f => File.Exists(Path.Combine(dir, f))))   // FFmpeg intégré complet : mise à jour réservée au programme officiel
            {
                MessageBox.Show(this, Lang.T("Cette version intègre déjà FFmpeg. Téléchargez plutôt le programme officiel sur le site pour mettre à jour."), Lang.T("Mise à jour impossible"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            string work = Path.Combine(Path.GetTempPath(), "CybeVo_update");
            string zip = Path.Combine(Path.GetTempPath(), "cybevo_update.zip");
            string script = Path.Combine(Path.GetTempPath(), "cybevo_update.ps1");
            try
            {
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                Log(Lang.T("Téléchargement de la mise à jour…"), Theme.Accent);
                await Task.Run(() => { using (WebClient wc = new WebClient()) { wc.DownloadFile(zipUrl, zip); } });
                // Seul CybeVo.exe est pris dans l'archive.
                await Task.Run(() =>
                {
                    // Deleting an earlier work folder first is needed because ExtractToFile
                    // without overwrite throws if CybeVo.exe already exists there.
                    if (Directory.Exists(work)) Directory.Delete(work, true);
                    using (ZipArchive z = ZipFile.OpenRead(zip))
                    {
                        ZipArchiveEntry entry = null;
                        // The first entry named CybeVo.exe is taken, case-insensitively, from any
                        // folder in the archive. No match throws InvalidDataException, which the
                        // catch reports as a failed check.
                        foreach (ZipArchiveEntry en in z.Entries)
                            if (string.Equals(en.Name, "CybeVo.exe", StringComparison.OrdinalIgnoreCase)) { entry = en; break; }
                        if (entry == null) throw new InvalidDataException();
                        Directory.CreateDirectory(work);
                        string tmpExe = Path.Combine(work, "CybeVo.exe");
                        entry.ExtractToFile(tmpExe);
                        // GetAssemblyName throws BadImageFormatException for a file that is not a
                        // .NET assembly, and the catch treats that like a missing entry.
                        AssemblyName.GetAssemblyName(tmpExe);   // refuse un fichier qui n'est pas un assembly .NET
                    }
                });
                // The script polls every 500 ms until no process with this program's id exists. It
                // requires the installed exe to still exist, then swaps in the new file with
                // File.Replace, keeping no backup and ignoring metadata errors. It starts the exe
                // unless its own process path is that exe. Its finally block deletes the extracted
                // file, the script and the work folder from both the script's folder and TEMP.
                string[] lines = {
                    "param($sourcePid, $exeSrc, $exe)",
                    "try {",
                    "  # Le verrou du processus source se lève avec le processus lui-même : attendre en direct, jamais un délai mesuré.",
                    "  while ($true) { try { [void][Diagnostics.Process]::GetProcessById($sourcePid); Start-Sleep -Milliseconds 500 } catch { break } }",
                    "  if (-not (Test-Path $exe)) { throw [IO.FileNotFoundException]::new() }",
                    "  [IO.File]::Replace($exeSrc, $exe, [NullString]::Value, $true)",   // $null would reach .NET as \"\" and be refused
                    "  if (-not ((Get-Process -Id $PID).Path -eq $exe)) { Start-Process -FilePath $exe }",
                    "} finally {",
                    "  Start-Sleep -Milliseconds 600",
                    "  try { Remove-Item $exeSrc -Force -ErrorAction SilentlyContinue } catch {}",
                    "  foreach ($d in @($PSScriptRoot, $env:TEMP)) { foreach ($f in @('cybevo_update.ps1', 'CybeVo_update')) { try { Remove-Item (Join-Path $d $f) -Recurse -Force -ErrorAction SilentlyContinue } catch {} } }",
                    "}"
                };
                File.WriteAllLines(script, lines, Encoding.UTF8);
                // Paths are wrapped by Q so spaces survive. The pid is formatted with the
                // invariant culture so the script receives plain digits.
                ProcessStartInfo psi = new ProcessStartInfo("powershell.exe", "-NoProfile -NonInteractive -ExecutionPolicy Bypass -File \"" + script + "\" -sourcePid " + myPid + " -exeSrc " + Q(Path.Combine(work, "CybeVo.exe")) + " -exe " + Q(self));
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                Process ps = Process.Start(psi);            // d'abord le successeur…
                // A script process that failed to start or has already exited cannot complete the
                // swap. Throwing here keeps the program running instead of closing.
                if (ps == null || ps.HasExited) throw new Win32Exception(1016);
                ps.Dispose(); TryDelete(zip);
                Log(Lang.T("Mise à jour prête : redémarrage…"), Theme.Ok);
                // The short delay lets the log line appear before the form closes. The script only
                // replaces the file once this process is gone.
                await Task.Delay(600);
                Close();                                    // …puis sortie du processus source

            }
            catch (Exception ex)
            {
                if (ex is InvalidDataException || ex is BadImageFormatException)
                    Log(Lang.T("Échec de la vérification de sécurité : aucune mise en place. Nouvelle vérification dans quelques minutes."), Theme.Warn);
                else
                    Log(Lang.F("La mise à jour a échoué ({0}).", ex.Message), Theme.Warn);
                // On failure the zip and script are removed. The extracted exe in the work folder
                // is deleted by StartAutoCheck on a later launch.
                TryDelete(zip);
                TryDelete(script);
            }
            finally
            {
                // Le processus se termine via Close() au succès.
                btnUpdate.Enabled = true;
                // Also reached after Close() on success, since Close() returns and the finally
                // block then runs.
                updateBusy = false;
            }
        }

        /// <summary>
        /// Wraps a value in double quotes for a command line, for example C:\My Apps\x.exe becomes
        /// "C:\My Apps\x.exe". Quotes inside the value are left as they are.
        /// </summary>
        static string Q(string s)
        {
            return "\"" + s + "\"";
        }

        /// <summary>
        /// Formats with at most three decimals and a '.' separator, whatever the user's culture:
        /// 2.5 gives "2.5", 3.0 gives "3", 1.23456 gives "1.235".
        /// </summary>
        static string F(double d)
        {
            return d.ToString("0.###", Inv);
        }

        /// <summary>
        /// Accepts seconds, m:s or h:m:s, with ',' taken as '.'. Each part is a base-60 digit:
        /// "1:02:03.5" gives (1*60+2)*60+3.5 = 3723.5, and "90,5" gives 90.5. Empty input, more
        /// than three parts, a negative part or an unparsable part such as the empty one in "1::2"
        /// all give null.
        /// </summary>
        static double? ParseTime(string s)
        {
            s = (s ?? "").Trim().Replace(',', '.');
            if (s == "") return null;
            double total = 0;
            string[] parts = s.Split(':');
            if (parts.Length > 3) return null;
            foreach (string part in parts)
            {
                double v;
                if (!double.TryParse(part, NumberStyles.Float, Inv, out v) || v < 0) return null;
                total = total * 60 + v;
            }
            return total;
        }

        static string EscFilterPath(string p)
        {
            // Backslashes become '/' first, so the backslashes added to escape colons are not
            // turned into slashes. Example: C:\v\a.srt becomes C\:/v/a.srt.
            return p.Replace("\\", "/").Replace(":", "\\:");
        }

        static string EscDrawText(string t)
        {
            // Backslashes are doubled first so the escape added before each colon stays single.
            // Straight quotes become typographic ones, so the text cannot end a quoted option
            // value.
            return t.Replace("\\", "\\\\").Replace("'", "’").Replace(":", "\\:").Replace("\"", "”");
        }

        /// <summary>
        /// For h264, hevc and av1, hw 1, 2 and 3 select the _nvenc, _qsv and _amf encoders; any
        /// other value gives the software encoder. vp9 has a hardware variant only for hw 2.
        /// Unknown keys fall back to libx264.
        /// </summary>
        string VideoEncoder(string key, int hw)
        {
            switch (key)
            {
                case "h264":
                    if (hw == 1) return "h264_nvenc";
                    if (hw == 2) return "h264_qsv";
                    if (hw == 3) return "h264_amf";
                    return "libx264";
                case "hevc":
                    if (hw == 1) return "hevc_nvenc";
                    if (hw == 2) return "hevc_qsv";
                    if (hw == 3) return "hevc_amf";
                    return "libx265";
                case "av1":
                    if (hw == 1) return "av1_nvenc";
                    if (hw == 2) return "av1_qsv";
                    if (hw == 3) return "av1_amf";
                    // An empty encoders list means the available encoders are unknown, and
                    // libsvtav1 is assumed. Otherwise libaom-av1 is used when libsvtav1 is not
                    // listed.
                    return encoders.Count == 0 || encoders.Contains("libsvtav1") ? "libsvtav1" : "libaom-av1";
                case "vp9":
                    return hw == 2 ? "vp9_qsv" : "libvpx-vp9";
                case "mpeg4": return "mpeg4";
                case "mpeg2": return "mpeg2video";
                case "prores": return "prores_ks";
                case "vp8": return "libvpx";
                case "theora": return "libtheora";
                case "ffv1": return "ffv1";
                case "wmv2": return "wmv2";
                default: return "libx264";
            }
        }

        /// <summary>
        /// Maps the audio setting key to an FFmpeg encoder name. Unknown keys fall back to aac,
        /// matching the "aac" key.
        /// </summary>
        static string AudioEncoder(string key)
        {
            switch (key)
            {
                case "aac": return "aac";
                case "mp3": return "libmp3lame";
                case "opus": return "libopus";
                case "vorbis": return "libvorbis";
                case "flac": return "flac";
                case "pcm": return "pcm_s16le";
                case "pcm_be": return "pcm_s16be";
                case "ac3": return "ac3";
                case "eac3": return "eac3";
                case "mp2": return "mp2";
                case "wma": return "wmav2";
                default: return "aac";
            }
        }

        /// <summary>
        /// Maps a setting key to the codec name it may have in ffprobe's codec_name field. For
        /// example, "mpeg2" becomes "mpeg2video". Keys not listed pass through unchanged, so "h264"
        /// stays "h264".
        /// </summary>
        static string ProbeName(string key)
        {
            switch (key)
            {
                case "mpeg2": return "mpeg2video";
                case "mp3": return "mp3";
                case "pcm": return "pcm_s16le";
                case "pcm_be": return "pcm_s16be";
                case "wma": return "wmav2";
                default: return key;
            }
        }

        /// <summary>
        /// True only when every video control is at its default: index 0, unchecked, no text,
        /// brightness 0, contrast and saturation 100. Speed must be 1 with no start or end trim,
        /// and the subtitle choice must be anything but index 2. Changing any one of them makes the
        /// result false.
        /// </summary>
        bool VideoUntouched(double speed, double? start, double? end)
        {
            return cbRes.SelectedIndex == 0 && cbFps.SelectedIndex == 0 && cbRotate.SelectedIndex == 0 &&
                cbDeint.SelectedIndex == 0 && cbDenoise.SelectedIndex == 0 && cbSharpen.SelectedIndex == 0 &&
                !chkGray.Checked && !chkFade.Checked && cbCrop.SelectedIndex == 0 && cbPad.SelectedIndex == 0 &&
                !chkDetelecine.Checked && !chkDeblock.Checked && !chkChromaNr.Checked &&
                cbColor.SelectedIndex == 0 && cbBitDepth.SelectedIndex == 0 && cbTune.SelectedIndex == 0 &&
                cbProfile.SelectedIndex == 0 && cbLevel.SelectedIndex == 0 && cbFpsMode.SelectedIndex == 0 &&
                txtEncOpts.Text.Trim() == "" && cbSubs.SelectedIndex != 2 &&
                tbBright.Value == 0 && tbContrast.Value == 100 && tbSat.Value == 100 &&
                txtWatermark.Text.Trim() == "" && speed == 1 && !start.HasValue && !end.HasValue;
        }

    }
}
