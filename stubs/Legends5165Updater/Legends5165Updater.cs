// Stand-in for the production updater that Settings' "Save and play" and the desktop shortcut start.
// It has no update server to ask: it starts Legends5165Play.exe from its own folder, waits for it and
// exits with its exit code.
using System;
using System.Diagnostics;
using System.IO;

static class Legends5165Updater
{
    static int Main()
    {
        string root = AppDomain.CurrentDomain.BaseDirectory;
        using (var play = Process.Start(new ProcessStartInfo { FileName = Path.Combine(root, "Legends5165Play.exe"), WorkingDirectory = root, UseShellExecute = true })) { play.WaitForExit(); return play.ExitCode; }
    }
}
