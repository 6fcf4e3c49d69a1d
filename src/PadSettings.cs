/*
 * Holds the tuning values and button map that PadMapper reads. Load starts from Defaults and
 * overwrites only the fields named by valid lines, so a missing file, an unknown key or an
 * unparsable number keeps the default. Save writes the fixed fields and then one line per
 * PadMapper input. Numbers are read and written with the invariant culture, so a file reads the
 * same on any locale.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Globalization;

/// <summary>Editable controller settings, stored as a "key = value" text file.</summary>
public class PadSettings {
    public int LeftDeadzone = 7000;
    /// <summary>
    /// Stick-axis units (range -32768..32767); PadMapper passes this to Curve for the look stick.
    /// </summary>
    public int RightDeadzone = 7000;
    /// <summary>
    /// Compared with trigger values 0-255; a trigger counts as pressed only above it.
    /// </summary>
    public int TriggerThreshold = 60;
    /// <summary>
    /// Multiplies Curve's full-tilt step of 22, so 0.5 caps a poll's move at 11.
    /// </summary>
    public double LookSensitivity = 1.0;
    public bool InvertY = false;
    public double WalkThreshold = 0.28;   // left-stick fraction that counts as pressing a direction
    public bool SwapSticks = false;       // right stick walks, left stick looks
    /// <summary>
    /// Maps input name to action name. Defaults fills it with every input.
    /// </summary>
    public Dictionary<string, string> Map = new Dictionary<string, string>();

    public static PadSettings Defaults() {
        return new PadSettings { Map = PadMapper.DefaultMap() };
    }

    /// <summary>
    /// Lines are trimmed. Lines starting with '#', lines with no '=', and lines starting with '='
    /// are skipped. The split is at the first '=', so "A = Jump (Space)" gives key "A". Any
    /// exception ends reading and returns what was parsed up to then.
    /// </summary>
    public static PadSettings Load(string path) {
        PadSettings s = Defaults();
        try {
            if (!File.Exists(path)) return s;
            foreach (string line in File.ReadAllLines(path)) {
                string t = line.Trim();
                if (t.Length == 0 || t.StartsWith("#")) continue;
                int eq = t.IndexOf('=');
                if (eq <= 0) continue;
                string key = t.Substring(0, eq).Trim();
                string value = t.Substring(eq + 1).Trim();
                switch (key) {
                    case "LeftDeadzone": s.LeftDeadzone = ParseInt(value, s.LeftDeadzone); break;
                    case "RightDeadzone": s.RightDeadzone = ParseInt(value, s.RightDeadzone); break;
                    case "TriggerThreshold": s.TriggerThreshold = ParseInt(value, s.TriggerThreshold); break;
                    case "LookSensitivity": s.LookSensitivity = ParseDouble(value, s.LookSensitivity); break;
                    case "WalkThreshold": s.WalkThreshold = ParseDouble(value, s.WalkThreshold); break;
                    // Only the exact lowercase text "true" sets the flag. Anything else, including
                    // "True", clears it.
                    case "InvertY": s.InvertY = value == "true"; break;
                    case "SwapSticks": s.SwapSticks = value == "true"; break;
                    // Map values are taken as written and not checked against ACTIONS; an unknown
                    // action name later does nothing in Fire.
                    default: if (s.Map.ContainsKey(key)) s.Map[key] = value; break;
                }
            }
        } catch { }
        return s;
    }

    /// <summary>
    /// Header lines start with '#' and the separator line is empty, so Load skips both. Decimals
    /// keep two places, e.g. 1.234 is saved as 1.23. A map missing an input throws before the file
    /// is written, and that error is swallowed like any other.
    /// </summary>
    public void Save(string path) {
        try {
            List<string> lines = new List<string>();
            lines.Add("# The Shaft - controller settings. Editable in game: press the");
            lines.Add("# button bound to \"Controller Settings\" (right stick click by default).");
            lines.Add("LeftDeadzone = " + LeftDeadzone);
            lines.Add("RightDeadzone = " + RightDeadzone);
            lines.Add("TriggerThreshold = " + TriggerThreshold);
            lines.Add("LookSensitivity = " + LookSensitivity.ToString("0.00", CultureInfo.InvariantCulture));
            lines.Add("WalkThreshold = " + WalkThreshold.ToString("0.00", CultureInfo.InvariantCulture));
            lines.Add("InvertY = " + (InvertY ? "true" : "false"));
            lines.Add("SwapSticks = " + (SwapSticks ? "true" : "false"));
            lines.Add("");
            foreach (string input in PadMapper.INPUTS) lines.Add(input + " = " + Map[input]);
            File.WriteAllLines(path, lines.ToArray());
        } catch { }
    }

    /// <summary>
    /// Accepts an optional sign and surrounding spaces. A failed parse returns the fallback, which
    /// Load passes as the current value.
    /// </summary>
    static int ParseInt(string v, int fallback) {
        int r; return int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out r) ? r : fallback;
    }
    static double ParseDouble(string v, double fallback) {
        double r; return double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out r) ? r : fallback;
    }
}
