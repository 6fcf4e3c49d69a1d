using System.IO;
using System.Linq;
using System.Threading;

// Drives the pad and desktop stand-ins through their files in the current directory.
static class StandIns {
    // Sets the pad's state in one step, so that the pad stand-in never reads half a line.
    public static void Pad(string state) {
        File.WriteAllText("pad.tmp", state);
        if (File.Exists("pad.txt")) File.Replace("pad.tmp", "pad.txt", null);
        else File.Move("pad.tmp", "pad.txt");
    }

    // The lines that SendInput has logged so far.
    public static string[] Sent() {
        return File.Exists("input.log") ? File.ReadAllLines("input.log") : new string[0];
    }

    // Waits up to five seconds for the line in input.log; true when it came.
    public static bool WaitFor(string line) {
        for (int i = 0; i < 100 && !Sent().Contains(line); i++) Thread.Sleep(50);
        return Sent().Contains(line);
    }
}
