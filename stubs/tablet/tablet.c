/*
 * Stand-in replacing the pen-tablet driver's library (PeldaliaDriver.dll: hnx_read_config,
 * hnx_save_config, hnx_free_PHNConfig) and the user32/shell32 calls of FormCommonSettings
 * (TelmeLor/src) under Mono on Linux.
 * - The profile file: one <ctx .../> line for each of the 8 slots (slot 0 all programs, 1-7 one
 *   program each), holding the program name and path and the numbers of the keys. Windows paths
 *   (backslashes) are read as Linux ones.
 * - Windows: the X server's windows, found by title, mapped, raised and focused; a message goes to
 *   the window as a ClientMessage event.
 * - Icons: Mono's System.Drawing takes an HICON for a GDI+ bitmap, so a program's icon is a blank
 *   16x16 (small) or 32x32 (large) bitmap from libgdiplus, given for any file that exists.
 * TelmeLor.dll.config (TelmeLor) sends the DllImport names here with <dllmap>.
 */
#include <X11/Xlib.h>
#include <dlfcn.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

#define NAME_LEN 260
#define HBTN_MAX 16
#define SBTN_MAX 16
#define PBTN_MAX 4
#define MEK_MAX 16
#define CTX_MAX 8

/* The layouts of HNStruct's marshalled types (CharSet.Unicode). Mono writes and reads a char[]
   field one byte a character (the low byte), whatever the CharSet, in the first half of the
   field's 2 * 260 bytes; so does this stand-in. */
typedef struct { uint16_t sDevType[64]; int hbtnNum, sbtnNum, pbtnNum; } HNTabletInfo;
typedef struct {
    unsigned char pid[2 * NAME_LEN], path[2 * NAME_LEN];
    int hbtns[HBTN_MAX], sbtns[SBTN_MAX], pbtns[PBTN_MAX];
    int mmeksNum;
    int ctxMek[MEK_MAX];
} HNCtxEkeys;
typedef struct { HNCtxEkeys ctxEkeys[CTX_MAX]; } HNConfigXML;

static const char *native(const char *file, char *buf)
{
    snprintf(buf, 4096, "%s", file);
    for (char *p = buf; *p; p++)
        if (*p == '\\') *p = '/';
    return buf;
}

static int count(int n, int max) { return n < 0 ? 0 : n > max ? max : n; }

/* Text is written as XML attribute text; anything but plain ASCII as a character reference. */
static void put_text(FILE *f, const char *name, const unsigned char *s)
{
    fprintf(f, " %s=\"", name);
    for (int i = 0; i < NAME_LEN && s[i]; i++)
        if (s[i] >= 32 && s[i] < 127 && s[i] != '&' && s[i] != '<' && s[i] != '"') fputc(s[i], f);
        else fprintf(f, "&#%u;", s[i]);
    fputc('"', f);
}

static void put_list(FILE *f, const char *name, const int *v, int n)
{
    fprintf(f, " %s=\"", name);
    for (int i = 0; i < n; i++) fprintf(f, i ? " %d" : "%d", v[i]);
    fputc('"', f);
}

static const char *attribute(const char *line, const char *name)
{
    char key[32];
    snprintf(key, sizeof key, " %s=\"", name);
    const char *p = strstr(line, key);
    return p ? p + strlen(key) : NULL;
}

static void get_text(const char *line, const char *name, unsigned char *s)
{
    const char *p = attribute(line, name);
    for (int i = 0; p && *p && *p != '"' && i < NAME_LEN - 1; i++)
        if (*p == '&') { s[i] = (unsigned char)strtoul(p + 2, (char **)&p, 10); p++; }
        else s[i] = (unsigned char)*p++;
}

static int get_list(const char *line, const char *name, int *v, int max)
{
    const char *p = attribute(line, name);
    int n = 0;
    while (p && *p != '"' && n < max) {
        char *end;
        long value = strtol(p, &end, 10);
        if (end == p) break;
        v[n++] = (int)value;
        p = end;
    }
    return n;
}

/* Reads the profile file; a missing or empty file gives empty slots. The stand-in keeps one
   profile file whatever the tablet (info). */
HNConfigXML *hnx_read_config(HNTabletInfo *info, const char *file)
{
    char buf[4096], line[16384];
    HNConfigXML *config = calloc(1, sizeof *config);
    FILE *f = fopen(native(file, buf), "r");
    for (int i = 0; f && i < CTX_MAX && fgets(line, sizeof line, f);) {
        if (!strstr(line, "<ctx")) continue;
        HNCtxEkeys *c = &config->ctxEkeys[i++];
        get_text(line, "pid", c->pid);
        get_text(line, "path", c->path);
        get_list(line, "hbtns", c->hbtns, HBTN_MAX);
        get_list(line, "sbtns", c->sbtns, SBTN_MAX);
        get_list(line, "pbtns", c->pbtns, PBTN_MAX);
        c->mmeksNum = get_list(line, "meks", c->ctxMek, MEK_MAX);
    }
    if (f) fclose(f);
    return config;
}

void hnx_free_PHNConfig(HNConfigXML *config) { free(config); }

/* Writes every slot to file, with as many keys as the tablet has. The stand-in keeps nothing else
   of a profile, so the file the rest would come from (from) is not read. */
int hnx_save_config(const HNConfigXML *config, const HNTabletInfo *info, const char *file, const char *from)
{
    char buf[4096];
    FILE *f = fopen(native(file, buf), "w");
    if (!f) return 0;
    fputs("<config>\n", f);
    for (int i = 0; i < CTX_MAX; i++) {
        const HNCtxEkeys *c = &config->ctxEkeys[i];
        fputs("  <ctx", f);
        put_text(f, "pid", c->pid);
        put_text(f, "path", c->path);
        put_list(f, "hbtns", c->hbtns, count(info->hbtnNum, HBTN_MAX));
        put_list(f, "sbtns", c->sbtns, count(info->sbtnNum, SBTN_MAX));
        put_list(f, "pbtns", c->pbtns, count(info->pbtnNum, PBTN_MAX));
        put_list(f, "meks", c->ctxMek, count(c->mmeksNum, MEK_MAX));
        fputs("/>\n", f);
    }
    fputs("</config>\n", f);
    return fclose(f) == 0;
}

/* user32: X errors (a window gone or not viewable) fail the call instead of ending the process. */
static Display *display;
static int failed;
static XErrorHandler saved;

static int ignore(Display *d, XErrorEvent *e) { failed = 1; return 0; }

static Display *begin(void)
{
    if (!display) display = XOpenDisplay(NULL);
    failed = 0;
    if (display) saved = XSetErrorHandler(ignore);
    return display;
}

static int end(void)
{
    XSync(display, False);
    XSetErrorHandler(saved);
    return !failed;
}

static Window search(Display *d, Window w, const char *title)
{
    char *name = NULL;
    Window found = 0, root, parent, *kids = NULL;
    unsigned int n = 0;
    if (XFetchName(d, w, &name) && name) {
        if (strcmp(name, title) == 0) found = w;
        XFree(name);
    }
    if (!found && XQueryTree(d, w, &root, &parent, &kids, &n))
        for (unsigned int i = 0; i < n && !found; i++) found = search(d, kids[i], title);
    if (kids) XFree(kids);
    return found;
}

void *FindWindow(const char *className, const char *title)
{
    Display *d = begin();
    if (!d) return NULL;
    Window w = search(d, DefaultRootWindow(d), title);
    end();
    return (void *)w;
}

/* Returns whether the window was visible before; 0 (SW_HIDE) unmaps, any other command shows it
   on top. */
int ShowWindow(void *hwnd, int command)
{
    XWindowAttributes a;
    Display *d = begin();
    if (!d) return 0;
    int visible = XGetWindowAttributes(d, (Window)hwnd, &a) && a.map_state == IsViewable;
    if (command == 0) XUnmapWindow(d, (Window)hwnd);
    else XMapRaised(d, (Window)hwnd);
    end();
    return visible;
}

int SetForegroundWindow(void *hwnd)
{
    Display *d = begin();
    if (!d) return 0;
    XRaiseWindow(d, (Window)hwnd);
    XSetInputFocus(d, (Window)hwnd, RevertToParent, CurrentTime);
    return end();
}

long SendMessage(void *hwnd, unsigned int message, int wParam, long lParam)
{
    XEvent e;
    Display *d = begin();
    if (!d) return 0;
    memset(&e, 0, sizeof e);
    e.xclient.type = ClientMessage;
    e.xclient.window = (Window)hwnd;
    e.xclient.message_type = XInternAtom(d, "WM_MESSAGE", False);
    e.xclient.format = 32;
    e.xclient.data.l[0] = message;
    e.xclient.data.l[1] = wParam;
    e.xclient.data.l[2] = lParam;
    XSendEvent(d, (Window)hwnd, False, NoEventMask, &e);
    end();
    return 0;
}

/* shell32 */
typedef int (*create_bitmap)(int, int, int, int, void *, void **);

unsigned int ExtractIconEx(const char *file, int index, void **large, void **small, unsigned int icons)
{
    char buf[4096];
    static create_bitmap create;
    if (access(native(file, buf), F_OK) != 0) return 0;
    if (!create) create = (create_bitmap)dlsym(dlopen("libgdiplus.so.0", RTLD_NOW), "GdipCreateBitmapFromScan0");
    for (unsigned int i = 0; i < icons; i++) {
        /* 0x26200A is PixelFormat32bppARGB; a bitmap with no pixels given starts transparent. */
        if (large) create(32, 32, 0, 0x26200A, NULL, &large[i]);
        if (small) create(16, 16, 0, 0x26200A, NULL, &small[i]);
    }
    return icons;
}
