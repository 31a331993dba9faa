/*
 * libmwspwin32: a plain stand-in for the few Windows user32.dll and dwmapi.dll functions that the
 * program imports, so it runs under Mono on Linux (App.config maps both DLL names here).
 * Global hot keys and the dark title bar do not exist on X11, so registering a hot key reports
 * success without effect, no key reads as pressed and window attributes are accepted and ignored.
 */
#include <stdint.h>

int RegisterHotKey(void *hwnd, int id, unsigned int modifiers, unsigned int key) { return 1; }
int UnregisterHotKey(void *hwnd, int id) { return 1; }
int16_t GetAsyncKeyState(int key) { return 0; }
int32_t DwmSetWindowAttribute(void *hwnd, uint32_t attribute, const void *value, uint32_t size) { return 0; }
