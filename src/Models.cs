/*
 * Plain data holders with no behaviour beyond field defaults: probed media properties, a queued
 * job that links its input, probe result and list row, an output container description, and a
 * named preset whose Apply delegate acts on the MainForm.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;

namespace CybeVo {
    class MediaInfo {
        public double Duration, Fps;
        public int Width, Height;
        public long Size;
        public string VCodec = "", ACodec = "";
        public bool HasVideo, HasAudio;
        public string PixFmt = "", ColorTrc = "";
        public List<string> ALangs = new List<string>(), ACodecs = new List<string>();
        public List<string> SLangs = new List<string>(), SCodecs = new List<string>();
        public List<double[]> Chapters = new List<double[]>();
        public List<string> ChapterTitles = new List<string>();
    }

    class Job {
        public string Input;
        public MediaInfo Info;
        public double Progress, ProgMul = 1.0;
        /// <summary>
        /// A new job starts with the default waiting status text and no output path.
        /// </summary>
        public string Status = "En attente", Output;
        public double Expected, Speed;
        public ListViewItem Item;
        public bool Smart, Risky;
        public Image Thumb;
        public string Note;
        public string Crop;
        public string Pass1, PassLog;
        public double ProgBase;
    }

    class Container {
        public string Label, Ext, DefV, DefA;
        public bool Audio;
        /// <summary>
        /// The arguments go in the order label, extension, audio flag, then v into DefV and a into
        /// DefA.
        /// </summary>
        public Container(string label, string ext, bool audio, string v, string a) { Label = label; Ext = ext; Audio = audio; DefV = v; DefA = a; }
    }

    class Preset {
        public string Name, Desc;
        public Action<MainForm> Apply;
        public Preset(string n, string d, Action<MainForm> a) { Name = n; Desc = d; Apply = a; }
    }
}
