/*
 * Stand-in for the user32 calls CybeRio makes (Native.cs), for Mono on Linux where user32.dll
 * does not exist. Mono loads it for "user32.dll" as libuser32.so beside CybeRio.exe.
 * SetWindowDisplayAffinity succeeds and does nothing; the input calls are applied to the X
 * display ($DISPLAY) through XTest, so a viewer's input moves the pointer and types there.
 * Build: gcc -shared -fPIC -o libuser32.so user32.c -lX11 -lXtst
 */
#include <X11/Xlib.h>
#include <X11/keysym.h>
#include <X11/extensions/XTest.h>
#include <pthread.h>

static Display *dpy;
static pthread_mutex_t mu = PTHREAD_MUTEX_INITIALIZER;

static Display *display(void)
{
    if (!dpy) { XInitThreads(); dpy = XOpenDisplay(NULL); }
    return dpy;
}

int SetWindowDisplayAffinity(void *hwnd, unsigned affinity) { (void)hwnd; (void)affinity; return 1; }

int SetCursorPos(int x, int y)
{
    pthread_mutex_lock(&mu);
    Display *d = display();
    if (d) { XTestFakeMotionEvent(d, -1, x, y, 0); XFlush(d); }
    pthread_mutex_unlock(&mu);
    return d != NULL;
}

static void button(Display *d, unsigned b, int press) { XTestFakeButtonEvent(d, b, press, 0); }

void mouse_event(unsigned flags, int dx, int dy, int data, unsigned long extra)
{
    (void)dx; (void)dy; (void)extra;
    pthread_mutex_lock(&mu);
    Display *d = display();
    if (d) {
        if (flags & 0x02) button(d, 1, 1);
        if (flags & 0x04) button(d, 1, 0);
        if (flags & 0x08) button(d, 3, 1);
        if (flags & 0x10) button(d, 3, 0);
        if (flags & 0x20) button(d, 2, 1);
        if (flags & 0x40) button(d, 2, 0);
        if (flags & 0x800)   /* WHEEL: data is +-120 a notch; X buttons 4 up, 5 down */
            for (int n = data > 0 ? data / 120 : -data / 120, i = 0; i < (n ? n : 1); i++)
            { button(d, data > 0 ? 4 : 5, 1); button(d, data > 0 ? 4 : 5, 0); }
        XFlush(d);
    }
    pthread_mutex_unlock(&mu);
}

/* Windows virtual-key code to X keysym. */
static KeySym keysym(unsigned char vk)
{
    if (vk >= 'A' && vk <= 'Z') return XK_a + (vk - 'A');
    if (vk >= '0' && vk <= '9') return XK_0 + (vk - '0');
    if (vk >= 0x60 && vk <= 0x69) return XK_KP_0 + (vk - 0x60);
    if (vk >= 0x70 && vk <= 0x7B) return XK_F1 + (vk - 0x70);
    switch (vk) {
    case 0x08: return XK_BackSpace;  case 0x09: return XK_Tab;      case 0x0D: return XK_Return;
    case 0x10: case 0xA0: return XK_Shift_L;   case 0xA1: return XK_Shift_R;
    case 0x11: case 0xA2: return XK_Control_L; case 0xA3: return XK_Control_R;
    case 0x12: case 0xA4: return XK_Alt_L;     case 0xA5: return XK_Alt_R;
    case 0x13: return XK_Pause;      case 0x14: return XK_Caps_Lock; case 0x1B: return XK_Escape;
    case 0x20: return XK_space;      case 0x21: return XK_Prior;     case 0x22: return XK_Next;
    case 0x23: return XK_End;        case 0x24: return XK_Home;      case 0x25: return XK_Left;
    case 0x26: return XK_Up;         case 0x27: return XK_Right;     case 0x28: return XK_Down;
    case 0x2C: return XK_Print;      case 0x2D: return XK_Insert;    case 0x2E: return XK_Delete;
    case 0x5B: return XK_Super_L;    case 0x5C: return XK_Super_R;   case 0x5D: return XK_Menu;
    case 0x6A: return XK_KP_Multiply; case 0x6B: return XK_KP_Add;  case 0x6D: return XK_KP_Subtract;
    case 0x6E: return XK_KP_Decimal; case 0x6F: return XK_KP_Divide;
    case 0x90: return XK_Num_Lock;   case 0x91: return XK_Scroll_Lock;
    case 0xBA: return XK_semicolon;  case 0xBB: return XK_equal;     case 0xBC: return XK_comma;
    case 0xBD: return XK_minus;      case 0xBE: return XK_period;    case 0xBF: return XK_slash;
    case 0xC0: return XK_grave;      case 0xDB: return XK_bracketleft; case 0xDC: return XK_backslash;
    case 0xDD: return XK_bracketright; case 0xDE: return XK_apostrophe;
    }
    return NoSymbol;
}

void keybd_event(unsigned char vk, unsigned char scan, unsigned flags, unsigned long extra)
{
    (void)scan; (void)extra;
    pthread_mutex_lock(&mu);
    Display *d = display();
    KeySym ks = keysym(vk);
    KeyCode kc = d && ks != NoSymbol ? XKeysymToKeycode(d, ks) : 0;
    if (kc) { XTestFakeKeyEvent(d, kc, !(flags & 0x02), 0); XFlush(d); }
    pthread_mutex_unlock(&mu);
}
