/*
 * Part of the OpenCode stand-in (see Program.cs): the client's OpenCode.exe. Under Mono a managed
 * program runs as mono-sgen, so the process would not carry the client's file name that the wizard
 * waits on. This native OpenCode.exe starts the stand-in window (OpenCode.Desktop.exe beside it)
 * under mono and stays until the window closes.
 */
#include <limits.h>
#include <stdio.h>
#include <string.h>
#include <sys/wait.h>
#include <unistd.h>

int main(void)
{
    char self[PATH_MAX], window[PATH_MAX + 32];
    ssize_t size = readlink("/proc/self/exe", self, sizeof self - 1);
    if (size <= 0) return 1;
    self[size] = 0;
    *strrchr(self, '/') = 0;
    snprintf(window, sizeof window, "%s/OpenCode.Desktop.exe", self);
    pid_t child = fork();
    if (child == 0) { execlp("mono", "mono", window, (char *)NULL); _exit(127); }
    int status;
    if (child < 0 || waitpid(child, &status, 0) < 0) return 1;
    return WIFEXITED(status) ? WEXITSTATUS(status) : 1;
}
