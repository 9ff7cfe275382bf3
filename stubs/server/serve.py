#!/usr/bin/env python3
"""Stand-in server (stubs/server), not the real hosts: serves on 127.0.0.1, under
/<host>/<path>, what the program fetches from https://<host>/<path> when CYBEVO_SERVER points here,
and a small video site under /site/. Everything is built at start from real packages:

- FFmpeg archives in the two real layouts (…/bin/ffmpeg.exe, …/bin/ffprobe.exe), yt-dlp.exe, the
  directory build yt-dlp_win.zip and the Deno archive: each .exe is handoff.cs compiled by Mono's
  mcs, which hands over to Debian's ffmpeg/ffprobe/yt-dlp or to Deno from npm (see setup);
- yt-dlp's "latest release" redirect, to the tag of the yt-dlp it serves (`yt-dlp --version`);
- the update manifest and CybeVo.zip holding the program's own build (src/bin/Release/net48);
- /site/: media made by ffmpeg (testsrc + sine), posters, WebVTT subtitles, a page with one
  <video>, a page with three (read as a playlist) and a page described by JSON-LD.

Usage: serve.py [--port 8765] [--not-newer] [--rate KIB_PER_S]
  --port 0 takes a free port; "ready http://127.0.0.1:PORT" is printed once it serves.
  --not-newer serves the build's own version in the manifest (the program is then up to date).
  --rate limits /site/media downloads (default 512 KiB/s) so progress can be watched.
GET /_stub/set?manifest=newer|same|broken|1.2.3&ytdlp_tag=X&rate=N&fail=/PATH-PREFIX changes those
while running (fail: such requests get no answer, as from an unreachable host; fail= ends it).
"""
import argparse, glob, http.server, json, os, re, shutil, signal, subprocess, sys, tempfile, threading
import time, urllib.parse, zipfile

HERE = os.path.dirname(os.path.abspath(__file__))
ROOT = os.path.dirname(os.path.dirname(HERE))
CACHE = os.path.join(HERE, ".cache")
WWW = None         # this server's own folder of built files (a temporary one, removed at exit)
BUILD = os.path.join(ROOT, "src", "bin", "Release", "net48", "CybeVo.exe")
REPO = "Alrenia/VidéoStudioFlux"
state = {"manifest": "newer", "ytdlp_tag": "", "rate": 512, "fail": ""}
files = {}          # served path -> file on disk
lock = threading.Lock()


def run(*cmd):
    return subprocess.run(cmd, check=True, capture_output=True, text=True).stdout


def which(name):
    p = shutil.which(name, path="/usr/local/bin:/usr/bin:/bin")
    if not p:
        sys.exit("serve.py: %s is missing (apt-get install it)" % name)
    return p


def build_version():
    m = re.search(r"<Version>([^<]+)</Version>", open(os.path.join(ROOT, "src", "CybeVo.csproj")).read())
    return m.group(1) if m else "1.0.0"


def newer(v):
    parts = [int(x) for x in v.split(".")]
    parts[-1] += 1
    return ".".join(map(str, parts))


def make_zip(dest, members):
    """members: (name in the zip, file on disk or None for text, text)"""
    os.makedirs(os.path.dirname(dest), exist_ok=True)
    with zipfile.ZipFile(dest, "w", zipfile.ZIP_DEFLATED) as z:
        for name, src, text in members:
            if src:
                z.write(src, name)
            else:
                z.writestr(name, text)
    return dest


def build_tools():
    subprocess.run(["bash", os.path.join(HERE, "setup")], check=True)   # Deno, and PowerShell for powershell.exe
    deno = sorted(glob.glob(os.path.join(CACHE, "deno", "node_modules", "@deno", "linux-*", "deno")))[0]
    targets = ";".join("%s=%s" % (n, which(n)) for n in ("ffmpeg", "ffprobe", "yt-dlp")) + ";deno=" + deno
    src = open(os.path.join(HERE, "handoff.cs")).read().replace("@TARGETS@", targets)
    bdir = os.path.join(WWW, "build")
    os.makedirs(bdir, exist_ok=True)
    with open(os.path.join(bdir, "handoff.cs"), "w") as f:
        f.write(src)
    exe = os.path.join(bdir, "handoff.exe")
    run(which("mcs"), "-nologo", "-out:" + exe, os.path.join(bdir, "handoff.cs"))
    ffver = run(which("ffmpeg"), "-version").split()[2]
    lic = "/usr/share/doc/ffmpeg/copyright"
    readme = "FFmpeg %s (stand-in build: the .exe files hand over to Debian's ffmpeg and ffprobe)\n" % ffver
    for host, top in (("www.gyan.dev/ffmpeg/builds/ffmpeg-release-essentials.zip", "ffmpeg-%s-essentials_build" % ffver),
                      ("github.com/BtbN/FFmpeg-Builds/releases/download/latest/ffmpeg-master-latest-win64-gpl.zip",
                       "ffmpeg-master-latest-win64-gpl")):
        members = [(top + "/bin/ffmpeg.exe", exe, None), (top + "/bin/ffprobe.exe", exe, None),
                   (top + "/README.txt", None, readme)]
        if os.path.exists(lic):
            members.append((top + "/LICENSE", lic, None))
        files["/" + host] = make_zip(os.path.join(WWW, host), members)
    gh = "/github.com/yt-dlp/yt-dlp/releases/latest/download/"
    files[gh + "yt-dlp.exe"] = exe
    files[gh + "yt-dlp_win.zip"] = make_zip(os.path.join(WWW, "yt-dlp_win.zip"), [("yt-dlp.exe", exe, None)])
    files["/github.com/denoland/deno/releases/latest/download/deno-x86_64-pc-windows-msvc.zip"] = \
        make_zip(os.path.join(WWW, "deno.zip"), [("deno.exe", exe, None)])
    return run(which("yt-dlp"), "--version").strip()


def ff(*args):
    subprocess.run([which("ffmpeg"), "-hide_banner", "-loglevel", "error", "-y", *args], check=True)


VTT = {"fr": ["Bonjour, ceci est une mire de test.", "Le son est un la à {f} Hz.", "Fin de la mire."],
       "en": ["Hello, this is a test pattern.", "The sound is an A at {f} Hz.", "End of the pattern."]}


def vtt(path, lang, dur, freq):
    cues = VTT[lang]
    step = dur / len(cues)
    with open(path, "w") as f:
        f.write("WEBVTT\n\n")
        for i, text in enumerate(cues):
            f.write("%d\n00:00:%06.3f --> 00:00:%06.3f\n%s\n\n" % (i + 1, i * step, (i + 1) * step, text.format(f=freq)))


def video(name, src, size, dur, freq, kbps, webm=False):
    out = os.path.join(WWW, "site", "media", name)
    lavfi = ["-f", "lavfi", "-i", "%s=size=%s:rate=25:duration=%d" % (src, size, dur),
             "-f", "lavfi", "-i", "sine=frequency=%d:duration=%d" % (freq, dur)]
    if webm:
        ff(*lavfi, "-c:v", "libvpx-vp9", "-deadline", "realtime", "-cpu-used", "8", "-b:v", "%dk" % kbps,
           "-c:a", "libopus", "-b:a", "96k", "-shortest", out)
    else:
        ff(*lavfi, "-c:v", "libx264", "-preset", "ultrafast", "-b:v", "%dk" % kbps, "-pix_fmt", "yuv420p",
           "-c:a", "aac", "-b:a", "128k", "-movflags", "+faststart", "-shortest", out)
    return out


def build_site():
    media = os.path.join(WWW, "site", "media")
    os.makedirs(media, exist_ok=True)
    jobs = [lambda: video("mire-720.mp4", "testsrc2", "1280x720", 8, 440, 1200),
            lambda: video("mire-360.mp4", "testsrc2", "640x360", 8, 440, 400),
            lambda: video("mire-720.webm", "testsrc2", "1280x720", 8, 440, 1200, webm=True),
            lambda: video("mire-360.webm", "testsrc2", "640x360", 8, 440, 400, webm=True),
            lambda: ff("-f", "lavfi", "-i", "sine=frequency=440:duration=8", "-c:a", "aac", "-b:a", "128k",
                       "-movflags", "+faststart", os.path.join(media, "mire.m4a")),
            lambda: ff("-f", "lavfi", "-i", "testsrc2=size=1280x720", "-frames:v", "1", os.path.join(media, "mire.jpg"))]
    lists = (("testsrc", 330), ("smptebars", 440), ("rgbtestsrc", 550))
    for i, (src, freq) in enumerate(lists, 1):
        jobs.append(lambda i=i, src=src, freq=freq: video("liste-%d.mp4" % i, src, "640x360", 4, freq, 300))
        jobs.append(lambda i=i, src=src: ff("-f", "lavfi", "-i", "%s=size=640x360" % src, "-frames:v", "1",
                                             os.path.join(media, "liste-%d.jpg" % i)))
        vtt(os.path.join(media, "liste-%d.fr.vtt" % i), "fr", 4, freq)
    for lang in VTT:
        vtt(os.path.join(media, "mire.%s.vtt" % lang), lang, 8, 440)
    threads = [threading.Thread(target=j) for j in jobs]
    for t in threads:
        t.start()
    for t in threads:
        t.join()
    for f in os.listdir(media):
        files["/site/media/" + f] = os.path.join(media, f)
    def source(name, label, codecs, size, dur=8):
        kbps = os.path.getsize(os.path.join(media, name)) * 8 // (dur * 1000)
        w, h = size.split("x") if size else ("", "")
        ctype = ("audio/mp4" if name.endswith(".m4a") else "video/" + name.rsplit(".", 1)[1]) + '; codecs="%s"' % codecs
        dims = ' width="%s" height="%s"' % (w, h) if size else ""
        return "\n  <source src=\"media/%s\" type='%s' label=\"%s\" title=\"%s, %d kbps\"%s>" % (name, ctype, label, label, kbps, dims)
    tracks = "".join('\n  <track kind="subtitles" srclang="%s" label="%s" src="media/mire.%s.vtt">' % (l, n, l)
                     for l, n in (("fr", "Français"), ("en", "English")))
    pages = {
        "video.html": page("Mire de test", '<video controls width="1280" height="720" poster="media/mire.jpg">%s%s\n</video>' % (
            source("mire-720.mp4", "720p", "avc1.64001F, mp4a.40.2", "1280x720")
            + source("mire-720.webm", "720p-webm", "vp9, opus", "1280x720")
            + source("mire-360.mp4", "360p", "avc1.42E01E, mp4a.40.2", "640x360")
            + source("mire-360.webm", "360p-webm", "vp9, opus", "640x360")
            + source("mire.m4a", "audio", "mp4a.40.2", None), tracks)),
        "liste.html": page("Trois mires", "\n".join("""<h2>Mire %d</h2>
<video controls width="640" height="360" poster="media/liste-%d.jpg">%s
  <track kind="subtitles" srclang="fr" label="Français" src="media/liste-%d.fr.vtt">
</video>""" % (i, i, source("liste-%d.mp4" % i, "360p", "avc1.42E01E, mp4a.40.2", "640x360", 4), i) for i in range(1, 4))),
        "fiche.html": page("Mire décrite", """<script type="application/ld+json">%s</script>
<p>La mire de <a href="video.html">video.html</a>, décrite par schema.org (durée, chaîne, vues, date).</p>""" % json.dumps({
            "@context": "https://schema.org", "@type": "VideoObject", "name": "Mire décrite",
            "description": "Mire de test 1280×720, 8 s", "duration": "PT8S", "uploadDate": "2024-05-17",
            "thumbnailUrl": "@BASE@/site/media/mire.jpg", "contentUrl": "@BASE@/site/video.html",
            "width": 1280, "height": 720, "contentSize": str(os.path.getsize(os.path.join(media, "mire-720.mp4"))),
            "author": {"@type": "Person", "name": "Chaîne de test"}, "interactionCount": 1234}, ensure_ascii=False)),
    }
    pages["index.html"] = page("Site de test", "<ul>%s\n<li><a href=\"media/mire-720.mp4\">mire-720.mp4</a> (lien direct)</li></ul>" % "".join(
        '\n<li><a href="%s">%s</a></li>' % (p, p) for p in pages))
    for name, html in pages.items():
        path = os.path.join(WWW, "site", name)
        with open(path, "w") as f:
            f.write(html)
        files["/site/" + name] = path
    files["/site/"] = files["/site/index.html"]


def page(title, body):
    return ('<!DOCTYPE html>\n<html lang="fr"><head><meta charset="utf-8"><title>%s</title>\n'
            '<meta property="og:title" content="%s"></head>\n<body><h1>%s</h1>\n%s\n</body></html>\n') % (title, title, title, body)


TYPES = {".zip": "application/zip", ".exe": "application/octet-stream", ".mp4": "video/mp4", ".webm": "video/webm",
         ".m4a": "audio/mp4", ".jpg": "image/jpeg", ".vtt": "text/vtt; charset=utf-8", ".html": "text/html; charset=utf-8",
         ".json": "application/json"}


class Handler(http.server.BaseHTTPRequestHandler):
    # One request a connection (HTTP/1.0): no client waits on a kept-alive connection that an
    # earlier caller in the same process left half read (Mono's web client can).
    protocol_version = "HTTP/1.0"

    def log_message(self, fmt, *args):
        if VERBOSE:
            sys.stderr.write("serve.py: %s\n" % (fmt % args))

    def base(self):
        return "http://" + self.headers.get("Host", "127.0.0.1:%d" % self.server.server_port)

    def send(self, code, body=b"", ctype="text/plain; charset=utf-8", headers=()):
        if isinstance(body, str):
            body = body.encode()
        self.send_response(code)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(body)))
        for k, v in headers:
            self.send_header(k, v)
        self.end_headers()
        if self.command != "HEAD":
            self.wfile.write(body)

    def do_HEAD(self):
        self.do_GET()

    def do_GET(self):
        url = urllib.parse.urlsplit(self.path)
        path = urllib.parse.unquote(url.path)
        query = dict(urllib.parse.parse_qsl(url.query, keep_blank_values=True))
        if path == "/_stub/set":
            with lock:
                for k in state:
                    if k in query:
                        state[k] = int(query[k]) if k == "rate" else query[k]
            return self.send(200, json.dumps(state))
        if state["fail"] and path.startswith(state["fail"]):
            self.close_connection = True
            return
        if path == "/github.com/yt-dlp/yt-dlp/releases/latest":
            tag = state["ytdlp_tag"] or YTDLP_VERSION
            return self.send(302, "", headers=[("Location", self.base() + "/github.com/yt-dlp/yt-dlp/releases/tag/" + tag)])
        if path.startswith("/github.com/yt-dlp/yt-dlp/releases/tag/"):
            return self.send(200, "<html><body>yt-dlp %s</body></html>" % path.rsplit("/", 1)[1], "text/html")
        if path == "/raw.githubusercontent.com/%s/main/version.json" % REPO:
            return self.manifest()
        if path == "/github.com/%s/releases/download/v%s/CybeVo.zip" % (REPO, NEWER):
            return self.file(update_zip())
        if path in files and files[path].endswith(".html"):
            return self.send(200, open(files[path]).read().replace("@BASE@", self.base()), TYPES[".html"],
                             [("Last-Modified", self.date_time_string(int(os.path.getmtime(files[path]))))])
        if path in files:
            return self.file(files[path], path.startswith("/site/media/"))
        self.send(404, "not found: %s\n" % path)

    def manifest(self):
        if state["manifest"] == "broken":
            return self.send(200, "<html>not JSON</html>", "text/html")
        version = {"newer": NEWER, "same": OWN}.get(state["manifest"], state["manifest"])
        quoted = urllib.parse.quote("/github.com/%s/releases/download/v%s/CybeVo.zip" % (REPO, NEWER))
        notes = "Version %s servie par le serveur local : CybeVo.exe du %s." % (
            version, time.strftime("%d/%m/%Y %H:%M", time.localtime(os.path.getmtime(BUILD))) if os.path.exists(BUILD) else "?")
        body = json.dumps({"version": version, "download": self.base() + quoted, "notes": notes}, ensure_ascii=False)
        self.send(200, body, "application/json; charset=utf-8", [("ETag", '"%s"' % version)])

    def file(self, disk, throttle=False):
        if not disk or not os.path.exists(disk):
            return self.send(404, "missing\n")
        size = os.path.getsize(disk)
        start, end, code = 0, size - 1, 200
        m = re.match(r"bytes=(\d*)-(\d*)$", self.headers.get("Range", ""))
        if m and (m.group(1) or m.group(2)):
            if m.group(1):
                start, end = int(m.group(1)), int(m.group(2)) if m.group(2) else size - 1
            else:
                start = max(0, size - int(m.group(2)))
            end = min(end, size - 1)
            if start >= size:
                return self.send(416, "", headers=[("Content-Range", "bytes */%d" % size)])
            code = 206
        self.send_response(code)
        self.send_header("Content-Type", TYPES.get(os.path.splitext(disk)[1], "application/octet-stream"))
        self.send_header("Content-Length", str(end - start + 1))
        self.send_header("Accept-Ranges", "bytes")
        self.send_header("Last-Modified", self.date_time_string(int(os.path.getmtime(disk))))
        if code == 206:
            self.send_header("Content-Range", "bytes %d-%d/%d" % (start, end, size))
        self.end_headers()
        if self.command == "HEAD":
            return
        with open(disk, "rb") as f:
            f.seek(start)
            left, t0, sent = end - start + 1, time.monotonic(), 0
            while left > 0:
                chunk = f.read(min(16384, left))
                if not chunk:
                    break
                try:
                    self.wfile.write(chunk)
                except (BrokenPipeError, ConnectionResetError):
                    return
                left -= len(chunk)
                sent += len(chunk)
                rate = state["rate"] * 1024 if throttle else 0
                if rate > 0:
                    wait = sent / rate - (time.monotonic() - t0)
                    if wait > 0:
                        time.sleep(wait)


def update_zip():
    """CybeVo.zip with the program's current build, remade when the build changes."""
    if not os.path.exists(BUILD):
        return None
    dest = os.path.join(WWW, "CybeVo.zip")
    with lock:
        if not os.path.exists(dest) or os.path.getmtime(dest) < os.path.getmtime(BUILD):
            make_zip(dest + ".tmp", [("CybeVo.exe", BUILD, None)])
            os.replace(dest + ".tmp", dest)
    return dest


def main():
    global VERBOSE, YTDLP_VERSION, OWN, NEWER, WWW
    ap = argparse.ArgumentParser(description="Stand-in download/update server and video site (see the file's top).")
    ap.add_argument("--port", type=int, default=8765)
    ap.add_argument("--not-newer", action="store_true")
    ap.add_argument("--rate", type=int, default=512)
    ap.add_argument("--verbose", action="store_true")
    a = ap.parse_args()
    VERBOSE = a.verbose
    state["rate"] = a.rate
    state["manifest"] = "same" if a.not_newer else "newer"
    OWN = build_version()
    NEWER = newer(OWN)
    WWW = tempfile.mkdtemp(prefix="cybevo-server-")
    signal.signal(signal.SIGTERM, lambda *_: sys.exit(0))
    try:
        YTDLP_VERSION = build_tools()
        build_site()
        serve(a.port)
    finally:
        shutil.rmtree(WWW, ignore_errors=True)


def serve(port):
    srv = http.server.ThreadingHTTPServer(("127.0.0.1", port), Handler)
    srv.daemon_threads = True
    print("ready http://127.0.0.1:%d" % srv.server_port, flush=True)
    try:
        srv.serve_forever()
    except KeyboardInterrupt:
        pass


if __name__ == "__main__":
    main()
