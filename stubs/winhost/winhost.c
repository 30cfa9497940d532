/*
 * Stand-in for the Windows host (kernel32/wtsapi32) on Linux runs, mapped in by Mono's dllmap
 * (mono.config, made by build.sh). Not used on Windows.
 * State comes from the folder named by WINHOST_STATE:
 *   console_user   - the user on the console; no file = no console session (0xFFFFFFFF).
 *   foreground_pid - the process whose window is in front; no file = no foreground window.
 *   idle_seconds   - seconds since the last keyboard or mouse input (default 0).
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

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
