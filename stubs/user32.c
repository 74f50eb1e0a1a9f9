/* Stand-in for the parts of user32.dll and kernel32.dll that HydroClips calls, for Mono on Linux
 * (built into libuser32.so and libkernel32.so). The keyboard is the X server's on $DISPLAY: X has
 * no global key hook, so the low-level hook and GetAsyncKeyState poll its key state. */
#include <X11/XKBlib.h>
#include <X11/Xlib.h>
#include <X11/keysym.h>
#include <pthread.h>
#include <stdint.h>
#include <string.h>
#include <unistd.h>

typedef intptr_t (*KeyboardProc)(int code, intptr_t message, intptr_t data);
/* KBDLLHOOKSTRUCT: the virtual-key code at offset 0 and the flags at offset 8. */
typedef struct { uint32_t vkCode, scanCode, flags, time; uintptr_t extraInfo; } KeyboardHookData;

/* X has no capture exclusion and WinForms raises the window itself, so these only succeed. */
int SetProcessDPIAware(void) { return 1; }
int SetWindowDisplayAffinity(void *window, unsigned affinity) { return 1; }
int SetForegroundWindow(void *window) { return 1; }
void *GetModuleHandle(const char *name) { return (void *)1; }

/* The virtual-key code of a keysym: letters, digits, F1 to F24 and the left and right modifiers. */
static int virtual_key(KeySym sym) {
  if (sym >= XK_a && sym <= XK_z) return sym - XK_a + 'A';
  if ((sym >= XK_A && sym <= XK_Z) || (sym >= XK_0 && sym <= XK_9)) return sym;
  if (sym >= XK_F1 && sym <= XK_F24) return sym - XK_F1 + 0x70;
  switch (sym) {
  case XK_Shift_L: return 0xA0; case XK_Shift_R: return 0xA1;
  case XK_Control_L: return 0xA2; case XK_Control_R: return 0xA3;
  case XK_Alt_L: return 0xA4; case XK_Alt_R: return 0xA5;
  case XK_Super_L: return 0x5B; case XK_Super_R: return 0x5C;
  }
  return 0;
}

static void key_table(Display *display, int *keys) {
  for (int code = 8; code < 256; code++) keys[code] = virtual_key(XkbKeycodeToKeysym(display, code, 0, 0));
}

static int pressed(const char *state, int code) { return state[code / 8] >> code % 8 & 1; }

/* Whether a key with this virtual-key code is down; 0x10 to 0x12 stand for either Shift, Ctrl or Alt. */
static int is_down(const int *keys, const char *state, int key) {
  for (int code = 8; code < 256; code++)
    if (pressed(state, code) && (keys[code] == key || (keys[code] >= 0xA0 && keys[code] <= 0xA5 && 0x10 + (keys[code] - 0xA0) / 2 == key)))
      return 1;
  return 0;
}

static pthread_mutex_t query_lock = PTHREAD_MUTEX_INITIALIZER;
static Display *query_display;
static int query_keys[256];

short GetAsyncKeyState(int key) {
  char state[32];
  pthread_mutex_lock(&query_lock);
  if (!query_display && (query_display = XOpenDisplay(NULL))) key_table(query_display, query_keys);
  int down = query_display && XQueryKeymap(query_display, state) && is_down(query_keys, state, key);
  pthread_mutex_unlock(&query_lock);
  return down ? (short)0x8000 : 0;
}

static KeyboardProc hook_callback;
static pthread_t hook_thread;
static volatile int hooked;

/* Polls every 10 ms and calls the hook for each key that went down or up since the last poll. */
static void *watch_keys(void *argument) {
  Display *display = argument;
  int keys[256];
  char last[32], state[32];
  key_table(display, keys);
  XQueryKeymap(display, last);
  while (hooked) {
    XQueryKeymap(display, state);
    int alt = is_down(keys, state, 0x12);
    for (int code = 8; code < 256; code++) {
      if (!keys[code] || pressed(state, code) == pressed(last, code)) continue;
      KeyboardHookData data = { keys[code], code - 8, alt ? 0x20 : 0, 0, 0 };
      hook_callback(0, (pressed(state, code) ? 0x100 : 0x101) + (alt ? 4 : 0), (intptr_t)&data);
    }
    memcpy(last, state, sizeof state);
    usleep(10000);
  }
  XCloseDisplay(display);
  return NULL;
}

/* Only the low-level keyboard hook (13), once at a time. */
void *SetWindowsHookEx(int id, KeyboardProc callback, void *module, unsigned thread) {
  Display *display = id == 13 && !hooked ? XOpenDisplay(NULL) : NULL;
  if (!display) return NULL;
  hook_callback = callback;
  hooked = 1;
  pthread_create(&hook_thread, NULL, watch_keys, display);
  return &hook_thread;
}

intptr_t CallNextHookEx(void *hook, int code, intptr_t message, intptr_t data) { return 0; }

int UnhookWindowsHookEx(void *hook) {
  if (!hooked) return 0;
  hooked = 0;
  pthread_join(hook_thread, NULL);
  return 1;
}
