/*
 * Builds a fixed-size dialog with one drop-down per pad input, five number boxes and two check
 * boxes, each preset from the PadSettings it is handed. The controls hold every edit until the
 * SAVE button is clicked. That click copies the values back into the same settings object and then
 * writes it to path, so CANCEL, Escape or closing the window leave both the object and the file
 * untouched. The combo boxes sit in boxes at the same index as their input in PadMapper.INPUTS,
 * and Save depends on that to pair each selection with its input.
 */
using System.Drawing;
using System.Windows.Forms;

// Controller settings: one action per pad input and the stick/trigger tuning. Save writes into
// the PadSettings object it was given, which a running PadMapper reads on every poll.
public class ControllerForm : Form
{
    PadSettings cfg;
    string path;
    /// <summary>
    /// Indexed like PadMapper.INPUTS: boxes[i] holds the binding of INPUTS[i], and Save walks the
    /// two together.
    /// </summary>
    ComboBox[] boxes = new ComboBox[PadMapper.INPUTS.Length];
    NumericUpDown leftDead, rightDead, trigger, look, walk;
    CheckBox invertY, swapSticks;

    public ControllerForm(PadSettings cfg, string path, Icon icon, bool inGame)
    {
        this.cfg = cfg;
        this.path = path;
        Text = "Controller Settings";
        if (icon != null) Icon = icon;
        ClientSize = new Size(620, 380);
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.FromArgb(12, 10, 14);
        // In game the launcher is hidden and the game is in front.
        TopMost = inGame;

        for (int i = 0; i < PadMapper.INPUTS.Length; i++)
        {
            // Two columns of eight rows: inputs 0 to 7 go left at x 20 and the rest at x 320; for
            // example i = 9 gives x 320 and y = 16 + 1 * 28 = 44.
            int x = i < 8 ? 20 : 320;
            int y = 16 + (i % 8) * 28;
            Controls.Add(MakeText(PadMapper.INPUTS[i], x, y + 3, 100));
            ComboBox box = new ComboBox();
            box.Bounds = new Rectangle(x + 100, y, 180, 22);
            box.DropDownStyle = ComboBoxStyle.DropDownList;
            box.BackColor = Color.FromArgb(26, 22, 28);
            box.ForeColor = Color.Gainsboro;
            box.Font = new Font("Segoe UI", 9f);
            box.Items.AddRange(PadMapper.ACTIONS);
            box.SelectedItem = cfg.Map[PadMapper.INPUTS[i]];
            Controls.Add(box);
            boxes[i] = box;
        }

        // Whole-number boxes: both deadzones go up to 32767, the full stick value the tests feed
        // in, and the trigger threshold goes up to 255.
        leftDead = MakeNumber("Left deadzone", 20, 252, 32767, 0, cfg.LeftDeadzone);
        rightDead = MakeNumber("Right deadzone", 20, 280, 32767, 0, cfg.RightDeadzone);
        trigger = MakeNumber("Trigger threshold", 20, 308, 255, 0, cfg.TriggerThreshold);
        // Two decimal places with 0.05 steps: sensitivity runs from 0 to 10 and walk threshold
        // from 0 to 1, with the stored doubles passed through decimal.
        look = MakeNumber("Look sensitivity", 320, 252, 10, 2, (decimal)cfg.LookSensitivity);
        walk = MakeNumber("Walk threshold", 320, 280, 1, 2, (decimal)cfg.WalkThreshold);

        invertY = new CheckBox();
        invertY.Text = "Invert Y";
        invertY.Bounds = new Rectangle(320, 308, 90, 20);
        invertY.ForeColor = Color.Gainsboro;
        invertY.Font = new Font("Segoe UI", 8.5f);
        invertY.Checked = cfg.InvertY;
        Controls.Add(invertY);

        swapSticks = new CheckBox();
        swapSticks.Text = "Swap sticks";
        swapSticks.Bounds = new Rectangle(420, 308, 100, 20);
        swapSticks.ForeColor = Color.Gainsboro;
        swapSticks.Font = new Font("Segoe UI", 8.5f);
        swapSticks.Checked = cfg.SwapSticks;
        Controls.Add(swapSticks);

        Button saveButton = new Button();
        saveButton.Text = "SAVE";
        saveButton.Bounds = new Rectangle(400, 344, 100, 24);
        saveButton.FlatStyle = FlatStyle.Flat;
        saveButton.BackColor = Color.FromArgb(30, 44, 34);
        saveButton.ForeColor = Color.FromArgb(140, 240, 150);
        saveButton.Font = new Font("Segoe UI", 8f, FontStyle.Bold);
        // A button's DialogResult closes a modal dialog only after its Click handlers have run, so
        // the settings are written before the caller sees OK.
        saveButton.DialogResult = DialogResult.OK;
        saveButton.Click += delegate { Save(); };
        Controls.Add(saveButton);

        Button cancelButton = new Button();
        cancelButton.Text = "CANCEL";
        cancelButton.Bounds = new Rectangle(510, 344, 100, 24);
        cancelButton.FlatStyle = FlatStyle.Flat;
        cancelButton.BackColor = Color.FromArgb(26, 22, 28);
        cancelButton.ForeColor = Color.Gainsboro;
        cancelButton.Font = new Font("Segoe UI", 8f, FontStyle.Bold);
        cancelButton.DialogResult = DialogResult.Cancel;
        Controls.Add(cancelButton);

        AcceptButton = saveButton;
        CancelButton = cancelButton;
    }

    void Save()
    {
        // Writes into the same Map instance, so a PadMapper holding cfg picks up the new bindings
        // on its next poll without being restarted.
        for (int i = 0; i < PadMapper.INPUTS.Length; i++)
            cfg.Map[PadMapper.INPUTS[i]] = (string)boxes[i].SelectedItem;
        cfg.LeftDeadzone = (int)leftDead.Value;
        cfg.RightDeadzone = (int)rightDead.Value;
        cfg.TriggerThreshold = (int)trigger.Value;
        cfg.LookSensitivity = (double)look.Value;
        cfg.WalkThreshold = (double)walk.Value;
        cfg.InvertY = invertY.Checked;
        cfg.SwapSticks = swapSticks.Checked;
        // The file is written last, after cfg has already changed, so the running mapper uses the
        // new values even if this write fails.
        cfg.Save(path);
    }

    Label MakeText(string text, int x, int y, int width)
    {
        return new Label { Text = text, Bounds = new Rectangle(x, y, width, 18),
                           ForeColor = Color.Gainsboro,
                           Font = new Font("Segoe UI", 9f) };
    }

    // A labelled number box from 0 to max, preset to value.
    NumericUpDown MakeNumber(string text, int x, int y, decimal max, int places, decimal value)
    {
        Controls.Add(MakeText(text, x, y + 3, 130));
        NumericUpDown n = new NumericUpDown();
        n.Bounds = new Rectangle(x + 130, y, 100, 22);
        n.BackColor = Color.FromArgb(26, 22, 28);
        n.ForeColor = Color.Gainsboro;
        n.Font = new Font("Segoe UI", 9f);
        // Maximum is set before Value because NumericUpDown throws ArgumentOutOfRangeException for
        // a Value outside Minimum to Maximum; Minimum stays at its default of 0.
        n.Maximum = max;
        n.DecimalPlaces = places;
        n.Increment = places == 0 ? 1 : 0.05m;
        n.Value = value;
        Controls.Add(n);
        return n;
    }
}
