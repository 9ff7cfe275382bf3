/*
 * Runs queued yt-dlp downloads from dlJobs, at most three at once, tracked in dlActive. Each call
 * claims a waiting job and recurses so free slots fill before awaiting the tools check and the
 * process. Whatever the outcome, the job leaves dlActive and NextDownload runs again, so the queue
 * drains itself. Jobs are selected and reported through literal Status strings, which must match
 * exactly.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace CybeVo
{
  public partial class MainForm : Form
  {
    /// Démarre le prochain téléchargement en attente (3 au plus en parallèle).
    async void NextDownload()
    {
      if (dlActive.Count >= 3) return;
      DlJob job = dlJobs.FirstOrDefault(j => j.Status == "En attente");
      if (job == null)
      {
        if (dlActive.Count == 0) btnDlCancel.Enabled = false;
        UpdateConvTab();
        return;
      }
      dlActive.Add(job);
      btnDlCancel.Enabled = true;
      job.Status = "En cours";
      UpdateConvTab();
      SetCard(job, Lang.T("Préparation…"), Theme.Text);
      // Claims this job first, then calls itself so up to three waiting jobs start before any
      // await; each nested call returns at once when the slots are full.
      NextDownload();

      bool ok = await EnsureTools(false);
      // Cancellation during the tools check is shown as cancelled, not as an error, and Failed
      // stays false.
      if (!ok || job.Cancelled)
      {
        job.Status = job.Cancelled ? "Annulé" : "Erreur";
        job.Failed = !job.Cancelled;
        SetCard(job, job.Cancelled ? Lang.T("Annulé") : "✖ " + Lang.T("Outils de téléchargement indisponibles"),
          job.Cancelled ? Theme.Muted : Theme.Err);
        dlActive.Remove(job);
        NextDownload();
        return;
      }
      if (ffmpeg == null)
      {
        SetCard(job, "✖ " + Lang.T("FFmpeg est nécessaire : cliquez sur « Télécharger FFmpeg » en haut à droite."), Theme.Err);
        job.Status = "Erreur";
        job.Failed = true;
        dlActive.Remove(job);
        SetDlStatus("✖ " + Lang.T("FFmpeg est nécessaire : cliquez sur « Télécharger FFmpeg » en haut à droite."), "", Theme.Err);
        NextDownload();
        return;
      }
      try
      {
        Directory.CreateDirectory(job.Dir);
      }
      catch (Exception ex)
      {
        SetCard(job, "✖ " + ex.Message, Theme.Err);
        job.Status = "Erreur";
        job.Failed = true;
        dlActive.Remove(job);
        NextDownload();
        return;
      }
      if (!job.Args.Contains("--ffmpeg-location"))
        job.Args = "--ffmpeg-location " + Q(Path.GetDirectoryName(ffmpeg)) + " " + job.Args;
      DlLog(">> yt-dlp " + job.Args, Theme.Muted);
      SetDlStatus(Lang.T("Téléchargement en cours..."), job.Title, Theme.Text);

      Stopwatch sw = Stopwatch.StartNew();
      int code = await RunTool(YtDlp, job.Args, line => OnDlLine(job, line), p => job.Proc = p);
      job.Proc = null;
      dlActive.Remove(job);
      // The form may have closed during the await; returning here avoids touching disposed
      // controls.
      if (IsDisposed) return;

      if (job.Cancelled)
      {
        job.Status = "Annulé";
        SetCard(job, Lang.T("Annulé"), Theme.Muted);
        SetDlStatus(Lang.T("Téléchargement annulé."), "", Theme.Warn);
      }
      else if (code == 0 && job.Files.Count > 0)
      {
        job.Status = "Terminé";
        job.Card.Progress = 1;
        long total = job.Files.Sum(f => SafeSize(f));
        string folder = Path.GetDirectoryName(job.Files[0]);
        SetCard(job, "✓ " + (job.Files.Count > 1 ? Lang.F("{0} fichiers", job.Files.Count) + " • " : "")
          + FormatSize(total) + " • " + FormatTime(sw.Elapsed.TotalSeconds), Theme.Ok);
        job.Card.Detail = folder;
        SetDlStatus("✓ " + Lang.F("Terminé ! Enregistré dans {0}", folder), "", Theme.Ok);
        DlLog("✔ " + string.Join(", ", job.Files.Select(Path.GetFileName)), Theme.Ok);
        if (chkSound.Checked)
        {
          try { System.Media.SystemSounds.Asterisk.Play(); }
          catch { }
        }
        if (job.Convert) SendToConvert(job, job.AutoConvert);
      }
      else
      {
        job.Status = "Erreur";
        job.Failed = true;
        string msg = ExplainError(job.Error)
          ?? Lang.F("Échec du téléchargement (code {0}) — détails dans le journal technique", code);
        if (code == 0 && job.Files.Count == 0)
          msg = Lang.T("Aucun fichier téléchargé (déjà présent dans le dossier, ou rien à télécharger).");
        SetCard(job, "✖ " + msg, Theme.Err);
        SetDlStatus("✖ " + msg, "", Theme.Err);
        DlLog("✖ " + msg, Theme.Err);
      }
      // The shared progress bar is reset only when no other download is still running.
      if (dlActive.Count == 0) dlBar.Value = 0;
      UpdateConvTab();
      NextDownload();
    }
  }
}
