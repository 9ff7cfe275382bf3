/*
 * Installs and updates the download tools (yt-dlp and Deno), then runs a yt-dlp preview analysis
 * of a pasted link and loads its thumbnail. StartAnalysis waits on the tool installer when the
 * tools are not ready, then launches yt-dlp with tagged print templates and passes the collected
 * output lines and a JSON file to ShowPreview. The shared anaUrl field marks the current analysis:
 * every async step compares its own URL against it after each await and abandons stale work.
 * SetThumb and LoadImage try candidate thumbnail addresses in order until one decodes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using System.IO.Compression;

namespace CybeVo
{
    public partial class MainForm
    {
        // ===== Vérifie/installe les outils de téléchargement =====
async Task<bool> EnsureToolsCore(bool forceUpdate = false)
        {
            // The finally resets the progress bar on every exit path, but only when no download is
            // active, so it never clears a running download's progress.
            try
            {
                Directory.CreateDirectory(ToolsDir);
                // yt-dlp (binaire autonome)
                if (!File.Exists(YtDlp)) { DlLog(Lang.T("Installation de yt-dlp..."), Theme.Text); if (!await InstallYtDlpDir(false)) if (!await FetchFile(YtDlpUrl, Path.Combine(ToolsDir,"yt-dlp.exe"), Lang.T("Installation de yt-dlp..."))) { SetDlStatus("✖ "+Lang.T("Installation impossible : vérifiez la connexion internet."), "", Theme.Err); return false; } }
                else if (!File.Exists(YtDlpDirExe) && !ytDirBusy) InstallYtDlpDir(true);
                // Deno (moteur JavaScript pour extraire les vidéos YouTube)
                if (!File.Exists(Deno)) {
                    string zip = Path.Combine(ToolsDir,"deno.zip");
                    DlLog(Lang.T("Installation de Deno (pour YouTube)..."), Theme.Text);
                    if(!await FetchFile(DenoUrl, zip, Lang.T("Installation de Deno (pour YouTube)..."))){ SetDlStatus("✖ "+Lang.T("Installation impossible : vérifiez la connexion internet."), "", Theme.Err); return false; }
                    SetDlStatus(Lang.T("Décompression de Deno..."), "", Theme.Text);
                    string err = await Task.Run(()=>{
                        // Runs on a worker thread and returns the error message instead of
                        // throwing, so the status update happens back in the caller.
                        try { using(var za=ZipFile.OpenRead(zip)) { foreach(var en in za.Entries){ if(en.Name.Equals("deno.exe",StringComparison.OrdinalIgnoreCase)){ en.ExtractToFile(Deno,true); break; } } } File.Delete(zip); return null; }
                        catch(Exception ex){ return ex.Message; }
                    });
                    if(err!=null){ SetDlStatus("✖ "+err, "", Theme.Err); return false; }
                }
                // Mise à jour périodique
                string stamp = Path.Combine(ToolsDir,"derniere-mise-a-jour.txt");
                // Checks for updates when forced, when the stamp file is missing, or when it is at
                // least 7 days old; for example, a stamp written 8 days ago gives 8 >= 7 and
                // triggers a check.
                if (forceUpdate || !File.Exists(stamp) || (DateTime.Now - File.GetLastWriteTime(stamp)).TotalDays >= 7) {
                    SetDlStatus(Lang.T("Recherche de mise à jour de yt-dlp..."), "", Theme.Text);
                    // When the directory build exists, it is reinstalled only if the latest
                    // version is known and differs from the installed one. Otherwise the
                    // standalone binary updates itself with -U.
                    if(File.Exists(YtDlpDirExe)) { string exe=YtDlpDirExe; string latest=await Task.Run(()=>LatestYtDlpVersion()); string cur=(await Task.Run(()=>ToolVersion(exe))??"").Trim(); DlLog("   yt-dlp "+cur+(latest!=null?" → "+latest:""),Theme.Muted); if(latest!=null&&latest!=cur) await InstallYtDlpDir(false); } else await RunTool(YtDlp, "-U");
                    SetDlStatus(Lang.T("Recherche de mise à jour de Deno..."), "", Theme.Text);
                    await RunTool(Deno, "upgrade");
                    // A failed stamp write is ignored, so the next call simply checks for updates
                    // again.
                    try { File.WriteAllText(stamp, DateTime.Now.ToString("o", Inv)); } catch {}
                }
                if(ffmpeg==null) DetectFfmpeg();
                return true;
            }
            finally { if (dlActive.Count==0) dlBar.Value = 0; }
        }

public async void DlToolsAsync()
        {
            // The button is disabled during the forced update so it cannot be started twice.
            btnDlTools.Enabled=false; bool ok = await EnsureTools(true); if(ok) SetDlStatus("✓ "+Lang.T("Outils à jour."), "", Theme.Ok); btnDlTools.Enabled=true;
        }

        // ===== Analyse du lien (aperçu) =====
async void StartAnalysis(string url)
        {
            // Anything that is not a single http(s) URL without spaces cancels any analysis and
            // hides the preview.
            if(!Regex.IsMatch(url??"", @"^https?://\S+$")) { StopAnalysis(); anaUrl=null; prevCard.Visible=false; ResetQualityPills(); return; }
            // Repeated calls with the same URL do nothing, so an analysis in progress is not
            // restarted.
            if(url==anaUrl) return;
            StopAnalysis();
            anaUrl=url; anaJson=null; ResetQualityPills();
            prevCard.Visible=true; prevImg=null; prevBadge=""; prevChannel=""; prevNote=""; prevLive=false; prevIsList=false;
            prevBusy = true;
            // After the tool install awaits, the URL may have changed. The busy flag is cleared
            // only if this call is still the current analysis.
            if(!ToolsReady){ prevTitle=Lang.T("Installation des outils de téléchargement…"); prevMeta=Lang.T("Première utilisation : yt-dlp et Deno sont installés une seule fois (environ 1 minute)."); prevCard.Invalidate(); if(!await EnsureTools() || url!=anaUrl){ if(url==anaUrl){ prevBusy=false; prevCard.Invalidate(); } return; } SetDlStatus(Lang.T("Prêt."), "", Theme.Text); }
            prevTitle=Lang.T("Analyse du lien..."); prevMeta=Lang.T("Recherche du titre, de la durée et des qualités disponibles."); prevCard.Invalidate();
            Directory.CreateDirectory(DlTemp);
            // Each analysis writes to its own JSON file, named with the first 8 hex characters of
            // a GUID.
            string jf = Path.Combine(DlTemp, "apercu-"+Guid.NewGuid().ToString("N").Substring(0,8)+".json");
            // Each output line starts with a tag (VFA, VFAT, VFAF, VFPL, VFPT), so ShowPreview can
            // tell video fields, thumbnail, formats and playlist data apart. -I 1 limits a
            // playlist to its first item, and the full video JSON goes to jf.
            string a = "--no-warnings --encoding utf-8 --js-runtimes "+Q("deno:"+Deno)
                + " --no-playlist --flat-playlist -I 1 -O " + Q("VFA|%(.{title,channel,uploader,duration,view_count,upload_date,thumbnail,live_status})j")
                + " -O " + Q("VFAT|%(thumbnails.-1.url)s")
                + " -O " + Q("VFAF|%(formats.:.{height,width,vcodec,acodec,filesize,filesize_approx,tbr,abr})j")
                + " --print " + Q("playlist:VFPL|%(.{title,playlist_count,channel,uploader})j")
                + " --print " + Q("playlist:VFPT|%(thumbnails.-1.url)s")
                + " --print-to-file " + Q("video:%()j") + " " + Q(jf) + " " + Q(url);
            var lines = new List<string>(); string myUrl = url;
            // A process started for a URL that is no longer current is killed right away.
            // Otherwise it is kept in anaProc.
            await RunTool(YtDlp, a, l=>lines.Add(l), p=>{ if(myUrl==anaUrl) anaProc=p; else KillTree(p); });
            // Output from a superseded analysis, or one that finishes after the form is disposed,
            // is discarded.
            if(myUrl!=anaUrl || IsDisposed) return;
            anaProc=null; prevBusy = false;
            ShowPreview(lines, jf);
        }

        // Charge la miniature de l'aperçu (première adresse exploitable)
async void SetThumb(params string[] urls)
        {
            prevImg = null; prevCard.Invalidate();
            // Captures the current URL so a thumbnail arriving after the preview changes is
            // dropped.
            string forUrl=anaUrl;
            foreach (string u in urls ?? new string[0]) {
                if(string.IsNullOrEmpty(u)||u=="NA") continue;
                // Turns WebP addresses into JPEG ones, e.g. ".../vi_webp/x/a.webp?s=1" becomes
                // ".../vi/x/a.jpg?s=1".
                string u2 = Regex.Replace(u.Replace("/vi_webp/","/vi/"),@"\.webp(\?|$)",".jpg$1");
                Image img = await LoadImage(u2);
                if(forUrl!=anaUrl) return;                  // aperçu changé : on abandonne
                if(img!=null) { prevImg = img; prevCard.Invalidate(); break; }
            }
        }

static async Task<Image> LoadImage(string url) {
            // The decoded image is copied into a new Bitmap so it outlives the disposed stream.
            // Any failure returns null, and SetThumb then tries the next URL.
            try { using (var wc = new System.Net.WebClient()) { wc.Headers.Add("User-Agent","Mozilla/5.0"); byte[] d = await wc.DownloadDataTaskAsync(new Uri(url)); using(var ms=new MemoryStream(d)) using(var img=Image.FromStream(ms)) return new Bitmap(img); } } catch { return null; }
        }
    }
}
