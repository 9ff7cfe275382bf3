using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace CybeVo
{
    /// <summary>
    /// State of one queued download: the arguments built for it, its card and process, and the
    /// flags recording how it ended.
    /// </summary>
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
}
