/* Stand-in for Windows' XInput (xinput1_4.dll), built as libxinput1_4.dll.so, which Mono loads
   for it. Slot 1 (index 0) is the pad whose state is the one line of pad.txt in the current
   directory: "buttons lt rt lx ly rx ry", buttons as hex XInput masks (1000 = A). Without a
   pad.txt that reads so, and for slots 2-4, the slot is not connected. */
#include <stdint.h>
#include <stdio.h>

#define ERROR_DEVICE_NOT_CONNECTED 1167

typedef struct {
    uint16_t buttons;
    uint8_t lt, rt;
    int16_t lx, ly, rx, ry;
} XINPUT_GAMEPAD;

typedef struct {
    uint32_t packet;
    XINPUT_GAMEPAD pad;
} XINPUT_STATE;

uint32_t XInputGetState(uint32_t index, XINPUT_STATE *state) {
    unsigned buttons;
    int lt, rt, lx, ly, rx, ry, n = 0;
    FILE *f = index == 0 ? fopen("pad.txt", "r") : NULL;
    if (f) {
        n = fscanf(f, "%x %d %d %d %d %d %d", &buttons, &lt, &rt, &lx, &ly, &rx, &ry);
        fclose(f);
    }
    if (n != 7) return ERROR_DEVICE_NOT_CONNECTED;
    state->packet = 0;
    state->pad.buttons = (uint16_t)buttons;
    state->pad.lt = (uint8_t)lt;
    state->pad.rt = (uint8_t)rt;
    state->pad.lx = (int16_t)lx;
    state->pad.ly = (int16_t)ly;
    state->pad.rx = (int16_t)rx;
    state->pad.ry = (int16_t)ry;
    return 0;
}
