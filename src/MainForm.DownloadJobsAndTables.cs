/*
 * Runs the download tab's side of the main form and holds the lookup tables behind the conversion
 * options. OnDlLine reads each tagged output line from a download process and updates that DlJob's
 * title, format weights, per-format progress and output files, then refreshes its card, the global
 * bar and the status header. dlActive holds jobs whose process is running, while dlJobs holds
 * every card in the list. Finished files reach the conversion list through SendToConvert and
 * AddPaths, and autoConvPending carries a start request past a running batch until
 * AfterConversionBatch. Several name tables have a matching key or value table of the same length,
 * and entries pair by index.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using System.Media;

namespace CybeVo {
    public partial class MainForm : Form {
        public ComboBox cbPreset;
        private Label lblStatus;
        /// <summary>
        /// List of conversion jobs. AddPaths sets each item's Tag to its Job and sets job.Item back
        /// to the item, so either side can be reached from the other.
        /// </summary>
        private ListView lv;
        /// <summary>
        /// Takes a fraction from 0 to 1. OnUpdateDownloadProgress also drives it, turning the
        /// event's percentage into that range.
        /// </summary>
        private GradientBar barTotal;
        /// <summary>
        /// Conversion queue. AddPaths compares Input case-insensitively, so one path never appears
        /// twice.
        /// </summary>
        private List<Job> jobs = new List<Job>();
        private string ffmpeg;
        /// <summary>
        /// While a conversion batch is running, SendToConvert sets autoConvPending instead of
        /// starting another batch.
        /// </summary>
        private bool running;

        /// <summary>
        /// Shows the mean Card.Progress of all active downloads, or the current item's progress
        /// when none are active.
        /// </summary>
        private GradientBar dlBar;
        private FlowLayoutPanel dlList;
        /// <summary>
        /// Every card shown in the download list, finished ones included. The Remove menu item
        /// takes a job out of here only while it is not in dlActive.
        /// </summary>
        private readonly List<DlJob> dlJobs = new List<DlJob>();
        /// <summary>
        /// Jobs whose process is running. Several can run at once, which is why the global bar and
        /// the header average over this list.
        /// </summary>
        private readonly List<DlJob> dlActive = new List<DlJob>();
        /// <summary>
        /// Set when a request to start converting arrives during a running batch.
        /// AfterConversionBatch consumes it.
        /// </summary>
        private bool autoConvPending;

        // Reçoit une ligne stdout de yt-dlp (marqueurs VFP/VFI/VFN/VFF/VFD, sinon journal).
        private void OnDlLine(DlJob job, string l) {
            // Fields are read by position. The title is everything from field 7 on, joined back
            // with '|', so a title that contains pipes stays whole.
            if (l.StartsWith("VFI|")) {
                string[] f = l.Split('|');
                if (f.Length >= 8) {
                    job.Title = string.Join("|", f.Skip(7));
                    // With a playlist count above 1, the card title is prefixed with the position,
                    // e.g. "3/10 · " followed by the title.
                    job.Card.Title = (job.Count > 1 ? job.Index + "/" + job.Count + " · " : "") + job.Title;
                    List<string> bits = new List<string>();
                    // Fields equal to "NA", "none" or "audio only" are dropped, so the detail line
                    // lists only the known values, joined by bullets.
                    if (f[1] != "NA" && f[1] != "audio only") bits.Add(f[1]);
                    if (f[3] != "NA" && f[3] != "none") bits.Add(CodecLabel(f[3]));
                    if (f[4] != "NA" && f[4] != "none") bits.Add(CodecLabel(f[4]));
                    if (f[6] != "NA") bits.Add(f[6]);
                    job.Card.Detail = string.Join(" • ", bits);
                }
                // Runs even when the line has too few fields. Each new entry starts with empty
                // format progress and weights, so a playlist's next entry does not inherit the
                // percentages of the previous one.
                job.Parts.Clear(); job.Weights.Clear(); return;
            }
            if (l.StartsWith("VFN|")) {
                string[] f = l.Split('|');
                int a, b;
                // Index and count change only when both numbers parse. They feed the playlist
                // mapping in the progress branch.
                if (f.Length >= 3 && int.TryParse(f[1], out a) && int.TryParse(f[2], out b)) { job.Index = a; job.Count = b; }
                return;
            }
            if (l.StartsWith("VFF|")) {
                // The payload is a JSON array of format objects. A line that fails to parse leaves
                // the existing weights unchanged.
                object[] arr = JArr(l.Substring(4).Trim());
                if (arr != null)
                    foreach (object o in arr) {
                        Dictionary<string, object> d = o as Dictionary<string, object>;
                        if (d == null) continue;
                        // Weight fallback: filesize if positive, else filesize_approx, else tbr.
                        // For example, sizes of 0 and 0 with a tbr of 128 give a weight of 128,
                        // and all zeros give 1.0. A repeated format_id overwrites the earlier
                        // weight.
                        double sz = JD(d, "filesize") > 0 ? JD(d, "filesize") : (JD(d, "filesize_approx") > 0 ? JD(d, "filesize_approx") : JD(d, "tbr"));
                        job.Weights[JS(d, "format_id")] = sz > 0 ? sz : 1.0;
                    }
                return;
            }
            if (l.StartsWith("VFP|")) {
                string[] p = l.Split('|');
                // Progress lines with fewer than 9 fields are ignored. Field 1 is the format id, 2
                // the percent, 6 the speed and 7 the ETA.
                if (p.Length < 9) return;
                // Item progress is a size-weighted mean over its formats. Example: weights
                // video=300 and audio=100, video done (1.0) and audio at 0.5, gives tw=400 and
                // bw=350, so raw=0.875. If only video has started, at 0.5, the audio weight still
                // counts in tw: 150/400 = 0.375.
                double pc, tw = 0, bw = 0;
                // A value such as "45.3%" loses its percent sign. If parsing fails, pc is left at
                // 0, and Math.Min caps the part at 1.0.
                double.TryParse(p[2].Trim().TrimEnd('%'), NumberStyles.Float, Inv, out pc);
                job.Parts[p[1]] = Math.Min(1, pc / 100.0);
                foreach (KeyValuePair<string, double> kv in job.Parts) {
                    double w;
                    // A format id with no known weight gets the average of the known weights, or 1
                    // when no weights exist, so it still counts in the mean.
                    if (!job.Weights.TryGetValue(kv.Key, out w)) w = job.Weights.Count > 0 ? job.Weights.Values.Average() : 1;
                    tw += w; bw += w * kv.Value;
                }
                // Formats with a weight that have not reported progress yet add only to tw. This
                // keeps a finished first format from showing the whole item as done.
                foreach (KeyValuePair<string, double> kv in job.Weights) if (!job.Parts.ContainsKey(kv.Key)) tw += kv.Value;
                // The plain percentage is used only when the total weight is zero.
                double raw = tw > 0 ? bw / tw : pc / 100.0;
                // Maps entry progress onto the whole playlist. For example, Index 3, Count 10 and
                // raw 0.5 give (2 + 0.5) / 10 = 0.25.
                double itemP = job.Count > 1 && job.Index > 0 ? (job.Index - 1 + raw) / job.Count : raw;
                job.Card.Progress = itemP;
                // Barre globale : moyenne des fichiers en cours (les files sont parallèles).
                dlBar.Value = dlActive.Count > 0 ? dlActive.Average(j2 => j2.Card.Progress) : itemP;

                // Speed and ETA are hidden when they are empty, "NA" or start with "Unknown".
                // Speed units are relabelled to French abbreviations.
                string spd = p[6].Trim(), eta = p[7].Trim();
                // The detail text shows the raw per-entry percent, while the status header below
                // shows the playlist-wide itemP.
                string detail = (int)(raw * 100) + " %" +
                                (spd != "NA" && spd != "" && !spd.StartsWith("Unknown") ? "  •  " + spd.Replace("MiB/s", " Mo/s").Replace("KiB/s", " Ko/s") : "") +
                                (eta != "NA" && eta != "" && !eta.StartsWith("Unknown") ? "  •  " + Lang.F("reste {0}", eta) : "");
                SetCard(job, detail, Theme.Text);
                // With more than one active download, the header shows the count and the global
                // percent, and the detail lists each active title cut to 40 characters with its
                // own percent.
                if (dlActive.Count > 1) {
                    string head = Lang.F("{0} téléchargements en cours", dlActive.Count) + "  " + (int)(dlBar.Value * 100) + " %";
                    SetDlStatus(head, string.Join("   •   ", dlActive.Select(j2 => Shorten(j2.Title, 40) + " " + (int)(j2.Card.Progress * 100) + " %")), Theme.Text);
                } else {
                    string head = Lang.T("Téléchargement en cours...") + "  " + (int)(itemP * 100) + " %";
                    SetDlStatus(head, (job.Count > 1 ? job.Index + "/" + job.Count + " · " : "") + job.Title + "   " + detail, Theme.Text);
                }
                return;
            }
            if (l.StartsWith("VFD|")) {
                // Each output path is recorded once. A non-empty Files list is what enables the
                // Play, Open folder and Convert menu items.
                string path = l.Substring(4).Trim();
                if (path != "" && path != "NA" && !job.Files.Contains(path)) job.Files.Add(path);
                return;
            }
            // Any other line goes to the log, coloured by its ERROR or WARNING prefix. Only the
            // first error message is kept on the job.
            DlLog("   " + l, l.StartsWith("ERROR") ? Theme.Err : l.StartsWith("WARNING") ? Theme.Warn : Theme.Muted);
            if (l.StartsWith("ERROR: ") && job.Error == null) job.Error = l.Substring(7);
            // Post-processing step tags switch the card to the finishing text, since progress
            // lines stop at that stage.
            if (Regex.IsMatch(l, @"^\[(Merger|ExtractAudio|EmbedSubtitle|EmbedThumbnail|FixupM3u8|VideoRemuxer|Metadata|SponsorBlock|ModifyChapters|FFmpegVideoRemuxer)\]"))
                SetCard(job, Lang.T("Finalisation…"), Theme.Text);
        }

        /// <summary>
        /// Iterates a copy, so dlActive can change while processes are being killed without
        /// breaking the loop.
        /// </summary>
        private void CancelDownload() {
            foreach (DlJob j in dlActive.ToList()) { j.Cancelled = true; KillTree(j.Proc); }
        }

        // Menu contextuel d'un élément de la liste (clic droit).
        private ContextMenuStrip DlMenu(DlJob job) {
            // The Opening handler below recomputes which items are enabled every time the menu is
            // shown, so one menu built per card stays in step with the job's state.
            ContextMenuStrip m = new ContextMenuStrip();
            m.BackColor = Theme.Panel2; m.ForeColor = Theme.Text; m.ShowImageMargin = false;
            m.Renderer = new ToolStripProfessionalRenderer(new DarkColors());
            ToolStripItem iPlay = m.Items.Add(Lang.T("Lire le fichier"), null, (s, e) => OpenDlResult(job, false));
            ToolStripItem iDir = m.Items.Add(Lang.T("Ouvrir le dossier"), null, (s, e) => OpenDlResult(job, true));
            ToolStripItem iConv = m.Items.Add(Lang.T("Envoyer vers l'onglet Convertir"), null, (s, e) => SendToConvert(job, false));
            m.Items.Add(new ToolStripSeparator());
            // Clipboard errors are swallowed, so a failed copy only leaves the clipboard
            // unchanged.
            m.Items.Add(Lang.T("Copier le lien"), null, (s, e) => { try { Clipboard.SetText(job.Url); } catch {} });
            ToolStripItem iRetry = m.Items.Add(Lang.T("Réessayer"), null, (s, e) => RetryDownload(job));
            ToolStripItem iCancel = m.Items.Add(Lang.T("Annuler"), null, (s, e) => {
                // A running job is flagged and its process tree killed. A queued job is only
                // marked "Annulé" and never started.
                if (dlActive.Contains(job)) { job.Cancelled = true; KillTree(job.Proc); }
                else { job.Status = "Annulé"; SetCard(job, Lang.T("Annulé"), Theme.Muted); UpdateConvTab(); }
            });
            ToolStripItem iRemove = m.Items.Add(Lang.T("Retirer de la liste"), null, (s, e) => {
                // A running job cannot be removed. Otherwise its card is taken out of the panel
                // and disposed.
                if (dlActive.Contains(job)) return;
                dlJobs.Remove(job); dlList.Controls.Remove(job.Card); job.Card.Dispose(); UpdateConvTab();
            });
            m.Opening += (s, e) => {
                bool done = job.Files.Count > 0;
                iPlay.Enabled = iDir.Enabled = iConv.Enabled = done;
                // Enabling depends on exact French status strings. These literals must match
                // whatever code sets Status.
                iRetry.Enabled = job.Status == "Erreur" || job.Status == "Annulé";
                iCancel.Enabled = job.Status == "En cours" || job.Status == "En attente";
                iRemove.Enabled = !dlActive.Contains(job);
            };
            return m;
        }

        /// <summary>
        /// Clears every result and progress field, so the retried job starts like a new queue
        /// entry, then queues it and calls NextDownload.
        /// </summary>
        private void RetryDownload(DlJob job) {
            job.Status = "En attente"; job.Cancelled = false; job.Failed = false; job.Error = null;
            job.Files.Clear(); job.Parts.Clear(); job.Weights.Clear();
            if (job.Json != null) { // relance yt-dlp : on retire le --load-info-json périssable
                // Swaps the quoted info-file argument for the quoted URL. If Args does not contain
                // exactly that text, it is left unchanged, but Json is still cleared.
                job.Args = job.Args.Replace("--load-info-json " + Q(job.Json), Q(job.Url));
                job.Json = null;
            }
            job.Card.Progress = 0;
            SetCard(job, Lang.T("En attente"), Theme.Muted);
            UpdateConvTab(); NextDownload();
        }

        private void OpenDlResult(DlJob job, bool folder) {
            if (job.Files.Count == 0) return;
            try {
                // Folder mode opens Explorer with the first output file selected. Otherwise the
                // first file opens with its default program. Only the first file is used, and
                // errors appear in the status line.
                if (folder) Process.Start("explorer.exe", "/select," + Q(job.Files[0]));
                else Process.Start(job.Files[0]);
            } catch (Exception ex) { SetDlStatus("✖ " + ex.Message, "", Theme.Err); }
        }

        private void SendToConvert(DlJob job, bool start) {
            // Only files still on disk are sent. If none remain, nothing happens and no message is
            // shown.
            List<string> files = job.Files.Where(File.Exists).ToList();
            if (files.Count == 0) return;
            AddPaths(files);
            Log(Lang.F("{0} fichier(s) reçu(s) de l'onglet Télécharger.", files.Count), Theme.Accent);
            UpdateConvTab();
            if (!start) { SetDlStatus("✓ " + Lang.T("Ajouté à l'onglet Convertir."), "", Theme.Ok); return; }
            // During a running batch the start is deferred through autoConvPending. Otherwise the
            // form switches to mode 1 and starts converting at once.
            if (running) { autoConvPending = true; return; }
            SetMode(1); StartConversion();
        }

        private void AfterConversionBatch() {
            if (!autoConvPending) return;
            autoConvPending = false;
            // BeginInvoke posts the start to the UI queue, so it runs after the current handler
            // finishes. It fires only if some job is still waiting.
            if (jobs.Any(j => j.Status == "En attente")) BeginInvoke(new Action(StartConversion));
        }

        private void OnMainKeyDown(object s, KeyEventArgs e) {
            // Delete acts only while the list has focus, so Delete in other controls keeps its
            // normal meaning.
            if (e.KeyCode == Keys.Delete && lv.Focused) RemoveSelected();
            if (e.Control && e.KeyCode == Keys.O) AddFilesDialog();
        }

        private void OnLoadSettings(object s, EventArgs e) { LoadSettings(); }

        private void OnUpdateDownloadProgress(object s, DownloadProgressChangedEventArgs e) {
            barTotal.Value = e.ProgressPercentage / 100.0;
            lblStatus.Text = FormatSize(e.BytesReceived) + "  (" + e.ProgressPercentage + " %)";
        }

        /// <summary>
        /// async void, so callers continue before analysis finishes. Folders are scanned
        /// recursively, keeping media extensions sorted by path, and a failing path is logged and
        /// skipped.
        /// </summary>
        private async void AddPaths(IEnumerable<string> paths) {
            List<string> files = new List<string>();
            foreach (string p in paths.Select(Path.GetFullPath)) {
                try {
                    if (Directory.Exists(p))
                        files.AddRange(Directory.EnumerateFiles(p, "*.*", SearchOption.AllDirectories)
                            .Where(f => MediaExt.Contains(Path.GetExtension(f).ToLowerInvariant()))
                            .OrderBy(f => f));
                    else if (File.Exists(p)) files.Add(p);
                } catch (Exception ex) { Log(Lang.F("Impossible de lire {0} : {1}", p, ex.Message), Theme.Err); }
            }
            List<Job> added = new List<Job>();
            foreach (string f in files) {
                // The check runs against jobs, which grows inside this loop, so a duplicate within
                // the same call is skipped as well as one already queued.
                if (jobs.Any(j => string.Equals(j.Input, f, StringComparison.OrdinalIgnoreCase))) continue;
                Job job = new Job { Input = f };
                ListViewItem it = new ListViewItem(new[] { Path.GetFileName(f), job.Status, "" });
                it.Tag = job; it.ToolTipText = f;
                job.Item = it;
                jobs.Add(job); lv.Items.Add(it); added.Add(job);
            }
            UpdateCount();
            if (added.Count > 0) Log(Lang.F("{0} fichier(s) ajouté(s).", added.Count), Theme.Text);
            // Without ffprobe, files are added but not analysed.
            if (ffprobe == null) return;
            Queue<Job> queue = new Queue<Job>(added);
            List<Task> tasks = new List<Task>();
            // Keeps at most four Analyze tasks running. With 10 new files, 4 start, and each
            // completion starts the next until the queue is empty and all have finished.
            while (queue.Count > 0 || tasks.Count > 0) {
                while (queue.Count > 0 && tasks.Count < 4) tasks.Add(Analyze(queue.Dequeue()));
                Task finished = await Task.WhenAny(tasks);
                tasks.Remove(finished);
            }
            UpdateCount();
        }

        /// <summary>
        /// Extensions are compared after lower-casing, so ".MP4" and ".mp4" both match.
        /// </summary>
        private static readonly string[] MediaExt = { ".mp4", ".mkv", ".avi", ".mov", ".wmv", ".flv", ".webm", ".m4v", ".mpg", ".mpeg", ".ts", ".mts", ".m2ts", ".3gp", ".ogv", ".vob", ".gif", ".mp3", ".wav", ".flac", ".aac", ".m4a", ".ogg", ".opus", ".wma", ".ac3", ".aiff", ".mxf", ".divx", ".asf", ".rm", ".rmvb" };

        /// <summary>
        /// The boolean is true exactly for the audio entries, and all of those have a null video
        /// codec. The GIF entry is the only video entry with no audio codec.
        /// </summary>
        private static readonly Container[] Containers = {
            new Container("MP4 (le plus compatible)", "mp4", false, "h264", "aac"),
            new Container("MKV (Matroska)",          "mkv", false, "h264", "aac"),
            new Container("MOV (QuickTime)",         "mov", false, "h264", "aac"),
            new Container("AVI",                      "avi", false, "mpeg4", "mp3"),
            new Container("WEBM (web)",               "webm", false, "vp9", "opus"),
            new Container("FLV",                      "flv", false, "h264", "aac"),
            new Container("WMV (Windows Media)",     "wmv", false, "wmv2", "wma"),
            new Container("MPEG (DVD)",               "mpg", false, "mpeg2", "mp2"),
            new Container("TS (MPEG-TS)",             "ts", false, "h264", "aac"),
            new Container("3GP (anciens mobiles)",   "3gp", false, "h264", "aac"),
            new Container("GIF animé",                "gif", false, "gif", null),
            new Container("Audio : MP3",              "mp3", true, null, "mp3"),
            new Container("Audio : AAC / M4A",        "m4a", true, null, "aac"),
            new Container("Audio : WAV",              "wav", true, null, "pcm"),
            new Container("Audio : FLAC (sans perte)", "flac", true, null, "flac"),
            new Container("Audio : OGG Vorbis",       "ogg", true, null, "vorbis"),
            new Container("Audio : OPUS",             "opus", true, null, "opus"),
            new Container("Audio : WMA",              "wma", true, null, "wma"),
            new Container("Audio : AC3 (Dolby)",      "ac3", true, null, "ac3"),
            new Container("Audio : AIFF",             "aiff", true, null, "pcm_be"),
        };

        private static readonly string[] VCodecNames = {
            "Auto (selon le format)", "H.264 / AVC", "H.265 / HEVC", "VP9", "AV1", "MPEG-4 Part 2",
            "MPEG-2", "ProRes (montage)", "Copier (sans réencodage)", "VP8", "Theora",
            "FFV1 (archivage sans perte)"
        };
        /// <summary>
        /// Pairs by index with VCodecNames (12 entries each). The key "copy" goes with the
        /// no-re-encode label.
        /// </summary>
        private static readonly string[] VCodecKeys = {
            "auto", "h264", "hevc", "vp9", "av1", "mpeg4", "mpeg2", "prores", "copy", "vp8", "theora", "ffv1"
        };

        private static readonly string[] HwNames = {
            "Automatique (GPU détecté)", "Aucune (processeur)", "NVIDIA (NVENC)", "Intel (Quick Sync)", "AMD (AMF)"
        };
        private static readonly string[] GpuLabels = { "aucune", "NVIDIA NVENC", "Intel Quick Sync", "AMD AMF" };

        /// <summary>
        /// Ordered from fastest to slowest encoding.
        /// </summary>
        private static readonly string[] EncPresets = { "ultrafast", "superfast", "veryfast", "faster", "fast", "medium", "slow", "slower", "veryslow" };

        private static readonly string[] ResNames = { "Originale", "2160p (4K)", "1440p (2K)", "1080p (Full HD)", "720p (HD)", "480p", "360p", "240p", "Vertical 1080×1920", "Carré 1080×1080", "Personnalisée…" };
        /// <summary>
        /// Pairs by index with ResNames. 0 matches "Originale", positive numbers are heights, and
        /// negative values mark the vertical, square and custom entries.
        /// </summary>
        private static readonly int[] ResHeights = { 0, 2160, 1440, 1080, 720, 480, 360, 240, -1, -2, -3 };
        private static readonly string[] FpsNames = { "Originale", "15", "23.976", "24", "25", "29.97", "30", "50", "60", "120" };
        private static readonly string[] RotNames = { "Aucune", "90° horaire", "90° anti-horaire", "180°", "Miroir horizontal", "Miroir vertical" };

        private static readonly string[] ACodecNames = {
            "Auto (selon le format)", "AAC", "MP3", "Opus", "Vorbis", "FLAC (sans perte)", "PCM / WAV",
            "AC3", "Copier (sans réencodage)", "Aucun (supprimer le son)", "E-AC3 (Dolby Digital Plus)",
            "MP2"
        };
        /// <summary>
        /// Pairs by index with ACodecNames. "copy" goes with the no-re-encode label and "none" with
        /// the remove-audio label.
        /// </summary>
        private static readonly string[] ACodecKeys = { "auto", "aac", "mp3", "opus", "vorbis", "flac", "pcm", "ac3", "copy", "none", "eac3", "mp2" };
        /// <summary>
        /// In this table and the next two, the first entry keeps the source value and the rest are
        /// explicit settings.
        /// </summary>
        private static readonly string[] ABitrates = { "Auto", "64k", "96k", "128k", "160k", "192k", "256k", "320k", "384k", "448k", "640k" };
        private static readonly string[] ARates = { "Originale", "22050", "32000", "44100", "48000", "96000" };
        private static readonly string[] AChannels = { "Originaux", "Mono", "Stéréo", "5.1", "7.1" };

        private static readonly string[] TuneNames = { "Aucun", "Film", "Animation", "Grain (films anciens)", "Image fixe (diaporama)", "Décodage rapide", "Latence minimale (direct)" };
        /// <summary>
        /// Pairs by index with TuneNames. An empty key matches "Aucun".
        /// </summary>
        private static readonly string[] TuneKeys = { "", "film", "animation", "grain", "stillimage", "fastdecode", "zerolatency" };
        private static readonly string[] LevelNames = { "Auto", "3.0", "3.1", "4.0", "4.1", "4.2", "5.0", "5.1", "5.2", "6.0", "6.1", "6.2" };
        // Ratios d'affichage pour les barres noires (0 = désactivé)
        private static readonly double[] PadRatios = { 0, 16.0 / 9.0, 4.0 / 3.0, 1.0, 9.0 / 16.0, 2.39 };

        // Codecs vidéo/audio autorisés par conteneur (d'après les restrictions du muxeur FFmpeg).
        private static readonly Dictionary<string, string[]> VideoOk = new Dictionary<string, string[]> {
            { "mp4",  new[] { "h264", "hevc", "vp9", "av1", "mpeg4", "mpeg2" } },
            { "mov",  new[] { "h264", "hevc", "mpeg4", "mpeg2", "prores" } },
            { "avi",  new[] { "h264", "mpeg4", "mpeg2", "ffv1" } },
            { "webm", new[] { "vp9", "av1", "vp8" } },
            { "flv",  new[] { "h264" } },
            { "wmv",  new[] { "wmv2", "h264" } },
            { "mpg",  new[] { "mpeg2", "h264" } },
            { "ts",   new[] { "h264", "hevc", "mpeg2" } },
            { "3gp",  new[] { "h264", "mpeg4" } },
        };
        /// <summary>
        /// Neither this map nor VideoOk has an entry for mkv, gif or the audio-only extensions.
        /// </summary>
        private static readonly Dictionary<string, string[]> AudioOk = new Dictionary<string, string[]> {
            { "mp4",  new[] { "aac", "mp3", "opus", "flac", "ac3", "eac3", "mp2" } },
            { "mov",  new[] { "aac", "mp3", "pcm", "ac3", "eac3" } },
            { "avi",  new[] { "aac", "mp3", "pcm", "ac3", "mp2" } },
            { "webm", new[] { "opus", "vorbis" } },
            { "flv",  new[] { "aac", "mp3" } },
            { "wmv",  new[] { "wma", "mp3" } },
            { "mpg",  new[] { "mp2", "mp3", "ac3" } },
            { "ts",   new[] { "aac", "mp3", "ac3", "eac3", "mp2", "opus" } },
            { "3gp",  new[] { "aac" } },
        };
        /// <summary>
        /// The first element of each row is the two-letter code, followed by one or two
        /// three-letter variants.
        /// </summary>
        private static readonly string[][] LangAliases = {     // ISO 639-1 → variantes ISO 639-2
            new[] { "fr", "fre", "fra" }, new[] { "en", "eng" }, new[] { "es", "spa" },
            new[] { "de", "ger", "deu" }, new[] { "it", "ita" }, new[] { "pt", "por" },
            new[] { "nl", "dut", "nld" }, new[] { "pl", "pol" }, new[] { "ru", "rus" },
            new[] { "tr", "tur" }, new[] { "zh", "chi", "zho" }, new[] { "ja", "jpn" },
            new[] { "ko", "kor" }, new[] { "ar", "ara" }, new[] { "he", "heb" }
        };

        private static readonly string[] Speeds = { "0.25×", "0.5×", "0.75×", "1× (normale)", "1.25×", "1.5×", "2×", "3×", "4×" };
        /// <summary>
        /// Pairs by index with the Speeds labels, 9 entries each.
        /// </summary>
        private static readonly double[] SpeedVals = { 0.25, 0.5, 0.75, 1, 1.25, 1.5, 2, 3, 4 };

        /// <summary>
        /// Pairs by index with PresetShort, 22 entries each. Several glyphs repeat.
        /// </summary>
        private static readonly string[] PresetGlyphs = {
            Icons.Settings, Icons.Star, Icons.Compress, Icons.Play, Icons.Tv, Icons.Phone, Icons.Message, Icons.Chat,
            Icons.Phone, Icons.Phone, Icons.Globe, Icons.Photo, Icons.Edit, Icons.Bolt, Icons.Music, Icons.Audio,
            Icons.Music, Icons.Mail, Icons.Tv, Icons.Game, Icons.Archive, Icons.Film
        };

        private static readonly string[] PresetShort = {
            "Sur mesure", "MP4 haute qualité", "H.265 compact", "YouTube 1080p", "YouTube 4K", "TikTok / Reels",
            "WhatsApp", "Discord 10 Mo", "iPhone / iPad", "Android", "Web WEBM", "GIF animé",
            "Montage ProRes", "Sans perte (rapide)", "MP3 320", "FLAC", "M4A / AAC", "E-mail 25 Mo",
            "Chromecast / TV", "PlayStation / Xbox", "Archivage FFV1", "Matroska AV1"
        };

        /// <summary>
        /// Roaming per-user data folder. ProfDir sits under it.
        /// </summary>
        private static readonly string AppData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CybeVo");
        private static readonly string FfDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CybeVo", "ffmpeg");
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        /// <summary>
        /// Folder under the system temp directory.
        /// </summary>
        private static readonly string PassDir = Path.Combine(Path.GetTempPath(), "CybeVo_pass");
        private static readonly string ProfDir = Path.Combine(AppData, "profils");
        private static readonly string[] UpdateInfoUrls = { "https://updates.example/version.json",
                                                          "https://updates-mirror.example/version.json" };          // miroir si l'un est en panne
        /// <summary>
        /// Read from the running assembly's name, so it follows the assembly's version attribute.
        /// </summary>
        private static readonly Version CurrentVersion = Assembly.GetExecutingAssembly().GetName().Version;

        private static readonly string LocalData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        private static readonly string ToolsDir = Path.Combine(LocalData, "CybeVo", "outils");
        private static readonly string VfDir = Path.Combine(LocalData, "VidéoFlux");
        /// <summary>
        /// Folder under the system temp directory.
        /// </summary>
        private static readonly string DlTemp = Path.Combine(Path.GetTempPath(), "CybeVo_dl");
        /// <summary>
        /// Colour table used by the menus built in DlMenu, so their selected item, borders and
        /// separators use theme colours. The selection fill and its border share Accent2.
        /// </summary>
        private class DarkColors : ProfessionalColorTable {
            public override Color MenuItemSelected { get { return Theme.Accent2; } }
            public override Color MenuItemBorder { get { return Theme.Accent2; } }
            public override Color MenuBorder { get { return Theme.Border; } }
            public override Color ToolStripDropDownBackground { get { return Theme.Panel2; } }
            public override Color SeparatorDark { get { return Theme.Border; } }
            public override Color SeparatorLight { get { return Theme.Border; } }
        }
    }
}
