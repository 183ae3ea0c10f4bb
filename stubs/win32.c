/* Stand-in for the Windows DLL functions the program imports (user32: ExistingWindow; dwmapi: Theme.DarkCaption).
   There is no Windows desktop here: EnumWindows finds no window, and the rest do nothing.
   Built twice by the README's commands: gcc -shared -fPIC -o libuser32.so win32.c, and likewise libdwmapi.so. */
#include <stdint.h>

typedef int (*EnumProc)(void *window, void *state);

int EnumWindows(EnumProc callback, void *state) { (void)callback; (void)state; return 1; }
int GetWindowText(void *window, uint16_t *text, int size) { (void)window; if (size > 0) text[0] = 0; return 0; }
int GetClassName(void *window, uint16_t *text, int size) { (void)window; if (size > 0) text[0] = 0; return 0; }
uint32_t GetWindowThreadProcessId(void *window, uint32_t *process) { (void)window; *process = 0; return 0; }
int IsWindowVisible(void *window) { (void)window; return 0; }
int IsIconic(void *window) { (void)window; return 0; }
int ShowWindow(void *window, int command) { (void)window; (void)command; return 0; }
int GetWindowRect(void *window, int32_t *rect) { (void)window; rect[0] = rect[1] = rect[2] = rect[3] = 0; return 0; }
int SetWindowPos(void *window, void *after, int x, int y, int width, int height, uint32_t flags) { (void)window; (void)after; (void)x; (void)y; (void)width; (void)height; (void)flags; return 0; }
int SetForegroundWindow(void *window) { (void)window; return 0; }
int DwmSetWindowAttribute(void *window, uint32_t attribute, const void *value, uint32_t size) { (void)window; (void)attribute; (void)value; (void)size; return 0; }
