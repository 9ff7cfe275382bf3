using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace CybeVo.Tests
{
    // Convert mode: one test a job through MainForm as the program joins it, then the rules.
    public class ConvertTests
    {
        // The form as Program.Main creates it, in the Convert mode (the first start shows Download).
        static void On(Action<MainForm> body, params string[] args)
        {
            H.OnForm(f => { H.Call(f, "SetMode", 1); body(f); }, args);
        }

        static T C<T>(MainForm f, string name) { return H.Get<T>(f, name); }
        static List<Job> Jobs(MainForm f) { return C<List<Job>>(f, "jobs"); }

        // Answers the next dialog the program opens (prompt, message box, text window).
        static void Answer(Func<Form, bool> act)
        {
            var t = new Timer { Interval = 150 };
            t.Tick += (s, e) =>
            {
                foreach (Form d in Application.OpenForms.Cast<Form>().ToList())
                    if (!(d is MainForm) && d.Visible && act(d)) { t.Stop(); t.Dispose(); return; }
            };
            t.Start();
        }

        // What the Windows shell stand-ins (stubs/bin) were asked to do.
        static string Shell()
        {
            string log = Path.Combine(Environment.GetEnvironmentVariable("HOME"), ".cache", "cybevo-shell.log");
            return File.Exists(log) ? File.ReadAllText(log) : "";
        }

        // Fills Mono's file dialog with a path and confirms it.
        static void AnswerFile(string path)
        {
            Answer(d =>
            {
                var ok = H.All(d).OfType<Button>().FirstOrDefault(b => b.Text == "Save" || b.Text == "Open");
                if (ok == null) return false;
                H.All(d).OfType<ComboBox>().Last(c => c.GetType() == typeof(ComboBox)).Text = path;
                ok.PerformClick();
                return true;
            });
        }

        static long Size(Job job) { return File.Exists(job.Output) ? new FileInfo(job.Output).Length : 0; }

        static string Dir(string name)
        {
            string d = Path.Combine(H.Work, name);
            if (Directory.Exists(d)) Directory.Delete(d, true);
            Directory.CreateDirectory(d);
            return d;
        }

        static void Add(MainForm f, params string[] files)
        {
            int before = Jobs(f).Count;
            H.Call(f, "AddPaths", files.ToList());
            Assert.True(H.Pump(() => Jobs(f).Count >= before + files.Length && Jobs(f).All(j => j.Info != null)));
        }

        static void Convert(MainForm f)
        {
            H.Call(f, "StartConversion");
            Assert.True(H.Pump(() => !C<bool>(f, "running"), 120000));
            H.Pump(() => false, 300);
        }

        static FlatBtn Button(MainForm f, string accessibleOrText)
        {
            return H.All(f).OfType<FlatBtn>().First(b => b.AccessibleName == accessibleOrText || b.Text == accessibleOrText);
        }

        [Fact]
        public void FilesFromFoldersDropsAndArgumentsAreQueuedOnce()
        {
            string dir = Dir("folder"), sub = Path.Combine(dir, "sub");
            Directory.CreateDirectory(sub);
            string clip = Path.Combine(sub, "a.mp4");
            File.Copy(H.Media("start.mp4", H.Video), clip);
            File.WriteAllText(Path.Combine(dir, "notes.txt"), "x");
            On(f =>
            {
                Assert.True(H.Pump(() => Jobs(f).Count == 1 && Jobs(f)[0].Thumb != null));
                H.Call(f, "AddPaths", new List<string> { dir });
                var drop = new DataObject(DataFormats.FileDrop, new[] { clip });
                H.Call(f, "OnDragDrop", f, new DragEventArgs(drop, 0, 0, 0, DragDropEffects.Copy, DragDropEffects.Copy));
                H.Pump(() => false, 800);
                Assert.Single(Jobs(f));
                Assert.StartsWith("1 fichier", C<Label>(f, "lblCount").Text);
                Assert.Contains("(1)", C<FlatBtn>(f, "tabConv").Text);
            }, clip);
        }

        [Fact]
        public void ConvertingTheQueueWritesEachOutputAndGoesOnAfterAFailure()
        {
            string dir = Dir("queue"), outDir = Path.Combine(dir, "out");
            string clip = Path.Combine(dir, "clip.mp4"), bad = Path.Combine(dir, "bad.mp4");
            File.Copy(H.Media("start.mp4", H.Video), clip);
            File.WriteAllText(bad, "not a video");
            On(f =>
            {
                Add(f, clip, bad);
                C<ComboBox>(f, "cbContainer").SelectedIndex = 1;   // MKV
                C<CheckBox>(f, "chkSmart").Checked = false;
                C<ComboBox>(f, "cbParallel").SelectedIndex = 2;
                C<ComboBox>(f, "cbOutMode").SelectedIndex = 1;
                C<TextBox>(f, "txtOutDir").Text = outDir;
                C<TextBox>(f, "txtSuffix").Text = "_{codec}";
                Convert(f);
                string made = Path.Combine(outDir, "clip_H264.mkv");
                Assert.True(File.Exists(made));
                var info = (MediaInfo)H.Call(f, "Probe", made);
                Assert.Equal("h264", info.VCodec);
                Assert.Equal(3, info.Duration, 0);
                Assert.Equal(new[] { "Terminé", "Erreur" }, Jobs(f).Select(j => j.Status));
                Assert.Contains("1 réussi(s), 1 échec(s)", C<Label>(f, "lblStatus").Text);
                Assert.Equal(1, C<GradientBar>(f, "barTotal").Value);
                Assert.Contains("Invalid data", C<RichTextBox>(f, "log").Text);
            });
        }

        [Fact]
        public void PresetTileSetsItsControlsAndTheSummaryFollows()
        {
            On(f =>
            {
                H.Call(C<List<PresetTile>>(f, "tiles")[7], "OnClick", EventArgs.Empty);   // Discord 10 Mo
                Assert.Equal(2, C<ComboBox>(f, "cbQualMode").SelectedIndex);
                Assert.Equal(9.5m, C<NumericUpDown>(f, "nudTargetMb").Value);
                Assert.Equal(4, C<ComboBox>(f, "cbRes").SelectedIndex);
                Assert.Contains(C<SummaryCard>(f, "summary").Lines, l => l.Value.Contains("≤ 9.5") && l.Value.Contains("720p"));
            });
        }

        [Fact]
        public void ProfileIsSavedLoadedDeletedExportedAndImported()
        {
            On(f =>
            {
                C<Slider>(f, "tbCrf").Value = 31;
                C<NumericUpDown>(f, "nudBitrate").Value = 7000;
                Answer(d => { var tb = d.Controls.OfType<TextBox>().FirstOrDefault(); if (tb == null) return false; tb.Text = "Mon profil"; d.DialogResult = DialogResult.OK; return true; });
                H.Call(f, "SaveMyProfile");
                string file = Path.Combine(H.Get<string>(typeof(MainForm), "ProfDir"), "Mon profil.vfprofile");
                Assert.True(File.Exists(file));
                C<Slider>(f, "tbCrf").Value = 23;
                C<NumericUpDown>(f, "nudBitrate").Value = 5000;
                var list = C<ComboBox>(f, "cbMyProfiles");
                list.SelectedIndex = 0;
                list.SelectedIndex = list.Items.IndexOf("Mon profil");
                Assert.Equal(31, C<Slider>(f, "tbCrf").Value);
                Assert.Equal(7000m, C<NumericUpDown>(f, "nudBitrate").Value);
                Answer(d => { if (d.GetType().Name != "MessageBoxForm") return false; d.DialogResult = DialogResult.Yes; return true; });
                H.Call(f, "DeleteMyProfile");
                Assert.False(File.Exists(file));
                string shared = Path.Combine(Dir("shared"), "Partagé.vfprofile");
                AnswerFile(shared);
                H.Call(f, "ExportProfile");
                Assert.Contains("tbCrf=31", File.ReadAllText(shared));
                C<Slider>(f, "tbCrf").Value = 23;
                AnswerFile(shared);
                H.Call(f, "ImportProfile");
                Assert.Equal(31, C<Slider>(f, "tbCrf").Value);
                Assert.Equal("Partagé", list.Text);
                Assert.True(File.Exists(Path.Combine(Path.GetDirectoryName(file), "Partagé.vfprofile")));
            });
        }

        [Fact]
        public void SettingsComeBackAtTheNextStart()
        {
            string ini = Path.Combine(H.Get<string>(typeof(MainForm), "AppData"), "settings.ini");
            try
            {
                On(f =>
                {
                    C<NumericUpDown>(f, "nudBitrate").Value = 7777;
                    C<Slider>(f, "tbVolume").Value = 150;
                    C<Slider>(f, "tbCrf").Value = 30;
                    C<ComboBox>(f, "cbContainer").SelectedIndex = 3;
                    C<TextBox>(f, "txtSuffix").Text = "_x";
                    H.Call(f, "SetMode", 1);
                    f.Close();
                });
                H.KeepSettings = true;
                On(f =>
                {
                    Assert.Equal(7777m, C<NumericUpDown>(f, "nudBitrate").Value);
                    Assert.Equal(150, C<Slider>(f, "tbVolume").Value);
                    Assert.Equal(30, C<Slider>(f, "tbCrf").Value);
                    Assert.Equal(3, C<ComboBox>(f, "cbContainer").SelectedIndex);
                    Assert.Equal("_x", C<TextBox>(f, "txtSuffix").Text);
                    Assert.Equal(1, C<int>(f, "mode"));
                });
            }
            finally { H.KeepSettings = false; File.Delete(ini); }
        }

        [Fact]
        public void PreviewEncodesTenSecondsAndHandsThemOn()
        {
            string clip = H.Media("long.mp4", "-f lavfi -i testsrc=duration=16:size=320x240:rate=25 -c:v libx264 -pix_fmt yuv420p");
            string shown = Path.Combine(Path.GetTempPath(), "CybeVo_apercu.mp4");
            File.Delete(shown);
            On(f =>
            {
                Add(f, clip);
                H.Call(f, "MakePreview");
                Assert.True(H.Pump(() => C<RichTextBox>(f, "log").Text.Contains("Aperçu prêt")));
                Assert.Equal(10, ((MediaInfo)H.Call(f, "Probe", shown)).Duration, 0);
                Assert.True(H.Pump(() => Shell().Contains("xdg-open " + shown)));
            });
        }

        [Fact]
        public void CommandAndDetailsAreShownAndMenuMakesAThumbnail()
        {
            string dir = Dir("menu"), clip = Path.Combine(dir, "m.mp4");
            File.Copy(H.Media("start.mp4", H.Video), clip);
            On(f =>
            {
                Add(f, clip);
                string text = null;
                Answer(d => { var tb = d.Controls.OfType<TextBox>().FirstOrDefault(); if (tb == null) return false; text = tb.Text; d.Close(); return true; });
                H.Call(f, "ShowCommand");
                Assert.StartsWith("ffmpeg ", text);
                Assert.Contains("-i \"" + clip + "\"", text);
                var lv = C<ListView>(f, "lv");
                lv.Items[0].Selected = true;
                var menu = lv.ContextMenuStrip;
                Answer(d => { var tb = d.Controls.OfType<TextBox>().FirstOrDefault(); if (tb == null) return false; text = tb.Text; d.Close(); return true; });
                menu.Items[0].PerformClick();
                Assert.Contains("codec_name=h264", text);
                menu.Items[1].PerformClick();
                Assert.True(H.Pump(() => File.Exists(Path.Combine(dir, "m_miniature.jpg"))));
                menu.Items[3].PerformClick();
                Assert.True(H.Pump(() => Shell().Contains("explorer.exe " + dir)));
                menu.Items[6].PerformClick();
                Assert.Empty(Jobs(f));
            });
        }

        [Fact]
        public void PauseResumeAndCancelStopTheBatch()
        {
            string clip = H.Media("slow.mp4", "-f lavfi -i testsrc2=duration=60:size=1280x720:rate=30 -c:v libx264 -preset ultrafast -pix_fmt yuv420p");
            On(f =>
            {
                Add(f, clip);
                C<CheckBox>(f, "chkSmart").Checked = false;
                C<ComboBox>(f, "cbEncPreset").SelectedIndex = 8;
                C<ComboBox>(f, "cbOutMode").SelectedIndex = 1;
                C<TextBox>(f, "txtOutDir").Text = Dir("paused");
                H.Call(f, "StartConversion");
                var job = Jobs(f)[0];
                var procs = C<List<System.Diagnostics.Process>>(f, "procs");
                Assert.True(H.Pump(() => job.Status == "En cours" && procs.Count > 0 && Size(job) > 0));
                string stat = "/proc/" + procs[0].Id + "/stat";
                C<FlatBtn>(f, "btnPause").PerformClick();
                Assert.Equal("En pause", job.Status);
                Assert.Contains("Reprendre", C<FlatBtn>(f, "btnPause").Text);
                // ffmpeg is stopped (state T) and its output no longer grows.
                Assert.True(H.Pump(() => File.ReadAllText(stat).Split(')').Last().Trim()[0] == 'T', 5000));
                long held = Size(job);
                H.Pump(() => false, 1500);
                Assert.Equal(held, Size(job));
                C<FlatBtn>(f, "btnPause").PerformClick();
                Assert.Equal("En cours", job.Status);
                Assert.True(H.Pump(() => Size(job) > held, 10000), "the output does not grow after resuming");
                // Cancelled while paused: ffmpeg ends at once.
                C<FlatBtn>(f, "btnPause").PerformClick();
                C<FlatBtn>(f, "btnCancel").PerformClick();
                Assert.True(H.Pump(() => !C<bool>(f, "running"), 5000));
                Assert.False(File.Exists(stat));
                Assert.Equal("Annulé", job.Status);
                Assert.Equal("Conversion annulée.", C<Label>(f, "lblFile").Text);
                Assert.False(File.Exists(job.Output));
            });
        }

        [Fact]
        public void QueueUpkeepRemovesResetsAndClears()
        {
            string a = H.Media("start.mp4", H.Video), b = H.Media("long.mp4", "-f lavfi -i testsrc=duration=16:size=320x240:rate=25 -c:v libx264 -pix_fmt yuv420p");
            On(f =>
            {
                Add(f, a, b);
                var lv = C<ListView>(f, "lv");
                lv.Focus();
                lv.Items[0].Selected = true;
                H.Call(f, "OnMainKeyDown", f, new KeyEventArgs(Keys.Delete));
                Assert.Equal(new[] { b }, Jobs(f).Select(j => j.Input));
                lv.Items[0].Selected = true;
                H.Call(lv, "OnDoubleClick", EventArgs.Empty);
                Assert.True(H.Pump(() => Shell().Contains("xdg-open " + b)));
                Jobs(f)[0].Status = "Terminé";
                Button(f, "Réinitialiser statuts").PerformClick();
                Assert.Equal("En attente", Jobs(f)[0].Status);
                Button(f, "Vider la liste").PerformClick();
                Assert.Empty(Jobs(f));
                Assert.Empty(lv.Items);
            });
        }

        [Fact]
        public void AfterTheBatchTheShutdownReachesOnlyTheStandIn()
        {
            On(f =>
            {
                Add(f, H.Media("start.mp4", H.Video));
                C<ComboBox>(f, "cbOutMode").SelectedIndex = 1;
                C<TextBox>(f, "txtOutDir").Text = Dir("after");
                C<ComboBox>(f, "cbAfter").SelectedIndex = 2;
                Convert(f);
                Assert.True(H.Pump(() => Shell().Contains("shutdown /s /t 60")));
                Assert.True(C<NotifyIcon>(f, "tray").Visible);
            });
        }

        [Fact]
        public void JournalButtonShowsAndHidesTheJournal()
        {
            On(f =>
            {
                var split = C<SplitContainer>(f, "splitLeft");
                bool shown = !split.Panel2Collapsed;
                C<FlatBtn>(f, "btnJournal").PerformClick();
                Assert.Equal(shown, split.Panel2Collapsed);
                C<FlatBtn>(f, "btnJournal").PerformClick();
                Assert.Equal(!shown, split.Panel2Collapsed);
            });
        }

        [Fact]
        public void DetectionShowsTheVersionAndAutomaticUsesNoGpu()
        {
            On(f =>
            {
                Assert.True(H.Pump(() => System.Text.RegularExpressions.Regex.IsMatch(C<Label>(f, "lblFfmpeg").Text, @"FFmpeg prêt \d")));
                Assert.Contains("libx264", C<HashSet<string>>(f, "encoders"));
                Assert.Equal(0, C<int>(f, "gpuHw"));
                C<CheckBox>(f, "chkSmart").Checked = false;
                Assert.Contains("-c:v libx264 ", Args(f, Source()));
            });
        }

        // ---------- Rules ----------

        static Job Source(string vcodec = "h264", string ext = ".mp4")
        {
            var mi = new MediaInfo { Duration = 100, Width = 640, Height = 360, HasVideo = true, HasAudio = true, VCodec = vcodec, ACodec = "aac", PixFmt = "yuv420p" };
            mi.ALangs.Add("fre"); mi.ACodecs.Add("aac");
            return new Job { Input = Path.Combine(H.Work, "src" + ext), Info = mi };
        }

        static string Args(MainForm f, Job j, bool preview = true)
        {
            object[] a = { j, preview, false, null, 0.0, null };
            var mi = typeof(MainForm).GetMethod("BuildArgs", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            string r = (string)mi.Invoke(f, a);
            return r ?? "ERR " + a[5] + " OUT " + a[3];
        }

        [Fact]
        public void BuildArgsFollowsContainerCopyPassAndTrimRules()
        {
            On(f =>
            {
                C<ComboBox>(f, "cbContainer").SelectedIndex = 4;           // WEBM
                C<ComboBox>(f, "cbVCodec").SelectedIndex = 1;              // H.264, refused by WEBM
                string a = Args(f, Source());
                Assert.Contains("-c:v libvpx-vp9 ", a);
                Assert.Contains("-c:a libopus ", a);

                C<ComboBox>(f, "cbContainer").SelectedIndex = 1;           // MKV from an H.264 MP4
                C<ComboBox>(f, "cbVCodec").SelectedIndex = 0;
                var j = Source();
                a = Args(f, j);
                Assert.Contains("-c:v copy ", a);
                Assert.Contains("-c:a copy ", a);
                Assert.True(j.Smart);
                C<Slider>(f, "tbBright").Value = 20;                       // a filter forbids the copy
                Assert.Contains("-c:v libx264 ", Args(f, j));
                Assert.Contains("eq=brightness=0.08", Args(f, j));
                C<Slider>(f, "tbBright").Value = 0;

                C<ComboBox>(f, "cbQualMode").SelectedIndex = 1;
                C<CheckBox>(f, "chkTwoPass").Checked = true;
                a = Args(f, j);
                Assert.Contains("-pass 2 -passlogfile vfpass_", a);
                Assert.Contains("-pass 1 -passlogfile vfpass_", j.Pass1);
                Assert.EndsWith("-an -sn -dn -f null NUL", j.Pass1);

                C<ComboBox>(f, "cbQualMode").SelectedIndex = 2;
                C<NumericUpDown>(f, "nudTargetMb").Value = 10;
                C<CheckBox>(f, "chkTwoPass").Checked = false;
                Assert.Contains("-b:v 634k ", Args(f, j));                 // 10 Mo over 100 s, less 160 kb/s of audio

                C<ComboBox>(f, "cbQualMode").SelectedIndex = 0;
                C<TextBox>(f, "txtStart").Text = "0:10";
                C<TextBox>(f, "txtEnd").Text = "0:40";
                C<ComboBox>(f, "cbSpeed").SelectedIndex = 6;               // 2×
                a = Args(f, j);
                Assert.Contains("-ss 10 -i ", a);
                Assert.Contains("-t 30 ", a);
                Assert.Contains("setpts=PTS/2", a);
                Assert.Contains("atempo=2", a);
                C<TextBox>(f, "txtStart").Text = "abc";
                Assert.StartsWith("ERR Heure de début invalide", Args(f, j));
            });
        }

        [Fact]
        public void BuildArgsKeepsDropsBurnsOrAddsSubtitles()
        {
            string srt = Path.Combine(H.Work, "subs.srt");
            File.WriteAllText(srt, "1\n00:00:00,000 --> 00:00:01,000\nBonjour\n");
            On(f =>
            {
                var j = Source("hevc");
                j.Info.SCodecs.Add("subrip"); j.Info.SLangs.Add("fre");
                C<ComboBox>(f, "cbContainer").SelectedIndex = 1;
                Assert.Contains("-sn ", Args(f, j));
                C<ComboBox>(f, "cbSubs").SelectedIndex = 1;
                string a = Args(f, j);
                Assert.Contains("-map 0:s:0? ", a);
                Assert.Contains("-c:s copy ", a);
                C<ComboBox>(f, "cbSubs").SelectedIndex = 2;
                Assert.Contains(":si=0", Args(f, j));
                C<ComboBox>(f, "cbSubs").SelectedIndex = 0;
                C<ComboBox>(f, "cbContainer").SelectedIndex = 0;
                C<TextBox>(f, "txtSubFile").Text = srt;
                a = Args(f, j);
                Assert.Contains("-i \"" + srt + "\"", a);
                Assert.Contains("-map 1:0 -c:s mov_text ", a);
                C<CheckBox>(f, "chkSubSoft").Checked = false;
                Assert.Contains("subtitles='" + srt + "'", Args(f, j));
            });
        }

        [Fact]
        public void OutputNameTakesTokensAndTheExistingFilePolicy()
        {
            string dir = Dir("names");
            On(f =>
            {
                C<ComboBox>(f, "cbOutMode").SelectedIndex = 1;
                C<TextBox>(f, "txtOutDir").Text = dir;
                C<TextBox>(f, "txtSuffix").Text = "_{codec}_{res}";
                C<ComboBox>(f, "cbRes").SelectedIndex = 4;
                var j = Source();
                Assert.EndsWith(" OUT " + Path.Combine(dir, "src_H264_720p.mp4"), "ERR  OUT " + OutputOf(f, j));
                File.WriteAllText(Path.Combine(dir, "src_H264_720p.mp4"), "x");
                H.Get<HashSet<string>>(f, "reserved").Clear();
                Assert.Equal(Path.Combine(dir, "src_H264_720p (1).mp4"), OutputOf(f, j));
                H.Get<HashSet<string>>(f, "reserved").Clear();
                C<ComboBox>(f, "cbExists").SelectedIndex = 1;
                Assert.Equal(Path.Combine(dir, "src_H264_720p.mp4"), OutputOf(f, j));
                C<ComboBox>(f, "cbExists").SelectedIndex = 2;
                Assert.StartsWith("ERR IGNORE", Args(f, j, false));
            });
        }

        static string OutputOf(MainForm f, Job j)
        {
            object[] a = { j, false, false, null, 0.0, null };
            typeof(MainForm).GetMethod("BuildArgs", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(f, a);
            return (string)a[3];
        }

        [Fact]
        public void SettingsTextRoundTripsEveryControlKind()
        {
            On(f =>
            {
                C<ComboBox>(f, "cbPreset").SelectedIndex = 5;
                C<ComboBox>(f, "cbRotate").SelectedIndex = 2;
                C<CheckBox>(f, "chkGray").Checked = true;
                C<Slider>(f, "tbSat").Value = 180;
                C<NumericUpDown>(f, "nudCropT").Value = 12;
                C<TextBox>(f, "txtMetaTitle").Text = "Titre {nom}";
                C<PillGroup>(f, "pgQual").Select(4);
                string file = Path.Combine(H.Work, "round.vfprofile");
                File.WriteAllText(file, (string)H.Call(f, "SettingsText", false));
                H.Call(f, "Set", "mp4", "auto", 23, 5, 0, "auto", 0);
                C<CheckBox>(f, "chkGray").Checked = false;
                C<Slider>(f, "tbSat").Value = 100;
                C<NumericUpDown>(f, "nudCropT").Value = 0;
                C<TextBox>(f, "txtMetaTitle").Text = "";
                C<PillGroup>(f, "pgQual").Select(0);
                H.Call(f, "ApplyMap", H.Call(typeof(MainForm), "ReadMap", file), true);
                Assert.Equal(0, C<ComboBox>(f, "cbPreset").SelectedIndex);   // a profile carries no preset
                Assert.Equal(2, C<ComboBox>(f, "cbRotate").SelectedIndex);
                Assert.True(C<CheckBox>(f, "chkGray").Checked);
                Assert.Equal(180, C<Slider>(f, "tbSat").Value);
                Assert.Equal(12m, C<NumericUpDown>(f, "nudCropT").Value);
                Assert.Equal("Titre {nom}", C<TextBox>(f, "txtMetaTitle").Text);
                Assert.Equal(4, C<PillGroup>(f, "pgQual").Index);
            });
        }

        [Fact]
        public void ProgressIsReadFromFfmpegAndMappedOntoThePass()
        {
            On(f =>
            {
                string clip = H.Media("long.mp4", "-f lavfi -i testsrc=duration=16:size=320x240:rate=25 -c:v libx264 -pix_fmt yuv420p");
                var job = new Job { Input = clip, Expected = 16 };
                string args = "-hide_banner -nostdin -y -loglevel warning -progress pipe:1 -nostats -i \"" + clip + "\" -f null -";
                var run = (Task<int>)H.Call(f, "RunFfmpeg", job, args, false);
                Assert.True(H.Pump(() => run.IsCompleted));
                Assert.True(H.Pump(() => job.Progress > 0.95));
                Assert.True(job.Speed > 0);
                job.ProgBase = 0.5; job.ProgMul = 0.5;
                H.Call(f, "OnProgress", job, 8.0, 2.0);
                Assert.Equal(0.75, job.Progress, 3);
                job.Status = "Terminé";
                H.Call(f, "OnProgress", job, 16.0, 2.0);
                Assert.Equal(0.75, job.Progress, 3);
            });
        }
    }
}
