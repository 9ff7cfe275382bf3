/*
 * Turns yt-dlp analysis output into the preview card and the size labels on the quality pills,
 * then builds queued download jobs and their command lines. ShowPreview reads tagged lines,
 * decodes their JSON with JObj, JArr, JS and JD, and stores the results in the prev* fields and in
 * anaJson/anaTime. UpdateAudioSizes reads prevDur and prevAudioSize, so ShowPreview sets them
 * before calling it. QueueDownload checks the URL and the cut times with ClockSeconds and reuses
 * the saved info file for the same URL within two hours. It builds the arguments with BuildDlArgs,
 * adds a card to dlList and clears the analysis state.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace CybeVo
{
  public partial class MainForm : Form
  {
    void StopAnalysis()
    {
      if (anaDelay != null) anaDelay.Stop();
      // anaProc is set to null after the kill so that later calls see no running analysis and
      // don't kill it a second time.
      if (anaProc != null) { KillTree(anaProc); anaProc = null; }
    }

    // ===== JSON (via System.Web.Script.Serialization) =====

    static Dictionary<string, object> JObj(string s)
    {
      // Returns null when the text is not JSON or its top level is not an object. MaxJsonLength is
      // raised so that large info dumps get past the serializer's default length limit.
      try { return new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.DeserializeObject(s) as Dictionary<string, object>; }
      catch { return null; }
    }

    static object[] JArr(string s)
    {
      // DeserializeObject returns JSON arrays as object[], so any other top-level value gives
      // null.
      try { return new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.DeserializeObject(s) as object[]; }
      catch { return null; }
    }

    static string JS(Dictionary<string, object> d, string k)
    {
      object v;
      // A missing dictionary, a missing key and a null value all give "", so callers test against
      // "" rather than null.
      if (d == null || !d.TryGetValue(k, out v) || v == null) return "";
      return Convert.ToString(v, Inv);
    }

    static double JD(Dictionary<string, object> d, string k)
    {
      double n;
      // Missing or non-numeric values give 0, which the code treats as unknown throughout. For
      // example, a duration of 212.5 is formatted as "212.5" and parsed back to 212.5.
      return double.TryParse(JS(d, k), NumberStyles.Float, Inv, out n) ? n : 0;
    }

    void ShowPreview(List<string> lines, string json)
    {
      Dictionary<string, object> info = null, pl = null;
      object[] forms = null;
      string thumb = null, lastThumb = null, err = null;
      // If several VFA lines appear, the last one wins, but only the first ERROR line is kept.
      foreach (string l in lines)
      {
        if (l.StartsWith("VFA|")) info = JObj(l.Substring(4));
        else if (l.StartsWith("VFAF|")) forms = JArr(l.Substring(5).Trim());
        else if (l.StartsWith("VFPL|")) pl = JObj(l.Substring(5));
        else if (l.StartsWith("VFPT|")) thumb = l.Substring(5).Trim();
        else if (l.StartsWith("VFAT|")) lastThumb = l.Substring(5).Trim();
        else if (err == null && l.StartsWith("ERROR: ")) err = l.Substring(7);
      }

      // Playlist data takes priority over single-video info. The thumbnail candidates are the
      // playlist thumbnail, its hqdefault variant, the video thumbnail and the last thumbnail, in
      // that order. This branch returns before the quality pills are touched.
      if (pl != null)
      {
        SetThumb(thumb, (thumb ?? "").Replace("maxresdefault", "hqdefault"), JS(info, "thumbnail"), lastThumb);
        string raw = JS(pl, "title");
        // The "Album - " prefix is 8 characters long, so Substring(8) keeps only the album name.
        bool album = raw.StartsWith("Album - ");
        prevTitle = album ? raw.Substring(8) : raw;
        prevChannel = JS(pl, "channel") != "" ? JS(pl, "channel") : JS(pl, "uploader") != "" ? JS(pl, "uploader") : JS(info, "uploader");
        prevIsList = true;
        double n = JD(pl, "playlist_count");
        // A playlist_count of 0 or a missing count shows the "unknown number" text instead of a
        // count.
        prevMeta = Lang.T(album ? "Album" : "Playlist") + "  ·  " + (n > 0
          ? Lang.F(album ? "{0} titres" : "{0} vidéos", n) : Lang.T("nombre inconnu"));
        prevNote = Lang.T(chkDlList.Checked
          ? "Toute la playlist sera téléchargée."
          : "Activez « Télécharger toute la playlist » plus bas pour tout télécharger.");
        prevCard.Invalidate();
        return;
      }
      if (info == null)
      {
        SetThumb();
        prevTitle = Lang.T("Impossible d'analyser ce lien");
        // ExplainError returns null when no ERROR line was seen, and the generic "nothing found"
        // text is then used.
        prevMeta = ExplainError(err) ?? Lang.T("Aucune information trouvée.");
        prevNote = "";
        prevCard.Invalidate();
        return;
      }
      // le fichier d'infos capturé sert à l'extraction sans relancer yt-dlp
      if (File.Exists(json)) { anaJson = json; anaTime = DateTime.Now; }

      SetThumb(JS(info, "thumbnail"), lastThumb);
      prevTitle = JS(info, "title");
      prevChannel = JS(info, "channel") != "" ? JS(info, "channel") : JS(info, "uploader");
      double dur = JD(info, "duration");
      prevLive = JS(info, "live_status") == "is_live";
      prevBadge = prevLive ? Lang.T("EN DIRECT") : (dur > 0 ? FormatTime(dur) : "");

      List<string> meta = new List<string>();
      if (dur > 0) meta.Add(Lang.F("Durée {0}", FormatTime(dur)));
      string ud = JS(info, "upload_date");
      DateTime dt;
      // upload_date must be exactly eight digits in yyyyMMdd order. The month name comes from the
      // Lang.Current culture, and the invariant culture is used when that name is unknown.
      if (DateTime.TryParseExact(ud, "yyyyMMdd", Inv, DateTimeStyles.None, out dt))
      {
        CultureInfo loc;
        try { loc = CultureInfo.GetCultureInfo(Lang.Current); } catch { loc = Inv; }
        meta.Add(Lang.F("Publiée le {0}", dt.ToString("d MMMM yyyy", loc)));
      }
      double views = JD(info, "view_count");
      // Views are shortened by magnitude: 1,234,567 becomes "1.2 M", 15,400 becomes "15 k" and 999
      // stays "999".
      if (views > 0) meta.Add(Lang.F("{0} vues", views >= 1e9 ? (views / 1e9).ToString("0.#") + " Md" : views >= 1e6 ? (views / 1e6).ToString("0.#") + " M" : views >= 1000 ? (views / 1000).ToString("0") + " k" : views.ToString("0")));
      prevMeta = string.Join("   ·   ", meta);

      // les formats : vidéo et audio seul
      List<double[]> vids = new List<double[]>();   // petit côté, grand côté, l, h, taille estimée
      List<Dictionary<string, object>> auds = new List<Dictionary<string, object>>();
      // Size estimate order is filesize, then filesize_approx, then tbr times duration. tbr is in
      // kbit/s and 125 converts it to bytes per second, so tbr 2500 over 600 s gives 2500·125·600
      // = 187,500,000 bytes. Otherwise the estimate is 0.
      Func<Dictionary<string, object>, double> est = f =>
        JD(f, "filesize") > 0 ? JD(f, "filesize") :
        JD(f, "filesize_approx") > 0 ? JD(f, "filesize_approx") :
        JD(f, "tbr") > 0 && dur > 0 ? JD(f, "tbr") * 125 * dur : 0;
      if (forms != null)
        foreach (object o in forms)
        {
          Dictionary<string, object> f = o as Dictionary<string, object>;
          if (f == null) continue;
          string vc = JS(f, "vcodec"), ac = JS(f, "acodec");
          // A missing width is taken as equal to the height. A portrait 1080×1920 format is stored
          // with short side 1080 and long side 1920.
          double h = JD(f, "height"), w = JD(f, "width") > 0 ? JD(f, "width") : h;
          // Formats that have both codecs land in vids. A format goes to auds only when it has an
          // audio codec and no video codec.
          if (vc != "none" && h > 0)   // a height with no codec named (generic sites) is video too
            vids.Add(new double[] { Math.Min(w, h), Math.Max(w, h), w, h, est(f) });
          else if (ac != "" && ac != "none" && (vc == "" || vc == "none"))
            auds.Add(f);
        }

      // The audio with the highest abr is picked, and its estimate is added to every video size
      // shown on the pills.
      Dictionary<string, object> bestA = auds.OrderByDescending(a => JD(a, "abr")).FirstOrDefault();
      double audEst = bestA != null ? est(bestA) : 0;

      List<string> notes = new List<string>();
      // Maps each pill limit to the long side of a landscape frame, so a format counts as reaching
      // a limit when either of its sides reaches it.
      var longSide = new Dictionary<int, int> { {4320,7680},{2160,3840},{1440,2560},{1080,1920},{720,1280},{480,854} };
      if (vids.Count > 0)
      {
        // Picks the largest short side, and the larger estimated size when two formats tie.
        double[] mx = vids.OrderByDescending(v => v[0]).ThenByDescending(v => v[4]).First();
        // 3840×2160 gives "4K" and 1920×1080 gives "1080p". An ultrawide 2560×1080 gives "1440p"
        // because its long side reaches 2560.
        string maxLbl = mx[0] >= 4320 || mx[1] >= 7680 ? "8K" : mx[0] >= 2160 || mx[1] >= 3840 ? "4K" :
          mx[0] >= 1440 || mx[1] >= 2560 ? "1440p" : ((int)mx[0]) + "p";
        notes.Add(Lang.F("Qualité max : {0} ({1}×{2})", maxLbl, (int)mx[2], (int)mx[3]));
        foreach (Pill p in pgQual.Items)
        {
          int limit = (int)p.Value;
          // Limit 0 is the unrestricted choice and is always available.
          bool avail = limit == 0 || vids.Any(v => v[0] >= limit || v[1] >= longSide[limit]);
          if (!avail) { p.SetSub(Lang.T("indisponible"), false); continue; }
          List<double[]> sub = limit == 0 ? vids : vids.Where(v => v[0] <= limit).ToList();
          if (sub.Count == 0) sub = vids;   // limite en dessous du plus petit
          // For limit 720 with formats at 360, 720 and 1080, the 720 format is the one shown.
          double[] px = sub.OrderByDescending(v => v[0]).ThenByDescending(v => v[4]).First();
          double tot = px[4] + audEst;
          string tag = tot > 0 ? "≈ " + FormatSize((long)tot) : "";
          if (limit == 0) tag = maxLbl + (tag != "" ? " · " + tag : "");
          p.SetSub(tag, true);
        }
        // If the selected pill has just been disabled, the selection moves to the first pill.
        if (!pgQual.Items[pgQual.Index].Enabled) pgQual.Select(0);
      }
      else
      {
        notes.Add(Lang.T("Pas d'image : source audio seulement"));
        // Every pill with a non-zero limit is disabled, and the limit-0 pill keeps whatever state
        // it already had.
        foreach (Pill p in pgQual.Items)
          if ((int)p.Value != 0) p.SetSub(Lang.T("indisponible"), false);
        pgQual.Select(0);   // si 4K était sélectionnée avant, il faut redevenir utilisable
      }
      if (bestA != null) notes.Add(Lang.F("Son : {0}", CodecLabel(JS(bestA, "acodec")) + (JD(bestA, "abr") > 0 ? " " + (int)JD(bestA, "abr") + " kb/s" : "")));
      prevNote = string.Join("   ·   ", notes);
      // Both values must be stored before UpdateAudioSizes, which reads them.
      prevDur = dur;
      prevAudioSize = audEst;
      UpdateAudioSizes();
      // The ready message is only written while no download is active, so it does not overwrite
      // the progress text.
      if (dlActive.Count == 0) { SetDlStatus(Lang.T("Prêt : choisissez le format et la qualité, puis cliquez sur Télécharger."), "", Theme.Text); }
      pgQual.Panel.PerformLayout();
      prevCard.Invalidate();
    }

    // "mp4a.40.2" -> "AAC", "opus" -> "Opus", "avc1.64001F" -> "H.264"
    static string CodecLabel(string c)
    {
      // Null gives "". Unknown codecs are returned upper-cased, so "flac" becomes "FLAC".
      c = (c ?? "").ToLowerInvariant();
      if (c.StartsWith("mp4a")) return "AAC";
      if (c.StartsWith("opus")) return "Opus";
      if (c.StartsWith("avc")) return "H.264";
      if (c.StartsWith("vp9") || c.StartsWith("vp09")) return "VP9";
      if (c.StartsWith("av01")) return "AV1";
      return c.ToUpperInvariant();
    }

    void UpdateAudioSizes()
    {
      double dur = prevDur;
      // Without a known duration the previous labels are left unchanged.
      if (dur <= 0) return;
      foreach (Pill p in pgABr.Items)
      {
        string br = (string)p.Value;
        // A pill value such as "192K" means 192 kbit/s, so 240 s gives 240·192·125 = 5,760,000
        // bytes. Value "0" uses a fixed 245 kbit/s for mp3 or when the source size is unknown, and
        // the best source audio's size otherwise.
        double bytes = br != "0" ? dur * int.Parse(br.TrimEnd('K')) * 125
                     : (string)pgAFmt.Value == "mp3" || prevAudioSize <= 0 ? dur * 245 * 125 : prevAudioSize;
        p.SetSub("≈ " + FormatSize((long)bytes), true);
      }
      // The FLAC and WAV sizes use fixed rates of 900 and 1411 kbit/s times the duration.
      lblLossless.Text = Lang.T("Format sans perte : la qualité est toujours la meilleure possible.")
        + "  " + Lang.F("Taille ≈ {0} en FLAC, {1} en WAV.", FormatSize((long)(dur * 900 * 125)), FormatSize((long)(dur * 1411 * 125)));
      pgABr.Panel.PerformLayout();
    }

    void QueueDownload()
    {
      string url = txtUrl.Text.Trim();
      if (!Regex.IsMatch(url, @"^https?://")) { SetDlStatus(Lang.T("Collez d'abord l'adresse de la vidéo (elle commence par http)."), "", Theme.Warn); txtUrl.Focus(); return; }
      int cutFrom = 0, cutTo = -1;
      if (chkDlCut.Checked)
      {
        cutFrom = txtCutFrom.Text.Trim() != "" ? ClockSeconds(txtCutFrom.Text) : 0;
        cutTo = txtCutTo.Text.Trim() != "" ? ClockSeconds(txtCutTo.Text) : -1;
        // ClockSeconds returns -2 for bad input, and an empty end stays -1, meaning up to the end.
        // "1:30" to "1:00" gives 90 and 60 and is rejected.
        if (cutFrom < 0 || cutTo == -2 || (cutTo >= 0 && cutTo <= cutFrom))
        { SetDlStatus(Lang.T("Extrait : écrivez le début et la fin comme 1:30 et 2:45 (la fin doit être après le début)."), "", Theme.Warn); txtCutFrom.Focus(); return; }
      }
      string dir = txtDlDir.Text.Trim();
      if (dir == "") txtDlDir.Text = dir = DefaultDlDir();

      DlJob job = new DlJob();
      job.Url = url; job.Audio = (string)pgType.Value == "audio"; job.List = chkDlList.Checked;
      job.Dir = dir; job.Convert = chkDlConvert.Checked; job.AutoConvert = chkDlConvert.Checked && chkDlAutoConv.Checked;
      // The analysed title is reused only when the preview belongs to this URL and no analysis is
      // running. Otherwise the URL is shown as the title.
      job.Title = prevTitle != "" && url == anaUrl && !prevBusy ? prevTitle : url;
      // analysé il y a peu : reprend le fichier d'infos de l'analyse (2 h)
      if (anaJson != null && url == anaUrl && !job.List && (DateTime.Now - anaTime).TotalHours < 2 && File.Exists(anaJson))
        job.Json = anaJson;
      // Arguments are built while anaUrl and anaJson are still set, before they are cleared below.
      job.Args = BuildDlArgs(job, cutFrom, cutTo);
      job.Card = new DlCard { Title = job.Title, Status = Lang.T("En attente"), Thumb = url == anaUrl ? prevImg : null, Width = dlList.ClientSize.Width - 2 };
      job.Card.ContextMenuStrip = DlMenu(job);
      job.Card.DoubleClick += (s, e) => OpenDlResult(job, false);
      // The "dlEmpty" placeholder is removed before the first card is added.
      Control empty = dlList.Controls["dlEmpty"];
      if (empty != null) dlList.Controls.Remove(empty);
      dlList.Controls.Add(job.Card);
      dlList.Controls.SetChildIndex(job.Card, 0);
      dlJobs.Add(job);
      DlLog("+ " + url, Theme.Text);
      // Clearing anaUrl stops later jobs from reusing this preview's title, thumbnail or info
      // file.
      anaUrl = null; anaJson = null; txtUrl.Text = "";
      anaDelay.Stop();
      prevCard.Visible = false;
      ResetQualityPills();
      UpdateConvTab();
      SaveSettings();
      // With fewer than three active downloads the next job starts now. Otherwise the status line
      // says the job is waiting.
      if (dlActive.Count < 3) { NextDownload(); return; }
      SetDlStatus(lblDlStatus.Text, Lang.T("Ajouté à la file : il démarrera après le téléchargement en cours."), Theme.Text);
    }

    string BuildDlArgs(DlJob job, int cutFrom, int cutTo)
    {
      // Everything is joined into one space-separated string, so values that can contain spaces go
      // through Q. The URL or the info file is always added last.
      List<string> a = new List<string>();
      a.Add("--newline"); a.Add("--encoding"); a.Add("utf-8");
      a.Add("--concurrent-fragments"); a.Add("4");
      a.Add("--progress-delta"); a.Add("0.25");
      a.Add("--js-runtimes"); a.Add(Q("deno:" + Deno));
      a.Add("-P"); a.Add(Q(job.Dir));
      a.Add("--no-simulate");
      a.Add("--no-quiet");
      a.Add("--print"); a.Add(Q("before_dl:VFN|%(playlist_index|0)s|%(playlist_count|0)s"));   // before VFI, whose title shows the item number
      // Each printed line starts with a tag and separates its fields with "|", so the output
      // reader can recognise them as ShowPreview does with the analysis lines.
      a.Add("--print"); a.Add(Q("before_dl:VFI|%(resolution)s|%(fps)s|%(vcodec)s|%(acodec)s|%(filesize,filesize_approx)s|%(duration_string)s|%(title)s"));
      a.Add("--print"); a.Add(Q("before_dl:VFF|%(requested_formats.:.{format_id,filesize,filesize_approx,tbr})j"));
      a.Add("--print"); a.Add(Q("after_move:VFD|%(filepath)s"));
      a.Add("--progress-template"); a.Add(Q("download:VFP|%(info.format_id)s|%(progress._percent_str)s|%(progress._downloaded_bytes_str)s|%(progress._total_bytes_str)s|%(progress._total_bytes_estimate_str)s|%(progress._speed_str)s|%(progress._eta_str)s|%(progress.status)s"));
      // The ffmpeg folder is only passed when a path is known.
      if (ffmpeg != null) { a.Add("--ffmpeg-location"); a.Add(Q(Path.GetDirectoryName(ffmpeg))); }

      // Audio playlists go to Artist/Album/"03 - Track.ext" and video playlists to playlist/"003 -
      // title.ext". The "&{:02d} - |" part adds the number only when playlist_index exists.
      if (job.List && job.Audio) { a.Add("--yes-playlist"); a.Add("-o"); a.Add(Q("%(album_artists.0,artists.0,uploader|" + Lang.T("Artiste inconnu") + ")s/%(album,playlist_title|" + Lang.T("Album inconnu") + ")s/%(playlist_index&{:02d} - |)s%(track,title)s.%(ext)s")); }
      else if (job.List) { a.Add("--yes-playlist"); a.Add("-o"); a.Add(Q("%(playlist_title|.)s/%(playlist_index&{:03d} - |)s%(title)s.%(ext)s")); }
      else { a.Add("--no-playlist"); a.Add("-o"); a.Add(Q("%(title)s.%(ext)s")); }

      if (job.Audio) {
        string af = (string)pgAFmt.Value, br = (string)pgABr.Value;
        // "ba/b" takes the best audio-only format, or the best format when none exists. The
        // bitrate pill value, such as "192K" or "0", becomes the audio quality.
        a.Add("-f"); a.Add(Q("ba/b")); a.Add("-x"); a.Add("--audio-format"); a.Add(af); a.Add("--audio-quality"); a.Add(br);
        // les albums de YouTube Music arrivent en "Album - Titre", avec un artiste du type X - Topic
        a.Add("--replace-in-metadata"); a.Add("playlist_title"); a.Add(Q("^Album - ")); a.Add(Q(""));
        // A " - Topic" suffix is stripped from the uploader so the artist name stays clean.
        a.Add("--replace-in-metadata"); a.Add("uploader"); a.Add(Q(" - Topic$")); a.Add(Q(""));
        // These copy fields into meta_* fields, which --embed-metadata writes into the file.
        a.Add("--parse-metadata"); a.Add(Q("%(album,playlist_title|)s:%(meta_album)s"));
        a.Add("--parse-metadata"); a.Add(Q("%(album_artists.0,artists.0,uploader|)s:%(meta_album_artist)s"));
        a.Add("--parse-metadata"); a.Add(Q("%(release_year|)s:%(meta_date)s"));
        a.Add("--embed-metadata");
        if (job.List) { a.Add("--parse-metadata"); a.Add(Q("%(playlist_index)s:%(meta_track)s")); }
        // No thumbnail is embedded into WAV output.
        if (af != "wav") {
          a.Add("--embed-thumbnail"); a.Add("--convert-thumbnails"); a.Add("jpg");
          // la miniature est recadrée en carré, centrée, et passée en MJPEG avant d'être incrustée
          a.Add("--ppa"); a.Add(Q("ThumbnailsConvertor+FFmpeg_o:-c:v mjpeg -vf crop=\\\"'if(gt(ih,iw),iw,ih)':'if(gt(iw,ih),ih,iw)'\\\""));
        }
      } else {
        // q 720 gives the sort "res:720" and q 0 gives plain "res", which prefers the highest
        // resolution. mp4 also prefers mp4 video with m4a audio.
        int q = (int)pgQual.Value;
        string f = "res" + (q > 0 ? ":" + q : "");
        string vf = (string)pgVFmt.Value;
        if (vf == "mp4") f += ",ext:mp4:m4a";
        // no -f: yt-dlp's default choice, sorted by -S (an empty -f "" selects nothing)
        if (vf == "webm") { a.Add("-S"); a.Add(Q(f + ",ext:webm:webm")); a.Add("--merge-output-format"); a.Add(Q("webm/mkv")); }
        else { a.Add("-S"); a.Add(Q(f)); a.Add("--merge-output-format"); a.Add(vf); a.Add("--remux-video"); a.Add(vf); }
        // Subtitles are skipped when only a section is being downloaded.
        if (chkDlSubs.Checked && !chkDlCut.Checked) {
          if ((string)pgSubLang.Value == "all") { a.Add("--write-subs"); a.Add("--sub-langs"); a.Add(Q("all,-live_chat")); }
          else { a.Add("--write-subs"); a.Add("--write-auto-subs"); a.Add("--sub-langs"); a.Add(Q(Lang.Current + ".*")); }
          // Embedded subtitles are not kept as separate files. The other choice writes .srt files.
          if ((string)pgSubMode.Value == "embed") { a.Add("--embed-subs"); a.Add("--compat-options"); a.Add("no-keep-subs"); }
          else { a.Add("--convert-subs"); a.Add("srt"); }
        }
      }
      // 1:30 to 2:45 gives "*90-165", and an open end gives "*90-inf".
      if (chkDlCut.Checked) { a.Add("--download-sections"); a.Add(Q("*" + cutFrom + "-" + (cutTo >= 0 ? cutTo.ToString(Inv) : "inf"))); a.Add("--force-keyframes-at-cuts"); }
      // music_offtopic is only removed for audio jobs.
      if (chkDlSponsor.Checked) { a.Add("--sponsorblock-remove"); a.Add(job.Audio ? "sponsor,selfpromo,interaction,music_offtopic" : "sponsor,selfpromo,interaction"); }
      if (job.Json != null) { a.Add("--load-info-json"); a.Add(Q(job.Json)); } else a.Add(Q(job.Url));
      return string.Join(" ", a);
    }

    string ExplainError(string err)
    {
      if (String.IsNullOrEmpty(err))
        return null;
      // The checks run in order, so DRM wins over later matches. Text that matches nothing is
      // returned unchanged.
      if (err.Contains("DRM")) return Lang.T("Ce site est protégé contre la copie (DRM) : le téléchargement ne fonctionnera pas.");
      if (err.Contains("not a bot") || err.Contains("Sign in to confirm"))
        return Lang.T("YouTube bloque temporairement. Réessayez dans 30 à 60 minutes.");
      if (err.Contains("Unsupported URL"))
        return Lang.T("Ce site n'est pas pris en charge.");
      if (Regex.IsMatch(err, @"Private|unavailable|not available|removed"))
        return Lang.T("Vidéo privée, supprimée ou indisponible dans votre pays.");
      if (Regex.IsMatch(err, @"Permission denied|WinError 5|Errno 13"))
        return Lang.T("Windows empêche d'écrire dans ce dossier. Choisissez un autre dossier (ex. Téléchargements).");
      return err;
    }

    // "12:30" / "1:02:45" / "90" -> secondes (-2 si le format est invalide)
    static int ClockSeconds(string s)
    {
      // Dots, commas and h become colons, so "1h30" gives 90. "1:02:45" accumulates 1, then 62,
      // then 62·60+45 = 3765.
      s = (s ?? "").Trim().Replace('.', ':').Replace(',', ':').Replace('h', ':').Replace('H', ':');
      if (!Regex.IsMatch(s, @"^\d+(:\d{1,2}){0,2}$")) return -2;
      int t = 0;
      foreach (string p in s.Split(':')) t = t * 60 + int.Parse(p);
      return t;
    }

    static string Shorten(string s, int max)
    {
      s = s ?? "";
      // The result never exceeds max. "Hello world" with max 7 keeps "Hello ", trims it and gives
      // "Hello…".
      return s.Length > max ? s.Substring(0, max - 1).TrimEnd() + "…" : s;
    }

    void SetCard(DlJob job, string status, Color c)
    {
      job.Card.Status = status;
      job.Card.StatusColor = c;
      // Invalidate repaints the card so the new status and colour show at once.
      job.Card.Invalidate();
    }
  }
}
