/*
 * Stand-in for ntdll.dll, which only Windows has: the two calls that pause and resume the Convert
 * mode's conversions, NtSuspendProcess and NtResumeProcess. Mono maps ntdll.dll here (dllmap in
 * CybeVo.exe.config). Mono's Process.Handle carries no pid, so the handle is not read: each call
 * stops (SIGSTOP) or continues (SIGCONT) every ffmpeg child process of the calling program, which
 * is what each caller pauses or resumes at once, and returns 0 (success), as the real calls do.
 * Built by stubs/lay: cc -shared -fPIC -o libntdll.so ntdll.c
 */
#include <dirent.h>
#include <signal.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

static void signal_ffmpeg_children(int sig)
{
    DIR *proc = opendir("/proc");
    struct dirent *e;
    if (!proc) return;
    while ((e = readdir(proc)) != NULL) {
        char path[64], stat[512];
        int pid = atoi(e->d_name), ppid = 0;
        if (pid <= 0) continue;
        snprintf(path, sizeof path, "/proc/%d/stat", pid);
        FILE *f = fopen(path, "r");
        if (!f) continue;
        size_t n = fread(stat, 1, sizeof stat - 1, f);
        fclose(f);
        stat[n] = '\0';
        /* "pid (name) state ppid ...": the name, as executed (ffmpeg or ffmpeg.exe), may hold ')'. */
        char *name = strchr(stat, '('), *end = strrchr(stat, ')');
        if (!name || !end || sscanf(end + 1, " %*c %d", &ppid) != 1) continue;
        if (ppid == getpid() && strncmp(name + 1, "ffmpeg", 6) == 0) kill(pid, sig);
    }
    closedir(proc);
}

int NtSuspendProcess(void *process)
{
    (void)process;
    signal_ffmpeg_children(SIGSTOP);
    return 0;
}

int NtResumeProcess(void *process)
{
    (void)process;
    signal_ffmpeg_children(SIGCONT);
    return 0;
}
