/* Stand-in for user32.dll under Mono on Linux, built into libuser32.so beside both programs,
 * where Mono finds it for DllImport("user32.dll"). Only the calls that the programs import:
 * GetAsyncKeyState answers the real key and button state of the X display; X has no hot keys
 * or icon handles here, so RegisterHotKey and UnregisterHotKey fail and DestroyIcon succeeds. */
#include <X11/Xlib.h>
#include <X11/keysym.h>

static Display *display(void)
{
    static Display *d;
    if (!d) d = XOpenDisplay(NULL);
    return d;
}

/* Windows virtual-key code to X keysym, 0 where there is none here. */
static KeySym keysym(int vk)
{
    if (vk >= 'A' && vk <= 'Z') return XK_a + (vk - 'A');
    if (vk >= '0' && vk <= '9') return XK_0 + (vk - '0');
    switch (vk) {
    case 0x0D: return XK_Return;
    case 0x1B: return XK_Escape;
    case 0x20: return XK_space;
    case 0x25: return XK_Left;
    case 0x26: return XK_Up;
    case 0x27: return XK_Right;
    case 0x28: return XK_Down;
    }
    return 0;
}

short GetAsyncKeyState(int vk)
{
    Display *d = display();
    if (!d) return 0;
    unsigned int button = vk == 0x01 ? Button1Mask : vk == 0x02 ? Button3Mask : vk == 0x04 ? Button2Mask : 0;
    if (button) {
        Window root, child;
        int rx, ry, wx, wy;
        unsigned int mask;
        if (!XQueryPointer(d, DefaultRootWindow(d), &root, &child, &rx, &ry, &wx, &wy, &mask)) return 0;
        return (mask & button) ? (short)0x8000 : 0;
    }
    KeySym ks = keysym(vk);
    KeyCode kc = ks ? XKeysymToKeycode(d, ks) : 0;
    if (!kc) return 0;
    char keys[32];
    XQueryKeymap(d, keys);
    return (keys[kc / 8] & (1 << (kc % 8))) ? (short)0x8000 : 0;
}

int DestroyIcon(void *icon) { return 1; }
int RegisterHotKey(void *window, int id, unsigned int modifiers, unsigned int vk) { return 0; }
int UnregisterHotKey(void *window, int id) { return 0; }
