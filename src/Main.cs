using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace CybeVo
{
    internal class DlJob
    {
        public string Url, Args = null, Title = "", Status = "En attente";
        public string Json;
        public bool Audio, List, Convert, AutoConvert;
        public DlCard Card;
        public Process Proc;
        public bool Cancelled, Failed;
        public string Error;
        public List<string> Files = new List<string>();
        public Dictionary<string, double> Weights = new Dictionary<string, double>();
        public Dictionary<string, double> Parts = new Dictionary<string, double>();
        public int Index, Count;
        public string Dir;
    }

    /// <summary>
    /// Fixed-width flow panel whose height follows its wrapped contents.
    /// </summary>
    internal class WrapFlow : FlowLayoutPanel
    {
        public WrapFlow()
        {
            WrapContents = true; AutoSize = false; Height = 40; Margin = new Padding(0, 2, 0, 4);
        }

        void Fit()
        {
            // Skips while the panel has no usable width, when wrapping would give a single-column
            // height.
            if (Width < 40) return;
            int h = GetPreferredSize(new Size(Width, 0)).Height;
            // Setting Height raises OnResize and calls Fit again; the equality check ends that
            // second pass.
            if (h > 0 && h != Height) Height = h;
        }

        protected override void OnResize(EventArgs e) { base.OnResize(e); Fit(); }
        protected override void OnLayout(LayoutEventArgs e) { base.OnLayout(e); Fit(); }
    }
}
