/*
 * Builds a short preview clip of a job with the current encoding settings and opens it, and
 * installs or refreshes the yt-dlp folder from a downloaded zip. MakePreview fills in probe and
 * crop data if needed, sets previewAt and previewOut around a BuildArgs call, runs ffmpeg, then
 * opens the clip or logs the last useful output lines. InstallYtDlpDir downloads the archive,
 * either silently or through FetchFile with progress, and hands it to ReplaceYtDlpDir on a worker
 * thread to swap the folder. The previewBusy and ytDirBusy flags stop each operation from starting
 * twice while it is running.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Drawing.Drawing2D;
using System.IO.Compression;
using System.Security.Cryptography;

namespace CybeVo
{
    public partial class MainForm : Form
    {
        // ---------- Aperçu : extrait de 10 s encodé avec les réglages actuels ----------
        private async void MakePreview()
        {
            if (ffmpeg == null)
            {
                MessageBox.Show(this, Lang.T("FFmpeg n'est pas installé."), "VidéoStudio Flux");
                return;
            }
            // Falls back to the first job in the list when nothing is selected.
            Job j = Selected() ?? jobs.FirstOrDefault();
            if (j == null)
            {
                MessageBox.Show(this, Lang.T("Ajoutez d'abord un fichier."), "VidéoStudio Flux");
                return;
            }
            // The flag is set before the first await, so a second request arriving during the
            // preview returns here; the outer finally always clears it.
            if (previewBusy) return;
            previewBusy = true;
            try
            {
                try
                {
                    Log(Lang.F("Aperçu de 10 s en préparation : {0}", Path.GetFileName(j.Input)), Theme.Accent);
                    if (j.Info == null)
                        j.Info = await Task.Run(() => Probe(j.Input));
                    // Crop detection runs only when the crop combo is on index 1 and the job has
                    // no cached crop yet.
                    if (cbCrop.SelectedIndex == 1 && j.Crop == null)
                        j.Crop = await Task.Run(() => DetectCrop(j));

                    // extrait pris au milieu du fichier quand il est assez long
                    double duration = j.Info.Duration;
                    // Example: 60 s gives a start of 25 s, and 13 s gives 1.5 s; anything of 12 s
                    // or less starts at 0.
                    previewAt = duration > 12 ? Math.Max(0, duration / 2 - 5) : 0;
                    previewOut = Path.Combine(Path.GetTempPath(), "CybeVo_apercu");
                    string outPath, error;
                    double outDuration;
                    string args;
                    try
                    {
                        // previewAt is cleared in the finally even if BuildArgs throws, so its
                        // value lasts only for this one call.
                        args = BuildArgs(j, true, false, out outPath, out outDuration, out error);
                    }
                    finally
                    {
                        previewAt = null;
                    }
                    // A null result means BuildArgs refused the job, and error holds the reason.
                    if (args == null)
                    {
                        Log("✖ " + error, Theme.Err);
                        return;
                    }
                    // Any earlier output is deleted so that the existence and size check below
                    // reflects this run only.
                    TryDelete(outPath);
                    string output = await Task.Run(() => RunCapture(ffmpeg, args));
                    // Success is judged by a non-empty output file rather than by anything in the
                    // captured text.
                    if (File.Exists(outPath) && SafeSize(outPath) > 0)
                    {
                        Log("✔ " + Lang.F("Aperçu prêt ({0}) : ouverture…", FormatSize(SafeSize(outPath))), Theme.Ok);
                        try
                        {
                            Process.Start(outPath);
                        }
                        catch (Exception ex)
                        {
                            Log(ex.Message, Theme.Err);
                        }
                        return;
                    }
                    // les 4 dernières lignes utiles de la sortie ffmpeg
                    IEnumerable<string> lastLines = output.Split('\n')
                        .Where(l => l.Trim() != "" && !l.Contains("="))
                        .Reverse().Take(4).Reverse();
                    // Blank lines and lines containing '=' are dropped, which removes ffmpeg's
                    // key=value progress lines. The last four remaining lines are logged in their
                    // original order.
                    foreach (string line in lastLines)
                        Log("   " + line.Trim(), Theme.Muted);
                    Log("✖ " + Lang.T("L'aperçu a échoué. Consultez les messages ci-dessus."), Theme.Err);
                }
                catch (Exception ex)
                {
                    Log(ex.Message, Theme.Err);
                }
            }
            finally
            {
                previewBusy = false;
            }
        }

        // ---------- Installation de yt-dlp (archive complète dans ToolsDir\yt-dlp) ----------
        private async Task<bool> InstallYtDlpDir(bool quiet)
        {
            // Returns false at once if an install is already running.
            if (ytDirBusy) return false;
            ytDirBusy = true;
            string zip = Path.Combine(ToolsDir, "yt-dlp_win.zip");
            string dir = Path.Combine(ToolsDir, "yt-dlp");
            string tmp = dir + ".nouveau";
            string old = dir + ".ancien";
            try
            {
                try
                {
                    // The quiet path writes straight to the zip with no progress display and no
                    // .part file; the other path goes through FetchFile.
                    if (quiet)
                    {
                        // This setting is process-wide; any failure to set it is ignored.
                        try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12; } catch { }
                        using (WebClient wc = new WebClient())
                        {
                            wc.Headers.Add("User-Agent", "VideoStudioFlux/" + CurrentVersion.ToString(3));
                            await wc.DownloadFileTaskAsync(new Uri(YtDlpDirUrl), zip);
                        }
                    }
                    else if (!await FetchFile(YtDlpDirUrl, zip, Lang.T("Installation de yt-dlp...")))
                    {
                        return false;
                    }

                    // Returns null on success or an error message; the zip is deleted inside that
                    // call.
                    string error = await Task.Run(() => ReplaceYtDlpDir(zip, dir, tmp, old));
                    if (error != null)
                        DlLog("✖ yt-dlp : " + error, Theme.Err);
                    return error == null;
                }
                catch (Exception ex)
                {
                    DlLog("✖ yt-dlp : " + ex.Message, Theme.Err);
                    // The zip is also deleted here, because the download can fail before
                    // ReplaceYtDlpDir runs.
                    TryDelete(zip);
                    return false;
                }
            }
            finally
            {
                ytDirBusy = false;
            }
        }

        // extrait l'archive dans un dossier temporaire puis remplace l'ancien dossier ;
        // en cas d'échec l'ancien dossier est remis en place
        private static string ReplaceYtDlpDir(string zip, string dir, string tmp, string old)
        {
            try
            {
                // A leftover temp folder is removed first so extraction starts from an empty
                // folder.
                if (Directory.Exists(tmp)) Directory.Delete(tmp, true);
                ZipFile.ExtractToDirectory(zip, tmp);
                // yt-dlp.exe must sit at the archive root; on this early return the finally still
                // removes tmp.
                if (!File.Exists(Path.Combine(tmp, "yt-dlp.exe")))
                    return Lang.F("{0} introuvable dans l'archive.", "yt-dlp.exe");
                if (Directory.Exists(old)) Directory.Delete(old, true);
                // The current folder is moved aside before tmp takes its place, so a working copy
                // exists on disk throughout the swap. Deleting old afterwards is best-effort.
                if (Directory.Exists(dir)) Directory.Move(dir, old);
                Directory.Move(tmp, dir);
                try { Directory.Delete(old, true); } catch { }
                return null;
            }
            catch (Exception ex)
            {
                try
                {
                    // Rollback happens only when dir is missing but old exists, meaning the
                    // failure came between the two moves.
                    if (!Directory.Exists(dir) && Directory.Exists(old))
                        Directory.Move(old, dir);
                }
                catch { }
                return ex.Message;
            }
            finally
            {
                // The zip is deleted whatever the outcome, and tmp is removed if it is still
                // there.
                TryDelete(zip);
                try
                {
                    if (Directory.Exists(tmp)) Directory.Delete(tmp, true);
                }
                catch { }
            }
        }

        // ---------- Téléchargement avec progression (fichier .part puis renommage) ----------
        private async Task<bool> FetchFile(string url, string dest, string label)
        {
            try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12; } catch { }
            using (WebClient wc = new WebClient())
            {
                wc.Headers.Add("User-Agent", "VideoStudioFlux/" + CurrentVersion.ToString(3));
                wc.DownloadProgressChanged += (s, e) =>
                {
                    // The bar takes a fraction: 45 % becomes 0.45.
                    dlBar.Value = e.ProgressPercentage / 100d;
                    // The total is shown only when the server reports a length.
                    SetDlStatus(label,
                        FormatSize(e.BytesReceived) + (e.TotalBytesToReceive > 0 ? " / " + FormatSize(e.TotalBytesToReceive) : ""),
                        Theme.Text);
                };
                try
                {
                    // Downloading to a .part file keeps dest from ever holding a partial file.
                    await wc.DownloadFileTaskAsync(new Uri(url), dest + ".part");
                }
                catch (Exception ex)
                {
                    DlLog("✖ " + url + " : " + ex.Message, Theme.Err);
                    TryDelete(dest + ".part");
                    return false;
                }
            }
            // Any existing dest is deleted before the move, since File.Move does not overwrite.
            TryDelete(dest);
            File.Move(dest + ".part", dest);
            return true;
        }
    }
}
