/*
 * Tests ShaftLauncher by reaching into its private fields and methods through reflection. The
 * constructor copies the game's config and executable into a temporary folder, makes that folder
 * the current directory, connects a pad through the StandIns helpers and points the launcher at
 * the folder. Tests type into the launcher's boxes and press its buttons, then read the files left
 * by the started game and the input log, pumping window messages while they wait. Dispose kills
 * the started game, stops the pad mapper and removes the folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;
using static StandIns;

// The launcher window with its folder pointed at a game folder laid out in a temporary directory,
// which is also the current directory where the stand-ins read and write. A pad is connected.
public class LauncherTests : IDisposable
{
    readonly string cwd = Environment.CurrentDirectory;
    readonly string root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
    readonly ShaftLauncher launcher;

    public LauncherTests()
    {
        string game = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "game");
        Directory.CreateDirectory(Path.Combine(root, "bin"));
        File.Copy(Path.Combine(game, "minetest.conf"), Path.Combine(root, "minetest.conf"));
        File.Copy(Path.Combine(game, "bin", "luanti.exe"), Path.Combine(root, "bin", "luanti.exe"));
        // Must come before any Pad call, because the StandIns helpers use relative file names.
        Environment.CurrentDirectory = root;
        Pad("0000 0 0 0 0 0 0");
        launcher = new ShaftLauncher();
        // Replaces the launcher's folder by reflection, so its later reads and writes go to the
        // temporary copy.
        Field("root").SetValue(launcher, root);
        launcher.Show();
    }

    // The launcher is left undisposed: its game watcher still calls into it.
    public void Dispose()
    {
        // A game started by Play leaves its process id in foreground.pid; killing that process
        // keeps test runs from leaving it running.
        if (File.Exists("foreground.pid")) Process.GetProcessById(int.Parse(File.ReadAllText("foreground.pid"))).Kill();
        PadMapper mapper = (PadMapper)Field("mapper").GetValue(launcher);
        if (mapper != null) mapper.Stop();
        Thread.Sleep(200);   // the mapper's last poll and release still write here
        Environment.CurrentDirectory = cwd;
        // Deleted only after the current directory has moved away, because Windows will not remove
        // a directory that is in use as a current directory.
        Directory.Delete(root, true);
    }

    static FieldInfo Field(string name)
    {
        // A renamed field makes GetField return null, so these tests fail with
        // NullReferenceException at run time, not at compile time.
        return typeof(ShaftLauncher).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance);
    }

    T Control<T>(string name)
    {
        return (T)Field(name).GetValue(launcher);
    }

    // Types the name and password and presses PLAY; gives the status line.
    string Play(string name, string password)
    {
        Control<TextBox>("nameBox").Text = name;
        Control<TextBox>("passBox").Text = password;
        Control<Button>("playButton").PerformClick();
        return Control<Label>("statusLabel").Text;
    }

    // Runs the window's messages until done holds, for up to five seconds.
    static void Pump(Func<bool> done)
    {
        // 250 rounds of 20 ms make the five seconds; DoEvents lets the launcher's timers and
        // callbacks on this thread run while the test waits.
        for (int i = 0; i < 250 && !done(); i++)
        {
            Application.DoEvents();
            Thread.Sleep(20);
        }
    }

    [Fact]
    public void PlayChecksTheNameThenStartsTheGame()
    {
        Assert.Equal("Controller detected (port 1)", Control<Label>("padLabel").Text);
        Assert.Equal("Enter a character name first.", Play("", ""));
        Assert.Equal("Names may use letters, numbers, hyphen and underscore only.", Play("Two words", ""));
        Assert.False(File.Exists("game-args.txt"));

        // The quote and trailing backslashes check that the password reaches the game's command
        // line unchanged, line for line in game-args.txt.
        Play("Tester", "pa\"ss\\word\\");
        Pump(() => File.Exists("foreground.pid"));
        Assert.Equal(new[] { "--config", Path.Combine(root, "minetest.conf"), "--address", "203.0.113.20",
                             "--port", "30000", "--name", "Tester", "--password", "pa\"ss\\word\\", "--go" },
                     File.ReadAllLines("game-args.txt"));
        Assert.Equal("Tester", File.ReadAllText("launcher.cfg"));
        Assert.Contains("enable_joysticks = false", File.ReadAllLines("minetest.conf"));
    }

    [Fact]
    public void PadLayoutAndCustomMappingAreKeptInMinetestConf()
    {
        Control<ComboBox>("layoutBox").SelectedItem = "ps5";
        Control<CheckBox>("customPad").Checked = false;
        string[] conf = File.ReadAllLines("minetest.conf");
        Assert.Contains("joystick_type = ps5", conf);
        Assert.Contains("shaft_custom_pad = false", conf);
    }

    [Fact]
    public void ThePadsSettingsButtonOpensTheDialogOverTheGameAndThePadDrivesIt()
    {
        Play("Tester", "");
        Pump(() => File.Exists("foreground.pid"));
        bool topMost = false, clicked = false;
        System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
        timer.Interval = 50;
        // Runs on the UI thread during Pump and polls until a ControllerForm is open, then stops
        // itself at once so the checks below run a single time.
        timer.Tick += delegate
        {
            ControllerForm f = Application.OpenForms.OfType<ControllerForm>().FirstOrDefault();
            if (f == null) return;
            timer.Stop();
            topMost = f.TopMost;
            Pad("1000 0 0 0 0 0 0");
            clicked = WaitFor("mouse 0002 0 0 0");
            f.Close();
        };
        timer.Start();
        // This pad state is the one that asks the launcher to open the settings dialog.
        Pad("0080 0 0 0 0 0 0");
        // If the dialog never opens, the timer stays enabled, Pump gives up after five seconds and
        // both asserts fail.
        Pump(() => !timer.Enabled);

        Assert.True(topMost);
        Assert.True(clicked);
    }

    [Fact]
    public void TheUpdateCheckOffersOnlyAnotherVersion()
    {
        // Binding to port 0 lets the system pick a free port, which the HTTP server then listens
        // on.
        TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        string version = "41";
        HttpListener server = new HttpListener();
        server.Prefixes.Add("http://127.0.0.1:" + port + "/");
        server.Start();
        new Thread(delegate()
        {
            // The loop ends when server.Close makes GetContext throw, which the empty catch
            // swallows; version is read on every request, so changing it changes the next answer.
            try
            {
                while (true)
                {
                    HttpListenerContext c = server.GetContext();
                    byte[] body = Encoding.UTF8.GetBytes("{\"version\": \"" + version
                        + "\", \"url\": \"http://127.0.0.1:" + port + "/patch.zip\"}");
                    c.Response.OutputStream.Write(body, 0, body.Length);
                    c.Response.Close();
                }
            }
            catch { }
        }) { IsBackground = true }.Start();
        File.AppendAllText("minetest.conf", "shaft_update_url = http://127.0.0.1:" + port + "/latest.json\n");
        Field("localVersion").SetValue(launcher, "41");   // as version.txt would say
        MethodInfo check = typeof(ShaftLauncher).GetMethod("CheckForUpdate", BindingFlags.NonPublic | BindingFlags.Instance);
        Button update = Control<Button>("updateButton");

        // With the same version as localVersion the button stays hidden; with a different one it
        // shows, with the patch number in its caption.
        check.Invoke(launcher, null);
        Assert.False(update.Visible);
        version = "42";
        check.Invoke(launcher, null);
        server.Close();
        Assert.True(update.Visible);
        Assert.Equal("UPDATE TO PATCH 42", update.Text);
    }
}
