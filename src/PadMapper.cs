/*
 * Turns Xbox controller state into synthetic Windows mouse and keyboard input. Run is the polling
 * loop: it reads XInput slots 0-3 every 12 ms and passes the first connected pad to Apply (game
 * mode, only while the game process owns the foreground window) or to ApplyUi (menu mode). If
 * neither applies, ReleaseAll is called. Apply compares each button with the down dictionary, so
 * only presses and releases reach Fire, which turns an action name from the PadSettings map into
 * SendInput calls. The walk and down dictionaries and uiClickDown record what has been sent as
 * held, so ReleaseAll can send the matching key-up or button-up events.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Runtime.InteropServices;

/// <summary>What to do with an Xbox button while playing: gives controller users the
/// keyboard/mouse functions the game expects.</summary>
public class PadMapper {
    /// <summary>
    /// Mirrors the XInput gamepad layout: triggers are 0-255 and each thumbstick axis is
    /// -32768..32767.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct XINPUT_GAMEPAD {
        public ushort wButtons;
        public byte lt, rt;
        public short lx, ly, rx, ry;
    }
    [StructLayout(LayoutKind.Sequential)]
    struct XINPUT_STATE { public uint packet; public XINPUT_GAMEPAD pad; }

    // Explicit FieldOffset union, mirroring the C `INPUT` union.
    [StructLayout(LayoutKind.Sequential)]
    struct INPUT { public uint type; public InputUnion u; }      // union at offset 8 (x64)
    [StructLayout(LayoutKind.Explicit)]
    struct InputUnion {
        [FieldOffset(0)] public MOUSEINPUT mi;                   // 32 bytes
        [FieldOffset(0)] public KEYBDINPUT ki;                   // 24 bytes
    }
    [StructLayout(LayoutKind.Sequential)]
    struct MOUSEINPUT {                                          // 32 bytes
        public int dx, dy; public uint mouseData, dwFlags, time; public IntPtr extra;
    }
    [StructLayout(LayoutKind.Sequential)]
    struct KEYBDINPUT {                                          // 24 bytes
        public ushort wVk, wScan; public uint dwFlags, time; public IntPtr extra;
    }

    [DllImport("xinput1_4.dll", EntryPoint = "XInputGetState")]
    static extern uint XInputGetState14(uint i, out XINPUT_STATE s);
    [DllImport("xinput9_1_0.dll", EntryPoint = "XInputGetState")]
    static extern uint XInputGetState91(uint i, out XINPUT_STATE s);
    /// <summary>
    /// Tries the XInput 1.4 library first. If that call throws, for example because the DLL cannot
    /// be loaded, the same slot is read through XInput 9.1.0. An exception from the second call
    /// goes on to the caller.
    /// </summary>
    static uint GetState(uint i, out XINPUT_STATE s) {
        try { return XInputGetState14(i, out s); } catch { return XInputGetState91(i, out s); }
    }
    [DllImport("user32.dll", SetLastError = true)]
    static extern uint SendInput(uint n, INPUT[] inputs, int size);
    [DllImport("user32.dll")]
    static extern IntPtr GetForegroundWindow();
    [DllImport("user32.dll")]
    static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint pid);

    const uint MOUSEEVENTF_MOVE = 0x0001, MOUSEEVENTF_LEFTDOWN = 0x0002,
        MOUSEEVENTF_LEFTUP = 0x0004, MOUSEEVENTF_RIGHTDOWN = 0x0008,
        MOUSEEVENTF_RIGHTUP = 0x0010, MOUSEEVENTF_MIDDLEDOWN = 0x0020,
        MOUSEEVENTF_MIDDLEUP = 0x0040, MOUSEEVENTF_WHEEL = 0x0800;
    const uint KEYEVENTF_KEYUP = 0x0002;

    /// <summary>Finds connected Xbox controllers. Returns the first connected slot (1-4),
    /// -1 if none is connected, or -2 if no XInput library could be loaded.</summary>
    public static int DetectPad() {
        // XInput slots are 0-based but are reported 1-based. A result of 0 (ERROR_SUCCESS) means a
        // controller answered in that slot. An exception means neither library could be called.
        for (uint i = 0; i < 4; i++)
            try { XINPUT_STATE st; if (GetState(i, out st) == 0) return (int)i + 1; }
            catch { return -2; }
        return -1;
    }

    /// <summary>
    /// Without an absolute flag, dx and dy are relative moves. data carries the wheel delta. cbSize
    /// is the marshalled size of INPUT, union padding included, because SendInput fails when the
    /// size does not match.
    /// </summary>
    static void SendMouse(uint flags, int dx, int dy, uint data) {
        INPUT[] inputs = new INPUT[1];
        inputs[0].type = 0;   // INPUT_MOUSE
        inputs[0].u.mi.dx = dx; inputs[0].u.mi.dy = dy;
        inputs[0].u.mi.mouseData = data; inputs[0].u.mi.dwFlags = flags;
        SendInput(1, inputs, Marshal.SizeOf(typeof(INPUT)));
    }
    /// <summary>
    /// Only the virtual-key code is set and the scan code stays 0. A key-down has dwFlags 0 and a
    /// key-up has KEYEVENTF_KEYUP.
    /// </summary>
    static void SendKey(ushort vk, bool down) {
        INPUT[] inputs = new INPUT[1];
        inputs[0].type = 1;   // INPUT_KEYBOARD
        inputs[0].u.ki.wVk = vk;
        inputs[0].u.ki.dwFlags = down ? 0u : KEYEVENTF_KEYUP;
        SendInput(1, inputs, Marshal.SizeOf(typeof(INPUT)));
    }

    /// <summary>
    /// Fire matches these exact strings, and the last entry equals OPEN_SETTINGS. Renaming an entry
    /// here needs the same change in Fire or OPEN_SETTINGS. "None" has no case in Fire, so it sends
    /// nothing.
    /// </summary>
    public static readonly string[] ACTIONS = new string[] {
        "None",
        "Left Click (dig)",
        "Right Click (place)",
        "Middle Click (pick)",
        "Scroll Up",
        "Scroll Down",
        "Jump (Space)",
        "Sneak (Shift)",
        "Sprint (E)",
        "Inventory (I)",
        "Drop (Q)",
        "Chat (T)",
        "Command (/)",
        "Escape",
        "Forward (W)",
        "Back (S)",
        "Left (A)",
        "Right (D)",
        "Hotbar 1",
        "Hotbar 2",
        "Hotbar 3",
        "Hotbar 4",
        "Hotbar 5",
        "Controller Settings"
    };

    /// <summary>
    /// Order matters: index i pairs with BUTTON_BITS[i] in Apply. The names are also the keys of
    /// the settings map and of the settings file.
    /// </summary>
    public static readonly string[] INPUTS = new string[] {
        "A", "B", "X", "Y", "LB", "RB", "LT", "RT",
        "Back", "Start", "LStick Click", "RStick Click",
        "DPad Up", "DPad Down", "DPad Left", "DPad Right"
    };

    /// <summary>
    /// wButtons mask for each INPUTS entry, e.g. A is 0x1000 and DPad Up is 0x0001. LT and RT are 0
    /// because triggers are analog values compared with TriggerThreshold instead.
    /// </summary>
    static readonly ushort[] BUTTON_BITS = new ushort[] {
        0x1000,0x2000,0x4000,0x8000,0x0100,0x0200,0,0,
        0x0020,0x0010,0x0040,0x0080,0x0001,0x0002,0x0004,0x0008
    };

    public const string OPEN_SETTINGS = "Controller Settings";
    readonly PadSettings cfg;
    readonly uint gamePid;
    /// <summary>
    /// Written by Stop and read by Run on different threads, hence volatile.
    /// </summary>
    volatile bool running;

    // Menu mode: the sticks drive the cursor and A/RT click, instead of game keys.
    public volatile bool UiMode;
    /// <summary>
    /// True while menu mode has sent a left-button down that has not yet been released. Apply and
    /// ReleaseAll send the matching up.
    /// </summary>
    bool uiClickDown;

    // Fires when the "Controller Settings" button is pressed. Raised on the polling
    // thread: BeginInvoke into the window, never touch its UI from here.
    public event Action OpenSettingsRequested;

    /// <summary>
    /// Every input name is seeded in down, so the down[input] lookups in Apply never miss.
    /// </summary>
    public PadMapper(PadSettings settings, uint pid) { cfg = settings; gamePid = pid; foreach (string i in INPUTS) down[i] = false; }
    /// <summary>
    /// Only clears the flag. Run finishes its current iteration, up to one 12 ms sleep, then
    /// releases everything and returns.
    /// </summary>
    public void Stop() { running = false; }

    public void Run() {
        running = true;
        while (running) {
            XINPUT_STATE st; bool on = false;
            // The break means only the first connected slot is used on each poll. In game mode,
            // focus on another process releases held input instead of sending it to that window.
            for (uint u = 0; u < 4; u++)
                if (GetState(u, out st) == 0) { on = true; if (UiMode) ApplyUi(st.pad); else if (GameHasFocus()) Apply(st.pad); else ReleaseAll(); break; }
            // No controller answered, so anything held when the pad vanished is let go.
            if (!on) ReleaseAll();
            Thread.Sleep(12);
        }
        ReleaseAll();
    }

    bool GameHasFocus() {
        // Compares the process id that owns the foreground window, so any window of the game
        // process counts as focus.
        uint pid; GetWindowThreadProcessId(GetForegroundWindow(), out pid);
        return pid == gamePid;
    }

    /// <summary>Stick to read for looking (right) or walking (left); with SwapSticks
    /// the two sticks trade roles.</summary>
    short StickX(XINPUT_GAMEPAD p, bool right) { if (!cfg.SwapSticks) return right ? p.rx : p.lx; return right ? p.lx : p.rx; }
    short StickY(XINPUT_GAMEPAD p, bool right) { if (!cfg.SwapSticks) return right ? p.ry : p.ly; return right ? p.ly : p.ry; }

    /// <summary>
    /// Returns Win32 virtual-key codes. Letters and digits use their ASCII codes, 0xA0 is left
    /// Shift, and 0xBF is the OEM key that carries '/' on a US layout. Unknown names return 0.
    /// </summary>
    static ushort VK(string key) {
        switch (key) {
            case "W": return 0x57; case "A": return 0x41; case "S": return 0x53; case "D": return 0x44;
            case "Space": return 0x20; case "Shift": return 0xA0; case "E": return 0x45; case "I": return 0x49;
            case "Q": return 0x51; case "T": return 0x54; case "Escape": return 0x1B; case "Slash": return 0xBF;
            case "1": return 0x31; case "2": return 0x32; case "3": return 0x33; case "4": return 0x34; case "5": return 0x35;
        }
        return 0;
    }

    /// <summary>Held movement keys from the walking stick.</summary>
    readonly Dictionary<string, bool> walk = new Dictionary<string, bool>();

    /// <summary>Button state from the last poll, to detect real presses/releases.</summary>
    readonly Dictionary<string, bool> down = new Dictionary<string, bool>();

    /// <summary>Menu mode: the look stick drives the cursor, A or RT clicks, no game keys.</summary>
    void ApplyUi(XINPUT_GAMEPAD pad) {
        // Releases movement keys held from game mode before the cursor takes over, so walking
        // stops.
        foreach (string k in new List<string>(walk.Keys)) if (walk[k]) { walk[k] = false; SendKey(VK(k), false); }
        int ux = Curve(StickX(pad, true), cfg.RightDeadzone, cfg.LookSensitivity);
        int uy = Curve(StickY(pad, true), cfg.RightDeadzone, cfg.LookSensitivity);
        // Screen y grows downward while stick y grows upward, hence -uy. InvertY is not applied in
        // menu mode.
        if (ux != 0 || uy != 0) SendMouse(MOUSEEVENTF_MOVE, ux, -uy, 0);
        // 0x1000 is the A bit, as in BUTTON_BITS. Either A or RT holds the left button.
        bool click = (pad.wButtons & 0x1000) != 0 || pad.rt > cfg.TriggerThreshold;
        // Events go out only on transitions, so holding A gives one down and, later, one up.
        if (click != uiClickDown) { uiClickDown = click; SendMouse(click ? MOUSEEVENTF_LEFTDOWN : MOUSEEVENTF_LEFTUP, 0, 0, 0); }
    }

    void Apply(XINPUT_GAMEPAD pad) {
        // A menu-mode click still held when menu mode ends is released before game input goes out.
        if (uiClickDown) { uiClickDown = false; SendMouse(MOUSEEVENTF_LEFTUP, 0, 0, 0); }
        for (int i = 0; i < INPUTS.Length; i++) {
            string input = INPUTS[i];
            bool pressed;
            // Triggers count as pressed only strictly above the threshold: with 60, a value of 61
            // presses and 60 does not.
            if (input == "LT") pressed = pad.lt > cfg.TriggerThreshold;
            else if (input == "RT") pressed = pad.rt > cfg.TriggerThreshold;
            else pressed = (pad.wButtons & BUTTON_BITS[i]) != 0;
            // Unchanged state is skipped, so Fire sees exactly one event per press and one per
            // release.
            if (pressed == down[input]) continue;
            down[input] = pressed;
            // An input missing from the map behaves as None, which Fire ignores.
            string action = cfg.Map.ContainsKey(input) ? cfg.Map[input] : "None";
            // ReleaseAll sets every down entry to false, which is why down[input] is set back to
            // true after it. With no subscriber the press is only recorded, and releasing this
            // button sends nothing.
            if (action == OPEN_SETTINGS) {
                // Open the settings dialog on press, releasing everything held first. The button
                // itself stays down, so that holding it raises the event once.
                if (pressed && OpenSettingsRequested != null) { ReleaseAll(); down[input] = true; OpenSettingsRequested(); }
            }
            else Fire(action, pressed);
        }

        // Right stick looks (mouse movement), curved; optionally inverted.
        int dx = Curve(StickX(pad, true), cfg.RightDeadzone, cfg.LookSensitivity);
        int dy = Curve(StickY(pad, true), cfg.RightDeadzone, cfg.LookSensitivity);
        // InvertY flips the sign before the shared negation below, so pushing the stick up then
        // moves the cursor down.
        if (cfg.InvertY) dy = -dy;
        // Screen y grows downward, so the stick's upward-positive dy is negated.
        if (dx != 0 || dy != 0) SendMouse(MOUSEEVENTF_MOVE, dx, -dy, 0);

        // Left stick walks (held W/A/S/D). No deadzone on the threshold, so the same
        // physical tilt behaves the same whichever stick is the movement stick.
        double wt = 32767.0 * cfg.WalkThreshold;
        // wt is WalkThreshold in stick units. The default 0.28 gives about 9175, so a tilt of
        // 10000 up holds W and 9000 does not.
        short mx = StickX(pad, false), my = StickY(pad, false);
        Hold("W", my > wt);
        Hold("S", my < -wt);
        Hold("A", mx < -wt);
        Hold("D", mx > wt);
    }

    /// <summary>
    /// A key not yet in walk reads as not held (TryGetValue yields false), so releasing a
    /// never-pressed key sends nothing. Only changes reach SendKey.
    /// </summary>
    void Hold(string key, bool state) {
        bool cur; walk.TryGetValue(key, out cur);
        if (cur == state) return;
        walk[key] = state;
        SendKey(VK(key), state);
    }

    /// <summary>
    /// Maps a stick value to a mouse step per poll. Inside ±deadzone it returns 0. Beyond that, the
    /// distance past the deadzone is scaled to 0..1, squared, multiplied by 22 × sensitivity, and
    /// truncated. Example with deadzone 7000 and sensitivity 1: v=20000 gives t≈0.505,
    /// 0.255×22≈5.6, so 5. v=32767 gives 22. A step that truncates to 0 is raised to 1, so any tilt
    /// at or past the deadzone moves the cursor.
    /// </summary>
    static int Curve(short v, int deadzone, double sensitivity) {
        if (v > -deadzone && v < deadzone) return 0;
        double t = (Math.Abs((double)v) - deadzone) / (32767.0 - deadzone);
        if (t < 0) t = 0;
        int speed = (int)(t * t * 22.0 * sensitivity);
        if (speed == 0) speed = 1;
        return v > 0 ? speed : -speed;
    }

    /// <summary>
    /// Key lists are copied because values are written during the loops. Each held button gets the
    /// release of its mapped action; the settings action has none. This runs on focus loss, when no
    /// pad answers, when polling stops, and before the settings event.
    /// </summary>
    void ReleaseAll() {
        foreach (string k in new List<string>(walk.Keys)) if (walk[k]) { walk[k] = false; SendKey(VK(k), false); }
        foreach (string k in new List<string>(down.Keys))
            if (down[k]) {
                down[k] = false;
                string action = cfg.Map.ContainsKey(k) ? cfg.Map[k] : "None";
                if (action != OPEN_SETTINGS) Fire(action, false);
            }
        if (uiClickDown) { uiClickDown = false; SendMouse(MOUSEEVENTF_LEFTUP, 0, 0, 0); }
    }

    /// <summary>
    /// Press and release map to down and up events, so holding a button holds its key. Scroll
    /// actions act on press only: one notch of 120, or -120 stored unchecked in the unsigned
    /// mouseData. Names with no case do nothing.
    /// </summary>
    void Fire(string action, bool pressed) {
        switch (action) {
            case "Left Click (dig)": SendMouse(pressed ? MOUSEEVENTF_LEFTDOWN : MOUSEEVENTF_LEFTUP, 0, 0, 0); break;
            case "Right Click (place)": SendMouse(pressed ? MOUSEEVENTF_RIGHTDOWN : MOUSEEVENTF_RIGHTUP, 0, 0, 0); break;
            case "Middle Click (pick)": SendMouse(pressed ? MOUSEEVENTF_MIDDLEDOWN : MOUSEEVENTF_MIDDLEUP, 0, 0, 0); break;
            case "Scroll Up": if (pressed) SendMouse(MOUSEEVENTF_WHEEL, 0, 0, 120); break;
            case "Scroll Down": if (pressed) SendMouse(MOUSEEVENTF_WHEEL, 0, 0, unchecked((uint)-120)); break;
            case "Jump (Space)": SendKey(VK("Space"), pressed); break;
            case "Sneak (Shift)": SendKey(VK("Shift"), pressed); break;
            case "Sprint (E)": SendKey(VK("E"), pressed); break;
            case "Inventory (I)": SendKey(VK("I"), pressed); break;
            case "Drop (Q)": SendKey(VK("Q"), pressed); break;
            case "Chat (T)": SendKey(VK("T"), pressed); break;
            case "Command (/)": SendKey(VK("Slash"), pressed); break;
            case "Escape": SendKey(VK("Escape"), pressed); break;
            case "Forward (W)": SendKey(VK("W"), pressed); break;
            case "Back (S)": SendKey(VK("S"), pressed); break;
            case "Left (A)": SendKey(VK("A"), pressed); break;
            case "Right (D)": SendKey(VK("D"), pressed); break;
            case "Hotbar 1": SendKey(VK("1"), pressed); break;
            case "Hotbar 2": SendKey(VK("2"), pressed); break;
            case "Hotbar 3": SendKey(VK("3"), pressed); break;
            case "Hotbar 4": SendKey(VK("4"), pressed); break;
            case "Hotbar 5": SendKey(VK("5"), pressed); break;
        }
    }

    /// <summary>The default mapping: triggers dig / place, sprint is the left stick
    /// click, and the settings button is the right stick click.</summary>
    public static Dictionary<string, string> DefaultMap() {
        // Every input gets an entry, at least "None". PadSettings.Load only accepts keys already
        // in the map, and Save reads Map[input] for each input, so both rely on this.
        var m = new Dictionary<string, string>();
        foreach (string i in INPUTS) m[i] = "None";
        m["RT"] = "Left Click (dig)";
        m["LT"] = "Right Click (place)";
        m["A"] = "Jump (Space)";
        m["B"] = "Sneak (Shift)";
        m["X"] = "Drop (Q)";
        m["Y"] = "Inventory (I)";
        m["LB"] = "Scroll Down";
        m["RB"] = "Scroll Up";
        m["LStick Click"] = "Sprint (E)";
        m["RStick Click"] = PadMapper.OPEN_SETTINGS;
        m["Start"] = "Escape";
        m["Back"] = "Chat (T)";
        m["DPad Up"] = "Hotbar 1";
        m["DPad Left"] = "Hotbar 2";
        m["DPad Right"] = "Hotbar 3";
        m["DPad Down"] = "Hotbar 4";
        return m;
    }
}
