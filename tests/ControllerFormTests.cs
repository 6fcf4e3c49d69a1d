/*
 * Opens ControllerForm non-modally, edits one binding and one number, then clicks a button found
 * by its caption. The tests check that SAVE changes both the passed settings and the file, while
 * CANCEL changes neither.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

public class ControllerFormTests
{
    // Opens the dialog on cfg, binds A to Hotbar 5 and sets the trigger threshold to 100,
    // then presses the named button.
    static void EditAndPress(PadSettings cfg, string path, string button)
    {
        using (ControllerForm f = new ControllerForm(cfg, path, null, false))
        {
            // Shown so the controls are visible, since PerformClick does nothing on a button that
            // cannot be selected.
            f.Show();
            f.Controls.OfType<ComboBox>().First().SelectedItem = "Hotbar 5";   // A comes first
            // Index 2 because the number boxes are added in this order: left deadzone, right
            // deadzone, trigger threshold.
            f.Controls.OfType<NumericUpDown>().ElementAt(2).Value = 100;       // trigger threshold
            f.Controls.OfType<Button>().Single(b => b.Text == button).PerformClick();
        }
    }

    [Fact]
    public void SaveWritesIntoTheSameSettingsAndTheFile()
    {
        string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        PadSettings cfg = PadSettings.Defaults();
        EditAndPress(cfg, path, "SAVE");

        Assert.Equal("Hotbar 5", cfg.Map["A"]);
        Assert.Equal(100, cfg.TriggerThreshold);
        PadSettings saved = PadSettings.Load(path);
        File.Delete(path);
        Assert.Equal("Hotbar 5", saved.Map["A"]);
        Assert.Equal(100, saved.TriggerThreshold);
    }

    [Fact]
    public void CancelLeavesSettingsAndFileAlone()
    {
        string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        PadSettings cfg = PadSettings.Defaults();
        EditAndPress(cfg, path, "CANCEL");

        Assert.Equal(PadSettings.Defaults().Map, cfg.Map);
        Assert.Equal(60, cfg.TriggerThreshold);
        // The random path never existed, so its absence shows that CANCEL wrote nothing.
        Assert.False(File.Exists(path));
    }
}
