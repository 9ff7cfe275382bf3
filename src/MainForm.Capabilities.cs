/*
 * Probes media files, finds out what the chosen ffmpeg executable can encode and schedules the
 * recurring automatic check. Analyze runs probing and thumbnail creation off the UI thread and
 * refreshes the job's item after each result. DetectCapabilities collects encoder names and the
 * version in the background, then applies them only if the form still exists and the ffmpeg path
 * has not changed meanwhile.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Net;
using System.IO.Compression;
using System.Collections.Generic;

namespace CybeVo
{
    public partial class MainForm : Form
    {
        private async Task Analyze(Job j)
        {
            // The path is read once so that the null check and the thumbnail call use the same
            // value.
            string exe = ffmpeg;
            MediaInfo info = await Task.Run(() => Probe(j.Input));
            j.Info = info; RefreshItem(j);
            if (info.HasVideo && exe != null)
            {
                Image th = await Task.Run(() => MakeThumb(exe, j.Input, info.Duration));
                if (th != null) { j.Thumb = th; RefreshItem(j); }
            }
        }

        private async void DetectCapabilities()
        {
            string exe = ffmpeg;
            HashSet<string> found = new HashSet<string>();
            string ver = "", err = null; int gpu = 0;
            await Task.Run(() =>
            {
                try
                {
                    foreach (string line in RunCapture(exe, "-hide_banner -encoders").Split('\n'))
                    {
                        string[] p = line.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                        // Only rows whose first token is exactly six characters count as encoder
                        // rows; the second token is the name, e.g. "V....D libx264 ..." adds
                        // "libx264".
                        if (p.Length >= 2 && p[0].Length == 6) found.Add(p[1]);
                    }
                    Match m = Regex.Match(RunCapture(exe, "-version").Split('\n')[0], @"version\s+(\S+)");
                    // Keeps the text before the first hyphen, e.g. "6.1-full_build" becomes "6.1".
                    ver = m.Success ? m.Groups[1].Value.Split('-')[0] : "";
                    if (ver.Length > 12) ver = ver.Substring(0, 12);
                }
                catch (Exception ex) { err = ex.Message; }
                string[] gpuEnc = { "h264_nvenc", "h264_qsv", "h264_amf" };
                // gpu holds the 1-based index of the first listed encoder that also passes
                // TestEncoder (nvenc 1, qsv 2, amf 3), and 0 means none; GpuLabels is indexed by
                // it.
                for (int i = 0; i < gpuEnc.Length && gpu == 0; i++)
                    if (found.Contains(gpuEnc[i]) && TestEncoder(exe, gpuEnc[i])) gpu = i + 1;
            });
            // Results gathered for a different executable, or for a closed form, are dropped.
            if (IsDisposed || exe != ffmpeg) return;
            encoders = found;
            gpuHw = gpu;
            if (err != null) { lblFfmpeg.Text = "● " + Lang.T("FFmpeg introuvable"); lblFfmpeg.ForeColor = Theme.Err; Log(err, Theme.Err); return; }
            lblFfmpeg.Text = "● " + Lang.T("FFmpeg prêt") + " " + ver + (gpu > 0 ? "  •  GPU " + GpuLabels[gpu] : "");
            Log(gpu > 0
                ? Lang.T("⚡ Accélération GPU détectée et testée : ") + GpuLabels[gpu]
                  + Lang.T(Environment.ProcessorCount < 8 ? " (utilisée automatiquement pour H.264 / H.265)." : " — votre processeur est assez puissant : il reste utilisé par défaut pour une meilleure qualité. Choisissez le GPU dans l'onglet Vidéo pour l'utiliser.")
                : Lang.T("Aucun encodeur GPU utilisable : le processeur sera utilisé."), gpu > 0 ? Theme.Ok : Theme.Muted);
        }

        private async void WireAutoCheckAsync()
        {
            autoTimer.Stop();
            // Failures are swallowed so that the timer is always restarted below.
            try { await AutoCheck(); } catch { }
            // The next delay is the base plus a random offset from -30000 ms up to, but not
            // including, AutoCheckJitterMs.
            if (!IsDisposed) { autoTimer.Interval = AutoCheckEveryMs + autoRandom.Next(-30000, AutoCheckJitterMs); autoTimer.Start(); }
        }

    }
}
