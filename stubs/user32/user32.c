/*
 * Stand-in for Windows' window manager (user32.dll), with the calls that WindowsMessages and ControlNSIS make
 * (EnumWindows, EnumChildWindows, GetWindowText, GetClassName, SendMessage, SendNotifyMessage) and those an
 * installer stand-in needs to show its window (CreateWindowEx, SetWindowText, DestroyWindow, PeekMessage).
 * The windows of all processes on the host are files in $LLEAP_HOST/windows (default /tmp/lleap-host): a
 * window "<handle>" holds its owner's process id, parent, control id, progress range and position, class and
 * text; "<handle>.queue" holds the messages posted to it. A window whose owner has exited is gone.
 * Messages: PBM_SETRANGE32, PBM_SETPOS, PBM_GETRANGE, PBM_GETPOS on progress bars, and BM_CLICK, which posts
 * WM_COMMAND (BN_CLICKED, control id; lParam the button) to the button's parent as Windows does.
 * Built as libuser32.so beside the exe (the csproj does it, with the names Mono probes for "User32.Dll" and
 * "user32.Dll"); stubs/host/host.sh puts that folder on LD_LIBRARY_PATH for the programs the service starts.
 */
#include <dirent.h>
#include <errno.h>
#include <signal.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/file.h>
#include <sys/stat.h>
#include <unistd.h>

#define WM_COMMAND 0x0111
#define PBM_SETPOS 0x0402
#define PBM_SETRANGE32 0x0406
#define PBM_GETRANGE 0x0407
#define PBM_GETPOS 0x0408
#define BM_CLICK 0x00F5
#define MAX_WINDOWS 1024

typedef int (*EnumWindowsProc)(int hwnd, int lParam);

typedef struct
{
    int hwnd, message, wParam, lParam, time, x, y;
} MSG;

typedef struct
{
    int pid, parent, id, min, max, pos;
    char cls[256];
    char text[1024];
} Window;

static const char *folder(void)
{
    static char path[4096];
    if (!path[0])
    {
        const char *host = getenv("LLEAP_HOST");
        snprintf(path, sizeof path, "%s/windows", host && host[0] ? host : "/tmp/lleap-host");
        mkdir(path, 0777);
    }
    return path;
}

static void file_of(int hwnd, const char *suffix, char *path, size_t size)
{
    snprintf(path, size, "%s/%d%s", folder(), hwnd, suffix);
}

static void line(FILE *f, char *buffer, size_t size)
{
    buffer[0] = 0;
    if (fgets(buffer, (int)size, f))
        buffer[strcspn(buffer, "\n")] = 0;
}

static void forget(int hwnd)
{
    char path[4200];
    file_of(hwnd, "", path, sizeof path);
    unlink(path);
    file_of(hwnd, ".queue", path, sizeof path);
    unlink(path);
}

/* Reads a window; 0 when there is none or its owner has exited (then its files go). */
static int load(int hwnd, Window *w)
{
    char path[4200];
    file_of(hwnd, "", path, sizeof path);
    FILE *f = fopen(path, "r");
    if (!f)
        return 0;
    int ok = fscanf(f, "%d %d %d %d %d %d\n", &w->pid, &w->parent, &w->id, &w->min, &w->max, &w->pos) == 6;
    if (ok)
    {
        line(f, w->cls, sizeof w->cls);
        line(f, w->text, sizeof w->text);
    }
    fclose(f);
    if (ok && kill(w->pid, 0) != 0 && errno == ESRCH)
    {
        forget(hwnd);
        ok = 0;
    }
    return ok;
}

static void save(int hwnd, const Window *w)
{
    char path[4200], temp[4300];
    file_of(hwnd, "", path, sizeof path);
    snprintf(temp, sizeof temp, "%s.%d.tmp", path, (int)getpid());
    FILE *f = fopen(temp, "w");
    if (!f)
        return;
    fprintf(f, "%d %d %d %d %d %d\n%s\n%s\n", w->pid, w->parent, w->id, w->min, w->max, w->pos, w->cls, w->text);
    fclose(f);
    rename(temp, path);
}

/* The handles of the live windows whose parent is the given one (0: the top-level windows). */
static int children(int parent, int *handles)
{
    int count = 0;
    DIR *d = opendir(folder());
    if (!d)
        return 0;
    struct dirent *e;
    while ((e = readdir(d)) && count < MAX_WINDOWS)
    {
        char *end;
        long hwnd = strtol(e->d_name, &end, 10);
        Window w;
        if (end != e->d_name && *end == 0 && load((int)hwnd, &w) && w.parent == parent)
            handles[count++] = (int)hwnd;
    }
    closedir(d);
    return count;
}

int EnumWindows(EnumWindowsProc callback, int lParam)
{
    int handles[MAX_WINDOWS];
    int count = children(0, handles);
    for (int i = 0; i < count; i++)
        if (!callback(handles[i], lParam))
            break;
    return 1;
}

static int enum_descendants(int parent, EnumWindowsProc callback, int lParam)
{
    int handles[MAX_WINDOWS];
    int count = children(parent, handles);
    for (int i = 0; i < count; i++)
        if (!callback(handles[i], lParam) || !enum_descendants(handles[i], callback, lParam))
            return 0;
    return 1;
}

int EnumChildWindows(int parent, EnumWindowsProc callback, int lParam)
{
    enum_descendants(parent, callback, lParam);
    return 1;
}

static int copy_out(const char *value, char *buffer, int size)
{
    if (!buffer || size <= 0)
        return 0;
    snprintf(buffer, (size_t)size, "%s", value);
    return (int)strlen(buffer);
}

int GetWindowText(int hwnd, char *buffer, int size)
{
    Window w;
    return copy_out(load(hwnd, &w) ? w.text : "", buffer, size);
}

int GetClassName(int hwnd, char *buffer, int size)
{
    Window w;
    return copy_out(load(hwnd, &w) ? w.cls : "", buffer, size);
}

int SetWindowText(int hwnd, const char *text)
{
    Window w;
    if (!load(hwnd, &w))
        return 0;
    snprintf(w.text, sizeof w.text, "%s", text ? text : "");
    save(hwnd, &w);
    return 1;
}

int CreateWindowEx(int exStyle, const char *cls, const char *text, int style, int x, int y, int width, int height,
                   int parent, int menu, int instance, int param)
{
    static int created = 0;
    Window w = {(int)getpid(), parent, menu, 0, 100, 0, "", ""};
    snprintf(w.cls, sizeof w.cls, "%s", cls ? cls : "");
    snprintf(w.text, sizeof w.text, "%s", text ? text : "");
    int hwnd = (int)getpid() * 100 + (++created % 100);
    save(hwnd, &w);
    return hwnd;
}

int DestroyWindow(int hwnd)
{
    int handles[MAX_WINDOWS];
    int count = children(hwnd, handles);
    for (int i = 0; i < count; i++)
        DestroyWindow(handles[i]);
    forget(hwnd);
    return 1;
}

static void post(int hwnd, int message, int wParam, int lParam)
{
    char path[4200];
    file_of(hwnd, ".queue", path, sizeof path);
    FILE *f = fopen(path, "a");
    if (!f)
        return;
    flock(fileno(f), LOCK_EX);
    fprintf(f, "%d %d %d\n", message, wParam, lParam);
    fclose(f);
}

int SendMessage(int hwnd, int message, int wParam, int lParam)
{
    Window w;
    if (!load(hwnd, &w))
        return 0;
    int result = 0;
    switch (message)
    {
    case PBM_SETRANGE32:
        w.min = wParam;
        w.max = lParam;
        save(hwnd, &w);
        break;
    case PBM_SETPOS:
        result = w.pos;
        w.pos = wParam;
        save(hwnd, &w);
        break;
    case PBM_GETRANGE:
        result = wParam ? w.min : w.max;
        break;
    case PBM_GETPOS:
        result = w.pos;
        break;
    case BM_CLICK:
        if (w.parent)
            post(w.parent, WM_COMMAND, w.id & 0xFFFF, hwnd);
        break;
    }
    return result;
}

int SendNotifyMessage(int hwnd, int message, int wParam, int lParam)
{
    SendMessage(hwnd, message, wParam, lParam);
    return 1;
}

/* Takes (or, with remove 0, reads) the oldest message posted to one of this process's windows (or to hwnd). */
int PeekMessage(MSG *msg, int hwnd, int filterMin, int filterMax, int remove)
{
    int handles[MAX_WINDOWS], mine[MAX_WINDOWS], count = 0;
    if (hwnd)
        mine[count++] = hwnd;
    else
    {
        int top = children(0, handles);
        for (int i = 0; i < top; i++)
        {
            Window w;
            if (load(handles[i], &w) && w.pid == (int)getpid())
                mine[count++] = handles[i];
        }
    }
    for (int i = 0; i < count; i++)
    {
        char path[4200];
        file_of(mine[i], ".queue", path, sizeof path);
        FILE *f = fopen(path, "r+");
        if (!f)
            continue;
        flock(fileno(f), LOCK_EX);
        char first[256], rest[65536];
        line(f, first, sizeof first);
        int found = sscanf(first, "%d %d %d", &msg->message, &msg->wParam, &msg->lParam) == 3;
        if (found && remove)
        {
            size_t n = fread(rest, 1, sizeof rest, f);
            rewind(f);
            fwrite(rest, 1, n, f);
            fflush(f);
            ftruncate(fileno(f), (off_t)n);
        }
        fclose(f);
        if (found)
        {
            msg->hwnd = mine[i];
            msg->time = 0;
            msg->x = msg->y = 0;
            return 1;
        }
    }
    return 0;
}
