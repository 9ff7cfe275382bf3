/*
 * Drives the program's MainForm end to end against a local HTTP server named by CYBEVO_SERVER,
 * then checks its rules by calling private members by name. xUnit builds a new instance for each
 * test, and the constructor resets the server's answers with Stub. A test then changes only what
 * it needs, such as a failing path, a manifest, a yt-dlp tag or a transfer rate. Analyse and
 * Download put a page URL into the form and wait on its busy flag or job status. Done and Probe
 * check the result, and Answer closes message boxes that would otherwise block the test. Process
 * and shell activity is read from /proc and from a log file under HOME, so these tests need a
 * Linux host.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace CybeVo.Tests
{
    // Downloads, tools and updates through the program's own code against the stand-in server
    // (stubs/server) that tests/run starts and names in CYBEVO_SERVER; then the rules.
    public class ServerTests
    {
        /// <summary>
        /// Base URL of the local server; Site and Stub append their paths to it, so it must be set
        /// before any test runs.
        /// </summary>
        static readonly string Server = Environment.GetEnvironmentVariable("CYBEVO_SERVER");
        /// <summary>
        /// Folder holding yt-dlp, deno and the weekly stamp file; the tool tests delete it or check
        /// files inside it.
        /// </summary>
        static readonly string Tools = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CybeVo", "outils");
        /// <summary>
        /// FFmpeg folder; the FFmpeg test deletes its .exe entries and, in its finally block,
        /// recreates them as symbolic links to the tools found on PATH.
        /// </summary>
        static readonly string FfDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CybeVo", "ffmpeg");

        // Each test starts from the server's default answers.
        public ServerTests() { Stub("manifest=newer&ytdlp_tag=&rate=0&fail="); }

        /// <summary>
        /// Builds the URL of a page under /site/ on the local server, e.g. Site("video.html") gives
        /// Server + "/site/video.html".
        /// </summary>
        static string Site(string page) { return Server + "/site/" + page; }
        /// <summary>
        /// Sends the query string to /_stub/set to change how the server answers later requests;
        /// the response body is ignored.
        /// </summary>
        static void Stub(string q) { using (var wc = new WebClient()) wc.DownloadString(Server + "/_stub/set?" + q); }
        /// <summary>
        /// Reads a private member of the form by name; every test uses it for controls, fields and
        /// flags.
        /// </summary>
        static T G<T>(MainForm f, string name) { return H.Get<T>(f, name); }
        /// <summary>
        /// Returns the whole text of a RichTextBox; "log" is the default, and the tools test passes
        /// "dlLog" instead.
        /// </summary>
        static string Log(MainForm f, string box = "log") { return G<RichTextBox>(f, box).Text; }
        /// <summary>
        /// Returns only the fixed start of a translated message, up to its first remaining
        /// placeholder. For example, "Échec du téléchargement (source {0}) : {1}" with arg0 "2"
        /// becomes the Lang.T text with {0} replaced, cut just before "{1}". This lets a test match
        /// log lines whose tail changes between runs.
        /// </summary>
        static string Head(string fmt, string arg0 = null) { return (arg0 == null ? Lang.T(fmt) : Lang.T(fmt).Replace("{0}", arg0)).Split('{')[0]; }
        /// <summary>
        /// Finds the first PATH entry, split on ':', that contains the named file; First throws if
        /// no entry has it.
        /// </summary>
        static string Which(string t) { return Environment.GetEnvironmentVariable("PATH").Split(':').Select(d => Path.Combine(d, t)).First(File.Exists); }
        static string Dir(string name)
        {
            // Each download gets a folder "dl-" + name under H.Work. An existing one is deleted
            // with its contents so that file counts only see this run's output. The folder itself
            // is left for the program to create.
            string d = Path.Combine(H.Work, "dl-" + name);
            if (Directory.Exists(d)) Directory.Delete(d, true);
            return d;
        }

        // Answers the program's message boxes from inside their modal loop, in order, and keeps
        // their texts; it ends with the test's form (all tests share one UI thread).
        static List<string> Answer(MainForm f, params DialogResult[] answers)
        {
            // Texts of the boxes answered so far, in order; the caller inspects this list after
            // the program's calls return.
            var seen = new List<string>();
            // Polls every 100 ms so the handler runs inside the modal loop of any message box the
            // program opens on this thread.
            var t = new Timer { Interval = 100 };
            t.Tick += (s, e) =>
            {
                // Stops the timer once the form is gone, so that a later test's dialogs are not
                // answered by this test's timer.
                if (f.IsDisposed) { t.Stop(); return; }
                foreach (Form d in Application.OpenForms.Cast<Form>().ToList())
                    if (!(d is MainForm) && d.Visible && d.DialogResult == DialogResult.None)
                    {
                        // If the dialog type has a private instance field msgbox_text, its value
                        // is kept as the message; otherwise the window caption is kept.
                        var text = d.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic);
                        seen.Add(text != null ? (string)text.GetValue(d) : d.Text);
                        // The n-th dialog gets answers[n-1]. With answers {Yes, OK}, the first box
                        // gets Yes and the second gets OK. The timer then stops, so a third box
                        // would stay open.
                        d.DialogResult = answers[Math.Min(seen.Count, answers.Length) - 1];
                        if (seen.Count >= answers.Length) t.Stop();
                    }
            };
            t.Start();
            return seen;
        }

        static void Analyse(MainForm f, string page)
        {
            // The URL box is filled as well, because later steps such as QueueDownload and the
            // Return key read the address from it.
            G<TextBox>(f, "txtUrl").Text = Site(page);
            H.Call(f, "StartAnalysis", Site(page));
            // Asserts that the prevBusy flag turns false, as reported by H.Pump with 120000 passed
            // as the limit.
            Assert.True(H.Pump(() => !G<bool>(f, "prevBusy"), 120000), "analysis");
        }

        static DlJob Download(MainForm f, string page, string dir, bool enter = false)
        {
            G<TextBox>(f, "txtDlDir").Text = dir;
            Analyse(f, page);
            // With enter set, the Return key is sent to the URL box's OnKeyDown handler, which
            // tests the keyboard path to queueing. Otherwise QueueDownload is called directly.
            if (enter) H.Call(G<TextBox>(f, "txtUrl"), "OnKeyDown", new KeyEventArgs(Keys.Return));
            else H.Call(f, "QueueDownload");
            // The new job is taken as the last entry of dlJobs, so this relies on QueueDownload
            // appending it.
            DlJob job = G<List<DlJob>>(f, "dlJobs").Last();
            // Waits until the status leaves both "En cours" and "En attente". A finished, failed
            // or cancelled job all end the wait, and Done then tells them apart.
            Assert.True(H.Pump(() => job.Status != "En cours" && job.Status != "En attente", 120000), "download");
            return job;
        }

        static void Done(DlJob job, int files = 1)
        {
            // On failure, the message shows the card's status and the job's error text.
            Assert.True(job.Status == "Terminé", job.Card.Status + " / " + job.Error);
            Assert.Equal(files, job.Files.Count);
            Assert.All(job.Files, p => Assert.True(File.Exists(p), p));
            // A finished card must show full progress, exactly 1.
            Assert.Equal(1, job.Card.Progress);
        }

        /// <summary>
        /// Calls the form's own Probe on a file, so the tests measure results with the same reader
        /// the program uses.
        /// </summary>
        static MediaInfo Probe(MainForm f, string file) { return (MediaInfo)H.Call(f, "Probe", file); }

        // What the shell stand-ins (stubs/bin) were asked to open.
        static string Shell()
        {
            // Path of the log file that the shell commands started by the program write to; it is
            // read under $HOME/.cache.
            string log = Path.Combine(Environment.GetEnvironmentVariable("HOME"), ".cache", "cybevo-shell.log");
            // An empty string when nothing has been logged yet, so a pumped Contains check keeps
            // waiting instead of throwing.
            return File.Exists(log) ? File.ReadAllText(log) : "";
        }

        static IEnumerable<int> Pids(string needle)
        {
            // Each numeric folder under /proc is a process id; other entries are skipped by the
            // TryParse below.
            foreach (string d in Directory.GetDirectories("/proc"))
            {
                int pid;
                string cmd = "";
                if (!int.TryParse(Path.GetFileName(d), out pid)) continue;
                // A process can end between listing and reading. A failed read leaves cmd empty,
                // and that process is then skipped.
                try { cmd = File.ReadAllText(Path.Combine(d, "cmdline")); } catch { }
                // The cmdline file separates arguments with NUL characters, so the needle has to
                // fall within one argument to match.
                if (cmd.Contains(needle)) yield return pid;
            }
        }


        // ---------- Tools, FFmpeg and program updates ----------

        [Theory]
        [InlineData("same")]
        [InlineData("broken")]
        [InlineData("unreachable")]
        public void ManualCheckSaysUpToDateOrWhyItCouldNot(string manifest)
        {
            // "unreachable" makes the server fail every request under /raw.githubusercontent.com/.
            // The other cases select a manifest the server returns instead.
            Stub(manifest == "unreachable" ? "fail=/raw.githubusercontent.com/" : "manifest=" + manifest);
            H.OnForm(f =>
            {
                // One No is ready in case a box appears. The check below then requires that no box
                // was shown at all.
                var boxes = Answer(f, DialogResult.No);
                H.Call(f, "CheckUpdates");
                // Waits until updateBusy is false and the update button is enabled again, which
                // marks the end of the check.
                Assert.True(H.Pump(() => !G<bool>(f, "updateBusy") && G<FlatBtn>(f, "btnUpdate").Enabled));
                // Expected log line per case: the current version in three parts for "same", the
                // invalid-information text for "broken", and the fixed start of the
                // unreachable-server text otherwise.
                string want = manifest == "same" ? Lang.F("Vous avez déjà la dernière version ({0}).", G<Version>(f, "CurrentVersion").ToString(3))
                    : manifest == "broken" ? Lang.T("Vérification impossible (information invalide ou réseau indisponible).")
                    : Head("Le serveur de mise à jour n'a pas pu être joint ({0}).");
                Assert.Contains(want, Log(f));
                Assert.Empty(boxes);
                // shownVersion stays null, meaning no newer version was recorded in any of the
                // three cases.
                Assert.Null(G<Version>(f, "shownVersion"));
            });
        }

        [Fact]
        public void ManualCheckOffersTheUpdateWithItsNotesAndHandsOverToTheScript()
        {
            // Temporary folder that the update flow fills. Its CybeVo.exe is checked below, and
            // the folder is deleted in finally.
            string work = Path.Combine(Path.GetTempPath(), "CybeVo_update");
            try
            {
                H.OnForm(f =>
                {
                    // The single Yes accepts the update offer. The box's text is checked
                    // afterwards for the manifest's notes.
                    var boxes = Answer(f, DialogResult.Yes);
                    H.Call(f, "CheckUpdates");
                    // Handing over to the script closes or hides the form; the log text is the
                    // failure message if that never happens.
                    Assert.True(H.Pump(() => f.IsDisposed || !f.Visible, 90000), Log(f));
                    Assert.Contains("servie par le serveur local", boxes.Single());      // the manifest's notes
                    // The update script must be running; First throws if no process has
                    // cybevo_update.ps1 in its command line.
                    int ps = Pids("cybevo_update.ps1").First();
                    // NUL separators are replaced by spaces so the argument pairs can be matched
                    // as one string.
                    string cmd = File.ReadAllText("/proc/" + ps + "/cmdline").Replace('\0', ' ');
                    // The script is told this test process's id through -sourcePid, the process it
                    // waits on before replacing the executable.
                    Assert.Contains("-sourcePid " + Process.GetCurrentProcess().Id, cmd);
                    Assert.Contains(Application.ExecutablePath, cmd);
                    // GetAssemblyName throws unless the file is a .NET assembly, so this line
                    // alone fails the test for a bad download.
                    AssemblyName.GetAssemblyName(Path.Combine(work, "CybeVo.exe"));   // the build, checked
                });
            }
            finally
            {
                // The script waits for this process to end before replacing its .exe: stop it.
                foreach (int pid in Pids("cybevo_update.ps1")) try { Process.GetProcessById(pid).Kill(); } catch { }
                // Removes the extracted update so the next run starts without it.
                if (Directory.Exists(work)) Directory.Delete(work, true);
            }
        }

        /// <summary>
        /// "newer" and "99.0" must mark the button, while "same" and "1.0" must not. An older
        /// version counts the same as an equal one.
        /// </summary>
        [Theory]
        [InlineData("newer", true)]
        [InlineData("99.0", true)]
        [InlineData("same", false)]
        [InlineData("1.0", false)]
        public void AutomaticCheckMarksTheButtonOnlyForANewerVersion(string manifest, bool marked)
        {
            // The server now answers the manifest request with the chosen case.
            Stub("manifest=" + manifest);
            H.OnForm(f =>
            {
                // AutoCheck returns a Task; the test waits for it to complete rather than for a
                // flag.
                var t = (Task)H.Call(f, "AutoCheck");
                Assert.True(H.Pump(() => t.IsCompleted));
                // Marked means both that shownVersion is set and that the button text starts with
                // the arrow.
                Assert.Equal(marked, G<Version>(f, "shownVersion") != null);
                Assert.Equal(marked, G<FlatBtn>(f, "btnUpdate").Text.StartsWith("⬆", StringComparison.Ordinal));
            });
        }

        /// <summary>
        /// Both archives fail the same check: one lacks CybeVo.exe, and the other has a CybeVo.exe
        /// whose bytes are not a .NET assembly.
        /// </summary>
        [Theory]
        [InlineData("nothing.txt")]
        [InlineData("CybeVo.exe")]
        public void UpdateArchiveWithoutADotNetCybeVoExeIsRefused(string entry)
        {
            // The archive is rebuilt in H.Work on every run; the old one is deleted first.
            string zip = Path.Combine(H.Work, "bad-update.zip");
            Directory.CreateDirectory(H.Work);
            File.Delete(zip);
            // python3 writes a zip holding one entry with the given name and a short text body.
            // The zip path and entry name are passed as argv[1] and argv[2].
            var psi = new ProcessStartInfo("python3", "-c \"import sys, zipfile; zipfile.ZipFile(sys.argv[1], 'w').writestr(sys.argv[2], 'MZ not an assembly')\" " + zip + " " + entry) { UseShellExecute = false };
            using (var p = Process.Start(psi)) p.WaitForExit();
            H.OnForm(f =>
            {
                var boxes = Answer(f, DialogResult.Yes);
                var t = (Task)H.Call(f, "InstallUpdate", new Uri(zip).AbsoluteUri, new Version(9, 9, 9), "");
                Assert.True(H.Pump(() => t.IsCompleted));
                // The task must finish without an exception; the refusal has to be reported
                // through the log instead.
                Assert.False(t.IsFaulted, t.Exception + "");
                // Only the confirmation box, answered Yes, may appear before the check refuses the
                // archive.
                Assert.Single(boxes);
                Assert.Contains(Lang.T("Échec de la vérification de sécurité : aucune mise en place. Nouvelle vérification dans quelques minutes."), Log(f));
                // No update script was started, and the form stays visible.
                Assert.Empty(Pids("cybevo_update.ps1"));
                Assert.True(f.Visible);
            });
        }

        /// <summary>
        /// The parameter is the number of FfZipUrls entries made to fail, starting from the first.
        /// Each failure must be logged, and the next source is tried.
        /// </summary>
        [Theory]
        [InlineData(0)]
        [InlineData(1)]
        [InlineData(2)]
        public void FfmpegDownloadAsksInstallsFallsBackAndConverts(int failing)
        {
            // A short test video that is converted once FFmpeg is in place.
            string media = H.Media("server-conv.mp4", H.Video);
            H.OnForm(f =>
            {
                // The static source list is edited in place. The clone keeps the original entries
                // so the finally block can copy them back.
                string[] urls = H.Get<string[]>(typeof(MainForm), "FfZipUrls"), saved = (string[])urls.Clone();
                try
                {
                    // Port 1 on the loopback address refuses connections, so each replaced source
                    // fails at once.
                    for (int i = 0; i < failing; i++) urls[i] = "http://127.0.0.1:1/ffmpeg.zip";
                    // Links only are removed (never their targets) before the archive is extracted here.
                    foreach (string exe in Directory.GetFiles(FfDir, "*.exe")) File.Delete(exe);
                    // With the executables gone, detection must show the download button.
                    H.Call(f, "DetectFfmpeg");
                    Assert.True(G<FlatBtn>(f, "btnDownload").Visible);
                    // Yes accepts the download. OK closes the failure box, which only appears when
                    // every source fails.
                    var boxes = Answer(f, DialogResult.Yes, DialogResult.OK);
                    H.Call(f, "DownloadFfmpeg", 0);
                    // Waits until either ffmpeg has a path or two boxes were answered, which
                    // covers both success and total failure.
                    Assert.True(H.Pump(() => G<string>(f, "ffmpeg") != null || boxes.Count == 2));
                    // The first box names the first source, whatever its state.
                    Assert.Contains(urls[0], boxes[0]);
                    // Source numbers start at 1, so failing = 2 expects log lines for sources 1
                    // and 2.
                    for (int i = 0; i < failing; i++) Assert.Contains(Head("Échec du téléchargement (source {0}) : {1}", (i + 1).ToString()), Log(f));
                    // When every source failed, the button must come back and a second box must
                    // report the failure; the test ends there.
                    if (failing == urls.Length)
                    {
                        Assert.True(H.Pump(() => G<FlatBtn>(f, "btnDownload").Enabled));
                        Assert.Equal(2, boxes.Count);
                        Assert.Contains(Head("Le téléchargement a échoué."), boxes[1]);
                        return;
                    }
                    // The download is logged from the first source that was not replaced, e.g.
                    // urls[1] when failing is 1.
                    Assert.Contains(Lang.F("Téléchargement de FFmpeg depuis {0} …", urls[failing]), Log(f));
                    Assert.Equal(Path.Combine(FfDir, "ffmpeg.exe"), G<string>(f, "ffmpeg"));
                    AssemblyName.GetAssemblyName(G<string>(f, "ffprobe"));                 // the stand-in
                    // Adding the file starts a probe; the job is ready once its Info reports a
                    // width of 320.
                    H.Call(f, "AddPaths", new List<string> { media });
                    var jobs = G<List<Job>>(f, "jobs");
                    Assert.True(H.Pump(() => jobs.Count == 1 && jobs[0].Info != null && jobs[0].Info.Width == 320));
                    H.Call(f, "StartConversion");
                    // Waits for either "Terminé" or a status starting with "Erreur", then requires
                    // "Terminé" and the output file.
                    Assert.True(H.Pump(() => jobs[0].Status == "Terminé" || jobs[0].Status.StartsWith("Erreur"), 120000));
                    Assert.Equal("Terminé", jobs[0].Status);
                    Assert.True(File.Exists(jobs[0].Output));
                }
                finally
                {
                    // Copies the original entries back into the same array so later tests use the
                    // real sources.
                    Array.Copy(saved, urls, urls.Length);
                    foreach (string t in new[] { "ffmpeg", "ffprobe" })
                    {
                        string link = Path.Combine(FfDir, t + ".exe");
                        File.Delete(link);
                        // Recreates each .exe as a symbolic link to the tool found on PATH, so
                        // other tests find FFmpeg again.
                        using (var p = Process.Start(new ProcessStartInfo("ln", "-s \"" + Which(t) + "\" \"" + link + "\"") { UseShellExecute = false })) p.WaitForExit();
                    }
                }
            });
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void FirstAnalysisInstallsYtDlpAndDenoSayingSoOnTheCard(bool dirBuildFails)
        {
            // Deleting the tools folder makes the next analysis install the tools first.
            if (Directory.Exists(Tools)) Directory.Delete(Tools, true);
            // The failing path is the zip of the yt-dlp folder build. The test then expects the
            // single-file yt-dlp.exe in the tools folder instead.
            if (dirBuildFails) Stub("fail=/github.com/yt-dlp/yt-dlp/releases/latest/download/yt-dlp_win.zip");
            H.OnForm(f =>
            {
                var titles = new HashSet<string>();
                G<TextBox>(f, "txtUrl").Text = Site("video.html");
                H.Call(f, "StartAnalysis", Site("video.html"));
                // Every title seen while waiting is collected, because the installing title only
                // shows briefly before the real title replaces it.
                Assert.True(H.Pump(() => { titles.Add(G<string>(f, "prevTitle")); return !G<bool>(f, "prevBusy"); }, 120000));
                Assert.Contains(Lang.T("Installation des outils de téléchargement…"), titles);
                Assert.Equal("Mire de test (1)", G<string>(f, "prevTitle"));
                // The folder build exists only when its download was not failed; the single file
                // exists only when it was.
                Assert.Equal(!dirBuildFails, File.Exists(Path.Combine(Tools, "yt-dlp", "yt-dlp.exe")));
                Assert.Equal(dirBuildFails, File.Exists(Path.Combine(Tools, "yt-dlp.exe")));
                AssemblyName.GetAssemblyName(Path.Combine(Tools, "deno.exe"));
                // The stamp file is written after installation; the update test ages it to trigger
                // the weekly check.
                Assert.True(File.Exists(Path.Combine(Tools, "derniere-mise-a-jour.txt")));
            });
        }

        [Theory]
        [InlineData(false, "2099.01.01", true)]
        [InlineData(true, "2099.01.01", true)]
        [InlineData(false, "", false)]
        public void ToolsUpdateChecksTheLatestYtDlpAndRunsDenoUpgrade(bool weeklyStamp, string tag, bool reinstalled)
        {
            H.OnForm(f =>
            {
                // Analysing once installs the tools if they are missing.
                Analyse(f, "video.html");                                        // tools installed
                if (!File.Exists(Path.Combine(Tools, "yt-dlp", "yt-dlp.exe")))
                {
                    // Installs the folder build when an earlier test left only the single file.
                    // The task's result must be true.
                    var t = (Task<bool>)H.Call(f, "InstallYtDlpDir", false);
                    Assert.True(H.Pump(() => t.IsCompleted) && t.Result);
                }
                string mark = Path.Combine(Tools, "yt-dlp", "mark"), stamp = Path.Combine(Tools, "derniere-mise-a-jour.txt");
                // An empty marker inside the yt-dlp folder survives only if the folder is not
                // reinstalled.
                File.WriteAllText(mark, "");
                // Dates the stamp 8 days back so the weekly check in EnsureTools counts it as due.
                File.SetLastWriteTime(stamp, DateTime.Now.AddDays(-8));
                Stub("ytdlp_tag=" + tag);
                string version = ((string)H.Call(typeof(MainForm), "LatestYtDlpVersion"));
                // With no tag from the server, the latest version is expected to equal the
                // installed one, trimmed, so nothing needs reinstalling.
                Assert.Equal(tag != "" ? tag : ((string)H.Call(typeof(MainForm), "ToolVersion", "yt-dlp")).Trim(), version);
                // weeklyStamp takes the automatic path through EnsureTools(false); otherwise the
                // manual button action DlToolsAsync runs.
                if (weeklyStamp) H.Call(f, "EnsureTools", false);
                else H.Call(f, "DlToolsAsync");
                // The update is over once the stamp was rewritten less than a minute ago and the
                // tools button is enabled again.
                Assert.True(H.Pump(() => (DateTime.Now - File.GetLastWriteTime(stamp)).TotalMinutes < 1 && G<FlatBtn>(f, "btnDlTools").Enabled, 120000));
                // A tag newer than the installed version replaces the folder and so removes the
                // marker; an empty tag keeps it.
                Assert.Equal(reinstalled, !File.Exists(mark));
                Assert.Contains("Deno version", Log(f, "dlLog"));                 // deno upgrade ran
                Assert.True(File.Exists(Path.Combine(Tools, "yt-dlp", "yt-dlp.exe")));
            });
        }

        // ---------- The Download mode against the stand-in site ----------

        [Theory]
        [InlineData("video.html", "Mire de test (1)", "", false)]
        [InlineData("fiche.html", "Mire décrite", "0:08", false)]
        [InlineData("liste.html", "Trois mires", "", true)]
        public void LinkShowsThePreviewCard(string page, string title, string badge, bool list)
        {
            // Per page: the expected title, duration badge, and whether the link is a playlist.
            H.OnForm(f =>
            {
                Analyse(f, page);
                Assert.Equal(title, G<string>(f, "prevTitle"));
                Assert.Equal(badge, G<string>(f, "prevBadge"));
                Assert.Equal(list, G<bool>(f, "prevIsList"));
                // The thumbnail can arrive after analysis ends, so it gets its own wait.
                Assert.True(H.Pump(() => G<System.Drawing.Image>(f, "prevImg") != null), "thumbnail");
                var qual = G<PillGroup>(f, "pgQual").Items;
                // For a playlist, the meta text must mention its 3 items.
                if (list) Assert.Contains("3", G<string>(f, "prevMeta"));
                else Assert.Equal(new[] { false, false, false, false, true, true }, qual.Skip(1).Select(p => p.Enabled));
                // Only the described page has a badge and a channel name.
                if (badge != "") Assert.Equal("Chaîne de test", G<string>(f, "prevChannel"));
            });
        }

        /// <summary>
        /// Columns: video format index, quality index, expected extension, probed height, and
        /// whether Return queues the download.
        /// </summary>
        [Theory]
        [InlineData(0, 0, ".mp4", 720, false)]
        [InlineData(1, 6, ".mkv", 360, true)]
        [InlineData(2, 0, ".webm", 720, false)]
        public void VideoDownloadEndsDoneWithTheFileInTheFolder(int vfmt, int qual, string ext, int height, bool enter)
        {
            H.OnForm(f =>
            {
                G<PillGroup>(f, "pgVFmt").Select(vfmt);
                G<PillGroup>(f, "pgQual").Select(qual);
                // The folder name includes the format index so cases never share output.
                DlJob job = Download(f, "video.html", Dir("video" + vfmt), enter);
                Done(job);
                Assert.Equal(ext, Path.GetExtension(job.Files[0]));
                // The height is read from the file itself, not from the job, so a wrong quality
                // choice shows here.
                Assert.Equal(height, Probe(f, job.Files[0]).Height);
                Assert.Equal("Mire de test (1)", job.Card.Title);
            });
        }

        /// <summary>
        /// Audio format index 0 must give an mp3 with an embedded cover. Index 4 must give a wav
        /// with no cover stream.
        /// </summary>
        [Theory]
        [InlineData(0, ".mp3", true)]
        [InlineData(4, ".wav", false)]
        public void AudioOnlyCarriesMetadataAndCover(int afmt, string ext, bool cover)
        {
            H.OnForm(f =>
            {
                // Type index 1 switches the download to audio only.
                G<PillGroup>(f, "pgType").Select(1);
                G<PillGroup>(f, "pgAFmt").Select(afmt);
                DlJob job = Download(f, "fiche.html", Dir("audio" + afmt));
                Done(job);
                // The file is named after the video title with the format's extension.
                Assert.Equal("Mire décrite" + ext, Path.GetFileName(job.Files[0]));
                MediaInfo m = Probe(f, job.Files[0]);
                Assert.True(m.HasAudio && !m.HasVideo);
                // ffprobe lists the format tags and each stream's codec name; an embedded cover
                // shows up as an mjpeg stream.
                string tags = (string)H.Call(typeof(MainForm), "RunCapture", "ffprobe", "-v error -show_entries format_tags:stream=codec_name \"" + job.Files[0] + "\"");
                Assert.Contains("Chaîne de test", tags);
                Assert.Equal(cover, tags.Contains("mjpeg"));
            });
        }

        [Fact]
        public void PlaylistDownloadsEveryItemNumbered()
        {
            H.OnForm(f =>
            {
                // The playlist box is checked, so every item of the list is downloaded into one
                // job.
                G<CheckBox>(f, "chkDlList").Checked = true;
                DlJob job = Download(f, "liste.html", Dir("list"));
                Done(job, 3);
                // Items are numbered with three digits, and the list is sorted because download
                // order need not match names.
                Assert.Equal(new[] { "001 - Trois mires (1).mp4", "002 - Trois mires (2).mp4", "003 - Trois mires (3).mp4" },
                    job.Files.Select(Path.GetFileName).OrderBy(n => n));
                // Every file sits in a folder named after the playlist.
                Assert.All(job.Files, p => Assert.Equal("Trois mires", Path.GetFileName(Path.GetDirectoryName(p))));
                // The card's title shows the last item as position 3 of 3, then its title.
                Assert.Equal("3/3 · Trois mires (3)", job.Card.Title);
            });
        }

        /// <summary>
        /// A negative expected length marks refused input. "0:05" to "0:02" has its end before its
        /// start, and "1 min" cannot be read as a time.
        /// </summary>
        [Theory]
        [InlineData("0:02", "0:05", 3)]
        [InlineData("6", "", 2)]
        [InlineData("0:05", "0:02", -1)]
        [InlineData("1 min", "", -1)]
        public void CutKeepsTheSectionAndBadTimesAreRefused(string from, string to, int seconds)
        {
            H.OnForm(f =>
            {
                G<CheckBox>(f, "chkDlCut").Checked = true;
                G<TextBox>(f, "txtCutFrom").Text = from;
                G<TextBox>(f, "txtCutTo").Text = to;
                // Refused times must stop QueueDownload before any job is made, with the help text
                // shown in the status label.
                if (seconds < 0)
                {
                    G<TextBox>(f, "txtUrl").Text = Site("video.html");
                    H.Call(f, "QueueDownload");
                    Assert.Empty(G<List<DlJob>>(f, "dlJobs"));
                    Assert.Equal(Lang.T("Extrait : écrivez le début et la fin comme 1:30 et 2:45 (la fin doit être après le début)."), G<Label>(f, "lblDlStatus").Text);
                    return;
                }
                // "6" with no end keeps from 6 s to the end: the described page's video is 8 s
                // long, so 2 s remain. "0:02" to "0:05" keeps 3 s.
                DlJob job = Download(f, "fiche.html", Dir("cut"));   // a known duration for an open end
                Done(job);
                // Allows ±0.6 s because cuts snap to keyframes.
                Assert.InRange(Probe(f, job.Files[0]).Duration, seconds - 0.6, seconds + 0.6);
            });
        }

        /// <summary>
        /// Mode 1 writes .srt files beside the video; mode 0 embeds the subtitles and leaves no
        /// .srt file.
        /// </summary>
        [Theory]
        [InlineData(1, ".srt")]
        [InlineData(0, "")]
        public void SubtitlesComeBesideOrInsideTheVideo(int mode, string beside)
        {
            H.OnForm(f =>
            {
                G<CheckBox>(f, "chkDlSubs").Checked = true;
                // Language index 1 requests every language. The page offers two, hence two files
                // or two embedded streams.
                G<PillGroup>(f, "pgSubLang").Select(1);
                G<PillGroup>(f, "pgSubMode").Select(mode);
                string dir = Dir("subs" + mode);
                DlJob job = Download(f, "video.html", dir);
                Done(job);
                var srt = Directory.GetFiles(dir, "*.srt");
                Assert.Equal(beside == "" ? 0 : 2, srt.Length);
                // The French file is picked by the ".fr." part of its name and must hold its known
                // line.
                if (srt.Length > 0) Assert.Contains("Bonjour", File.ReadAllText(srt.First(p => p.Contains(".fr."))));
                // SLangs counts the subtitle languages inside the video: 2 when embedded, 0 when
                // written beside.
                Assert.Equal(mode == 0 ? 2 : 0, Probe(f, job.Files[0]).SLangs.Count);
            });
        }

        [Fact]
        public void SponsorBlockOptionReachesTheCommandLine()
        {
            H.OnForm(f =>
            {
                G<CheckBox>(f, "chkDlSponsor").Checked = true;
                DlJob job = Download(f, "video.html", Dir("sponsor"));
                Done(job);
                // Only the argument string is checked, through the job's Args.
                Assert.Contains("--sponsorblock-remove sponsor,selfpromo,interaction", job.Args);
            });
        }

        [Fact]
        public void CancelRetryCopyOpenAndRemoveFromTheMenu()
        {
            // A rate limit on the server keeps the download slow enough to cancel partway.
            Stub("rate=40");
            H.OnForm(f =>
            {
                G<TextBox>(f, "txtDlDir").Text = Dir("menu");
                Analyse(f, "video.html");
                H.Call(f, "QueueDownload");
                DlJob job = G<List<DlJob>>(f, "dlJobs").Last();
                // The card's context menu is captured before the cancel; the same items are used
                // later for retry, copy, open and remove.
                ToolStripItemCollection menu = job.Card.ContextMenuStrip.Items;
                // Progress above 5% proves the download had started when it was cancelled.
                Assert.True(H.Pump(() => job.Card.Progress > 0.05));
                H.Call(f, "CancelDownload");
                Assert.True(H.Pump(() => job.Status == "Annulé"));
                Assert.Equal(Lang.T("Annulé"), job.Card.Status);
                // The rate limit is lifted so the retry can finish in time.
                Stub("rate=0");
                menu[5].PerformClick();                                         // Réessayer
                Assert.True(H.Pump(() => job.Status == "Terminé", 120000), job.Card.Status);
                menu[4].PerformClick();                                         // Copier le lien
                Assert.Equal(Site("video.html"), Clipboard.GetText());
                menu[0].PerformClick();                                         // Lire le fichier
                menu[1].PerformClick();                                         // Ouvrir le dossier
                // Playing the file and opening its folder are checked in the shell log: xdg-open
                // with the file, and explorer.exe /select with the file.
                Assert.True(H.Pump(() => Shell().Contains("xdg-open " + job.Files[0]), 10000));
                Assert.True(H.Pump(() => Shell().Contains("explorer.exe /select," + job.Files[0]), 10000));
                menu[7].PerformClick();                                         // Retirer de la liste
                Assert.Empty(G<List<DlJob>>(f, "dlJobs"));
                // Removing from the menu drops both the job and its card from the panel.
                Assert.DoesNotContain(job.Card, G<FlowLayoutPanel>(f, "dlList").Controls.Cast<Control>());
            });
        }

        [Fact]
        public void FolderButtonsAndTheLogButton()
        {
            // The folder is deleted first, so the Ouvrir button must create it.
            string dir = Dir("folder");
            H.OnForm(f =>
            {
                TextBox box = G<TextBox>(f, "txtDlDir");
                box.Text = dir;
                // The folder buttons are found among the controls of the box's parent, in control
                // order.
                FlatBtn[] buttons = H.All(box.Parent).OfType<FlatBtn>().ToArray();
                // Cancel closes the folder dialog, so the box must keep its text.
                var boxes = Answer(f, DialogResult.Cancel);
                buttons[0].PerformClick();                                      // Changer… : the folder dialog
                Assert.Single(boxes);
                Assert.Equal(dir, box.Text);
                buttons[1].PerformClick();                                      // Ouvrir
                Assert.True(Directory.Exists(dir));
                // The newline ensures the logged command ended with the folder, with no /select.
                Assert.True(H.Pump(() => Shell().Contains("explorer.exe " + dir + "\n"), 10000));
                RichTextBox log = G<RichTextBox>(f, "dlLog");
                bool was = log.Visible;
                G<FlatBtn>(f, "btnDlLog").PerformClick();
                // The log button toggles the log's visibility, whichever state it starts in.
                Assert.NotEqual(was, log.Visible);
            });
        }

        [Fact]
        public void PillsAndOptionsAreKeptAtNextStart()
        {
            string dir = Dir("kept");
            H.OnForm(f =>
            {
                G<PillGroup>(f, "pgType").Select(1);
                G<PillGroup>(f, "pgAFmt").Select(3);
                G<PillGroup>(f, "pgQual").Select(5);
                G<CheckBox>(f, "chkDlSponsor").Checked = true;
                G<TextBox>(f, "txtDlDir").Text = dir;
                // Saved explicitly, since the form is not closed through the usual path.
                H.Call(f, "SaveSettings");
            });
            // KeepSettings is set so the second form reads the saved settings; finally clears it
            // for later tests.
            H.KeepSettings = true;
            try
            {
                H.OnForm(f =>
                {
                // The saved indexes come back as values: type 1 is "audio", audio format 3 is
                // "flac", and quality 5 is 720.
                Assert.Equal("audio", G<PillGroup>(f, "pgType").Value);
                Assert.Equal("flac", G<PillGroup>(f, "pgAFmt").Value);
                Assert.Equal(720, G<PillGroup>(f, "pgQual").Value);
                Assert.True(G<CheckBox>(f, "chkDlSponsor").Checked);
                Assert.Equal(dir, G<TextBox>(f, "txtDlDir").Text);
                });
            }
            finally { H.KeepSettings = false; }
        }

        // ---------- Rules ----------

        [Theory]
        [InlineData("{\"version\": \"1.5.0\", \"download\": \"http://h/CybeVo.zip\", \"notes\": \"n\"}", "1.5.0", "http://h/CybeVo.zip")]
        [InlineData("{\"version\": \"1.5.0\"}", null, "")]
        [InlineData("{\"download\": \"http://h/CybeVo.zip\"}", null, "http://h/CybeVo.zip")]
        [InlineData("{\"version\": \"new\", \"download\": \"http://h/CybeVo.zip\"}", null, "http://h/CybeVo.zip")]
        [InlineData("<html>not JSON</html>", null, "")]
        public void ManifestNeedsAVersionAndADownload(string json, string version, string zip)
        {
            // TryParseManifest is a private static method with two out parameters, filled into
            // a[1] and a[2] by Invoke.
            MethodInfo m = typeof(MainForm).GetMethod("TryParseManifest", BindingFlags.Static | BindingFlags.NonPublic);
            object[] a = { json, null, null };
            // It succeeds only with a readable version and a download. "new" as a version fails
            // even though a download is present.
            Assert.Equal(version != null, (bool)m.Invoke(null, a));
            Assert.Equal(version, a[1] == null ? null : a[1].ToString());
            // The download is set whenever the JSON has one, even on failure. It is "" when absent
            // or when the text is not JSON.
            Assert.Equal(zip, a[2]);
        }

        /// <summary>
        /// A job with a fixed URL and folder and a new card, so argument and line tests need no
        /// analysis or server.
        /// </summary>
        static DlJob NewJob(bool audio = false, bool list = false, string json = null)
        {
            return new DlJob { Url = "http://site/v", Dir = "/tmp/d", Audio = audio, List = list, Json = json, Card = new DlCard() };
        }

        /// <summary>
        /// Each case sets the form's choices for one kind, then lists texts the arguments must
        /// contain and texts they must not.
        /// </summary>
        [Theory]
        [InlineData("video", new[] { "-S \"res:720,ext:mp4:m4a\"", "--remux-video mp4", "--no-playlist", "\"http://site/v\"" }, new[] { "-f ", "-x", "--write-subs" })]
        [InlineData("webm", new[] { "-S \"res,ext:webm:webm\"", "--merge-output-format \"webm/mkv\"" }, new[] { "--remux-video" })]
        [InlineData("audio", new[] { "-f \"ba/b\" -x --audio-format mp3 --audio-quality 0", "--embed-metadata", "--embed-thumbnail" }, new[] { "-S ", "meta_track" })]
        [InlineData("wav", new[] { "--audio-format wav" }, new[] { "--embed-thumbnail" })]
        [InlineData("list", new[] { "--yes-playlist", "%(playlist_title|.)s/%(playlist_index&{:03d} - |)s%(title)s.%(ext)s" }, new[] { "--no-playlist" })]
        [InlineData("audiolist", new[] { "--yes-playlist", "%(playlist_index)s:%(meta_track)s", "%(playlist_index&{:02d} - |)s%(track,title)s" }, new string[0])]
        [InlineData("cut", new[] { "--download-sections \"*90-165\" --force-keyframes-at-cuts" }, new[] { "--write-subs" })]
        [InlineData("cutopen", new[] { "--download-sections \"*5-inf\"" }, new string[0])]
        [InlineData("subsall", new[] { "--write-subs --sub-langs \"all,-live_chat\"", "--embed-subs --compat-options no-keep-subs" }, new[] { "--write-auto-subs" })]
        [InlineData("subsmine", new[] { "--write-subs --write-auto-subs --sub-langs", "--convert-subs srt" }, new[] { "--embed-subs" })]
        [InlineData("sponsor", new[] { "--sponsorblock-remove sponsor,selfpromo,interaction " }, new string[0])]
        [InlineData("audiosponsor", new[] { "--sponsorblock-remove sponsor,selfpromo,interaction,music_offtopic" }, new string[0])]
        [InlineData("json", new[] { "--load-info-json \"/tmp/a.json\"" }, new[] { "\"http://site/v\"" })]
        public void DownloadArgumentsFollowTheChoices(string kind, string[] has, string[] hasNot)
        {
            H.OnForm(f =>
            {
                // Audio kinds are those starting with "audio", plus "wav".
                bool audio = kind.StartsWith("audio") || kind == "wav";
                if (kind == "webm") G<PillGroup>(f, "pgVFmt").Select(2);
                if (kind == "video") G<PillGroup>(f, "pgQual").Select(5);
                if (kind == "wav") G<PillGroup>(f, "pgAFmt").Select(4);
                G<CheckBox>(f, "chkDlSubs").Checked = kind.StartsWith("subs") || kind == "cut";
                G<PillGroup>(f, "pgSubLang").Select(kind == "subsall" ? 1 : 0);
                G<PillGroup>(f, "pgSubMode").Select(kind == "subsall" ? 0 : 1);
                G<CheckBox>(f, "chkDlCut").Checked = kind.StartsWith("cut");
                G<CheckBox>(f, "chkDlSponsor").Checked = kind.EndsWith("sponsor");
                // Kinds ending in "list" make a playlist job, and "json" adds an info file so the
                // URL is left out.
                DlJob job = NewJob(audio, kind.EndsWith("list"), kind == "json" ? "/tmp/a.json" : null);
                // Start and end seconds: "cut" gives 90 to 165, or "*90-165". "cutopen" gives 5
                // with -1 for no end, or "*5-inf".
                string a = (string)H.Call(f, "BuildDlArgs", job, kind == "cutopen" ? 5 : 90, kind == "cut" ? 165 : -1);
                foreach (string s in has) Assert.Contains(s, a);
                foreach (string s in hasNot) Assert.DoesNotContain(s, a);
                // Fails when VFI| is missing or comes before VFN|, since the item number must be
                // printed first.
                Assert.True(a.IndexOf("VFN|") < a.IndexOf("VFI|"), "item number before its title");
            });
        }

        /// <summary>
        /// Columns: output lines fed in order, then the expected card title, detail, progress, and
        /// one extra check. The extra check is a file list, an error, or the start of the status.
        /// </summary>
        [Theory]
        [InlineData(new[] { "VFN|2|3", "VFI|640x360|25|avc1|mp4a.40.2|1000|0:04|Trois | mires" }, "2/3 · Trois | mires", "640x360 • H.264 • AAC • 0:04", 0, "")]
        [InlineData(new[] { "VFN|0|0", "VFI|1280x720|25|NA|none|NA|NA|Mire" }, "Mire", "1280x720", 0, "")]
        [InlineData(new[] { "VFF|[{\"format_id\": \"v\", \"filesize\": 300}, {\"format_id\": \"a\", \"filesize\": 100}]", "VFP|v|100.0%|1|1|1|1MiB/s|00:00|finished", "VFP|a|50%|1|1|1|NA|NA|downloading" }, "", "", 0.875, "")]
        [InlineData(new[] { "VFN|2|4", "VFI|a|b|c|d|e|f|T", "VFP|x|50.0%|1|1|1|2.00MiB/s|00:03|downloading" }, "2/4 · T", "", 0.375, "50 %  •  2.00 Mo/s")]
        [InlineData(new[] { "VFD|/tmp/a.mp4", "VFD|/tmp/a.mp4", "VFD|NA" }, "", "", 0, "files:1")]
        [InlineData(new[] { "ERROR: [generic] Unsupported URL: x", "ERROR: second" }, "", "", 0, "error:[generic] Unsupported URL: x")]
        [InlineData(new[] { "[Merger] Merging formats into \"a.mp4\"" }, "", "", 0, "Finalisation…")]
        public void DownloadLinesMoveTheCard(string[] lines, string title, string detail, double progress, string more)
        {
            H.OnForm(f =>
            {
                DlJob job = NewJob();
                // Each line goes through OnDlLine, the handler for the job's output, one line at a
                // time.
                foreach (string l in lines) H.Call(f, "OnDlLine", job, l);
                if (title != "") Assert.Equal(title, job.Card.Title);
                if (detail != "") Assert.Equal(detail, job.Card.Detail);
                // Progress is compared to 3 decimals. Formats v (300) and a (100) total 400, and v
                // done plus half of a is 350/400 = 0.875. Item 2 of 4 at 50% gives (1 + 0.5)/4 =
                // 0.375.
                Assert.Equal(progress, job.Card.Progress, 3);
                // A repeated VFD path and the NA value must leave exactly one file.
                if (more.StartsWith("files:")) Assert.Equal(new List<string> { "/tmp/a.mp4" }, job.Files);
                else if (more.StartsWith("error:")) Assert.Equal(more.Substring(6), job.Error);
                else if (more != "") Assert.StartsWith(Lang.T(more).TrimEnd('…'), job.Card.Status);
            });
        }

        /// <summary>
        /// Columns: analysis lines, then the expected title, channel, badge, meta or note text, and
        /// the indexes of the disabled quality items.
        /// </summary>
        [Theory]
        [InlineData(new[] { "VFA|{\"title\": \"T\", \"uploader\": \"U\", \"duration\": 125, \"view_count\": 1500}", "VFAF|[{\"height\": 1080, \"width\": 1920, \"vcodec\": \"avc1\", \"tbr\": 1000}, {\"height\": 360, \"width\": 640}, {\"acodec\": \"opus\", \"vcodec\": \"none\", \"abr\": 128, \"filesize\": 2000}]" },
            "T", "U", "2:05", "1080p (1920×1080)", "1 2 3")]
        [InlineData(new[] { "VFA|{\"title\": \"Son\"}", "VFAF|[{\"acodec\": \"mp4a.40.2\", \"vcodec\": \"none\"}]" }, "Son", "", "", "Pas d'image : source audio seulement", "")]
        [InlineData(new[] { "VFA|{\"title\": \"x\"}", "VFPL|{\"title\": \"Album - Disque\", \"playlist_count\": 12, \"uploader\": \"Art\"}" }, "Disque", "Art", "", "Album", "")]
        [InlineData(new[] { "ERROR: [generic] Unsupported URL: http://x" }, "Impossible d'analyser ce lien", "", "", "Ce site n'est pas pris en charge.", "")]
        public void AnalysisLinesFillThePreview(string[] lines, string title, string channel, string badge, string meta, string unavailable)
        {
            H.OnForm(f =>
            {
                // The info path does not exist, so the preview is built from the lines alone.
                H.Call(f, "ShowPreview", lines.ToList(), "/nonexistent.json");
                Assert.Equal(Lang.T(title), G<string>(f, "prevTitle"));
                Assert.Equal(channel, G<string>(f, "prevChannel"));
                Assert.Equal(badge, G<string>(f, "prevBadge"));
                // The expected text may sit in either the meta or the note, so both are joined
                // before the search.
                Assert.Contains(Lang.T(meta), G<string>(f, "prevMeta") + G<string>(f, "prevNote"));
                if (unavailable != "")
                    Assert.Equal(unavailable.Split(' ').Select(int.Parse), G<PillGroup>(f, "pgQual").Items.Select((p, i) => p.Enabled ? -1 : i).Where(i => i > 0));
            });
        }

        /// <summary>
        /// Invalid input gives -2. "1:02:45" is 3600 + 120 + 45 = 3765, and " 2.05 " is trimmed and
        /// read as 2 min 5 s = 125.
        /// </summary>
        [Theory]
        [InlineData("90", 90)]
        [InlineData("1:30", 90)]
        [InlineData("1:02:45", 3765)]
        [InlineData(" 2.05 ", 125)]
        [InlineData("1:2:3:4", -2)]
        [InlineData("1:300", -2)]
        [InlineData("abc", -2)]
        [InlineData("", -2)]
        public void ClockSecondsReadsTimes(string text, int seconds)
        {
            Assert.Equal(seconds, (int)H.Call(typeof(MainForm), "ClockSeconds", text));
        }

        [Theory]
        [InlineData("This video is DRM protected", "Ce site est protégé contre la copie (DRM) : le téléchargement ne fonctionnera pas.")]
        [InlineData("Sign in to confirm you're not a bot", "YouTube bloque temporairement. Réessayez dans 30 à 60 minutes.")]
        [InlineData("Unsupported URL: http://x", "Ce site n'est pas pris en charge.")]
        [InlineData("Private video", "Vidéo privée, supprimée ou indisponible dans votre pays.")]
        [InlineData("[Errno 13] Permission denied: 'x'", "Windows empêche d'écrire dans ce dossier. Choisissez un autre dossier (ex. Téléchargements).")]
        [InlineData("Something else", "Something else")]
        [InlineData("", null)]
        public void ExplainErrorNamesTheCause(string err, string text)
        {
            // ExplainError is called on a MainForm whose constructor never ran, so no window is
            // created.
            var f = (MainForm)System.Runtime.Serialization.FormatterServices.GetUninitializedObject(typeof(MainForm));
            // The object was never constructed, so its finalizer is suppressed.
            GC.SuppressFinalize(f);
            // Known causes become their translated text, unknown text comes back unchanged, and an
            // empty error gives null.
            Assert.Equal(text == null ? null : Lang.T(text), (string)H.Call(f, "ExplainError", err));
        }
    }
}
