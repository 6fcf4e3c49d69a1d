/*
 * A Windows Forms launcher that builds its window, fills in the remembered name, adjusts
 * minetest.conf and checks an update manifest on a pool thread. Play checks the name, saves it to
 * launcher.cfg, decides whether the engine or PadMapper handles the controller, starts
 * bin\luanti.exe with server and login arguments, registers Ctrl+F8 and hides the window.
 * HoldTitle then keeps the patch number in the game's title until the game exits, stops the mapper
 * and closes the launcher. When the manifest reports a different version, ApplyUpdate downloads a
 * zip and StageAndRestart hands off to a batch file that copies it over the install folder and
 * relaunches.
 */
using System;
using System.Drawing;
using System.Text.RegularExpressions;
using System.IO;
using System.Text;
using System.Diagnostics;
using System.Net;
using System.IO.Compression;
using System.Threading;
using System.Windows.Forms;
using System.Runtime.InteropServices;

// The Shaft Launcher. Picks the character name, writes launcher.cfg, and starts the game.
public class ShaftLauncher : Form
{
    /// <summary>
    /// Play pastes these straight into the --address and --port arguments without quoting, so
    /// neither may contain spaces.
    /// </summary>
    const string SERVER_ADDRESS = "203.0.113.20";
    const string SERVER_PORT = "30000";
    /// <summary>
    /// Used only when minetest.conf has no shaft_update_url line, because CheckForUpdate passes
    /// this as the fallback to ReadSetting.
    /// </summary>
    const string MANIFEST_URL = "https://updates.shaftgame.example/shaft/latest.json";

    // Used to keep the patch number in the game window's title.
    [DllImport("user32.dll", CharSet=CharSet.Unicode)]
    static extern bool SetWindowTextW(IntPtr hWnd, string s);

    // XInput state, used to detect a connected pad.
    [StructLayout(LayoutKind.Sequential)]
    struct XINPUT_GAMEPAD
    {
        /// <summary>
        /// DetectPad only looks at the return code of the query, so none of these fields are ever
        /// read here; their order and sizes only have to match what the native call writes.
        /// </summary>
        public ushort wButtons;
        public byte lt, rt;
        public short lx, ly, rx, ry;
    }
    [StructLayout(LayoutKind.Sequential)]
    struct XINPUT_STATE { public uint packet; public XINPUT_GAMEPAD pad; }

    // xinput1_4 is tried first, xinput9_1_0 as a fallback, each inside a try/catch.
    [DllImport("xinput1_4.dll", EntryPoint="XInputGetState")]
    static extern uint XInputGetState14(uint index, out XINPUT_STATE state);
    [DllImport("xinput9_1_0.dll", EntryPoint="XInputGetState")]
    static extern uint XInputGetState91(uint index, out XINPUT_STATE state);

    /// <summary>
    /// Returns the 1-based slot of the first of the four slots whose query returns 0, -1 when none
    /// do, or -2 when neither DLL can be called. The fallback is chosen again for each slot, so
    /// without xinput1_4 every pass throws once before xinput9_1_0 is tried. For example, a pad
    /// only at index 1 gives 2.
    /// </summary>
    static int DetectPad()
    {
        for (uint i = 0; i < 4; i++)
        {
            XINPUT_STATE st;
            uint r;
            try { r = XInputGetState14(i, out st); }
            catch { try { r = XInputGetState91(i, out st); } catch { return -2; } }
            if (r == 0) return (int)(i + 1);
        }
        return -1;
    }

    /// <summary>
    /// This id ties RegisterHotKey in Play to the check in WndProc and to UnregisterHotKey in
    /// HoldTitle; with MOD_CONTROL and VK_F8 it makes the Ctrl+F8 hotkey.
    /// </summary>
    const int HOTKEY_ID = 0xB0;
    const uint MOD_CONTROL = 0x0002;
    const uint VK_F8 = 0x77;
    [DllImport("user32.dll")]
    static extern bool RegisterHotKey(IntPtr hWnd, int id, uint mods, uint vk);
    [DllImport("user32.dll")]
    static extern bool UnregisterHotKey(IntPtr hWnd, int id);
    // Set while the controller overlay is open.
    bool overlayOpen;

    /// <summary>
    /// The file sits beside the executable and is loaded into padCfg at startup; the same path goes
    /// to both ControllerForm instances, so saves from either dialog end up in the same file.
    /// </summary>
    string PadCfgPath { get { return Path.Combine(root, "controller.cfg"); } }

    /// <summary>
    /// The install folder is taken from the executable's path, and every config file, texture
    /// folder, the game binary and the update target are resolved from it.
    /// </summary>
    string root;
    /// <summary>
    /// Replaced in the constructor by ReadVersion. It is shown in the patch label, written into the
    /// game window title and compared with the manifest version.
    /// </summary>
    string localVersion = "dev";
    /// <summary>
    /// Written by CheckForUpdate on a pool thread and read on the UI thread by ApplyUpdate; the
    /// update button only becomes visible after both have been assigned.
    /// </summary>
    string remoteVersion, remoteUrl;
    TextBox nameBox, passBox;
    Button playButton, updateButton;
    Label statusLabel, versionLabel, padLabel;
    ComboBox layoutBox;
    Button padButton;
    CheckBox customPad;
    PadSettings padCfg;
    PadMapper mapper;
    ProgressBar progress;
    /// <summary>
    /// -99 is never returned by DetectPad, so the first RefreshPad always writes the label.
    /// </summary>
    int lastPad = -99;

    /// <summary>
    /// Order matters: root must be set before ReadVersion and PadCfgPath use it, and BuildControls
    /// must run before LoadRemembered fills nameBox and before the background update check touches
    /// the controls.
    /// </summary>
    public ShaftLauncher()
    {
        root = Path.GetDirectoryName(Application.ExecutablePath);
        localVersion = ReadVersion();
        Text = "The Shaft";
        ClientSize = new Size(900, 600);
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.FromArgb(12, 10, 14);
        DoubleBuffered = true;

        string ico = Path.Combine(root, "branding", "shaft.ico");
        // A missing or unreadable icon or splash image is ignored and the default look is kept.
        if (File.Exists(ico)) { try { Icon = new Icon(ico); } catch { } }

        string splash = Path.Combine(root, "branding", "splash.png");
        if (File.Exists(splash))
        {
            try { BackgroundImage = Image.FromFile(splash);
                  BackgroundImageLayout = ImageLayout.Stretch; } catch { }
        }

        // This single instance is handed to every ControllerForm and to the PadMapper created in
        // Play.
        padCfg = PadSettings.Load(PadCfgPath);
        BuildControls();
        LoadRemembered();
        EnsureTexturePath();
        // Queued to the thread pool so a slow or unreachable manifest server does not delay the
        // window.
        ThreadPool.QueueUserWorkItem(delegate { CheckForUpdate(); });
    }

    /// <summary>
    /// The text is trimmed so a trailing newline in version.txt does not make it differ from the
    /// manifest version. A missing file or any read error gives "dev".
    /// </summary>
    string ReadVersion()
    {
        string p = Path.Combine(root, "version.txt");
        try { if (File.Exists(p)) return File.ReadAllText(p).Trim(); } catch { }
        return "dev";
    }

    void BuildControls()
    {
        Panel bottom = new Panel();
        // The panel spans the bottom 148 pixels of the 600-pixel client area, and its colour has
        // an alpha of 215.
        bottom.Bounds = new Rectangle(0, 452, 900, 148);
        bottom.BackColor = Color.FromArgb(215, 8, 6, 10);
        Controls.Add(bottom);

        Label nameLabel = MakeLabel("CHARACTER NAME", 28, 16);
        bottom.Controls.Add(nameLabel);
        nameBox = new TextBox();
        nameBox.Bounds = new Rectangle(30, 38, 260, 26);
        nameBox.BackColor = Color.FromArgb(26, 22, 28);
        nameBox.ForeColor = Color.Gainsboro;
        nameBox.BorderStyle = BorderStyle.FixedSingle;
        nameBox.Font = new Font("Segoe UI", 11f);
        bottom.Controls.Add(nameBox);

        Label passLabel = MakeLabel("PASSWORD", 320, 16);
        bottom.Controls.Add(passLabel);
        passBox = new TextBox();
        passBox.Bounds = new Rectangle(322, 38, 260, 26);
        passBox.BackColor = Color.FromArgb(26, 22, 28);
        passBox.ForeColor = Color.Gainsboro;
        passBox.BorderStyle = BorderStyle.FixedSingle;
        passBox.UseSystemPasswordChar = true;
        passBox.Font = new Font("Segoe UI", 11f);
        bottom.Controls.Add(passBox);

        playButton = new Button();
        playButton.Text = "PLAY";
        playButton.Bounds = new Rectangle(620, 20, 250, 62);
        playButton.FlatStyle = FlatStyle.Flat;
        playButton.FlatAppearance.BorderColor = Color.FromArgb(200, 150, 40);
        playButton.FlatAppearance.BorderSize = 2;
        playButton.BackColor = Color.FromArgb(52, 38, 12);
        playButton.ForeColor = Color.FromArgb(255, 210, 74);
        playButton.Font = new Font("Segoe UI", 18f, FontStyle.Bold);
        playButton.Click += delegate { Play(); };
        bottom.Controls.Add(playButton);

        statusLabel = new Label();
        statusLabel.Bounds = new Rectangle(30, 92, 560, 20);
        statusLabel.ForeColor = Color.FromArgb(160, 160, 170);
        statusLabel.Font = new Font("Segoe UI", 9f);
        statusLabel.Text = "Account is created on first join - remember what you type.";
        bottom.Controls.Add(statusLabel);

        versionLabel = new Label();
        versionLabel.Bounds = new Rectangle(620, 92, 250, 20);
        versionLabel.ForeColor = Color.FromArgb(140, 140, 150);
        versionLabel.Font = new Font("Segoe UI", 9f);
        versionLabel.TextAlign = ContentAlignment.MiddleRight;
        versionLabel.Text = "Patch " + localVersion;
        bottom.Controls.Add(versionLabel);

        Label layoutLabel = new Label();
        layoutLabel.Text = "PAD LAYOUT";
        layoutLabel.Bounds = new Rectangle(322, 68, 120, 16);
        layoutLabel.ForeColor = Color.FromArgb(255, 210, 74);
        layoutLabel.Font = new Font("Segoe UI", 7.5f, FontStyle.Bold);
        bottom.Controls.Add(layoutLabel);

        layoutBox = new ComboBox();
        layoutBox.Bounds = new Rectangle(400, 64, 150, 22);
        layoutBox.DropDownStyle = ComboBoxStyle.DropDownList;
        layoutBox.Items.AddRange(new object[] { "auto", "xbox", "generic", "ps5", "dragonrise_gamecube" });
        // The entry comes from the current joystick_type in minetest.conf. It is set before the
        // change handler is attached, so loading the value does not write it back.
        layoutBox.SelectedItem = ReadSetting("joystick_type", "auto");
        layoutBox.SelectedIndexChanged += delegate {
            // The change is written to minetest.conf right away rather than when Play is pressed.
            ForceSetting("joystick_type", layoutBox.SelectedItem.ToString());
            statusLabel.Text = "Pad layout set to " + layoutBox.SelectedItem + ". Try the triggers and face buttons in game.";
        };
        bottom.Controls.Add(layoutBox);

        padButton = new Button();
        padButton.Text = "CONTROLLER";
        padButton.Bounds = new Rectangle(30, 65, 130, 22);
        padButton.FlatStyle = FlatStyle.Flat;
        padButton.BackColor = Color.FromArgb(30, 44, 34);
        padButton.ForeColor = Color.FromArgb(140, 240, 150);
        padButton.Font = new Font("Segoe UI", 8f, FontStyle.Bold);
        padButton.Click += delegate {
            // The dialog is modal and owned by the launcher. The status text is replaced once it
            // closes, however it was closed.
            using (ControllerForm f = new ControllerForm(padCfg, PadCfgPath, this.Icon, false)) {
                f.ShowDialog(this);
                statusLabel.Text = "Controller settings saved. In game, press the button bound to "
                    + "Controller Settings (right stick click) to change them without stopping.";
            }
        };
        bottom.Controls.Add(padButton);

        customPad = new CheckBox();
        customPad.Text = "Use custom mapping";
        customPad.Bounds = new Rectangle(290, 128, 180, 20);
        customPad.ForeColor = Color.Gainsboro;
        customPad.Font = new Font("Segoe UI", 8.5f);
        // A missing key counts as checked; any stored value other than exactly "true" leaves the
        // box unchecked.
        customPad.Checked = ReadSetting("shaft_custom_pad", "true") == "true";
        customPad.CheckedChanged += delegate {
            ForceSetting("shaft_custom_pad", customPad.Checked ? "true" : "false");
        };
        bottom.Controls.Add(customPad);

        padLabel = new Label();
        padLabel.Bounds = new Rectangle(550, 128, 320, 20);
        padLabel.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
        padLabel.TextAlign = ContentAlignment.MiddleRight;
        bottom.Controls.Add(padLabel);
        // Called once now so the label has text before the first tick; after that the UI-thread
        // timer polls every two seconds.
        RefreshPad();
        System.Windows.Forms.Timer padTimer = new System.Windows.Forms.Timer();
        padTimer.Interval = 2000;
        padTimer.Tick += delegate { RefreshPad(); };
        padTimer.Start();

        progress = new ProgressBar();
        progress.Bounds = new Rectangle(30, 116, 840, 12);
        progress.Visible = false;
        // The progress bar and the update button share this row and stay hidden until the update
        // path shows them.
        bottom.Controls.Add(progress);

        updateButton = new Button();
        updateButton.Bounds = new Rectangle(30, 112, 250, 26);
        updateButton.FlatStyle = FlatStyle.Flat;
        updateButton.BackColor = Color.FromArgb(24, 60, 32);
        updateButton.ForeColor = Color.FromArgb(140, 240, 150);
        updateButton.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
        updateButton.Visible = false;
        updateButton.Click += delegate { ApplyUpdate(); };
        bottom.Controls.Add(updateButton);

        // Pressing Enter in either text box starts Play.
        AcceptButton = playButton;
    }

    // The pad row is polled on a timer, since controllers may be plugged in
    // after the launcher opens.
    void RefreshPad()
    {
        int n = DetectPad();
        // The label is only rewritten when the result differs from the last poll.
        if (n == lastPad) return;
        lastPad = n;
        if (n > 0)
        {
            padLabel.ForeColor = Color.FromArgb(140, 240, 150);
            padLabel.Text = "Controller detected (port " + n + ")";
        }
        else if (n == -2)
        {
            padLabel.ForeColor = Color.FromArgb(230, 140, 90);
            padLabel.Text = "XInput unavailable on this PC";
        }
        else
        {
            padLabel.ForeColor = Color.FromArgb(200, 120, 120);
            padLabel.Text = "No controller detected";
        }

    }

    Label MakeLabel(string text, int x, int y)
    {
        return new Label { Text = text, Bounds = new Rectangle(x, y, 260, 18),
                           ForeColor = Color.FromArgb(255, 210, 74),
                           Font = new Font("Segoe UI", 8f, FontStyle.Bold) };
    }

    /// <summary>
    /// Runs at startup and again before every launch. An existing texture_path is kept; otherwise
    /// the shaft pack wins over the sharpnet pack. enable_joysticks is forced to true here and may
    /// be switched off again by Play straight afterwards.
    /// </summary>
    void EnsureTexturePath()
    {
        try
        {
            // Prefer the Shaft pack when it is there, and leave an existing
            // texture_path alone.
            string shaft = Path.Combine(root, "textures", "shaft_textures");
            if (Directory.Exists(shaft))
            {
                EnsureSetting("texture_path", shaft);
            }
            else
            {
                string sharpnet = Path.Combine(root, "textures", "sharpnet_textures");
                if (Directory.Exists(sharpnet))
                    EnsureSetting("texture_path", sharpnet);
            }
            ForceSetting("enable_joysticks", "true");
            // Only fills in joystick_type when the key is absent, choosing xbox if a pad is
            // connected at that moment.
            EnsureSetting("joystick_type", DetectPad() > 0 ? "xbox" : "auto");
        }
        catch { }
    }

    // Reads and writes the shipped minetest.conf directly, because the launcher
    // starts the game with --config pointing at that file.
    string ReadSetting(string key, string fallback)
    {
        try
        {
            string cfg = Path.Combine(root, "minetest.conf");
            if (!File.Exists(cfg)) return fallback;
            // Multiline match: the key must start a line, optionally after whitespace, and the
            // capture is the first run of non-space characters after "=". The first matching line
            // wins, so "key = a b" yields "a". A missing file or any error gives the fallback.
            Match m = Regex.Match(File.ReadAllText(cfg),
                @"(?m)^\s*" + Regex.Escape(key) + @"\s*=\s*(\S+)");
            if (m.Success) return m.Groups[1].Value;
        }
        catch { }
        return fallback;
    }

    /// <summary>
    /// Rewrites every line that sets the key to "key = value", or appends the line after trimming
    /// trailing whitespace. Nothing happens when minetest.conf is absent, so settings only stick
    /// when that file ships with the game.
    /// </summary>
    void ForceSetting(string key, string value)
    {
        try
        {
            string cfg = Path.Combine(root, "minetest.conf");
            if (!File.Exists(cfg)) return;
            string text = File.ReadAllText(cfg);
            string line = key + " = " + value;
            if (Regex.IsMatch(text, @"(?m)^\s*" + Regex.Escape(key) + @"\s*="))
                text = Regex.Replace(text, @"(?m)^\s*" + Regex.Escape(key) + @"\s*=.*$", line);
            else
                text = text.TrimEnd() + Environment.NewLine + line + Environment.NewLine;
            File.WriteAllText(cfg, text);
        }
        catch { }
    }

    /// <summary>
    /// Leaves an existing entry untouched whatever its value and only appends when the key is
    /// missing. Like ForceSetting, it does nothing when the file is absent.
    /// </summary>
    void EnsureSetting(string key, string value)
    {
        try
        {
            string cfg = Path.Combine(root, "minetest.conf");
            if (!File.Exists(cfg)) return;
            string text = File.ReadAllText(cfg);
            if (Regex.IsMatch(text, @"(?m)^\s*" + Regex.Escape(key) + @"\s*="))
                return;
            File.AppendAllText(cfg, Environment.NewLine + key + " = " + value
                + Environment.NewLine);
        }
        catch { }
    }

    /// <summary>
    /// Holds only the trimmed character name, as one line of plain text.
    /// </summary>
    string CfgPath { get { return Path.Combine(root, "launcher.cfg"); } }

    void LoadRemembered()
    {
        try
        {
            if (File.Exists(CfgPath))
            {
                string n = File.ReadAllText(CfgPath).Trim();
                // Focus moves to the password box only when a name was restored.
                if (n.Length > 0) { nameBox.Text = n; passBox.Focus(); }
            }
        }
        catch { }
    }

    void SaveRemembered()
    {
        // Only the name is remembered, never the password.
        try { File.WriteAllText(CfgPath, nameBox.Text.Trim()); } catch { }
    }

    // Quotes one command-line argument so embedded quotes and backslashes
    // reach the game unchanged.
    static string QuoteArg(string s)
    {
        // Backslashes are only escaped when they come before a quote or the closing quote. Trace
        // for input a\"b: 'a' is copied, the backslash is counted, the quote gets 1*2+1 = 3
        // backslashes, then 'b', giving "a\\\"b". A null input gives an empty quoted pair.
        StringBuilder sb = new StringBuilder("\"");
        int slashes = 0;
        foreach (char c in s ?? "")
        {
            if (c == '\\') { slashes++; continue; }
            if (c == '"') sb.Append('\\', slashes * 2 + 1);
            else sb.Append('\\', slashes);
            slashes = 0;
            sb.Append(c);
        }
        // Trailing backslashes are doubled so they cannot escape the closing quote; for example,
        // c:\d\ becomes "c:\d\\".
        sb.Append('\\', slashes * 2);
        sb.Append('"');
        return sb.ToString();
    }

    void Play()
    {
        string name = nameBox.Text.Trim();
        if (name.Length == 0)
        {
            statusLabel.Text = "Enter a character name first.";
            return;
        }
        // The name can only hold these characters, so it is wrapped in plain quotes below without
        // QuoteArg.
        if (!Regex.IsMatch(name, @"^[A-Za-z0-9_-]+$"))
        {
            statusLabel.Text = "Names may use letters, numbers, hyphen and underscore only.";
            return;
        }

        string exe = Path.Combine(root, "bin", "luanti.exe");
        if (!File.Exists(exe))
        {
            statusLabel.Text = "bin\\luanti.exe is missing from this folder.";
            return;
        }

        // The name is saved only after every check passes and just before launch.
        SaveRemembered();
        // This call must come before the ForceSetting below, because it forces enable_joysticks
        // back to true.
        EnsureTexturePath();

        // enable_joysticks = false keeps the engine from translating the pad into
        // keys, so the mapper and the engine cannot both act on one press.
        bool gamepad = customPad.Checked && DetectPad() > 0;
        ForceSetting("enable_joysticks", gamepad ? "false" : "true");

        ProcessStartInfo psi = new ProcessStartInfo(exe);
        psi.WorkingDirectory = root;
        psi.Arguments = "--config \"" + Path.Combine(root, "minetest.conf") + "\""
            + " --address " + SERVER_ADDRESS + " --port " + SERVER_PORT
            + " --name \"" + name + "\" --password " + QuoteArg(passBox.Text)
            + " --go";

        Process game;
        // If the start fails, the launcher stays visible with the message, although the settings
        // above have already been written.
        try { game = Process.Start(psi); }
        catch (Exception ex) { statusLabel.Text = "Could not start the game: " + ex.Message; return; }

        if (gamepad)
        {
            // The mapper is given the game's process id. Its thread is a background thread, so it
            // cannot keep the process alive once the launcher exits.
            mapper = new PadMapper(padCfg, (uint)game.Id);
            mapper.OpenSettingsRequested += delegate {
                // BeginInvoke queues ShowOverlay on the UI thread without blocking the thread that
                // raised the event.
                try { this.BeginInvoke((MethodInvoker)delegate { ShowOverlay(); }); }
                catch { }
            };
            new Thread(mapper.Run) { IsBackground = true }.Start();
        }
        // Registered whether or not the mapper runs, so Ctrl+F8 can open the overlay even when the
        // engine handles the pad.
        try { RegisterHotKey(this.Handle, HOTKEY_ID, MOD_CONTROL, VK_F8); } catch { }
        // The window is hidden rather than closed, so its message loop keeps running for the
        // hotkey, the mapper's overlay requests and HoldTitle's Invoke calls.
        Hide();

        ThreadPool.QueueUserWorkItem(delegate { HoldTitle(game); });
    }

    protected override void WndProc(ref Message m)
    {
        // Only a message of this type that carries this launcher's hotkey id is handled; every
        // other message goes to the base class.
        if (m.Msg == 0x0312  && m.WParam.ToInt32() == HOTKEY_ID)
        {
            ShowOverlay();
            return;
        }
        base.WndProc(ref m);
    }

    void ShowOverlay()
    {
        // The flag stops a hotkey press and a mapper request from opening two overlays. The
        // finally block clears it and UiMode even if the dialog throws.
        if (overlayOpen) return;
        overlayOpen = true;
        if (mapper != null) mapper.UiMode = true;   // pad drives the form, not the game
        try {
            try { using (ControllerForm f = new ControllerForm(padCfg, PadCfgPath, this.Icon, true))
                  { f.ShowDialog(); } }
            catch { }
        } finally {
            if (mapper != null) mapper.UiMode = false;
            overlayOpen = false;
        }
    }

    void HoldTitle(Process game)
    {
        // The game's main window title is kept as "The Shaft  -  Patch " followed by the local
        // version.
        string want = "The Shaft  -  Patch " + localVersion;
        try
        {
            // Give the window up to about three minutes to appear.
            int tries = 0;
            // Refresh is needed because Process caches MainWindowHandle and MainWindowTitle. After
            // 180 one-second polls without a window, the loop gives up waiting and moves on to the
            // exit watch.
            while (game.MainWindowHandle == IntPtr.Zero && tries < 180)
            {
                Thread.Sleep(1000);
                game.Refresh();
                tries++;
            }
            while (!game.HasExited)
            {
                game.Refresh();
                // The title is rewritten only when it differs, checked every 800 ms until the game
                // exits.
                if (game.MainWindowHandle != IntPtr.Zero && game.MainWindowTitle != want)
                    SetWindowTextW(game.MainWindowHandle, want);
                Thread.Sleep(800);
            }
        }
        catch { }
        if (mapper != null) mapper.Stop();
        // The hotkey is unregistered on the UI thread, the thread that registered it. Close then
        // ends Application.Run; if the form can no longer be invoked, the process exits directly.
        try { this.Invoke((MethodInvoker)delegate { UnregisterHotKey(this.Handle, HOTKEY_ID); }); } catch { }
        try { this.Invoke((MethodInvoker)delegate { Close(); }); }
        catch { Environment.Exit(0); }
    }

    void CheckForUpdate()
    {
        try
        {
            // This sets the protocol for the whole process before the manifest request.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            using (WebClient wc = new WebClient())
            {
                wc.Headers.Add("User-Agent", "TheShaftLauncher");
                string json = wc.DownloadString(ReadSetting("shaft_update_url", MANIFEST_URL));
                remoteVersion = Field(json, "version");
                remoteUrl = Field(json, "url");
            }
        }
        catch { return; }

        // Any version string that differs counts as an update, so remote "11" against local "12"
        // still shows the button. A failed download or a missing version field leaves the window
        // unchanged.
        if (string.IsNullOrEmpty(remoteVersion) || remoteVersion == localVersion) return;

        try
        {
            this.Invoke((MethodInvoker)delegate
            {
                updateButton.Text = "UPDATE TO PATCH " + remoteVersion;
                updateButton.Visible = true;
                statusLabel.Text = "A new patch is available. You can play now or update first.";
            });
        }
        catch { }
    }

    /// <summary>
    /// Returns the first string value for the key, with no escape handling, or null when the key is
    /// absent or its value is not a quoted string. For example, "version": "13" yields 13, while
    /// "version": 13 yields null.
    /// </summary>
    static string Field(string json, string key)
    {
        Match m = Regex.Match(json, "\"" + key + "\"\\s*:\\s*\"([^\"]*)\"");
        return m.Success ? m.Groups[1].Value : null;
    }

    void ApplyUpdate()
    {
        if (string.IsNullOrEmpty(remoteUrl)) return;
        // Both buttons stay disabled during the download; only a failed download turns them back
        // on.
        updateButton.Enabled = false;
        playButton.Enabled = false;
        progress.Visible = true;
        statusLabel.Text = "Downloading patch " + remoteVersion + "...";

        // The zip is saved in the temp folder under a name built from the remote version.
        string zip = Path.Combine(Path.GetTempPath(), "TheShaft-" + remoteVersion + ".zip");
        WebClient wc = new WebClient();
        wc.Headers.Add("User-Agent", "TheShaftLauncher");
        wc.DownloadProgressChanged += delegate(object s, DownloadProgressChangedEventArgs e)
        {
            // The value is capped at 100, the bar's default maximum, before it is applied on the
            // UI thread.
            try { this.Invoke((MethodInvoker)delegate { progress.Value = Math.Min(100, e.ProgressPercentage); }); } catch { }
        };
        wc.DownloadFileCompleted += delegate(object s, System.ComponentModel.AsyncCompletedEventArgs e)
        {
            // The client is disposed here because the asynchronous download owns it until this
            // event fires.
            wc.Dispose();
            try { this.Invoke((MethodInvoker)delegate
            {
                if (e.Error != null)
                {
                    statusLabel.Text = "Update failed: " + e.Error.Message;
                    updateButton.Enabled = true; playButton.Enabled = true; progress.Visible = false;
                    return;
                }
                StageAndRestart(zip);
            }); } catch { }
        };
        wc.DownloadFileAsync(new Uri(remoteUrl), zip);
    }

    // A running exe cannot be overwritten, so unpack to a staging folder, then hand
    // off to a tiny batch that waits for us to exit, copies the staged files over
    // this folder, and starts the launcher again. launcher.cfg and minetest.conf are
    // left out so saved settings survive an update.
    void StageAndRestart(string zip)
    {
        statusLabel.Text = "Unpacking...";
        string stage = Path.Combine(Path.GetTempPath(), "TheShaft-stage");
        try
        {
            // An earlier staging folder is removed first, because extraction fails on files that
            // already exist.
            if (Directory.Exists(stage)) Directory.Delete(stage, true);
            ZipFile.ExtractToDirectory(zip, stage);
        }
        catch (Exception ex)
        {
            statusLabel.Text = "Could not unpack: " + ex.Message;
            updateButton.Enabled = true; playButton.Enabled = true;
            return;
        }

        string source = stage;
        string[] subs = Directory.GetDirectories(stage);
        // When the archive wraps everything in a single top folder and has no version.txt at its
        // root, that folder is used as the source; for example, a zip holding only TheShaft\...
        // copies from stage\TheShaft.
        if (subs.Length == 1 && !File.Exists(Path.Combine(stage, "version.txt")))
            source = subs[0];

        string bat = Path.Combine(Path.GetTempPath(), "shaft-update.bat");
        StringBuilder sb = new StringBuilder();
        sb.AppendLine("@echo off");
        sb.AppendLine("echo Updating The Shaft...");
        sb.AppendLine(":wait");
        // The batch looks up this launcher's process id in tasklist. While it is still listed, the
        // batch waits one second and checks again, so copying starts only after the launcher has
        // exited.
        sb.AppendLine("tasklist /fi \"PID eq " + Process.GetCurrentProcess().Id + "\" | find \""
                      + Process.GetCurrentProcess().Id + "\" >nul && (timeout /t 1 /nobreak >nul & goto wait)");
        // /E copies all subfolders, /XF keeps the user's minetest.conf and launcher.cfg, and the
        // remaining switches silence the output.
        sb.AppendLine("robocopy \"" + source + "\" \"" + root
                      + "\" /E /XF minetest.conf launcher.cfg /NFL /NDL /NJH /NJS /NP >nul");
        sb.AppendLine("start \"\" \"" + Application.ExecutablePath + "\"");
        sb.AppendLine("rmdir /s /q \"" + stage + "\" 2>nul");
        // The batch deletes itself last, after starting the new launcher and removing the staging
        // folder.
        sb.AppendLine("del \"%~f0\" 2>nul");
        File.WriteAllText(bat, sb.ToString(), Encoding.ASCII);

        ProcessStartInfo psi = new ProcessStartInfo(bat);
        psi.WindowStyle = ProcessWindowStyle.Minimized;
        Process.Start(psi);
        // The launcher exits at once so the batch's wait loop can finish and the install files can
        // be overwritten.
        Environment.Exit(0);
    }

    /// <summary>
    /// Windows Forms needs a single-threaded apartment on the UI thread, for example for modal
    /// dialogs.
    /// </summary>
    [STAThread]
    public static void Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new ShaftLauncher());
    }
}
