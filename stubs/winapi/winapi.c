/*
 * Stand-in for the Windows API that the app calls through DllImport (shell32, user32, kernel32),
 * so that it runs under Mono on Linux. Built three times, as libshell32.so, libuser32.so and
 * libkernel32.so, which Mono finds next to the assembly.
 *
 * - SHGetKnownFolderPath answers FOLDERID_Downloads with the user's download folder: XDG_DOWNLOAD_DIR
 *   from user-dirs.dirs, else $HOME/Downloads, as a malloc'd UTF-16 string (Marshal.FreeCoTaskMem
 *   frees it with free). Any other folder id fails.
 * - GetClipboardSequenceNumber counts the X11 CLIPBOARD owner changes that XFixes reports.
 * - The window calls are no-ops: Mono cannot route them to its own windows.
 */
#define _GNU_SOURCE
#include <X11/Xlib.h>
#include <X11/extensions/Xfixes.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/syscall.h>
#include <unistd.h>

typedef struct { uint32_t data1; uint16_t data2, data3; uint8_t data4[8]; } guid_t;

static const guid_t folder_downloads =
    { 0x374DE290, 0x123F, 0x4565, { 0x91, 0x64, 0x39, 0xC4, 0x92, 0x5E, 0x46, 0x7B } };

#define S_OK 0
#define E_FAIL ((int32_t)0x80004005)

/* "$HOME/x" or "/x" from a user-dirs.dirs line's quoted value; NULL when it has none. */
static char *xdg_download_dir(const char *home)
{
    char file[4096];
    const char *config = getenv("XDG_CONFIG_HOME");
    if (config && *config) snprintf(file, sizeof file, "%s/user-dirs.dirs", config);
    else snprintf(file, sizeof file, "%s/.config/user-dirs.dirs", home);
    FILE *dirs = fopen(file, "r");
    if (!dirs) return NULL;
    char line[4096], *found = NULL;
    while (!found && fgets(line, sizeof line, dirs)) {
        if (strncmp(line, "XDG_DOWNLOAD_DIR=\"", 18) != 0) continue;
        char *value = line + 18, *end = strchr(value, '"');
        if (!end) continue;
        *end = 0;
        if (strncmp(value, "$HOME", 5) == 0) {
            found = malloc(strlen(home) + strlen(value + 5) + 1);
            if (found) { strcpy(found, home); strcat(found, value + 5); }
        } else if (value[0] == '/') {
            found = strdup(value);
        }
    }
    fclose(dirs);
    return found;
}

/* UTF-8 to a malloc'd, NUL-terminated UTF-16 string. */
static uint16_t *utf16(const char *text)
{
    size_t length = strlen(text);
    uint16_t *out = malloc((length + 1) * sizeof *out), *at = out;
    const unsigned char *in = (const unsigned char *)text;
    if (!out) return NULL;
    while (*in) {
        uint32_t c = *in++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        c &= more == 3 ? 0x07 : more == 2 ? 0x0F : more == 1 ? 0x1F : 0x7F;
        while (more-- > 0 && (*in & 0xC0) == 0x80) c = (c << 6) | (*in++ & 0x3F);
        if (c >= 0x10000) {
            c -= 0x10000;
            *at++ = (uint16_t)(0xD800 + (c >> 10));
            *at++ = (uint16_t)(0xDC00 + (c & 0x3FF));
        } else {
            *at++ = (uint16_t)c;
        }
    }
    *at = 0;
    return out;
}

int32_t SHGetKnownFolderPath(const guid_t *id, uint32_t flags, void *token, uint16_t **path)
{
    (void)flags; (void)token;
    *path = NULL;
    const char *home = getenv("HOME");
    if (!id || memcmp(id, &folder_downloads, sizeof *id) != 0 || !home || !*home) return E_FAIL;
    char *folder = xdg_download_dir(home);
    if (!folder) {
        folder = malloc(strlen(home) + sizeof "/Downloads");
        if (!folder) return E_FAIL;
        strcpy(folder, home);
        strcat(folder, "/Downloads");
    }
    *path = utf16(folder);
    free(folder);
    return *path ? S_OK : E_FAIL;
}

void SHChangeNotify(int32_t event, uint32_t flags, void *item1, void *item2)
{
    (void)event; (void)flags; (void)item1; (void)item2;
}

/* Starts at 1: the app keeps 0 to mean "read the clipboard again on the next tick". */
static uint32_t clipboard_changes = 1;
static pthread_once_t watch_once = PTHREAD_ONCE_INIT;

static void *watch_clipboard(void *connection)
{
    Display *display = connection;
    int event_base, error_base;
    if (!XFixesQueryExtension(display, &event_base, &error_base)) return NULL;
    XFixesSelectSelectionInput(display, DefaultRootWindow(display), XInternAtom(display, "CLIPBOARD", False),
                               XFixesSetSelectionOwnerNotifyMask);
    for (;;) {
        XEvent event;
        XNextEvent(display, &event);
        if (event.type == event_base + XFixesSelectionNotify)
            __atomic_add_fetch(&clipboard_changes, 1, __ATOMIC_SEQ_CST);
    }
    return NULL;
}

static void start_watching(void)
{
    Display *display = XOpenDisplay(NULL);
    pthread_t thread;
    if (display && pthread_create(&thread, NULL, watch_clipboard, display) == 0) pthread_detach(thread);
}

uint32_t GetClipboardSequenceNumber(void)
{
    pthread_once(&watch_once, start_watching);
    return __atomic_load_n(&clipboard_changes, __ATOMIC_SEQ_CST);
}

intptr_t SendMessage(void *window, int32_t message, intptr_t wparam, intptr_t lparam)
{
    (void)window; (void)message; (void)wparam; (void)lparam;
    return 0;
}

int32_t ShowWindow(void *window, int32_t command) { (void)window; (void)command; return 0; }
int32_t SetForegroundWindow(void *window) { (void)window; return 0; }
void *GetForegroundWindow(void) { return NULL; }
uint32_t GetWindowThreadProcessId(void *window, void *process) { (void)window; (void)process; return 0; }
int32_t AttachThreadInput(uint32_t from, uint32_t to, int32_t attach) { (void)from; (void)to; (void)attach; return 0; }
int32_t BringWindowToTop(void *window) { (void)window; return 0; }
int32_t FlashWindowEx(void *info) { (void)info; return 0; }
uint32_t GetCurrentThreadId(void) { return (uint32_t)syscall(SYS_gettid); }
