/*
 * Stand-in for the Windows host (kernel32/wtsapi32) on Linux runs, mapped in by Mono's dllmap
 * (mono.config, made by build.sh). Not used on Windows.
 * State comes from the folder named by WINHOST_STATE:
 *   console_user   - the user on the console; no file = no console session (0xFFFFFFFF).
 *   foreground_pid - the process whose window is in front; no file = no foreground window.
 *   idle_seconds   - seconds since the last keyboard or mouse input (default 0).
 * A program started "in the session" (CreateProcessAsUserW) runs as this machine's user; a .NET
 * .exe runs under a copy of Mono named after it (state folder bin/), so that it shows under its
 * own process name.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <unistd.h>
#include <fcntl.h>
#include <sys/stat.h>
#include <sys/wait.h>

#define NO_SESSION 0xFFFFFFFFu
#define CONSOLE_SESSION 1u

static int state_path(char *buf, size_t len, const char *name)
{
    const char *dir = getenv("WINHOST_STATE");
    if (!dir || !*dir) return 0;
    snprintf(buf, len, "%s/%s", dir, name);
    return 1;
}

/* Reads the first line of a state file into buf; returns its length, or -1 when absent. */
static int read_state(const char *name, char *buf, size_t len)
{
    char path[4096];
    FILE *f;
    if (!state_path(path, sizeof path, name) || !(f = fopen(path, "r"))) return -1;
    if (!fgets(buf, (int)len, f)) buf[0] = 0;
    fclose(f);
    buf[strcspn(buf, "\r\n")] = 0;
    return (int)strlen(buf);
}

unsigned int WTSGetActiveConsoleSessionId(void)
{
    char user[256];
    return read_state("console_user", user, sizeof user) > 0 ? CONSOLE_SESSION : NO_SESSION;
}

enum { WTSUserName = 5, WTSConnectState = 8 };
enum { WTSActive = 0, WTSDisconnected = 4 };

int WTSQuerySessionInformation(void *server, unsigned int session, int infoClass, void **buffer, unsigned int *bytes)
{
    char user[256];
    int len = read_state("console_user", user, sizeof user);
    *buffer = NULL;
    *bytes = 0;
    if (session != CONSOLE_SESSION) return 0;
    if (infoClass == WTSUserName) {
        char *s = strdup(len > 0 ? user : "");
        *buffer = s;
        *bytes = (unsigned int)strlen(s) + 1;
        return 1;
    }
    if (infoClass == WTSConnectState) {
        int *state = malloc(sizeof(int));
        *state = len > 0 ? WTSActive : WTSDisconnected;
        *buffer = state;
        *bytes = sizeof(int);
        return 1;
    }
    return 0;
}

int WTSQuerySessionInformationA(void *server, unsigned int session, int infoClass, void **buffer, unsigned int *bytes)
{
    return WTSQuerySessionInformation(server, session, infoClass, buffer, bytes);
}

void WTSFreeMemory(void *memory)
{
    free(memory);
}

/* ── user32: foreground window, last input, keyboard hook ─────────────────── */

void *GetForegroundWindow(void)
{
    char pid[32];
    return read_state("foreground_pid", pid, sizeof pid) > 0 ? (void *)(long)atol(pid) : NULL;
}

/* The stand-in's window handles are the process ids themselves. */
unsigned int GetWindowThreadProcessId(void *window, unsigned int *processId)
{
    if (processId) *processId = (unsigned int)(long)window;
    return window ? 1 : 0;
}

typedef struct { unsigned int cbSize; unsigned int dwTime; } LASTINPUTINFO;

int GetLastInputInfo(LASTINPUTINFO *info)
{
    char idle[32];
    struct timespec now;
    clock_gettime(CLOCK_MONOTONIC, &now);
    unsigned int nowMs = (unsigned int)(now.tv_sec * 1000ULL + now.tv_nsec / 1000000);
    unsigned int idleMs = read_state("idle_seconds", idle, sizeof idle) > 0 ? (unsigned int)(atof(idle) * 1000) : 0;
    info->dwTime = nowMs - idleMs;
    return 1;
}

/* Session display on/off notifications: accepted; this host never sends any. */
void *RegisterPowerSettingNotification(void *recipient, void *setting, int flags) { return (void *)1; }
int UnregisterPowerSettingNotification(void *handle) { return 1; }

/* No desktop to hook here: the hook is accepted and never called. */
void *SetWindowsHookEx(int idHook, void *proc, void *module, unsigned int threadId) { return (void *)1; }
int UnhookWindowsHookEx(void *hook) { return 1; }
void *CallNextHookEx(void *hook, int code, void *wParam, void *lParam) { return NULL; }

/* ── wininet: proxy settings change notification (nothing to notify here) ─── */

int InternetSetOption(void *internet, int option, void *buffer, int length) { return 1; }

/* ── Starting a program in the console session (wtsapi32, advapi32, userenv) ── */

int WTSQueryUserToken(unsigned int session, void **token)
{
    char user[256];
    if (session != CONSOLE_SESSION || read_state("console_user", user, sizeof user) <= 0) return 0;
    *token = (void *)(long)(session + 0x1000);
    return 1;
}

int DuplicateTokenEx(void *token, unsigned int access, void *attributes, int level, int type, void **newToken)
{
    *newToken = token;
    return token != NULL;
}

int CloseHandle(void *handle) { return 1; }

extern char **environ;

/* The environment block: UTF-16 "NAME=value" strings, each ended by 0, and a final 0. */
int CreateEnvironmentBlock(void **environment, void *token, int inherit)
{
    size_t units = 1, i, n = 0;
    for (i = 0; environ[i]; i++) units += strlen(environ[i]) + 1;
    unsigned short *block = malloc(units * sizeof *block);
    for (i = 0; environ[i]; i++) {
        for (const char *c = environ[i]; *c; c++) block[n++] = (unsigned char)*c;
        block[n++] = 0;
    }
    block[n] = 0;
    *environment = block;
    return 1;
}

int DestroyEnvironmentBlock(void *environment) { free(environment); return 1; }

static char *narrow(const unsigned short *wide)
{
    size_t n = 0, i;
    if (!wide) return NULL;
    while (wide[n]) n++;
    char *s = malloc(n + 1);
    for (i = 0; i < n; i++) s[i] = wide[i] < 128 ? (char)wide[i] : '?';
    s[n] = 0;
    return s;
}

/* Splits a Windows command line into arguments (quotes group, no escapes). */
static int split_args(const char *line, char **argv, int max)
{
    int argc = 0;
    while (*line && argc < max - 1) {
        while (*line == ' ') line++;
        if (!*line) break;
        char *arg = malloc(strlen(line) + 1), *out = arg;
        int quoted = 0;
        while (*line && (quoted || *line != ' ')) {
            if (*line == '"') quoted = !quoted; else *out++ = *line;
            line++;
        }
        *out = 0;
        argv[argc++] = arg;
    }
    argv[argc] = NULL;
    return argc;
}

/* A copy of Mono named after the program (bin/<name> in the state folder), made once. */
static int mono_named_after(const char *program, char *out, size_t len)
{
    char dir[4096], name[256];
    const char *base = strrchr(program, '/');
    base = base ? base + 1 : program;
    snprintf(name, sizeof name, "%s", base);
    char *dot = strrchr(name, '.');
    if (dot) *dot = 0;
    if (!state_path(dir, sizeof dir, "bin")) return 0;
    mkdir(dir, 0755);
    snprintf(out, len, "%s/%s", dir, name);
    if (access(out, X_OK) == 0) return 1;
    int in = open("/usr/bin/mono-sgen", O_RDONLY), dst = open(out, O_WRONLY | O_CREAT | O_TRUNC, 0755);
    char buf[65536];
    ssize_t n;
    if (in < 0 || dst < 0) return 0;
    while ((n = read(in, buf, sizeof buf)) > 0) write(dst, buf, n);
    close(in);
    close(dst);
    return 1;
}

typedef struct { void *hProcess, *hThread; unsigned int dwProcessId, dwThreadId; } PROCESS_INFORMATION;

int CreateProcessAsUserW(void *token, const unsigned short *application, const unsigned short *commandLine,
    void *processAttributes, void *threadAttributes, int inheritHandles, unsigned int flags,
    const unsigned short *environment, const unsigned short *currentDirectory, void *startupInfo, PROCESS_INFORMATION *info)
{
    char *program = narrow(application), *line = narrow(commandLine), *dir = narrow(currentDirectory);
    char *args[256], *argv[260], *envp[1024], mono[4096];
    int argc = 0, i, envc = 0;
    if (!program || !token) return 0;
    for (char *c = program; *c; c++) if (*c == '\\') *c = '/';
    if (dir) for (char *c = dir; *c; c++) if (*c == '\\') *c = '/';

    char header[2] = {0};
    int fd = open(program, O_RDONLY);
    if (fd < 0) return 0;
    read(fd, header, 2);
    close(fd);
    if (header[0] == 'M' && header[1] == 'Z') {
        if (!mono_named_after(program, mono, sizeof mono)) return 0;
        argv[argc++] = mono;
    }
    argv[argc++] = program;
    int n = split_args(line ? line : "", args, 256);
    for (i = 1; i < n; i++) argv[argc++] = args[i];   /* args[0] is the program itself */
    argv[argc] = NULL;

    if (environment) {
        for (const unsigned short *e = environment; *e && envc < 1023; ) {
            envp[envc++] = narrow(e);
            while (*e) e++;
            e++;
        }
    }
    envp[envc] = NULL;

    /* Started through an intermediate process, so the program is not left as this process's zombie. */
    int pipefd[2];
    if (pipe(pipefd) != 0) return 0;
    pid_t child = fork();
    if (child == 0) {
        pid_t grandchild = fork();
        if (grandchild == 0) {
            close(pipefd[0]);
            close(pipefd[1]);
            if (dir) chdir(dir);
            setsid();
            execve(argv[0], argv, environment ? envp : environ);
            _exit(127);
        }
        write(pipefd[1], &grandchild, sizeof grandchild);
        _exit(0);
    }
    pid_t pid = 0;
    close(pipefd[1]);
    read(pipefd[0], &pid, sizeof pid);
    close(pipefd[0]);
    waitpid(child, NULL, 0);
    if (pid <= 0) return 0;
    info->hProcess = info->hThread = (void *)(long)pid;
    info->dwProcessId = info->dwThreadId = (unsigned int)pid;
    return 1;
}
