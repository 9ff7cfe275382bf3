using System;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace CybeVo {
    /// <summary>
    /// Entry point and startup order: JIT profiling first so the rest of startup is recorded, then
    /// DPI awareness, then the main window.
    /// </summary>
    static class Program {
        [DllImport("user32.dll")]
        static extern bool SetProcessDPIAware();
        /// <summary>
        /// Lance le profilage JIT au démarrage : l'application enregistre les chemins d'exécution
        /// réellement utilisés dans un dossier dédié, afin d'accélérer les démarrages suivants.
        /// </summary>
        static void StartJitProfile() {
            // Profiling only speeds later launches, so any failure here is swallowed and startup
            // goes on without it.
            try {
                string d = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CybeVo", "demarrage");
                System.IO.Directory.CreateDirectory(d);
                // The profile root must be set before StartProfile, which writes interface.prof
                // into that folder.
                System.Runtime.ProfileOptimization.SetProfileRoot(d);
                System.Runtime.ProfileOptimization.StartProfile("interface.prof");
            } catch { }
        }

        [STAThread]
        static void Main(string[] args) {
            StartJitProfile();
            // DPI awareness has to be declared before any window is created; a failing call leaves
            // default scaling.
            try { SetProcessDPIAware(); } catch { }
            Application.EnableVisualStyles();
            // Must run before the first control is created, or Windows Forms throws.
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm(args));
        }
    }
}
