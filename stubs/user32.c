/* Stand-in for the Windows desktop (user32.dll), built as libuser32.dll.so, which Mono loads for
   it; only the functions that the launcher imports. SendInput appends one line per INPUT to
   input.log in the current directory ("key VK down|up", "mouse FLAGS dx dy data", VK and FLAGS
   in hex). The front window belongs to the pid in foreground.pid in the
   current directory: its handle is that pid, and none is in front without the file. */
#include <stdint.h>
#include <stdio.h>

typedef struct {
    int32_t dx, dy;
    uint32_t mouseData, dwFlags, time;
    uintptr_t extra;
} MOUSEINPUT;

typedef struct {
    uint16_t wVk, wScan;
    uint32_t dwFlags, time;
    uintptr_t extra;
} KEYBDINPUT;

typedef struct {
    uint32_t type;   /* 0 mouse, 1 keyboard */
    union {
        MOUSEINPUT mi;
        KEYBDINPUT ki;
    } u;
} INPUT;

#define KEYEVENTF_KEYUP 0x0002

uint32_t SendInput(uint32_t n, INPUT *inputs, int size) {
    if (size != (int)sizeof(INPUT)) return 0;
    FILE *f = fopen("input.log", "a");
    if (!f) return 0;
    for (uint32_t i = 0; i < n; i++) {
        if (inputs[i].type == 1)
            fprintf(f, "key %02X %s\n", inputs[i].u.ki.wVk,
                    inputs[i].u.ki.dwFlags & KEYEVENTF_KEYUP ? "up" : "down");
        else
            fprintf(f, "mouse %04X %d %d %d\n", inputs[i].u.mi.dwFlags, inputs[i].u.mi.dx,
                    inputs[i].u.mi.dy, (int32_t)inputs[i].u.mi.mouseData);
    }
    fclose(f);
    return n;
}

void *GetForegroundWindow(void) {
    unsigned long pid = 0;
    FILE *f = fopen("foreground.pid", "r");
    if (f) {
        if (fscanf(f, "%lu", &pid) != 1) pid = 0;
        fclose(f);
    }
    return (void *)(uintptr_t)pid;
}

uint32_t GetWindowThreadProcessId(void *window, uint32_t *pid) {
    if (pid) *pid = (uint32_t)(uintptr_t)window;
    return window ? 1 : 0;
}

int RegisterHotKey(void *window, int id, uint32_t mods, uint32_t vk) { return 1; }
int UnregisterHotKey(void *window, int id) { return 1; }
int SetWindowTextW(void *window, const uint16_t *text) { return 1; }
