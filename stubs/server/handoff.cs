// Stand-in (stubs/server), not a real Windows build: the ffmpeg.exe, ffprobe.exe, yt-dlp.exe and
// deno.exe that the local server's archives carry. Mono runs it (a managed .exe needs no exec
// bit); it then replaces itself (execv) with the Linux program of the same name, passing its
// arguments, so the pid, the pipes and a kill are the real program's. yt-dlp gets only the
// arguments that Debian's version (2023.03.04) takes: --js-runtimes X and --progress-delta X are
// left out, --no-quiet becomes --progress, an --ffmpeg-location folder without a Linux ffmpeg
// becomes Debian's ffmpeg folder, and in -o an "&{:03d} - |" replacement (newer syntax) becomes
// "%(field)03d - ". The server fills in TARGETS when it compiles this file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

static class Handoff
{
    const string TARGETS = "@TARGETS@";   // name=path;name=path…

    [DllImport("libc", SetLastError = true)] static extern int execv(string path, string[] argv);
    [DllImport("libc")] static extern int sigprocmask(int how, byte[] set, IntPtr old);

    static int Main(string[] args)
    {
        string name = Path.GetFileNameWithoutExtension(Assembly.GetEntryAssembly().Location).ToLowerInvariant();
        string target = null;
        foreach (string pair in TARGETS.Split(';'))
            if (pair.StartsWith(name + "=")) target = pair.Substring(name.Length + 1);
        if (target == null) { Console.Error.WriteLine("stand-in: no program for " + name); return 127; }
        var a = new List<string> { target };
        for (int i = 0; i < args.Length; i++)
        {
            string s = args[i];
            if (name != "yt-dlp") a.Add(s);
            else if (s == "--js-runtimes" || s == "--progress-delta") i++;
            else if (s == "--no-quiet") a.Add("--progress");
            else if (s == "-o" && i + 1 < args.Length)
            {
                a.Add(s);
                a.Add(Regex.Replace(args[++i], @"%\((\w+)&([^{|)]*)\{:?([^}]*)\}([^|)]*)\|\)s", m =>
                    m.Groups[2].Value + "%(" + m.Groups[1].Value + ")" + (m.Groups[3].Value == "" ? "s" : m.Groups[3].Value) + m.Groups[4].Value));
            }
            else if (s == "--ffmpeg-location" && i + 1 < args.Length)
            {
                string d = args[++i];
                a.Add(s);
                a.Add(Directory.Exists(d) && !File.Exists(Path.Combine(d, "ffmpeg")) ? Path.GetDirectoryName(Find("ffmpeg")) : d);
            }
            else a.Add(s);
        }
        a.Add(null);
        sigprocmask(2, new byte[128], IntPtr.Zero);   // SIG_SETMASK, nothing blocked
        execv(target, a.ToArray());
        Console.Error.WriteLine("stand-in: cannot run " + target + " (errno " + Marshal.GetLastWin32Error() + ")");
        return 127;
    }

    static string Find(string name)
    {
        foreach (string pair in TARGETS.Split(';'))
            if (pair.StartsWith(name + "=")) return pair.Substring(name.Length + 1);
        return "/usr/bin/" + name;
    }
}
