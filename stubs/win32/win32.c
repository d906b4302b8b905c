/*
 * Stand-in for the Windows DLLs user32, kernel32, netapi32 and advapi32 on a machine that has
 * none: only the entry points that the program's DllImports name. It is built four times, as
 * libuser32.so, libkernel32.so, libnetapi32.so and libadvapi32.so, beside the exe. The machine
 * state lives in the folder $WINHOST_DIR (or "winhost" in the current directory): "domain" holds
 * the DNS name of the joined domain (empty: workgroup), "directory/<domain>" marks a reachable
 * domain, and every host action is appended to "events.log".
 */
#include <ctype.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>
#include <sys/stat.h>

#define TRAY_HWND ((void *)0x1a0)
#define SW_HIDE 0
#define ERROR_NO_SUCH_DOMAIN 1355
#define NERR_SetupNotJoined 2692
#define NETSETUP_ACCT_DELETE 4

static int tray_visible = 1;

static void state_path(char *buf, size_t size, const char *name)
{
    const char *dir = getenv("WINHOST_DIR");
    snprintf(buf, size, "%s/%s", dir && *dir ? dir : "winhost", name);
}

static void log_event(const char *fmt, const char *arg)
{
    char path[4096];
    state_path(path, sizeof path, "events.log");
    FILE *f = fopen(path, "a");
    if (!f)
        return;
    fprintf(f, fmt, arg);
    fputc('\n', f);
    fclose(f);
}

/* The joined domain's DNS name, "" in a workgroup. */
static void read_domain(char *buf, size_t size)
{
    char path[4096];
    buf[0] = 0;
    state_path(path, sizeof path, "domain");
    FILE *f = fopen(path, "r");
    if (!f)
        return;
    if (!fgets(buf, (int)size, f))
        buf[0] = 0;
    fclose(f);
    buf[strcspn(buf, "\r\n \t")] = 0;
}

static int write_domain(const char *domain)
{
    char path[4096];
    state_path(path, sizeof path, "domain");
    FILE *f = fopen(path, "w");
    if (!f)
        return 0;
    fputs(domain, f);
    fclose(f);
    return 1;
}

static uint16_t *utf16_dup(const char *s)
{
    size_t n = strlen(s);
    uint16_t *w = calloc(n + 1, sizeof(uint16_t));
    for (size_t i = 0; i < n; i++)
        w[i] = (unsigned char)s[i];
    return w;
}

static int utf16_equals(const uint16_t *w, const char *s)
{
    if (!w)
        return 0;
    while (*s && *w == (unsigned char)*s)
        w++, s++;
    return *w == 0 && *s == 0;
}

/* kernel32 */
void *GetConsoleWindow(void) { return NULL; }

unsigned int SetThreadExecutionState(unsigned int flags)
{
    char hex[16];
    snprintf(hex, sizeof hex, "0x%08x", flags);
    log_event("keep-awake %s", hex);
    return 0x80000000u;
}

/* user32 */
void *FindWindowW(const uint16_t *class_name, const uint16_t *window_name)
{
    (void)window_name;
    return utf16_equals(class_name, "Shell_TrayWnd") ? TRAY_HWND : NULL;
}

int ShowWindow(void *hwnd, int cmd)
{
    if (hwnd != TRAY_HWND)
        return 0;
    int was_visible = tray_visible;
    tray_visible = cmd != SW_HIDE;
    log_event("%s", tray_visible ? "taskbar shown" : "taskbar hidden");
    return was_visible;
}

int SetWindowPos(void *hwnd, void *after, int x, int y, int cx, int cy, unsigned int flags)
{
    (void)after; (void)x; (void)y; (void)cx; (void)cy; (void)flags;
    return hwnd != NULL;
}

void *GetSystemMenu(void *hwnd, int revert) { (void)revert; return hwnd; }

int DeleteMenu(void *menu, int position, int flags) { (void)position; (void)flags; return menu != NULL; }

int ExitWindowsEx(int flags, int reason)
{
    char text[32];
    (void)reason;
    snprintf(text, sizeof text, "0x%x", flags);
    log_event("reboot requested %s", text);
    return 1;
}

/* netapi32 */
typedef struct {
    int platform_id;
    uint16_t *computername;
    uint16_t *langroup;
    int ver_major;
    int ver_minor;
} WKSTA_INFO_100;

int NetWkstaGetInfo(const uint16_t *server, int level, void **bufptr)
{
    char domain[256], host[256];
    (void)server;
    if (level != 100)
        return 124; /* ERROR_INVALID_LEVEL */
    read_domain(domain, sizeof domain);
    domain[strcspn(domain, ".")] = 0;
    if (!domain[0])
        strcpy(domain, "WORKGROUP");
    for (char *c = domain; *c; c++)
        *c = (char)toupper((unsigned char)*c);
    if (gethostname(host, sizeof host) != 0)
        strcpy(host, "localhost");
    WKSTA_INFO_100 *info = calloc(1, sizeof *info);
    info->platform_id = 500;
    info->computername = utf16_dup(host);
    info->langroup = utf16_dup(domain);
    info->ver_major = 10;
    *bufptr = info;
    return 0;
}

int NetApiBufferFree(void *buffer)
{
    WKSTA_INFO_100 *info = buffer;
    if (info) {
        free(info->computername);
        free(info->langroup);
        free(info);
    }
    return 0;
}

/* Deleting the computer account needs the domain's controller; a local unjoin does not. */
int NetUnjoinDomain(const char *server, const char *account, const char *password, int options)
{
    char domain[256], path[4096], name[300];
    struct stat st;
    (void)server; (void)account; (void)password;
    read_domain(domain, sizeof domain);
    if (!domain[0])
        return NERR_SetupNotJoined;
    if (options & NETSETUP_ACCT_DELETE) {
        snprintf(name, sizeof name, "directory/%s", domain);
        state_path(path, sizeof path, name);
        if (stat(path, &st) != 0)
            return ERROR_NO_SUCH_DOMAIN;
    }
    if (!write_domain(""))
        return 5; /* ERROR_ACCESS_DENIED */
    log_event(options & NETSETUP_ACCT_DELETE ? "unjoin %s (computer account deleted)" : "unjoin %s (local only)", domain);
    return 0;
}

/* advapi32: the process runs as root here, so the shutdown privilege is always granted. */
int OpenProcessToken(void *process, int access, void **token)
{
    (void)access;
    *token = process;
    return 1;
}

int LookupPrivilegeValueW(const uint16_t *system, const uint16_t *name, int64_t *luid)
{
    (void)system;
    *luid = 19; /* SE_SHUTDOWN_PRIVILEGE */
    return utf16_equals(name, "SeShutdownPrivilege");
}

int AdjustTokenPrivileges(void *token, int disable_all, void *new_state, int length, void *previous, void *return_length)
{
    (void)disable_all; (void)new_state; (void)length; (void)previous; (void)return_length;
    return token != NULL;
}
