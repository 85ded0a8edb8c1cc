/* Stand-in for Windows' user32.dll on Linux (not the real library).
 * Mono loads it as libuser32.dll.so for [DllImport("user32.dll")].
 * Only the functions FenmeLia calls: input is injected through XTest on $DISPLAY,
 * GetCursorInfo reads the shown cursor's name through XFixes (names come from the X cursor
 * theme), the rest are plain stand-ins.
 * Build: gcc -shared -fPIC -O2 -o libuser32.dll.so stubs/user32.c -lX11 -lXtst -lXfixes */
#include <stdint.h>
#include <string.h>
#include <pthread.h>
#include <X11/Xlib.h>
#include <X11/keysym.h>
#include <X11/extensions/XTest.h>
#include <X11/extensions/Xfixes.h>

#define MOUSEEVENTF_MOVE       0x0001
#define MOUSEEVENTF_LEFTDOWN   0x0002
#define MOUSEEVENTF_LEFTUP     0x0004
#define MOUSEEVENTF_RIGHTDOWN  0x0008
#define MOUSEEVENTF_RIGHTUP    0x0010
#define MOUSEEVENTF_MIDDLEDOWN 0x0020
#define MOUSEEVENTF_MIDDLEUP   0x0040
#define MOUSEEVENTF_WHEEL      0x0800
#define KEYEVENTF_KEYUP        0x0002
#define IDC_ARROW              32512
#define IDC_IBEAM              32513
#define IDC_WAIT               32514
#define IDC_CROSS              32515
#define IDC_SIZEWE             32644
#define IDC_SIZENS             32645
#define IDC_HAND               32649

typedef struct {
    int32_t cbSize;
    int32_t flags;
    void *hCursor;
    int32_t x;
    int32_t y;
} CURSORINFO;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static Display *dpy;
static int threads_init;

/* Opens the display on first use; returns with the lock held, or NULL (lock released). */
static Display *acquire_display(void)
{
    pthread_mutex_lock(&lock);
    if (!threads_init) {
        XInitThreads();
        threads_init = 1;
    }
    if (!dpy)
        dpy = XOpenDisplay(NULL);
    if (!dpy) {
        pthread_mutex_unlock(&lock);
        return NULL;
    }
    return dpy;
}

static void release_display(void)
{
    XSync(dpy, False);
    pthread_mutex_unlock(&lock);
}

static void click(Display *d, unsigned int button)
{
    XTestFakeButtonEvent(d, button, True, CurrentTime);
    XTestFakeButtonEvent(d, button, False, CurrentTime);
}

static KeySym vk_to_keysym(uint8_t vk)
{
    if (vk >= 0x41 && vk <= 0x5A) return XK_a + (vk - 0x41);
    if (vk >= 0x30 && vk <= 0x39) return XK_0 + (vk - 0x30);
    if (vk >= 0x70 && vk <= 0x87) return XK_F1 + (vk - 0x70);
    if (vk >= 0x60 && vk <= 0x69) return XK_KP_0 + (vk - 0x60);
    switch (vk) {
    case 0x08: return XK_BackSpace;
    case 0x09: return XK_Tab;
    case 0x0D: return XK_Return;
    case 0x10: case 0xA0: return XK_Shift_L;
    case 0xA1: return XK_Shift_R;
    case 0x11: case 0xA2: return XK_Control_L;
    case 0xA3: return XK_Control_R;
    case 0x12: case 0xA4: return XK_Alt_L;
    case 0xA5: return XK_Alt_R;
    case 0x13: return XK_Pause;
    case 0x14: return XK_Caps_Lock;
    case 0x1B: return XK_Escape;
    case 0x20: return XK_space;
    case 0x21: return XK_Page_Up;
    case 0x22: return XK_Page_Down;
    case 0x23: return XK_End;
    case 0x24: return XK_Home;
    case 0x25: return XK_Left;
    case 0x26: return XK_Up;
    case 0x27: return XK_Right;
    case 0x28: return XK_Down;
    case 0x2D: return XK_Insert;
    case 0x2E: return XK_Delete;
    case 0x5B: return XK_Super_L;
    case 0x5C: return XK_Super_R;
    case 0x5D: return XK_Menu;
    case 0x6A: return XK_KP_Multiply;
    case 0x6B: return XK_KP_Add;
    case 0x6C: return XK_KP_Separator;
    case 0x6D: return XK_KP_Subtract;
    case 0x6E: return XK_KP_Decimal;
    case 0x6F: return XK_KP_Divide;
    case 0x90: return XK_Num_Lock;
    case 0x91: return XK_Scroll_Lock;
    case 0xBA: return XK_semicolon;
    case 0xBB: return XK_equal;
    case 0xBC: return XK_comma;
    case 0xBD: return XK_minus;
    case 0xBE: return XK_period;
    case 0xBF: return XK_slash;
    case 0xC0: return XK_grave;
    case 0xDB: return XK_bracketleft;
    case 0xDC: return XK_backslash;
    case 0xDD: return XK_bracketright;
    case 0xDE: return XK_apostrophe;
    }
    return NoSymbol;
}

int32_t DestroyIcon(void *handle)
{
    (void)handle;
    return 1;
}

int32_t SetCursorPos(int32_t x, int32_t y)
{
    Display *d = acquire_display();
    if (!d)
        return 0;
    XTestFakeMotionEvent(d, 0, x, y, CurrentTime);
    release_display();
    return 1;
}

void mouse_event(uint32_t dwFlags, int32_t dx, int32_t dy, int32_t dwData, uintptr_t dwExtraInfo)
{
    (void)dwExtraInfo;
    Display *d = acquire_display();
    if (!d)
        return;
    if ((dwFlags & MOUSEEVENTF_MOVE) && (dx != 0 || dy != 0))
        XTestFakeRelativeMotionEvent(d, dx, dy, CurrentTime);
    if (dwFlags & MOUSEEVENTF_LEFTDOWN)   XTestFakeButtonEvent(d, 1, True, CurrentTime);
    if (dwFlags & MOUSEEVENTF_LEFTUP)     XTestFakeButtonEvent(d, 1, False, CurrentTime);
    if (dwFlags & MOUSEEVENTF_RIGHTDOWN)  XTestFakeButtonEvent(d, 3, True, CurrentTime);
    if (dwFlags & MOUSEEVENTF_RIGHTUP)    XTestFakeButtonEvent(d, 3, False, CurrentTime);
    if (dwFlags & MOUSEEVENTF_MIDDLEDOWN) XTestFakeButtonEvent(d, 2, True, CurrentTime);
    if (dwFlags & MOUSEEVENTF_MIDDLEUP)   XTestFakeButtonEvent(d, 2, False, CurrentTime);
    if ((dwFlags & MOUSEEVENTF_WHEEL) && dwData != 0) {
        /* One X button click (4 = up, 5 = down) per 120-unit notch, at least one. */
        unsigned int button = dwData > 0 ? 4 : 5;
        int32_t notches = (dwData > 0 ? dwData : -dwData) / 120;
        if (notches < 1)
            notches = 1;
        for (int32_t i = 0; i < notches; i++)
            click(d, button);
    }
    release_display();
}

void keybd_event(uint8_t bVk, uint8_t bScan, uint32_t dwFlags, uintptr_t dwExtraInfo)
{
    (void)bScan;
    (void)dwExtraInfo;
    KeySym sym = vk_to_keysym(bVk);
    if (sym == NoSymbol)
        return;
    Display *d = acquire_display();
    if (!d)
        return;
    KeyCode code = XKeysymToKeycode(d, sym);
    if (code != 0)
        XTestFakeKeyEvent(d, code, !(dwFlags & KEYEVENTF_KEYUP), CurrentTime);
    release_display();
}

int32_t BlockInput(int32_t fBlockIt)
{
    (void)fBlockIt;
    return 1;
}

int32_t SetWindowDisplayAffinity(void *hWnd, uint32_t dwAffinity)
{
    (void)hWnd;
    (void)dwAffinity;
    return 1;
}

int32_t LockWorkStation(void)
{
    return 1;
}

/* Each cursor id gets its own distinct handle. */
void *LoadCursor(void *hInstance, int32_t lpCursorName)
{
    (void)hInstance;
    return (void *)(uintptr_t)lpCursorName;
}

/* The IDC_ id of an X cursor name; the arrow for any other. */
static int32_t cursor_id(const char *name)
{
    static const struct { const char *name; int32_t id; } ids[] = {
        { "xterm", IDC_IBEAM }, { "hand1", IDC_HAND }, { "hand2", IDC_HAND }, { "watch", IDC_WAIT },
        { "crosshair", IDC_CROSS }, { "sb_h_double_arrow", IDC_SIZEWE }, { "sb_v_double_arrow", IDC_SIZENS },
    };
    for (size_t i = 0; name && i < sizeof ids / sizeof ids[0]; i++)
        if (strcmp(name, ids[i].name) == 0)
            return ids[i].id;
    return IDC_ARROW;
}

int32_t GetCursorInfo(CURSORINFO *pci)
{
    if (!pci)
        return 0;
    pci->flags = 1;
    pci->hCursor = LoadCursor(0, IDC_ARROW);
    pci->x = 0;
    pci->y = 0;
    Display *d = acquire_display();
    if (d) {
        Window root, child;
        int rx, ry, wx, wy;
        unsigned int mask;
        if (XQueryPointer(d, RootWindow(d, 0), &root, &child, &rx, &ry, &wx, &wy, &mask)) {
            pci->x = rx;
            pci->y = ry;
        }
        int event_base, error_base;
        XFixesCursorImage *image = XFixesQueryExtension(d, &event_base, &error_base) ? XFixesGetCursorImage(d) : NULL;
        if (image) {
            pci->hCursor = LoadCursor(0, cursor_id(image->name));
            XFree(image);
        }
        pthread_mutex_unlock(&lock);
    }
    return 1;
}
