/*
 * Stand-in for the Windows shell's file association, for Mono on Linux. Process.Start on a
 * document (a file that is not a program) asks the shell to open it; Mono 6.8 tries to execute
 * the file and, although it finds xdg-open, never runs it. Loaded into Mono with LD_PRELOAD (by
 * the start script and tests/run), this lets a document pass Mono's "executable" check and turns
 * its execve into `xdg-open <file>`, which on this machine is the stand-in in stubs/bin.
 * Only the mono process is concerned; programs it starts are left as they are.
 * Built by stubs/lay: cc -shared -fPIC -o libshellopen.so shellopen.c -ldl
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

extern char *program_invocation_short_name;

static int in_mono(void)
{
    return strncmp(program_invocation_short_name, "mono", 4) == 0;
}

/* A regular file that nobody may execute: a document for the shell to open. */
static int document(const char *path)
{
    struct stat st;
    return path && stat(path, &st) == 0 && S_ISREG(st.st_mode) && !(st.st_mode & 0111);
}

int access(const char *path, int mode)
{
    static int (*real)(const char *, int);
    if (!real) real = (int (*)(const char *, int))dlsym(RTLD_NEXT, "access");
    if (mode == X_OK && in_mono() && document(path)) return 0;
    return real(path, mode);
}

int execve(const char *path, char *const argv[], char *const envp[])
{
    static int (*real)(const char *, char *const[], char *const[]);
    if (!real) real = (int (*)(const char *, char *const[], char *const[]))dlsym(RTLD_NEXT, "execve");
    if (in_mono() && document(path))
    {
        char *open_argv[] = { "xdg-open", (char *)path, NULL };
        execvp("xdg-open", open_argv);
        return -1;
    }
    return real(path, argv, envp);
}
