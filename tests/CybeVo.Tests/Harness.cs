using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CybeVo.Tests
{
    // Runs a test on its own UI thread with the Windows Forms context, as Program.Main would,
    // and reaches MainForm's private members by name.
    static class H
    {
        public static readonly string Work = Path.Combine(Path.GetTempPath(), "cybevo-tests");

        static Control ui;

        // One UI thread for every test: Mono's Windows Forms context marshals through a control
        // made on the first thread that creates one, so that thread must live on.
        static void StartUi()
        {
            if (ui != null) return;
            var ready = new ManualResetEvent(false);
            var t = new Thread(() =>
            {
                ui = new Control();
                ui.CreateControl();
                ready.Set();
                Application.Run();
            }) { IsBackground = true };
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
            ready.WaitOne();
        }

        // Each form starts from no saved settings (closing a form saves them) unless a test keeps them.
        public static bool KeepSettings;

        public static void OnForm(Action<MainForm> body, params string[] args)
        {
            StartUi();
            if (!KeepSettings) File.Delete(Path.Combine(Get<string>(typeof(MainForm), "AppData"), "settings.ini"));
            Exception failure = null;
            ui.Invoke(new Action(() =>
            {
                MainForm f = null;
                try
                {
                    // The interface starts in the system's language: French here, as the tests read it.
                    Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo("fr-FR");
                    f = new MainForm(args);
                    f.Show();
                    Pump(() => f.Visible, 5000);
                    body(f);
                }
                catch (Exception ex) { failure = ex; }
                finally { if (f != null) { Set(f, "running", false); Get<NotifyIcon>(f, "tray").Dispose(); f.Dispose(); } }
            }));
            if (failure != null) throw new Exception(failure.GetType().Name + ": " + failure.Message, failure);
        }

        // Processes window messages until the condition holds or the time is up.
        public static bool Pump(Func<bool> until, int ms = 60000)
        {
            var sw = Stopwatch.StartNew();
            while (!until())
            {
                if (sw.ElapsedMilliseconds > ms) return false;
                Application.DoEvents();
                Thread.Sleep(20);
            }
            return true;
        }

        public static System.Collections.Generic.IEnumerable<Control> All(Control root)
        {
            foreach (Control c in root.Controls) { yield return c; foreach (Control d in All(c)) yield return d; }
        }

        static MemberInfo Member(Type t, string name)
        {
            for (; t != null; t = t.BaseType)
            {
                var m = t.GetMember(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
                if (m.Length > 0) return m[0];
            }
            throw new MissingMemberException(name);
        }

        public static T Get<T>(object o, string name)
        {
            var m = Member(o as Type ?? o.GetType(), name);
            object target = o is Type ? null : o;
            return (T)(m is FieldInfo fi ? fi.GetValue(target) : ((PropertyInfo)m).GetValue(target));
        }

        public static void Set(object o, string name, object v) { ((FieldInfo)Member(o.GetType(), name)).SetValue(o, v); }

        public static object Call(object o, string name, params object[] args)
        {
            Type t = o as Type ?? o.GetType();
            for (; t != null; t = t.BaseType)
                foreach (var mi in t.GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (mi.Name == name && mi.GetParameters().Length == args.Length)
                        return mi.Invoke(o is Type ? null : o, args);
            throw new MissingMethodException(name);
        }

        // A small media file made by ffmpeg from its test sources.
        public static string Media(string name, string lavfi)
        {
            Directory.CreateDirectory(Work);
            string p = Path.Combine(Work, name);
            if (File.Exists(p)) return p;
            var psi = new ProcessStartInfo("ffmpeg", "-hide_banner -loglevel error -y " + lavfi + " \"" + p + "\"") { UseShellExecute = false };
            using (var pr = Process.Start(psi)) pr.WaitForExit();
            Assert.True(File.Exists(p), "ffmpeg could not make " + name);
            return p;
        }

        public const string Video = "-f lavfi -i testsrc=duration=3:size=320x240:rate=25 -f lavfi -i sine=frequency=440:duration=3 -c:v libx264 -pix_fmt yuv420p -c:a aac -shortest";
    }
}
