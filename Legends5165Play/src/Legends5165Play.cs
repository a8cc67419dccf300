/*
 * Checks that the game folder, the saved window-size preset and the files it was saved against all
 * still match, then starts the client loader. The preset is found in the saved preset list by the
 * selected name, and each listed file's SHA-256 is compared with the value recorded in that
 * preset. A launch mutex is held while a bundled updater is installed, the running-client count is
 * checked and the loader runs to completion. Every failure becomes a message, either in a dialog
 * or on standard error in verify mode.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

static class Legends5165Play {
    /// <summary>
    /// Every relative path below is resolved against the executable's own folder, not the current
    /// directory.
    /// </summary>
    static readonly string Root = AppDomain.CurrentDomain.BaseDirectory;
    static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

    /// <summary>
    /// Returns the SHA-256 digest as uppercase hex with no separators. Callers compare it with
    /// ordinal string equality, so stored hashes must use the same case.
    /// </summary>
    static string Hash(string path) {
        using (FileStream stream = File.OpenRead(path)) using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
    }

    static void InstallUpdater() {
        string source = Path.Combine(Root, ".launcher\\Legends5165Updater.exe");
        if (!File.Exists(source)) return;
        Dictionary<string, object> release = (Dictionary<string, object>)Json.DeserializeObject(File.ReadAllText(Path.Combine(Root, ".client-release.json")));
        // Installs only for release version 5165 on the PRD channel and returns silently for
        // anything else.
        if (Convert.ToInt32(release["clientVersion"]) != 5165 || (string)release["channel"] != "PRD") return;
        // The bundled copy is verified before anything is written, so a bad payload never reaches
        // the target.
        if (Hash(source) != "A57506B2919F2D1771500F79C4F2E442C41F0022467BD92B6BBA669610B03F7C") throw new Exception("Updater payload checksum mismatch. Close clients and retry the update.");
        string target = Path.Combine(Root, "Legends5165Updater.exe");
        // Skips the install when the target already carries the expected hash.
        if (File.Exists(target) && Hash(target) == "A57506B2919F2D1771500F79C4F2E442C41F0022467BD92B6BBA669610B03F7C") return;
        // The session-wide named mutex serializes installs. An abandoned mutex still counts as
        // acquired.
        using (Mutex mutex = new Mutex(false, "Local\\Legends5165Updater")) {
            bool locked = false;
            try { locked = mutex.WaitOne(20000); } catch (AbandonedMutexException) { locked = true; }
            if (!locked) throw new Exception("Updater is still running. Try again shortly.");
            try {
                // Copying to a side file first lets File.Replace swap the target in one step,
                // keeping the old copy as ".previous".
                string next = target + ".next"; string old = target + ".previous";
                File.Copy(source, next, true);
                // Allows up to 50 attempts, 100 ms apart (about 4.9 s of sleeping), while the
                // target is locked. An IOException on the last attempt is rethrown.
                for (int attempt = 0; ; attempt++) {
                    try {
                        if (File.Exists(target)) File.Replace(next, target, old);
                        else File.Move(next, target);
                        break;
                    } catch (IOException) {
                        if (attempt >= 49) throw;
                        Thread.Sleep(100);
                    }
                }
                // Re-hashes after the swap to confirm the installed file matches.
                if (Hash(target) != "A57506B2919F2D1771500F79C4F2E442C41F0022467BD92B6BBA669610B03F7C") throw new Exception("Installed updater checksum mismatch.");
            } finally { if (locked) mutex.ReleaseMutex(); }
        }
    }

    [STAThread]
    static int Main(string[] args) {
        // Verify mode applies only when the single argument is exactly this flag. Any other
        // arguments are rejected below.
        bool verify = args.Length == 1 && args[0] == "--verify-preset";
        // Errors are caught at the end of Main: verify mode writes them to standard error,
        // otherwise they are shown in a dialog, and either way Main returns 1.
        try {
            if (args.Length != 0 && !verify) throw new Exception("Unsupported option.");
            if (!File.Exists(Path.Combine(Root, ".native-preview-marker"))) throw new Exception("Put Legends5165Play.exe in your 5165 game folder.");
            if (File.Exists(Path.Combine(Root, ".updates5165-pending"))) throw new Exception("An update is incomplete. Run the matching5165 updater before playing.");
            Dictionary<string, object> selected = (Dictionary<string, object>)Json.DeserializeObject(File.ReadAllText(Path.Combine(Root, ".native-preview\\selected.json")));
            object[] profiles = (object[])Json.DeserializeObject(File.ReadAllText(Path.Combine(Root, ".native-preview\\profiles.json")));
            Dictionary<string, object> matched = null; int count = 0;
            // Counts every profile whose name matches, so both a missing name and a duplicated
            // name fail the check below.
            foreach (object item in profiles) { Dictionary<string, object> profile = (Dictionary<string, object>)item; if ((string)profile["name"] == (string)selected["name"]) { matched = profile; count++; } }
            if (count != 1) throw new Exception("Choose and save a window size in Legends5165Settings.exe first.");
            Dictionary<string, object> saved = (Dictionary<string, object>)matched["files"];
            // Each key names the hash entry in the profile's "files" map, and each value is the
            // file's path under Root.
            Dictionary<string, string> fields = new Dictionary<string, string> { {"Conquer.exe", "Conquer.exe"}, {"Legends5165ParityPreview.exe", "Legends5165ParityPreview.exe"}, {"GUI.ini", "ini\\GUI.ini"}, {"info.ini", "ini\\info.ini"}, {"TitleBarBk1024.bmp", "data\\main\\TitleBarBk1024.bmp"} };
            // A key absent from that map throws and ends up in the shared error handler.
            foreach (KeyValuePair<string, string> field in fields) if (Hash(Path.Combine(Root, field.Value)) != (string)saved[field.Key]) throw new Exception("Saved profile files differ. Close Conquer and save the window size again in Settings.");
            if (verify) { Console.WriteLine("PRESET " + matched["name"]); return 0; }
            Rectangle work = Screen.PrimaryScreen.WorkingArea;
            // Reserves 20 extra pixels of height. For example, a 1024×768 preset needs a working
            // area at least 1024 wide and 788 tall.
            if (Convert.ToInt32(matched["width"]) > work.Width || Convert.ToInt32(matched["height"]) + 20 > work.Height) throw new Exception("Your saved " + matched["name"] + " no longer fits this screen. Open Legends5165Settings.exe and choose a smaller size.");
            using (Mutex mutex = new Mutex(false, "Local\\Legends5165ClientLaunch")) {
                bool locked = false;
                try { locked = mutex.WaitOne(20000); } catch (AbandonedMutexException) { locked = true; }
                if (!locked) throw new Exception("Another client is starting. Try again shortly.");
                try {
                    InstallUpdater();
                    // The count is checked while the launch mutex is held, so two launchers cannot
                    // both pass at four running clients.
                    if (Process.GetProcessesByName("Conquer").Length >= 5) throw new Exception("Up to five Conquer clients can run at once. Close one before opening another.");
                    ProcessStartInfo psi = new ProcessStartInfo(); psi.FileName = Path.Combine(Root, "Legends5165ParityPreview.exe"); psi.WorkingDirectory = Root; psi.UseShellExecute = true;
                    // Blocks until the loader exits and treats any nonzero exit code as a failed
                    // start.
                    using (Process process = Process.Start(psi)) { process.WaitForExit(); if (process.ExitCode != 0) throw new Exception("The client loader could not start. Check its error message before trying again."); }
                } finally { mutex.ReleaseMutex(); }
            }
            return 0;
        } catch (Exception error) { if (verify) Console.Error.WriteLine(error.Message); else MessageBox.Show(error.Message, "Legends Reborn 5165", MessageBoxButtons.OK, MessageBoxIcon.Error); return 1; }
    }
}
