/*
 * Checks that PadSettings writes and reads its text file the same way under any thread culture.
 * Also checks that loading a partial file keeps the defaults for missing keys and ignores keys it
 * does not know.
 */
using System.Globalization;
using System.IO;
using System.Threading;
using Xunit;

public class PadSettingsTests {
    static string TempFile() { return Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()); }

    [Fact]
    public void SaveThenLoadGivesTheSameValuesBackInAnyCulture() {
        string path = TempFile();
        CultureInfo culture = Thread.CurrentThread.CurrentCulture;
        try {
            // German formatting uses a comma as the decimal separator, so the expected 1.50 shows
            // that numbers are written culture-invariantly with two decimals.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            PadSettings s = PadSettings.Defaults();
            s.LeftDeadzone = 5000; s.RightDeadzone = 9000; s.TriggerThreshold = 100;
            s.LookSensitivity = 1.5; s.WalkThreshold = 0.4; s.InvertY = true; s.SwapSticks = true;
            s.Map["A"] = "Hotbar 5";
            s.Save(path);
            Assert.Contains("LookSensitivity = 1.50", File.ReadAllLines(path));

            PadSettings r = PadSettings.Load(path);
            Assert.Equal(new object[] { 5000, 9000, 100, 1.5, 0.4, true, true },
                new object[] { r.LeftDeadzone, r.RightDeadzone, r.TriggerThreshold, r.LookSensitivity, r.WalkThreshold, r.InvertY, r.SwapSticks });
            Assert.Equal(s.Map, r.Map);
        } finally {
            // Restored in finally so that later tests on this thread keep their culture.
            Thread.CurrentThread.CurrentCulture = culture;
            File.Delete(path);
        }
    }

    [Fact]
    public void LoadKeepsDefaultsForMissingKeysAndTakesOnlyWhatItKnows() {
        string path = TempFile();
        // Turbo is expected to be dropped, B = Hotbar 5 replaces one default binding, and InvertY
        // is expected to stay false even though the file says True.
        File.WriteAllLines(path, new[] { "TriggerThreshold = 90", "InvertY = True", "Turbo = Jump (Space)", "B = Hotbar 5" });
        PadSettings r = PadSettings.Load(path);
        File.Delete(path);
        PadSettings d = PadSettings.Defaults();

        Assert.Equal(90, r.TriggerThreshold);
        Assert.Equal(d.LeftDeadzone, r.LeftDeadzone);
        Assert.Equal(d.LookSensitivity, r.LookSensitivity);
        Assert.False(r.InvertY);
        Assert.False(r.Map.ContainsKey("Turbo"));
        Assert.Equal("Hotbar 5", r.Map["B"]);
        Assert.Equal(d.Map["A"], r.Map["A"]);
    }
}
