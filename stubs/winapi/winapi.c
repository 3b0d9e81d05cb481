/* Stand-in for the kernel32.dll/user32.dll calls the programs make that Mono lacks on Linux
 * (mapped by dllmap in their App.config): each answers as a Windows host with no console window
 * and no keyboard layouts would. */
#include <stdint.h>

typedef int BOOL;
typedef uint16_t WCHAR;

BOOL SetDllDirectoryW(const WCHAR *path) { (void)path; return 1; }

void *GetConsoleWindow(void) { return 0; }

uint32_t GetConsoleProcessList(uint32_t *list, uint32_t count) { (void)list; (void)count; return 0; }

BOOL FreeConsole(void) { return 0; }

BOOL ShowWindow(void *hwnd, int cmd) { (void)hwnd; (void)cmd; return 0; }

void *GetKeyboardLayout(uint32_t thread) { (void)thread; return 0; }

void keybd_event(uint8_t vk, uint8_t scan, uint32_t flags, uintptr_t extra)
{
    (void)vk; (void)scan; (void)flags; (void)extra;
}

void *LoadKeyboardLayoutW(const WCHAR *klid, uint32_t flags) { (void)klid; (void)flags; return 0; }

intptr_t SendMessageTimeoutW(void *hwnd, uint32_t msg, uintptr_t w, intptr_t l, uint32_t flags,
                             uint32_t timeout, uintptr_t *result)
{
    (void)hwnd; (void)msg; (void)w; (void)l; (void)flags; (void)timeout;
    if (result) *result = 0;
    return 0;
}
