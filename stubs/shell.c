/*
 * Stand-in for the Windows host's shell opening an https address ("open" through shell execute),
 * preloaded into Mono by with-stubs.sh. Debian's Mono 6.8 looks for a program named like the
 * address and then gives up without calling xdg-open, so here such a name is reported as a program
 * and starting it runs xdg-open with the address, which hands it to $BROWSER.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <string.h>
#include <sys/stat.h>

int access(const char *path, int mode)
{
    static int (*real)(const char *, int);
    if (strstr(path, "https:/")) return 0;
    if (!real) real = (int (*)(const char *, int))dlsym(RTLD_NEXT, "access");
    return real(path, mode);
}

int stat(const char *path, struct stat *info)
{
    static int (*real)(const char *, struct stat *);
    if (strstr(path, "https:/")) { memset(info, 0, sizeof *info); info->st_mode = S_IFREG | 0755; return 0; }
    if (!real) real = (int (*)(const char *, struct stat *))dlsym(RTLD_NEXT, "stat");
    return real(path, info);
}

int execve(const char *path, char *const argv[], char *const envp[])
{
    static int (*real)(const char *, char *const[], char *const[]);
    const char *address = strstr(path, "https:/");
    if (!real) real = (int (*)(const char *, char *const[], char *const[]))dlsym(RTLD_NEXT, "execve");
    if (!address) return real(path, argv, envp);
    char *open[] = { "xdg-open", (char *)address, 0 };
    return real("/usr/bin/xdg-open", open, envp);
}
