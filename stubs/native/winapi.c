/* Stand-in for the few Windows API calls (kernel32.dll, user32.dll) that the programs make for
 * their console and windows, which this machine lacks. A process here already has its console, so
 * AllocConsole succeeds and the standard handles are the file descriptors 0, 1 and 2. There is no
 * window manager under Xvfb, so no window is in the foreground and window messages from other
 * processes are not delivered. Built as winapi.dll (kernel32's stand-in) and user32.dll. */
#include <stddef.h>

int AllocConsole(void) { return 1; }
void *GetStdHandle(int kind) { return (void *)(size_t)(kind == -10 ? 0 : kind == -11 ? 1 : 2); }
int SetStdHandle(int kind, void *handle) { (void)kind; (void)handle; return 1; }

void *GetForegroundWindow(void) { return NULL; }
int SetForegroundWindow(void *window) { (void)window; return 0; }
int ShowWindowAsync(void *window, int show) { (void)window; (void)show; return 0; }
void *FindWindowW(const void *className, const void *title) { (void)className; (void)title; return NULL; }
void *FindWindow(const void *className, const void *title) { return FindWindowW(className, title); }
int PostMessage(void *window, unsigned message, void *wparam, void *lparam) { (void)window; (void)message; (void)wparam; (void)lparam; return 0; }
