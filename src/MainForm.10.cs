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
        private async Task RefreshParaAsync(Job j)
        {
            string exe = ffmpeg;
            MediaInfo info = await Task.Run(() => Probe(j.Input));
            j.Info = info; RefreshItem(j);
            if (info.HasVideo && exe != null)
            {
                Image th = await Task.Run(() => MakeThumb(exe, j.Input, info.Duration));
                if (th != null) { j.Thumb = th; RefreshItem(j); }
            }
        }

        private async void DetectFfmpegAsync()
        {
            string exe = ffmpeg;
            HashSet<string> found = new HashSet<string>();
            string ver = ""; int gpu = 0;
            await Task.Run(() =>
            {
                try
                {
                    foreach (string line in RunCapture(exe, "-hide_banner -encoders").Split('\n'))
                    {
                        string[] p = line.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                        if (p.Length >= 2 && p[0].Length == 6) found.Add(p[1]);
                    }
                    Match m = Regex.Match(RunCapture(exe, "-version").Split('\n')[0], @"version\s+(\S+)");
                    ver = m.Success ? m.Groups[1].Value.Split('-')[0] : "";
                    if (ver.Length > 12) ver = ver.Substring(0, 12);
                }
                catch { }
                string[] gpuEnc = { "h264_nvenc", "h264_qsv", "h264_amf" };
                for (int i = 0; i < gpuEnc.Length && gpu == 0; i++)
                    if (found.Contains(gpuEnc[i]) && TestEncoder(exe, gpuEnc[i])) gpu = i + 1;
            });
            if (IsDisposed || exe != ffmpeg) return;
            encoders = found;
            gpuHw = gpu;
            lblFfmpeg.Text = "● " + Lang.T("FFmpeg prêt") + " " + ver + (gpu > 0 ? "  •  GPU " + GpuLabels[gpu] : "");
            Log(gpu > 0
                ? Lang.T("⚡ Accélération GPU détectée et testée : ") + GpuLabels[gpu]
                  + Lang.T(Environment.ProcessorCount < 8 ? " (utilisée automatiquement pour H.264 / H.265)." : " — votre processeur est assez puissant : il reste utilisé par défaut pour une meilleure qualité. Choisissez le GPU dans l'onglet Vidéo pour l'utiliser.")
                : Lang.T("Aucun encodeur GPU utilisable : le processeur sera utilisé."), gpu > 0 ? Theme.Ok : Theme.Muted);
        }

        void DownloadFfmpeg(int attempt)
        {
            string zip = Path.GetTempFileName();
            var wc = new WebClient();
            wc.DownloadProgressChanged += (s, e) =>
            {
                if (IsDisposed) return;
                barTotal.Value = e.ProgressPercentage;
                lblFile.Text = Lang.F("Téléchargement de FFmpeg… {0}%  ({1} Mo)", e.ProgressPercentage, (e.BytesReceived / 1048576).ToString());
            };
            wc.DownloadFileCompleted += async (s, e) =>
            {
                wc.Dispose();
                if (e.Error != null)
                {
                    Log(Lang.T("Échec : ") + e.Error.Message, Theme.Err);
                    DownloadFfmpeg(attempt + 1);
                    return;
                }
                lblFile.Text = Lang.T("Installation de FFmpeg…");
                string err = await Task.Run(() =>
                {
                    try
                    {
                        Directory.CreateDirectory(FfDir);
                        int got = 0;
                        using (ZipArchive za = ZipFile.OpenRead(zip))
                            foreach (ZipArchiveEntry en in za.Entries)
                            {
                                string nm = en.Name.ToLowerInvariant();
                                if (nm == "ffmpeg.exe" || nm == "ffprobe.exe") { en.ExtractToFile(Path.Combine(FfDir, en.Name), true); got++; }
                            }
                        File.Delete(zip);
                        return got >= 2 ? null : "Archive incomplète.";
                    }
                    catch (Exception ex) { return ex.Message; }
                });
                if (err != null) { Log(Lang.T("Installation impossible : ") + err, Theme.Err); DownloadFfmpeg(attempt + 1); return; }
                btnDownload.Enabled = true;
                btnStart.Enabled = true;
                barTotal.Value = 0;
                lblFile.Text = Lang.T("FFmpeg installé avec succès !");
                lblStatus.Text = Lang.T("Vous pouvez maintenant convertir vos fichiers.");
                DetectFfmpeg();
            };
            wc.DownloadFileAsync(new Uri(FfZipUrls[attempt % FfZipUrls.Length]), zip);
        }

        private async void WireAutoCheckAsync()
        {
            autoTimer.Stop();
            try { await AutoCheck(); } catch { }
            if (!IsDisposed) { autoTimer.Interval = AutoCheckEveryMs + autoRandom.Next(-30000, AutoCheckJitterMs); autoTimer.Start(); }
        }

        private async Task AutoCheck()
        {
            if (AutoCheckPaused) return;
            string etag = autoEtag;
            string[] r = await Task.Run(() => FetchVersionJson(UpdateInfoUrls[0], etag));
            if (r == null || IsDisposed || updateBusy) return;
            Dictionary<string, object> info = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(r[0]);
            Version ver = new Version(Convert.ToString(info["version"]));
            autoEtag = r[1];
            if (ver > CurrentVersion)
                ShowUpdateAvailable(ver);
        }

        private async void CheckUpdates()
        {
            if (updateBusy) return;
            updateBusy = true;
            btnUpdate.Enabled = false;
            string oldLabel = btnUpdate.Text;
            btnUpdate.Text = Lang.T("Vérification…");
            try
            {
                try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12; } catch { }
                Dictionary<string, object> info = null;
                Version latest = null;
                for (int i = 0; i < UpdateInfoUrls.Length; i++)
                {
                    try
                    {
                        using (WebClient wc = new WebClient())
                        {
                            wc.Headers.Add("User-Agent", "CybeVo/" + CurrentVersion.ToString(3));
                            wc.Encoding = Encoding.UTF8;
                            string json = await wc.DownloadStringTaskAsync(new Uri(UpdateInfoUrls[i] + "?t=" + DateTime.UtcNow.Ticks));
                            info = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(json);
                            latest = new Version(Convert.ToString(info["version"]));
                            break;
                        }
                    }
                    catch
                    {
                        if (i == UpdateInfoUrls.Length - 1) throw;
                    }
                }
                string zipUrl = info.ContainsKey("download") ? Convert.ToString(info["download"]) : UpdateZipUrl;
                string notes = info.ContainsKey("notes") ? Convert.ToString(info["notes"]) : "";
                if (latest > CurrentVersion)
                {
                    ShowUpdateAvailable(latest);
                    if (running)
                    {
                        MessageBox.Show(this, Lang.T("Attendez la fin de la conversion pour installer la mise à jour."), "VidéoStudio Flux", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        return;
                    }
                    var ans = MessageBox.Show(this,
                        Lang.F("VidéoStudio Flux {0} est disponible (vous avez la {1}).", latest.ToString(), CurrentVersion.ToString(3)) + "\n\n" +
                        (notes != "" ? Lang.T("Nouveautés :") + "\n" + notes + "\n\n" : "") +
                        Lang.T("Installer maintenant ? VidéoStudio Flux va redémarrer."),
                        Lang.T("Mise à jour disponible"), MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                    if (ans == DialogResult.Yes) await InstallUpdate(zipUrl, latest);
                }
                else
                {
                    btnUpdate.Text = "⟳ " + Lang.T("Mise à jour"); btnUpdate.BackColor = Theme.Panel2; btnUpdate.FlatAppearance.MouseOverBackColor = Color.Empty; shownVersion = null;
                    Log(Lang.F("VidéoStudio Flux est à jour (version {0}).", CurrentVersion.ToString(3)), Theme.Ok);
                    MessageBox.Show(this, Lang.F("Vous avez la dernière version de VidéoStudio Flux ({0}).", CurrentVersion.ToString(3)), Lang.T("VidéoStudio Flux est à jour"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
            catch (Exception ex)
            {
                btnUpdate.Text = oldLabel == Lang.T("Vérification…") ? "⟳ " + Lang.T("Mise à jour") : oldLabel;
                MessageBox.Show(this, Lang.T("Impossible de vérifier les mises à jour.\nVérifiez votre connexion Internet.") + "\n\n" + ex.Message, "VidéoStudio Flux", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            finally
            {
                updateBusy = false;
                if (!IsDisposed) btnUpdate.Enabled = true;
            }
        }

        private async Task InstallUpdate(string zipUrl, Version latest)
        {
            btnUpdate.Enabled = false;
            string zip = Path.Combine(Ui.AppDir(), "update.zip");
            string newExe = Path.Combine(Ui.AppDir(), "update_tmp.exe");
            try
            {
                barTotal.Value = 0;
                lblFile.Text = Lang.T("Téléchargement de la mise à jour…");
                using (WebClient wc = new WebClient())
                {
                    wc.Headers.Add("User-Agent", "CybeVo/" + CurrentVersion.ToString(3));
                    DownloadProgressChangedEventHandler handler = (s, e) =>
                    {
                        barTotal.Value = e.ProgressPercentage;
                        lblFile.Text = Lang.T("Téléchargement de la mise à jour…") + " " + e.ProgressPercentage + "%";
                    };
                    wc.DownloadProgressChanged += handler;
                    try
                    {
                        await wc.DownloadFileTaskAsync(new Uri(zipUrl + (zipUrl.IndexOf('?') < 0 ? "?t=" : "&t=") + DateTime.UtcNow.Ticks), zip);
                    }
                    finally
                    {
                        wc.DownloadProgressChanged -= handler;
                    }
                }
                lblFile.Text = Lang.T("Installation…");
                await Task.Run(() =>
                {
                    bool got = false;
                    using (ZipArchive za = ZipFile.OpenRead(zip))
                        foreach (ZipArchiveEntry en in za.Entries)
                            if (en.Name.Equals("CybeVo.exe", StringComparison.OrdinalIgnoreCase) || en.Name.Equals("VideoStudioFlux.exe", StringComparison.OrdinalIgnoreCase))
                            {
                                en.ExtractToFile(newExe, true);
                                got = true;
                                break;
                            }
                    File.Delete(zip);
                    if (!got) throw new Exception("CybeVo.exe absent de l'archive.");
                    byte[] h = new byte[2];
                    using (FileStream f = File.OpenRead(newExe)) f.Read(h, 0, 2);
                    if (h[0] != 0x4D || h[1] != 0x5A) throw new Exception("Fichier téléchargé invalide.");
                });

                string me = Process.GetCurrentProcess().MainModule.FileName;
                string cur = File.Exists(me) ? me : Path.Combine(Ui.AppDir(), mainExe);
                string bat = Path.Combine(Ui.AppDir(), "update.cmd");
                File.WriteAllText(bat,
                    "@echo off\r\n" +
                    "taskkill /F /IM CybeVo.exe >nul 2>&1\r\n" +
                    ":w\r\n" +
                    "timeout /t 1 /nobreak >nul\r\n" +
                    "move /y \"" + newExe + "\" \"" + cur + "\" >nul 2>&1\r\n" +
                    "if not exist \"" + cur + "\" goto w\r\n" +
                    "del \"%~f0\" & start \"\" /b \"" + cur + "\" --updated\r\n");
                ProcessStartInfo psi = new ProcessStartInfo("cmd.exe", "/c \"" + bat + "\"");
                psi.CreateNoWindow = true; psi.WindowStyle = ProcessWindowStyle.Hidden; psi.UseShellExecute = false;
                Process.Start(psi);
                Action wind = delegate { WindowState = FormWindowState.Minimized; };
                if (InvokeRequired) BeginInvoke(wind); else wind();
                Application.Exit();
            }
            catch (Exception ex)
            {
                barTotal.Value = 0;
                lblFile.Text = Lang.F("Version {0} disponible.", latest.ToString());
                btnUpdate.Enabled = true;
                MessageBox.Show(this, Lang.T("Impossible d'installer la mise à jour :") + "\n\n" + ex.Message, "VidéoStudio Flux", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                try { if (File.Exists(zip)) File.Delete(zip); if (File.Exists(newExe)) File.Delete(newExe); } catch { }
            }
        }
    }
}
