/*
 * Turns the form's current settings and one job's probed media info into a single FFmpeg argument
 * string, or returns null with err set. Control runs top to bottom: the codecs are resolved
 * against the container, an output path is chosen and reserved, the trim range and expected output
 * length are fixed, streams are selected, then the video filter chain and encoder options are
 * built, then the audio options, and the output path comes last. Some positions in the
 * StringBuilder are recorded so that later decisions can insert text earlier in the command:
 * hardware decoding, the image-subtitle filter graph, and the cut point for a first pass. Shared
 * state is the job's Smart, Risky, Pass1 and PassLog fields, the reserved set of output paths
 * already handed out, and the previewAt/previewOut preview mode. Warnings are gathered in advice
 * and are logged only when preview is false.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace CybeVo
{
    public partial class MainForm : Form
    {
        // ---------- Synthèse des choix en arguments ----------
        string BuildArgs(Job job, bool preview, bool safe, out string outPath, out double expected, out string err)
        {
            // The out values and the job's per-run fields are cleared first, so a job built twice
            // (for example a preview and then the real run) keeps nothing from the earlier call.
            // Every early exit below sets err and returns null.
            outPath = null;
            err = null;
            expected = 0;
            job.Smart = false;
            job.Risky = false;
            job.Pass1 = null;
            job.PassLog = null;
            Container ct = Containers[cbContainer.SelectedIndex];
            // Without probe data an empty MediaInfo stands in, so later reads need no null checks.
            // hasProbe records whether real data exists, and it gates the warnings and errors that
            // would be wrong for a file that was never probed.
            MediaInfo mi = job.Info ?? new MediaInfo();
            bool isGif = ct.Ext == "gif";
            bool hasProbe = job.Info != null;
            var advice = new List<string>();
            string vc = VCodecKeys[cbVCodec.SelectedIndex];
            // "auto" resolves to the container's default codec before any other check, so all
            // later rules see a concrete key.
            if (vc == "auto") { vc = ct.DefV; }
            string ac = ACodecKeys[cbACodec.SelectedIndex];
            if (ac == "auto") { ac = ct.DefA; }
            // un codec choisi pour une autre famille de format est remplacé
            string[] ok;
            // This applies only to video containers (not audio formats, not GIF), and only when
            // VideoOk has a list for the extension. If the chosen key is not in that list, it is
            // replaced by the container default and a warning is queued. "copy" is never replaced.
            if (!ct.Audio && !isGif && vc != "copy" && VideoOk.TryGetValue(ct.Ext, out ok) && !Array.Exists(ok, delegate (string k) { return k == vc; }))
            {
                advice.Add(Lang.F("Codec vidéo {0} incompatible avec .{1} : remplacé par {2}.", vc.ToUpperInvariant(), ct.Ext, ct.DefV.ToUpperInvariant()));
                vc = ct.DefV;
            }
            // This mirrors the video check for audio. "copy" and "none" pass through untouched,
            // and an extension with no AudioOk entry accepts any codec.
            if (!ct.Audio && !isGif && ac != "copy" && ac != "none" && AudioOk.TryGetValue(ct.Ext, out ok) && !Array.Exists(ok, delegate (string k) { return k == ac; }))
            {
                advice.Add(Lang.F("Codec audio {0} incompatible avec .{1} : remplacé par {2}.", ac.ToUpperInvariant(), ct.Ext, ct.DefA.ToUpperInvariant()));
                ac = ct.DefA;
            }
            if (ct.Audio)
            {
                // An audio-only format fails only when the probe positively shows video without
                // sound. An unprobed file passes and is left to FFmpeg.
                if (hasProbe && mi.HasVideo && !mi.HasAudio)
                {
                    err = Lang.T("Ce fichier n'a pas de son : impossible d'en faire un fichier audio.");
                    return null;
                }
            }
            if (ct.Audio && ac == "none")
            {
                err = Lang.T("Un format audio nécessite un codec audio (pas « Aucun »).");
                return null;
            }
            // codec audio adapté au conteneur
            if (ct.Audio && ac != "copy" && ac != ct.DefA && !(ct.Ext == "m4a" && ac == "aac") && !(ct.Ext == "ogg" && ac == "opus"))
            {
                advice.Add(Lang.F("Codec audio adapté au format .{0}.", ct.Ext));
                ac = ct.DefA;
            }
            // The custom folder is used only when output mode index 1 is selected and the text is
            // non-blank; otherwise the source's own folder is used. The suffix tokens are expanded
            // with the audio codec for audio formats and with the video codec for everything else.
            string folder = cbOutMode.SelectedIndex == 1 && txtOutDir.Text.Trim() != "" ? txtOutDir.Text.Trim() : Path.GetDirectoryName(job.Input);
            string name = Path.GetFileNameWithoutExtension(job.Input) + ExpandTokens(txtSuffix.Text, mi, ct.Audio ? ac : vc);
            // Sanitising runs over the whole name, suffix included, so characters that are invalid
            // in a file name (path separators among them) cannot turn the suffix into a subfolder.
            foreach (char c in Path.GetInvalidFileNameChars())
            {
                name = name.Replace(c, '_');
            }
            outPath = Path.Combine(folder, name + "." + ct.Ext);
            // jamais d'écrasement de la source : un suffixe « _converti » est ajouté
            if (string.Equals(Path.GetFullPath(outPath), Path.GetFullPath(job.Input), StringComparison.OrdinalIgnoreCase))
            {
                outPath = Path.Combine(folder, name + "_converti." + ct.Ext);
            }
            // In preview mode the name, collision and reservation logic is bypassed, and the fixed
            // previewOut base receives the container extension.
            if (previewAt.HasValue)
            {
                outPath = previewOut + "." + ct.Ext;
            }
            else if (!preview)
            {
                // Collision checks run only on real builds. reserved holds paths already given to
                // other jobs that may not exist on disk yet, so two queued jobs never get the same
                // name. Index 2 returns the "IGNORE" marker instead of a real error. Index 0
                // renames. Any other choice keeps the path, which the -y flag below lets FFmpeg
                // overwrite.
                if (File.Exists(outPath) || reserved.Contains(outPath))
                {
                    if (cbExists.SelectedIndex == 2)
                    {
                        err = "IGNORE";
                        return null;
                    }
                    if (cbExists.SelectedIndex == 0)
                    {
                        // Numbering starts at 1 and keeps going until a name is free both on disk
                        // and in reserved: with "a.mp4" taken, this tries "a (1).mp4", then "a
                        // (2).mp4", and so on.
                        int n = 1;
                        do
                        {
                            outPath = Path.Combine(folder, name + " (" + (n++) + ")." + ct.Ext);
                        } while (File.Exists(outPath) || reserved.Contains(outPath));
                    }
                }
                try
                {
                    // The folder is created before the path is reserved, so a folder that cannot
                    // be created returns an error without claiming a name.
                    Directory.CreateDirectory(folder);
                }
                catch (Exception ex)
                {
                    err = Lang.T("Dossier de sortie inaccessible : ") + ex.Message;
                    return null;
                }
                reserved.Add(outPath);
            }
            // découpe + chapitres
            double? ss = ParseTime(txtStart.Text);
            // ParseTime gives null both for blank text and for unreadable text. The two checks
            // below tell these apart by the raw text, so only non-blank text that cannot be parsed
            // is an error.
            double? to = ParseTime(txtEnd.Text);
            if (txtStart.Text.Trim() != "" && ss == null)
            {
                err = Lang.T("Heure de début invalide : ") + txtStart.Text;
                return null;
            }
            if (txtEnd.Text.Trim() != "" && to == null)
            {
                err = Lang.T("Heure de fin invalide : ") + txtEnd.Text;
                return null;
            }
            // The end must be strictly later than the start: 10 to 10 is rejected. This check uses
            // the typed times, before any chapter range replaces them.
            if (ss.HasValue && to.HasValue && to.Value <= ss.Value)
            {
                err = Lang.T("La fin doit être après le début.");
                return null;
            }
            // Chapter numbers are 1-based and 0 means unset. cs is clamped to 1..n and ce to
            // cs..n. For example, with 5 chapters, from 7 to 2 gives cs=5 and ce=5, the last
            // chapter only. A chapter range overrides the typed start and end.
            int ca = (int)nudChapFrom.Value, cb = (int)nudChapTo.Value;
            if ((ca > 0 || cb > 0) && mi.Chapters.Count > 0)
            {
                int n = mi.Chapters.Count;
                int cs = Math.Max(1, Math.Min(n, ca > 0 ? ca : 1));
                int ce = Math.Max(cs, Math.Min(n, cb > 0 ? cb : n));
                if (ss.HasValue || to.HasValue)
                {
                    advice.Add(Lang.T("Plage de chapitres utilisée à la place du début / de la fin."));
                }
                // Each chapter entry holds its start at [0] and its end at [1]. A start within
                // 0.01 s of zero becomes null so that no -ss is emitted, and ending on the last
                // chapter leaves the end null so the output runs to the end of the file.
                double a = mi.Chapters[cs - 1][0];
                ss = a > 0.01 ? a : (double?)null;
                to = ce < n ? mi.Chapters[ce - 1][1] : (double?)null;
            }
            else if ((ca > 0 || cb > 0) && hasProbe)
            {
                // The warning appears only for probed files. With no probe, mi.Chapters is empty
                // for a different reason, and the range is dropped without a warning.
                advice.Add(Lang.T("Ce fichier n'a pas de chapitres : plage ignorée."));
            }
            // Preview overrides every other range with a 10-second window starting at previewAt.
            // At position 0 no -ss is used and -t becomes 10.
            if (previewAt.HasValue)
            {
                ss = previewAt.Value > 0 ? previewAt : null;
                to = previewAt.Value + 10;
            }
            // expected is the output length in seconds. With no start the start is 0, and with no
            // end the end is the probed duration, capped to it when known; the result is divided
            // by speed. For example, start 30, no end, duration 130, speed 2 gives (130-30)/2 =
            // 50. With an unknown duration and no end the result is 0, which target-size mode
            // later rejects.
            double spd = SpeedVals[cbSpeed.SelectedIndex];
            double dur = mi.Duration;
            double sa = ss ?? 0, sb = to ?? dur;
            if (dur > 0 && sb > dur)
            {
                sb = dur;
            }
            expected = Math.Max(0, sb - sa) / spd;
            // sous-titres : fichier externe
            string subFile = txtSubFile.Text.Trim();
            // A missing external subtitle file is an error only where subtitles can be used. Audio
            // formats and GIF ignore the field entirely.
            if (subFile != "" && !File.Exists(subFile) && !ct.Audio && !isGif)
            {
                err = Lang.T("Fichier de sous-titres introuvable.");
                return null;
            }
            // A soft subtitle track is only offered in mkv, mp4, mov and webm. For other formats
            // subSoft becomes false while subFile stays set, which sends the file down the burn-in
            // filter path further on.
            bool subSoft = chkSubSoft.Checked && subFile != "" && !ct.Audio && !isGif;
            if (subSoft && ct.Ext != "mkv" && ct.Ext != "mp4" && ct.Ext != "mov" && ct.Ext != "webm")
            {
                advice.Add(Lang.F("Le format .{0} n'accepte pas de piste de sous-titres : ils seront gravés dans l'image.", ct.Ext));
                subSoft = false;
            }
            var args = new System.Text.StringBuilder();
            // -y allows overwriting, which the collision handling above relies on. -progress
            // pipe:1 sends progress key=value lines to standard output, and -nostdin stops FFmpeg
            // from reading the console.
            args.Append("-hide_banner -nostdin -y -loglevel warning -progress pipe:1 -nostats ");
            // Whether hardware decoding is used is only known after smart copy may have switched
            // the video to "copy", so this offset is kept and the flag is inserted here later.
            int posDec = args.Length;                       // avant -ss : -hwaccel doit le précéder
            // découpe : -ss avant -i = recherche rapide
            if (ss != null)
            {
                // Because the seek is applied to the input, output timestamps restart at zero.
                // This is why -t below is a length rather than an end time, and why burned
                // subtitles and the external subtitle input need shifting by ss.
                args.Append("-ss " + F(ss.Value) + " ");
            }
            args.Append("-i " + Q(job.Input) + " ");
            if (subSoft)
            {
                // The external subtitle input is shifted back by the same start time, so its cues
                // line up with the trimmed video.
                args.Append((ss != null ? "-itsoffset -" + F(ss.Value) + " " : "") + "-i " + Q(subFile) + " ");
            }
            string metaFile = null;
            if (ss != null || to != null)
            {
                // A chapters file is written only when the output is trimmed, chapters are wanted
                // and exist, and this is not a preview. WriteChapters receives the start, the end
                // (double.MaxValue when open), and the speed. An empty return means nothing usable
                // was written and no input is added. This input becomes index 1, or index 2 when a
                // soft subtitle file was added first.
                if (chkChapters.Checked && mi.Chapters.Count > 0 && !ct.Audio && !isGif && !previewAt.HasValue)
                {
                    metaFile = WriteChapters(job, mi, sa, to ?? double.MaxValue, spd);
                    if (metaFile != "")
                    {
                        args.Append("-f ffmetadata -i " + Q(metaFile) + " ");
                    }
                }
            }
            if (to != null)
            {
                // For example, 30 s to 90 s gives -t 60, and a preview at 0 gives -t 10 because sa
                // is 0.
                args.Append("-t " + F(to.Value - sa) + " ");       // durée mesurée après -ss
            }
            // copie intelligente : flux déjà conformes recopiés sans réencodage
            if (chkSmart.Checked && !ct.Audio && !isGif && vc != "copy" && mi.HasVideo && mi.VCodec == ProbeName(vc) && cbQualMode.SelectedIndex == 0 && VideoUntouched(spd, ss, to))
            {
                if ((subSoft || subFile == "")
                    && !Path.GetExtension(job.Input).Equals("." + ct.Ext, StringComparison.OrdinalIgnoreCase)
                    && (!chkYuv420.Checked || mi.PixFmt == "yuv420p" || mi.PixFmt == "yuvj420p"))
                {
                    vc = "copy";
                    job.Smart = true;
                }
            }
            // The audio stream is copied only when the source codec matches the target and every
            // control that would change the sound is at its default, speed included. Target-size
            // mode (quality index 2) and A/V alignment also rule it out.
            if (chkSmart.Checked && ac != "copy" && ac != "none" && mi.HasAudio && mi.ACodec == ProbeName(ac) && cbABitrate.SelectedIndex == 0
                && cbARate.SelectedIndex == 0 && cbAChannels.SelectedIndex == 0 && tbVolume.Value == 100 && !chkNorm.Checked && spd == 1
                && !chkFade.Checked && cbQualMode.SelectedIndex != 2 && cbDrc.SelectedIndex == 0 && !chkAlignAV.Checked)
            {
                ac = "copy";
                job.Smart = true;
            }
            // accélération matérielle
            int hwSel = cbHw.SelectedIndex;
            int hw;
            if (safe)
            {
                hw = 0;
            }
            else if (hwSel == 0)
            {
                hw = (vc == "h264" || vc == "hevc") && Environment.ProcessorCount < 8 ? gpuHw : 0;
            }
            else
            {
                hw = hwSel - 1;
            }
            if (vc != "h264" && vc != "hevc" && vc != "av1" && vc != "vp9")
            {
                hw = 0;
            }
            if (hw > 0)
            {
                job.Risky = true;
            }
            // Hardware decoding is added only alongside a hardware encoder and only when video is
            // actually re-encoded. It is inserted at the offset saved before -ss, so it precedes
            // the input options.
            if (!safe && chkHwDec.Checked && hw > 0 && !ct.Audio && vc != "copy" && mi.HasVideo)
            {
                args.Insert(posDec, "-hwaccel auto ");
                job.Risky = true;
            }
            // pistes audio par langue
            var aLangs = ParseLangs(txtALang.Text);
            List<int> aTracks = null;
            if (aLangs.Count > 0 && mi.ALangs.Count > 0)
            {
                aTracks = new List<int>();
                for (int i = 0; i < mi.ALangs.Count; i++)
                {
                    if (aLangs.Contains(mi.ALangs[i]))
                    {
                        aTracks.Add(i);
                    }
                }
                if (aTracks.Count == 0)
                {
                    aTracks.Add(0);
                    advice.Add(Lang.T("Aucune piste audio dans ces langues : la première est gardée."));
                }
            }
            else if (!chkAllAudio.Checked)
            {
                aTracks = new List<int> { 0 };
            }
            // seconde piste : l'audio d'origine recopiée
            bool dualAudio = chkADual.Checked && !ct.Audio && !isGif && ac != "none" && ac != "copy" && mi.HasAudio && aTracks != null && aTracks.Count == 1;
            if (dualAudio)
            {
                string orig = aTracks[0] < mi.ACodecs.Count ? mi.ACodecs[aTracks[0]] : mi.ACodec;
                bool fits = ct.Ext == "mkv"
                    || ((ct.Ext == "mp4" || ct.Ext == "mov") && Array.IndexOf(new[] { "aac", "ac3", "eac3", "mp3", "alac", "flac", "opus" }, orig) >= 0)
                    || (ct.Ext == "ts" && Array.IndexOf(new[] { "aac", "ac3", "eac3", "mp3", "mp2", "dts" }, orig) >= 0);
                if (!fits)
                {
                    dualAudio = false;
                    advice.Add(Lang.F("Piste d'origine ({0}) incompatible avec .{1} : 2ᵉ piste ignorée.", orig, ct.Ext));
                }
            }
            // sous-titres conservés
            bool subBox = ct.Ext == "mkv" || ct.Ext == "mp4" || ct.Ext == "mov";
            // Kept subtitles need option 1 and an mkv, mp4 or mov container. Without probe data
            // sTracks stays null, and every subtitle stream is then mapped with "0:s?".
            bool keepSubs = cbSubs.SelectedIndex == 1 && !ct.Audio && !isGif && subBox;
            var sLangs = ParseLangs(txtSLang.Text);
            List<int> sTracks = null;
            if (keepSubs && hasProbe)
            {
                sTracks = new List<int>();
                for (int i = 0; i < mi.SCodecs.Count; i++)
                {
                    // A track is kept when it matches the language filter (or no filter is set)
                    // and is text-based, unless the container is mkv, which also takes image
                    // subtitles. The image warning fires for any image track in the file, even one
                    // the language filter would have dropped.
                    if ((sLangs.Count == 0 || sLangs.Contains(mi.SLangs[i])) && (ct.Ext == "mkv" || !IsImageSub(mi.SCodecs[i])))
                    {
                        sTracks.Add(i);
                    }
                }
                if (ct.Ext != "mkv" && mi.SCodecs.Any(IsImageSub))
                {
                    advice.Add(Lang.T("Sous-titres en image (Blu-ray / DVD) non pris en charge par MP4 / MOV : utilisez MKV ou gravez-les."));
                }
                // If nothing survives the filter, keeping subtitles is switched off so that -sn is
                // added later instead of an empty selection.
                if (sTracks.Count == 0)
                {
                    keepSubs = false;
                }
            }
            // piste de sous-titres à graver
            int subIdx = -1;
            bool imgSub = false;
            // Burning needs option 2 and a re-encoded video. The first track is used unless a
            // language filter matches one. imgSub then chooses between the overlay graph for image
            // subtitles and the subtitles filter for text subtitles.
            if (cbSubs.SelectedIndex == 2 && !ct.Audio && !isGif && vc != "copy")
            {
                if (mi.SCodecs.Count > 0)
                {
                    subIdx = 0;
                    if (sLangs.Count > 0)
                    {
                        int pick = mi.SLangs.FindIndex(l => sLangs.Contains(l));
                        if (pick >= 0)
                        {
                            subIdx = pick;
                        }
                    }
                    imgSub = IsImageSub(mi.SCodecs[subIdx]);
                }
                else if (hasProbe)
                {
                    advice.Add(Lang.T("Aucune piste de sous-titres à graver dans ce fichier."));
                }
            }
            // sélection des flux
            int mapPos = args.Length;
            // Once any -map is given, FFmpeg stops selecting streams on its own, so every wanted
            // stream must then be listed. Explicit maps are needed only when the default pick
            // would be wrong: all audio, kept or soft subtitles, a second audio track, an image
            // overlay, or a track other than the first. The trailing "?" leaves a missing stream
            // out without failing.
            bool needMap = chkAllAudio.Checked || keepSubs || dualAudio || subSoft || imgSub
                || (aTracks != null && (aTracks[0] != 0 || aTracks.Count > 1));
            if (ct.Audio)
            {
                // For audio formats only a non-first track needs mapping; otherwise FFmpeg's
                // default pick is used.
                if (aTracks != null && aTracks[0] != 0)
                {
                    args.Append("-map 0:a:" + aTracks[0] + "? ");
                }
            }
            else if (!isGif && needMap)
            {
                // With image subtitles the video comes from the filter graph's "[vout]" output, so
                // the source video stream is not mapped directly.
                if (!imgSub)
                {
                    args.Append("-map 0:v:0? ");
                }
                if (ac != "none")
                {
                    if (aTracks == null)
                    {
                        args.Append("-map 0:a? ");
                    }
                    else
                    {
                        foreach (int t in aTracks)
                        {
                            args.Append("-map 0:a:" + t + "? ");
                        }
                    }
                    // Mapping the chosen track a second time creates output audio stream 1, which
                    // is later copied unchanged while stream 0 is re-encoded.
                    if (dualAudio)
                    {
                        args.Append("-map 0:a:" + aTracks[0] + "? ");
                    }
                }
                if (keepSubs)
                {
                    if (sTracks == null)
                    {
                        args.Append("-map 0:s? ");
                    }
                    else
                    {
                        foreach (int t in sTracks)
                        {
                            args.Append("-map 0:s:" + t + "? ");
                        }
                    }
                }
                if (subSoft)
                {
                    // "1:0" is the first stream of input 1, which is the external subtitle file,
                    // since it is always added right after the main input.
                    args.Append("-map 1:0 ");
                }
                if (keepSubs || subSoft)
                {
                    // Subtitles are copied into mkv, converted to webvtt for webm, and converted
                    // to mov_text for mp4/mov.
                    args.Append("-c:s " + (ct.Ext == "mkv" ? "copy " : ct.Ext == "webm" ? "webvtt " : "mov_text "));
                }
                if (keepSubs && ct.Ext == "mkv" && sTracks != null)
                {
                    // In mkv, mov_text tracks cannot be copied, so each one is re-encoded as srt.
                    // The output subtitle index i follows the order of sTracks, because the kept
                    // tracks are mapped before any external file.
                    for (int i = 0; i < sTracks.Count; i++)
                    {
                        if (mi.SCodecs[sTracks[i]] == "mov_text")
                        {
                            args.Append("-c:s:" + i + " srt ");
                        }
                    }
                }
            }
            // Metadata is either copied from the source or stripped. Chapters are removed when the
            // option is off or the chapters file came back empty. They are taken from the metadata
            // input (index 1, or 2 after a soft subtitle input) when one was added. When no trim
            // happened, metaFile is null and FFmpeg's default chapter handling applies.
            args.Append(chkMeta.Checked ? "-map_metadata 0 " : "-map_metadata -1 ");
            if (!chkChapters.Checked || metaFile == "")
            {
                args.Append("-map_chapters -1 ");
            }
            else if (metaFile != null)
            {
                args.Append("-map_chapters " + (subSoft ? 2 : 1) + " ");
            }
            // Burned subtitles come from a filter, not a stream, so -sn still applies to them.
            if (!keepSubs && !subSoft)
            {
                args.Append("-sn ");
            }
            string baseName = Path.GetFileNameWithoutExtension(job.Input);
            AddTag(args, "title", txtMetaTitle.Text, baseName);
            AddTag(args, "artist", txtMetaArtist.Text, baseName);
            AddTag(args, "date", txtMetaYear.Text, baseName);
            AddTag(args, "comment", txtMetaComment.Text, baseName);
            // vf collects filter strings, which are joined with commas into one chain. colorArgs
            // holds the output colour tags that go with a colour conversion, and is appended after
            // the filters.
            var vf = new List<string>();
            string colorArgs = null;
            // The whole chain is built only when video is re-encoded. In copy mode the next branch
            // only warns.
            if (!ct.Audio && vc != "copy")
            {
                // ---- filtres vidéo (ordre fixe : normaliser → recadrer → rotation → taille → paddings → couleur → effets → marquages) ----
                if (chkDetelecine.Checked)
                {
                    vf.Add("fieldmatch,yadif=deint=interlaced,decimate");
                }
                switch (cbDeint.SelectedIndex)
                {
                    case 1:
                        vf.Add("yadif");
                        break;
                    case 2:
                        vf.Add("bwdif");
                        break;
                    case 3:
                        vf.Add("bwdif=deint=interlaced");
                        break;
                }
                if (cbCrop.SelectedIndex == 1 && !string.IsNullOrEmpty(job.Crop))
                {
                    vf.Add("crop=" + job.Crop);
                }
                else if (cbCrop.SelectedIndex == 2 && (nudCropT.Value + nudCropB.Value + nudCropL.Value + nudCropR.Value) > 0)
                {
                    // Each margin is rounded down to an even number, so 15 becomes 14. The crop is
                    // refused when the remaining width or height would be 16 pixels or less: for
                    // example, left+right of 1904 or more on a 1920-wide video. Top 10 and bottom
                    // 10 give "crop=iw-0:ih-20:0:10".
                    int ct2 = (int)nudCropT.Value / 2 * 2;
                    int cb2 = (int)nudCropB.Value / 2 * 2;
                    int cl2 = (int)nudCropL.Value / 2 * 2;
                    int cr2 = (int)nudCropR.Value / 2 * 2;
                    if (hasProbe && mi.Width > 0 && (cl2 + cr2 >= mi.Width - 16 || ct2 + cb2 >= mi.Height - 16))
                    {
                        err = Lang.T("Recadrage trop grand pour cette vidéo.");
                        return null;
                    }
                    vf.Add("crop=iw-" + (cl2 + cr2) + ":ih-" + (ct2 + cb2) + ":" + cl2 + ":" + ct2);
                }
                if (chkDeblock.Checked)
                {
                    vf.Add("deblock");
                }
                switch (cbDenoise.SelectedIndex)
                {
                    case 1:
                        vf.Add("hqdn3d=2:1:2:3");
                        break;
                    case 2:
                        vf.Add("hqdn3d=4:3:6:4.5");
                        break;
                    case 3:
                        vf.Add("hqdn3d=7:6:10:8");
                        break;
                    case 4:
                        vf.Add("nlmeans=s=1.5:p=7:r=9");
                        break;
                    case 5:
                        vf.Add("nlmeans=s=3:p=7:r=11");
                        break;
                    case 6:
                        vf.Add("nlmeans=s=5:p=7:r=15");
                        break;
                }
                if (chkChromaNr.Checked)
                {
                    vf.Add("chromanr");
                }
                switch (cbRotate.SelectedIndex)
                {
                    case 1:
                        vf.Add("transpose=1");
                        break;
                    case 2:
                        vf.Add("transpose=2");
                        break;
                    case 3:
                        vf.Add("transpose=1,transpose=1");
                        break;
                    case 4:
                        vf.Add("hflip");
                        break;
                    case 5:
                        vf.Add("vflip");
                        break;
                }
                // With resH > 0 the expression sets the shorter side: 1920x1080 at 720 gives
                // height 720 and a width of -2 (proportional and even), so 1280x720. 1080x1920
                // gives width 720 and height 1280.
                int resH = ResHeights[cbRes.SelectedIndex];
                if (resH > 0)
                {
                    // côté le plus long = resH : adapté aux vidéos verticales comme horizontales (sans zoom)
                    vf.Add("scale='if(gt(iw,ih),-2," + resH + ")':'if(gt(iw,ih)," + resH + ",-2)':flags=lanczos");
                }
                else if (resH == -1)
                {
                    // Preset -1 fits the picture inside 1080x1920 and pads the rest in black, -2
                    // does the same inside a 1080 square, and -3 stretches to the custom size with
                    // both values rounded down to even. setsar=1 marks the pixels as square.
                    vf.Add("scale=1080:1920:force_original_aspect_ratio=decrease:flags=lanczos,pad=1080:1920:(ow-iw)/2:(oh-ih)/2:black,setsar=1");
                }
                else if (resH == -2)
                {
                    vf.Add("scale=1080:1080:force_original_aspect_ratio=decrease:flags=lanczos,pad=1080:1080:(ow-iw)/2:(oh-ih)/2:black,setsar=1");
                }
                else if (resH == -3)
                {
                    vf.Add("scale=" + ((int)nudW.Value / 2 * 2) + ":" + ((int)nudH.Value / 2 * 2) + ":flags=lanczos,setsar=1");
                }
                if (cbPad.SelectedIndex > 0)
                {
                    // The target ratio r widens or heightens the frame without cropping: the width
                    // becomes max(iw, ih*r) and the height max(ih, iw/r), each rounded up to even,
                    // with the picture centred. For example, 1080x1080 with r = 1.777778 gives
                    // 1920x1080. The colour index is clamped to 0 when nothing is selected.
                    string ratio = PadRatios[cbPad.SelectedIndex].ToString("0.######", Inv);
                    string[] pcol = { "black", "white", "gray" };
                    string pc = pcol[Math.Max(0, cbPadColor.SelectedIndex)];
                    vf.Add("pad="
                        + "'trunc((max(iw,ih*" + ratio + ")+1)/2)*2'"
                        + ":'trunc((max(ih,iw/" + ratio + ")+1)/2)*2'"
                        + ":(ow-iw)/2:(oh-ih)/2:" + pc + ",setsar=1");
                }
                if (cbColor.SelectedIndex == 3)
                {
                    // Tone mapping runs only for PQ (smpte2084) or HLG (arib-std-b67) sources, or
                    // when there is no probe to tell. The chain linearises, tone maps with hable,
                    // then returns to bt709 limited range in yuv420p, and the output is tagged
                    // bt709 to match.
                    if (!hasProbe || mi.ColorTrc == "smpte2084" || mi.ColorTrc == "arib-std-b67")
                    {
                        vf.Add("zscale=t=linear:npl=100,format=gbrpf32le,zscale=p=bt709,tonemap=tonemap=hable:desat=0,"
                            + "zscale=t=bt709:m=bt709:r=tv,format=yuv420p");
                        colorArgs = "-colorspace bt709 -color_primaries bt709 -color_trc bt709 ";
                    }
                    else
                    {
                        advice.Add(Lang.T("Cette vidéo n'est pas en HDR : conversion HDR → SDR ignorée."));
                    }
                }
                else if (cbColor.SelectedIndex == 1)
                {
                    vf.Add("scale=out_color_matrix=bt709:out_range=tv");
                    colorArgs = "-colorspace bt709 -color_primaries bt709 -color_trc bt709 ";
                }
                else if (cbColor.SelectedIndex == 2)
                {
                    vf.Add("scale=out_color_matrix=bt601:out_range=tv");
                    colorArgs = "-colorspace smpte170m -color_primaries smpte170m -color_trc smpte170m ";
                }
                // Brightness is the trackbar value divided by 250, and contrast and saturation are
                // divided by 100. So brightness 50 gives 0.2, and contrast 120 gives 1.2.
                if (tbBright.Value != 0 || tbContrast.Value != 100 || tbSat.Value != 100)
                {
                    vf.Add("eq=brightness=" + F(tbBright.Value / 250.0) + ":contrast=" + F(tbContrast.Value / 100.0)
                        + ":saturation=" + F(tbSat.Value / 100.0));
                }
                if (chkGray.Checked)
                {
                    vf.Add("hue=s=0");
                }
                switch (cbSharpen.SelectedIndex)
                {
                    case 1:
                        vf.Add("unsharp=5:5:0.5:5:5:0");
                        break;
                    case 2:
                        vf.Add("unsharp=5:5:1.0:5:5:0");
                        break;
                    case 3:
                        vf.Add("unsharp=5:5:1.5:5:5:0");
                        break;
                    case 4:
                        vf.Add("cas=strength=0.6");
                        break;
                }
                // sous-titres gravés (filtre subtitles) : les chemins doivent être entre guillemets simples dans le filtre
                string subFilter = null;
                // An external file is burned when it is not soft. Otherwise an embedded text track
                // is burned, selected by si.
                if (subFile != "" && !subSoft)
                {
                    subFilter = "subtitles='" + EscFilterPath(subFile) + "'";
                }
                else if (subIdx >= 0 && !imgSub)
                {
                    subFilter = "subtitles='" + EscFilterPath(job.Input) + "':si=" + subIdx;
                }
                if (subFilter != null)
                {
                    // Because the seek made frames start at 0, timestamps are shifted forward by
                    // ss so that cues render at their original times, then reset to 0. With ss =
                    // 30 this gives "setpts=PTS+30/TB,...,setpts=PTS-STARTPTS".
                    vf.Add(ss != null ? "setpts=PTS+" + F(ss.Value) + "/TB," + subFilter + ",setpts=PTS-STARTPTS" : subFilter);
                }
                if (txtWatermark.Text.Trim() != "")
                {
                    // The bold Segoe UI file in the Windows Fonts folder is tried first, then
                    // Arial. The text sits at bottom right with a margin of h/30 and a font size
                    // of h/22, so it scales with the output height.
                    string font = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Fonts), "segoeuib.ttf");
                    if (!File.Exists(font))
                    {
                        font = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Fonts), "arial.ttf");
                    }
                    vf.Add("drawtext=fontfile='" + EscFilterPath(font) + "':text='" + EscDrawText(txtWatermark.Text.Trim())
                        + "':fontcolor=white@0.75:fontsize=h/22:x=w-tw-h/30:y=h-th-h/30:shadowcolor=black@0.6:shadowx=2:shadowy=2:expansion=none");
                }
                if (spd != 1)
                {
                    // Dividing timestamps by the speed plays the video faster: at 2, a frame at 10
                    // s moves to 5 s. This comes after the subtitle filters, so their timing is
                    // applied before the speed change.
                    vf.Add("setpts=PTS/" + F(spd));
                }
                // GIF defaults to 15 fps. In frame-rate mode 2 the filter is skipped when the
                // source rate is known and not above the target plus 0.01, so 24 fps with a 30
                // target stays unchanged while 60 fps drops to 30. GIF always gets the filter.
                string fps = cbFps.SelectedIndex > 0 ? FpsNames[cbFps.SelectedIndex] : null;
                if (isGif && fps == null)
                {
                    fps = "15";
                }
                if (fps != null)
                {
                    double fv = double.Parse(fps, Inv);
                    if (isGif || cbFpsMode.SelectedIndex != 2 || mi.Fps <= 0 || mi.Fps > fv + 0.01)
                    {
                        vf.Add("fps=" + fps);
                    }
                }
                // Fades use the output length: with expected = 20, the fade out starts at 19.
                // Outputs of 2.5 s or less get no fades.
                if (chkFade.Checked && expected > 2.5)
                {
                    vf.Add("fade=t=in:st=0:d=1,fade=t=out:st=" + F(expected - 1) + ":d=1");
                }
            }
            else if (vc == "copy" && !ct.Audio)
            {
                // Copy mode warns only when a filter, burned subtitles or a speed change would
                // otherwise have been applied. VideoUntouched is asked with neutral speed and no
                // trim, so the trim alone does not trigger the warning.
                if (!VideoUntouched(1, null, null) || (subFile != "" && !subSoft) || spd != 1)
                {
                    advice.Add(Lang.T("Mode « Copier » : les filtres et effets vidéo sont ignorés."));
                }
            }
            string venc = null;
            bool dualPass = false;
            // -vn is used for audio formats and for probed files that have no video. An unprobed
            // file is assumed to have video.
            if (ct.Audio || (hasProbe && !mi.HasVideo && !isGif))
            {
                args.Append("-vn ");
            }
            else if (isGif)
            {
                // The GIF branch writes its own -vf: the stream is split so that one copy builds a
                // palette and the other is mapped onto it, -loop 0 loops forever, and audio is
                // dropped.
                vf.Add("split[s0][s1];[s0]palettegen=stats_mode=diff[p];[s1][p]paletteuse=dither=bayer:bayer_scale=5");
                args.Append("-vf " + Q(string.Join(",", vf.ToArray())) + " -loop 0 -an ");
            }
            else if (vc == "copy")
            {
                args.Append("-c:v copy ");
                // Copied HEVC in mp4/mov is retagged hvc1, the same tag the libx265 branch sets.
                if (mi.VCodec == "hevc" && (ct.Ext == "mp4" || ct.Ext == "mov"))
                {
                    args.Append("-tag:v hvc1 ");
                }
            }
            else
            {
                venc = VideoEncoder(vc, hw);
                // An empty encoder list skips this check, so the command is still built when the
                // available encoders are unknown.
                if (encoders.Count > 0 && !encoders.Contains(venc))
                {
                    err = Lang.F("L'encodeur « {0} » n'est pas disponible dans votre FFmpeg", venc) + Lang.T(hw > 0 ? " (essayez sans accélération matérielle)." : ".");
                    return null;
                }
                args.Append("-c:v " + venc + " ");
                int crf = tbCrf.Value;
                string preset = EncPresets[cbEncPreset.SelectedIndex];
                int sel = cbEncPreset.SelectedIndex;
                int qualMode = cbQualMode.SelectedIndex;
                double kbps = (double)nudBitrate.Value;
                if (qualMode == 2)
                {
                    // Target size needs a known length, since the bitrate is derived from it.
                    if (expected <= 0)
                    {
                        err = Lang.T("Durée inconnue : impossible de calculer la taille cible.");
                        return null;
                    }
                    double audioKbps = ac == "none" ? 0 : AudioKbps(ac) + (dualAudio ? 640 : 0);
                    // For example, 100 MB over 600 s with 128 kbps audio gives 100*8192*0.97/600 -
                    // 128 ≈ 1196 kbps. The extra 640 is added to the audio budget only when a
                    // second, copied audio track is kept. The mode then continues as bitrate mode
                    // (1).
                    kbps = (double)nudTargetMb.Value * 8192 * 0.97 / expected - audioKbps;
                    if (kbps < 50)
                    {
                        err = Lang.T("Taille cible trop petite pour cette durée.");
                        return null;
                    }
                    qualMode = 1;
                }
                bool tenBit = cbBitDepth.SelectedIndex == 1;
                // Two passes need bitrate mode, no preview, and one of the listed software
                // encoders. NVENC handles the same option through -multipass instead.
                dualPass = chkTwoPass.Checked && qualMode == 1 && !previewAt.HasValue
                    && Array.IndexOf(new[] { "libx264", "libx265", "libvpx-vp9", "libvpx", "libaom-av1", "mpeg4", "mpeg2video", "libtheora" }, venc) >= 0;
                string bits = ((int)kbps) + "k";
                string tune = TuneKeys[Math.Max(0, cbTune.SelectedIndex)];
                string lvl = cbLevel.SelectedIndex > 0 ? LevelNames[cbLevel.SelectedIndex] : null;
                int prof = cbProfile.SelectedIndex;
                bool vH264 = venc == "libx264" || venc.StartsWith("h264_");   // h264_nvenc/h264_qsv
                bool vH265 = venc == "libx265" || venc.StartsWith("hevc_");   // hevc_nvenc/hevc_qsv/hevc_amf
                if (venc == "libx264")
                {
                    args.Append("-preset " + preset + " ");
                    args.Append(qualMode == 0 ? "-crf " + crf + " " : "-b:v " + bits + " -maxrate " + (int)(kbps * 1.5) + "k -bufsize " + (int)(kbps * 2) + "k ");
                    if (tune != "")
                    {
                        args.Append("-tune " + tune + " ");
                    }
                    if (dualPass)
                    {
                        args.Append("\u0001 ");
                    }
                }
                else if (venc == "libx265")
                {
                    args.Append("-preset " + preset + " ");
                    args.Append(qualMode == 0 ? "-crf " + crf + " " : "-b:v " + bits + " -maxrate " + (int)(kbps * 1.5) + "k -bufsize " + (int)(kbps * 2) + "k ");
                    if (tune != "")
                    {
                        // Only these four tunes are passed to x265; any other tune is skipped with
                        // a warning.
                        if (tune != "animation" && tune != "fastdecode" && tune != "zerolatency" && tune != "grain")
                        {
                            advice.Add(Lang.F("Réglage « {0} » non disponible en H.265 : ignoré.", Lang.T(TuneNames[cbTune.SelectedIndex])));
                        }
                        else
                        {
                            args.Append("-tune " + tune + " ");
                        }
                    }
                    // For x265 the level and the pass options both travel inside -x265-params. The
                    // placeholder sits in the value with no space before it, and the x265 pass
                    // strings start with ":", so they join the same parameter list.
                    args.Append("-x265-params log-level=error" + (lvl != null ? ":level-idc=" + lvl : "") + (dualPass ? "\u0001" : "") + " ");
                    if (ct.Ext == "mp4" || ct.Ext == "mov")
                    {
                        args.Append("-tag:v hvc1 ");
                    }
                }
                else if (venc == "libvpx-vp9" || venc == "libvpx")
                {
                    // In CRF mode, VP8 (libvpx) has crf clamped to 4..63 with a 10M ceiling, while
                    // VP9 uses -b:v 0 for pure constant quality.
                    args.Append(qualMode == 0 ? "-crf " + (venc == "libvpx" ? Math.Max(4, Math.Min(63, crf)) : crf) + " -b:v " + (venc == "libvpx" ? "10M" : "0") + " " : "-b:v " + bits + " ");
                    if (venc == "libvpx-vp9")
                    {
                        args.Append("-row-mt 1 -tile-columns 2 -tile-rows 1 ");
                    }
                    // cpu-used is 8 minus the preset index, clamped to 0..5: index 3 gives 5 and
                    // index 6 gives 2. Threads are capped at 16.
                    args.Append("-threads " + Math.Min(16, Environment.ProcessorCount) + " -deadline good -cpu-used " + Math.Max(0, Math.Min(5, 8 - sel)) + " ");
                    if (dualPass)
                    {
                        args.Append("\u0001 ");
                    }
                }
                else if (venc == "libsvtav1")
                {
                    // The SVT-AV1 scale is offset by 8 and capped at 63, so crf 23 becomes 31. The
                    // preset is 12 minus the index, with a floor of 2.
                    args.Append(qualMode == 0 ? "-crf " + Math.Min(63, crf + 8) + " " : "-b:v " + bits + " ");
                    args.Append("-preset " + Math.Max(2, 12 - sel) + " ");
                    if (tune == "grain")
                    {
                        args.Append("-svtav1-params film-grain=8 ");
                    }
                }
                else if (venc == "libaom-av1")
                {
                    args.Append(qualMode == 0 ? "-crf " + Math.Min(63, crf + 8) + " -b:v 0 " : "-b:v " + bits + " ");
                    // cpu-used is 10 minus the preset index, clamped to 3..8.
                    args.Append("-cpu-used " + Math.Max(3, Math.Min(8, 10 - sel)) + " -row-mt 1 -tiles 2x2 ");
                    if (dualPass)
                    {
                        args.Append("\u0001 ");
                    }
                }
                else if (venc.EndsWith("_nvenc"))
                {
                    // The NVENC preset is p(index-1), clamped to p1..p7, so index 0 and index 2
                    // both give p1. CRF mode maps to constant-quality VBR with crf as the cq
                    // value.
                    args.Append("-preset p" + Math.Max(1, Math.Min(7, sel - 1)) + " ");
                    args.Append(qualMode == 0 ? "-rc vbr -cq " + crf + " -b:v 0 " : "-b:v " + bits + " ");
                    if (chkTwoPass.Checked && qualMode == 1)
                    {
                        args.Append("-multipass fullres ");
                    }
                    if (tune == "zerolatency")
                    {
                        args.Append("-tune ll ");
                    }
                }
                else if (venc.EndsWith("_qsv"))
                {
                    // QSV and AMF get coarse speed names bucketed from the preset index, with crf
                    // used as global_quality or as the I/P quantiser.
                    args.Append("-preset " + (sel <= 2 ? "veryfast" : sel <= 4 ? "fast" : sel == 5 ? "medium" : "slow") + " ");
                    args.Append(qualMode == 0 ? "-global_quality " + crf + " " : "-b:v " + bits + " ");
                }
                else if (venc.EndsWith("_amf"))
                {
                    args.Append("-quality " + (sel <= 3 ? "speed" : sel <= 5 ? "balanced" : "quality") + " ");
                    args.Append(qualMode == 0 ? "-rc cqp -qp_i " + crf + " -qp_p " + crf + " " : "-b:v " + bits + " ");
                }
                else if (venc == "prores_ks")
                {
                    args.Append("-profile:v 3 -vendor apl0 ");
                }
                else if (venc == "ffv1")
                {
                    args.Append("-level 3 -g 1 -slices 16 -slicecrc 1 -threads " + Math.Min(16, Environment.ProcessorCount) + " ");
                }
                else
                {
                    // Integer division maps crf to the encoder's own scale: crf 23 gives q:v 4
                    // (clamped to 1..31) for generic encoders, and (51-23)/4 = 7 (clamped to
                    // 0..10) for Theora.
                    int q = Math.Max(1, Math.Min(31, (crf - 14) / 2));
                    if (venc == "libtheora")
                    {
                        args.Append(qualMode == 0 ? "-q:v " + Math.Max(0, Math.Min(10, (51 - crf) / 4)) + " " : "-b:v " + bits + " ");
                    }
                    else
                    {
                        args.Append(qualMode == 0 ? "-q:v " + q + " " : "-b:v " + bits + " ");
                    }
                    if (venc == "mpeg4" && ct.Ext == "avi")
                    {
                        args.Append("-tag:v XVID ");
                    }
                    if (dualPass)
                    {
                        args.Append("\u0001 ");
                    }
                }
                // x265 already warned for its unsupported tunes, so it is left out here to avoid a
                // second warning.
                if (tune != "" && venc != "libx264" && venc != "libx265" && venc != "libsvtav1" && !venc.EndsWith("_nvenc"))
                {
                    advice.Add(Lang.T("Le réglage « Optimiser pour » ne s'applique qu'à H.264 / H.265 : ignoré."));
                }
                if (prof > 0 && vH264)
                {
                    // libx264 in 10-bit always uses high10. h264_amf asks for constrained_baseline
                    // instead of baseline. Other H.264 choices index the name array by the profile
                    // number. H.265 uses main10 or main depending on the bit depth.
                    args.Append("-profile:v " + (tenBit && venc == "libx264" ? "high10" : (prof == 1 && venc == "h264_amf") ? "constrained_baseline" : new[] { "", "baseline", "main", "high" }[prof]) + " ");
                }
                else if (prof > 0)
                {
                    if (vH265)
                    {
                        args.Append("-profile:v " + (tenBit ? "main10" : "main") + " ");
                    }
                }
                if (lvl != null)
                {
                    // Only libx264 and the two NVENC encoders get -level:v here; libx265 already
                    // received level-idc through its params.
                    if (venc == "libx264" || venc == "h264_nvenc" || venc == "hevc_nvenc")
                    {
                        args.Append("-level:v " + lvl + " ");
                    }
                }
                string pxfmt = null;
                if (tenBit)
                {
                    // Software 10-bit encoders take yuv420p10le, hardware HEVC/AV1 take p010le,
                    // and ProRes takes 4:2:2 10-bit. Any other encoder stays at 8 bits with a
                    // warning.
                    if (venc == "libx264" || venc == "libx265" || venc == "libvpx-vp9" || venc == "libaom-av1" || venc == "libsvtav1" || venc == "ffv1")
                    {
                        pxfmt = "yuv420p10le";
                    }
                    else if (venc.StartsWith("hevc_") || venc.StartsWith("av1_"))
                    {
                        pxfmt = "p010le";
                    }
                    else if (venc == "prores_ks")
                    {
                        pxfmt = "yuv422p10le";
                    }
                    else
                    {
                        advice.Add(Lang.T("10 bits non pris en charge par ce codec : 8 bits utilisé."));
                    }
                }
                // With the 4:2:0 option and no 10-bit format already chosen, ProRes still gets its
                // 4:2:2 10-bit format and FFV1 is left alone.
                if (pxfmt == null && chkYuv420.Checked && venc != "ffv1")
                {
                    pxfmt = venc == "prores_ks" ? "yuv422p10le" : "yuv420p";
                }
                bool hdrSrc = mi.ColorTrc == "smpte2084" || mi.ColorTrc == "arib-std-b67";
                // For p010le output that is not HDR, or that went through a colour conversion, the
                // frames are tagged bt709 (or smpte170m for the BT.601 choice). colorArgs is set
                // only when no conversion set it already.
                if (pxfmt == "p010le" && (cbColor.SelectedIndex > 0 || !hdrSrc))
                {
                    string csp = cbColor.SelectedIndex == 2 ? "smpte170m" : "bt709";
                    vf.Add("setparams=color_primaries=" + csp + ":color_trc=" + csp + ":colorspace=" + (csp == "bt709" ? "bt709" : "smpte170m"));
                    if (colorArgs == null)
                    {
                        colorArgs = "-colorspace " + csp + " -color_primaries " + csp + " -color_trc " + csp + " ";
                    }
                }
                if (pxfmt != null)
                {
                    vf.Add("format=" + pxfmt);
                }
                // filtres et format pixel
                if (subIdx >= 0 && imgSub)
                {
                    // Image subtitles are overlaid centred at the bottom of video stream 0, and
                    // the rest of the chain follows inside the same graph. The graph goes at
                    // mapPos, ahead of the other maps, with its "[vout]" output mapped as the
                    // video.
                    string ic = "[0:v:0][0:s:" + subIdx + "]overlay=(W-w)/2:H-h" + (vf.Count > 0 ? "," + string.Join(",", vf.ToArray()) : "") + "[vout]";
                    args.Insert(mapPos, "-filter_complex " + Q(ic) + " -map \"[vout]\" ");
                }
                else if (vf.Count > 0)
                {
                    args.Append("-vf " + Q(string.Join(",", vf.ToArray())) + " ");
                }
                if (colorArgs != null)
                {
                    args.Append(colorArgs);
                }
                if (cbFpsMode.SelectedIndex == 1)
                {
                    args.Append("-fps_mode cfr ");
                }
            }
            // Extra options typed by the user are appended unchanged before optEnd, so they also
            // reach the first pass of a two-pass run.
            if (txtEncOpts.Text.Trim() != "" && !ct.Audio)
            {
                args.Append(txtEncOpts.Text.Trim() + " ");
            }
            // Everything before this offset (inputs, maps, video filters, encoder options) is
            // reused for the first pass. Audio options and the output path come after it.
            int optEnd = args.Length;
            // ---- audio filtré (volume, normalisation, vitesse, fondus) ----
            if (!isGif)
            {
                // With a second audio track, encoder options target only output audio 0, leaving
                // track 1 to be copied.
                string audioSpec = dualAudio ? ":a:0" : ":a";
                if (ac == "none")
                {
                    args.Append("-an ");
                }
                else if (ac == "copy")
                {
                    args.Append("-c:a copy ");
                    if (spd != 1 || tbVolume.Value != 100 || chkNorm.Checked || cbDrc.SelectedIndex > 0)
                    {
                        advice.Add(Lang.T("Audio « Copier » : volume/vitesse ignorés."));
                    }
                }
                else
                {
                    string ae = AudioEncoder(ac);
                    args.Append("-c" + audioSpec + " " + ae + " ");
                    bool lossless = ae == "flac" || ae.StartsWith("pcm");
                    if (!lossless)
                    {
                        // Lossless encoders get no bitrate. Otherwise the chosen bitrate is used,
                        // or AudioKbps for the codec when none is chosen.
                        string br = cbABitrate.SelectedIndex > 0 ? ABitrates[cbABitrate.SelectedIndex] : (AudioKbps(ac) + "k");
                        args.Append("-b" + audioSpec + " " + br + " ");
                    }
                    string ar = cbARate.SelectedIndex > 0 ? ARates[cbARate.SelectedIndex] : null;
                    // Opus always ends up at 48000, replacing any other chosen rate. WebM defaults
                    // to 48000. For the flv/3gp containers and the listed encoders, a missing rate
                    // becomes 44100, but only when the source has audio.
                    if (ae == "libopus" && ar != null && ar != "48000")
                    {
                        ar = "48000";
                    }
                    if (ae == "libopus" || (ct.Ext == "webm" && ar == null))
                    {
                        ar = ar ?? "48000";              // Opus / WebM
                    }
                    if (ct.Ext == "flv" || ct.Ext == "3gp" || ae == "wmav2" || ae == "mp2" || ae == "libmp3lame")
                    {
                        if (ar == null && mi.HasAudio)
                        {
                            ar = "44100";                // codecs limités à 44,1 kHz
                        }
                    }
                    if (ar != null)
                    {
                        args.Append("-ar" + audioSpec + " " + ar + " ");
                    }
                    // Index 1 gives mono, 3 gives 6 channels and 4 gives 8. Index 2 forces stereo,
                    // and so does the default for MP3, MP2, WMA and 3GP.
                    int ach = cbAChannels.SelectedIndex;
                    if (ach == 1)
                    {
                        args.Append("-ac" + audioSpec + " 1 ");
                    }
                    else if (ach == 2 || (ach == 0 && (ae == "libmp3lame" || ae == "mp2" || ae == "wmav2" || ct.Ext == "3gp")))
                    {
                        args.Append("-ac" + audioSpec + " 2 ");
                    }
                    else if (ach == 3)
                    {
                        args.Append("-ac" + audioSpec + " 6 ");
                    }
                    else if (ach == 4)
                    {
                        args.Append("-ac" + audioSpec + " 8 ");
                    }
                    var af = new List<string>();
                    if (chkAlignAV.Checked)
                    {
                        af.Add("aresample=async=1:first_pts=0");
                    }
                    if (spd != 1)
                    {
                        // Factors beyond 0.5..2 are split into a chain: speed 3 gives atempo=2.0
                        // then atempo=1.5, and 0.25 gives atempo=0.5 then atempo=0.5.
                        double s = spd;
                        while (s > 2.0)
                        {
                            af.Add("atempo=2.0");
                            s /= 2.0;
                        }
                        while (s < 0.5)
                        {
                            af.Add("atempo=0.5");
                            s /= 0.5;
                        }
                        af.Add("atempo=" + F(s));
                    }
                    if (tbVolume.Value != 100)
                    {
                        af.Add("volume=" + F(tbVolume.Value / 100.0));
                    }
                    switch (cbDrc.SelectedIndex)
                    {
                        case 1:
                            af.Add("acompressor=threshold=-20dB:ratio=2:attack=20:release=250:makeup=1.5");
                            break;
                        case 2:
                            af.Add("acompressor=threshold=-24dB:ratio=3:attack=10:release=200:makeup=2");
                            break;
                        case 3:
                            af.Add("acompressor=threshold=-30dB:ratio=6:attack=5:release=150:makeup=3");
                            break;
                    }
                    if (chkNorm.Checked)
                    {
                        af.Add("loudnorm=I=-16:TP=-1.5:LRA=11");
                    }
                    if (chkFade.Checked && expected > 2.5)
                    {
                        af.Add("afade=t=in:st=0:d=1,afade=t=out:st=" + F(expected - 1) + ":d=1");
                    }
                    if (af.Count > 0)
                    {
                        // With a second track the filters go through -filter:a:0, so only the
                        // re-encoded track is changed.
                        args.Append((dualAudio ? "-filter:a:0 " : "-af ") + Q(string.Join(",", af.ToArray())) + " ");
                    }
                    if (dualAudio)
                    {
                        args.Append("-c:a:1 copy ");   // piste d'origine conservée telle quelle
                    }
                }
            }
            if (ct.Ext == "mp4" || ct.Ext == "mov" || ct.Ext == "m4a")
            {
                if (chkFaststart.Checked)
                {
                    // Fast start is applied only to the MP4-family extensions.
                    args.Append("-movflags +faststart ");
                }
            }
            if (chkAlignAV.Checked)
            {
                args.Append("-avoid_negative_ts make_zero ");
            }
            if (ct.Ext == "m4a")
            {
                // m4a output is written with FFmpeg's ipod muxer.
                args.Append("-f ipod ");
            }
            args.Append(Q(outPath));
            string fullArgs = args.ToString();
            if (dualPass)
            {
                // The log name comes from the hash of the input and output pair, and both passes
                // share it.
                job.PassLog = "vfpass_" + ((uint)(job.Input + "|" + outPath).GetHashCode()).ToString(Inv);
                bool fast = chkTurbo.Checked;
                string p1, p2;
                if (venc == "libx265")
                {
                    // For x265 the pass settings extend -x265-params, with a faster first pass
                    // when turbo is on.
                    p1 = ":pass=1:stats=" + job.PassLog + ".log" + (fast ? ":slow-firstpass=0" : "");
                    p2 = ":pass=2:stats=" + job.PassLog + ".log";
                }
                else
                {
                    // Other encoders use -pass and -passlogfile, and turbo adds cheaper first-pass
                    // settings for x264, VP9 and AOM.
                    p1 = "-pass 1 -passlogfile " + job.PassLog;
                    p2 = "-pass 2 -passlogfile " + job.PassLog;
                    if (fast && venc == "libx264")
                    {
                        p1 += " -x264-params ref=1:subme=2:me=dia:analyse=none:trellis=0:no-8x8dct=1";
                    }
                    else if (fast && venc == "libvpx-vp9")
                    {
                        p1 += " -cpu-used 5";
                    }
                    else if (fast && venc == "libaom-av1")
                    {
                        p1 += " -cpu-used 8";
                    }
                }
                // première passe : analyse seule, sans audio ni fichier de sortie
                job.Pass1 = fullArgs.Substring(0, optEnd).Replace("\u0001", p1) + "-an -sn -dn -f null NUL";
                // Every placeholder in the full string becomes the pass 2 options, so the returned
                // command is the second pass.
                fullArgs = fullArgs.Replace("\u0001", p2);
            }
            if (!preview)
            {
                // Warnings are logged only on real builds, so preview rebuilds do not repeat them.
                foreach (string m in advice)
                {
                    Log("  ⚠ " + m, Theme.Warn);
                }
            }
            return fullArgs;
        }
    }
}
