/*
 * A Windows Forms settings dialog that lets the player pick a game window size from a JSON list of
 * resolution profiles. It shows only the profiles that fit the primary screen's working area, and
 * preselects the size saved in selected.json. Saving checks that Conquer is not running and that
 * the PowerShell helper's SHA-256 matches a fixed value. It then runs the helper and re-reads
 * selected.json to confirm the new name and the recorded executable hashes. After that it either
 * reports success or starts the updater or Play launcher. A command-line self-test exercises the
 * same parsing and fit rules without any UI.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Windows.Forms;

internal static class Legends5165Settings
{
    private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
    private static readonly string Root = AppDomain.CurrentDomain.BaseDirectory;
    /// <summary>
    /// Compared with Hash output, which is uppercase hex with the dashes removed, so this must stay
    /// uppercase.
    /// </summary>
    private static string SelectorHash = "885C9C6EF3DB6ABA5E523F6A40DAB7291AF17872EEA9A237EFEAE88F1232F487";
    /// <summary>
    /// The display text spaces out the name and tags any profile 1024 wide, e.g. "1024x768" shows
    /// as "1024 x 768 (standard)".
    /// </summary>
    private sealed class Profile { public string Name; public int Width; public int Height; public override string ToString() { return Name.Replace("x", " x ") + (Width == 1024 ? " (standard)" : ""); } }
    private static List<Profile> ReadProfiles(string path)
    {
        // The top level must be a JSON array; an element that is not an object, or lacks name,
        // width or height, fails with a cast or key exception instead.
        var root = Json.DeserializeObject(File.ReadAllText(path)) as object[]; if (root == null) throw new InvalidOperationException("Invalid profile list.");
        var result = new List<Profile>();
        foreach (var item in root) { var d = (Dictionary<string, object>)item; string n = (string)d["name"]; int w = Convert.ToInt32(d["width"]), h = Convert.ToInt32(d["height"]);
            // The name must be exactly the width and height joined by "x", within 1024x768 to
            // 7680x4320; for example "1280x720" is rejected because 720 < 768. This also keeps the
            // name free of spaces for the PowerShell argument.
            if (n != w + "x" + h || w < 1024 || h < 768 || w > 7680 || h > 4320) throw new InvalidOperationException("Invalid resolution profile.");
            result.Add(new Profile { Name = n, Width = w, Height = h }); }
        return result;
    }
    /// <summary>
    /// Twenty pixels of height are reserved for the title bar, so a 1920x1080 profile does not fit
    /// a 1920x1080 area (1100 &gt; 1080).
    /// </summary>
    private static bool Fits(Profile p, int w, int h) { return p.Width <= w && p.Height + 20 <= h; }
    private static string Hash(string p) { using (var s=File.OpenRead(p)) using (var a=SHA256.Create()) return BitConverter.ToString(a.ComputeHash(s)).Replace("-",""); }
    [STAThread] private static int Main(string[] args)
    {
        // The self-test relies on profile order in the file: entry 4 must fit 1920x1040, entry 6
        // must not fit 1920x1080, and entry 5 must fit 1920x1200.
        if (args.Length == 2 && args[0] == "--self-test") { var profiles = ReadProfiles(args[1]); if (profiles.Count != 7) throw new Exception("Expected seven profiles"); if (!Fits(profiles[4],1920,1040) || Fits(profiles[6],1920,1080) || !Fits(profiles[5],1920,1200)) throw new Exception("Display bounds failed"); Console.WriteLine("PASS seven manifest profiles, fit filtering and title bar allowance"); return 0; }
        Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
        try
        {
            // Both files must sit beside the executable, since every path below is built from the
            // base directory.
            if (!File.Exists(Path.Combine(Root, ".native-preview-marker")) || !File.Exists(Path.Combine(Root, "Conquer.exe"))) throw new InvalidOperationException("Put Legends5165Settings.exe in the Native Preview game folder next to Conquer.exe.");
            if (File.Exists(Path.Combine(Root, ".updates5165-pending"))) throw new InvalidOperationException("Finish the pending client update before changing Settings.");
            var profiles = ReadProfiles(Path.Combine(Root, ".native-preview/profiles.json"));
            // The working area excludes the taskbar, so the fit check uses the usable screen space
            // and not the full resolution.
            Rectangle wa = Screen.PrimaryScreen.WorkingArea;
            var form = new Form { Text = "Legends Reborn - 5165 Settings", ClientSize = new Size(510, 245), StartPosition = FormStartPosition.CenterScreen, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, Font = new Font("Segoe UI", 10) };
            var label = new Label { Text = "Game window size", Location = new Point(22, 20), AutoSize = true };
            var list = new ComboBox { Location = new Point(22, 50), Size = new Size(465, 30), DropDownStyle = ComboBoxStyle.DropDownList };
            // Falls back to 1024x768 when selected.json is missing, is not a JSON object, or has
            // no name.
            string current="1024x768", currentFile=Path.Combine(Root, ".native-preview/selected.json"); if (File.Exists(currentFile)) { var c=Json.DeserializeObject(File.ReadAllText(currentFile)) as Dictionary<string,object>; if(c!=null&&c.ContainsKey("name")) current=(string)c["name"]; }
            foreach (var p in profiles) if (Fits(p, wa.Width, wa.Height)) { list.Items.Add(p); if(p.Name==current) list.SelectedItem=p; }
            // If the saved size is filtered out, the first fitting profile is chosen; with no
            // fitting profiles, both save buttons stay disabled.
            if (list.SelectedIndex < 0 && list.Items.Count > 0) list.SelectedIndex = 0;
            var help = new Label { Text = "Choose once. Normal launches keep your saved window size.\r\nUse the Play shortcut (5165 updater) for normal launches.\r\nOnly sizes fitting your screen (" + wa.Width + " x " + wa.Height + ") are listed.\r\nClose Conquer before changing the size.", Location = new Point(22, 88), Size = new Size(465, 88) };
            var saveOnly = false;
            var saveAndPlay = new Button { Text = "Save and play", Location = new Point(22, 187), Size = new Size(145, 34), Enabled = list.Items.Count>0 };
            var onlySave = new Button { Text = "Save", Location = new Point(265, 187), Size = new Size(105, 34), Enabled = list.Items.Count>0 };
            var cancel = new Button { Text = "Cancel", Location = new Point(382, 187), Size = new Size(105, 34), DialogResult = DialogResult.Cancel };
            saveAndPlay.Click += delegate
            {
                try
                {
                    if (Process.GetProcessesByName("Conquer").Length > 0) throw new InvalidOperationException("Close Conquer before changing the window size.");
                    var chosen = list.SelectedItem as Profile; if (chosen == null) return;
                    string helper = Path.Combine(Root, "Select-5165Resolution.ps1");
                    // The helper is hashed immediately before it is run, so an edited script is
                    // refused.
                    if (Hash(helper) != SelectorHash) throw new InvalidOperationException("Settings helper hash differs. Reinstall the supplied settings update.");
                    // Both buttons stay disabled while the helper runs, and the catch handler
                    // re-enables them after a failure.
                    saveAndPlay.Enabled = onlySave.Enabled = false;
                    var psi = new ProcessStartInfo { FileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "WindowsPowerShell\\v1.0\\powershell.exe"), Arguments = "-NoProfile -ExecutionPolicy Bypass -File \"" + helper + "\" -Resolution " + chosen.Name, WorkingDirectory = Root, UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
                    using (var p = Process.Start(psi))
                    {
                        // Stderr is drained asynchronously while stdout is read, so the child
                        // cannot block on a full pipe that nobody is reading.
                        var e = p.StandardError.ReadToEndAsync(); string o = p.StandardOutput.ReadToEnd(), t = e.Result;
                        p.WaitForExit();
                        if (p.ExitCode != 0) throw new InvalidOperationException("Could not apply resolution.\r\n" + t + o);
                    }
                    // Expects the helper to have rewritten selected.json with the chosen name and
                    // a files map of hashes; a missing key or wrong type throws and is shown as an
                    // error.
                    var selected = (Dictionary<string, object>)Json.DeserializeObject(File.ReadAllText(currentFile));
                    var files = (Dictionary<string, object>)selected["files"];
                    if ((string)selected["name"] != chosen.Name || Hash(Path.Combine(Root, "Conquer.exe")) != (string)files["Conquer.exe"] || Hash(Path.Combine(Root, "Legends5165ParityPreview.exe")) != (string)files["Legends5165ParityPreview.exe"]) throw new InvalidOperationException("Selected profile verification failed.");
                    // When the flag is false, the updater is preferred, with Legends5165Play.exe
                    // used only when the updater is absent.
                    if (saveOnly) MessageBox.Show(form, "Saved. Normal launches will use " + chosen.Name + ".\r\nUse the Play shortcut or Legends5165Updater.exe.", form.Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                    else Process.Start(new ProcessStartInfo { FileName = Path.Combine(Root, File.Exists(Path.Combine(Root, "Legends5165Updater.exe")) ? "Legends5165Updater.exe" : "Legends5165Play.exe"), WorkingDirectory = Root, UseShellExecute = true });
                    form.Close();
                }
                catch (Exception ex) { MessageBox.Show(form, ex.Message, "Legends Reborn Settings", MessageBoxButtons.OK, MessageBoxIcon.Error); saveAndPlay.Enabled = onlySave.Enabled = true; }
                finally { saveOnly = false; }
            };
            // Reuses the save-and-play handler with the flag set; that handler's finally block
            // clears the flag again whether it succeeds or fails.
            onlySave.Click += delegate { saveOnly = true; saveAndPlay.PerformClick(); };
            cancel.Click += delegate { form.Close(); };
            form.Controls.AddRange(new Control[] { label, list, help, saveAndPlay, onlySave, cancel });
            // Enter triggers Save without launching the game.
            form.AcceptButton = onlySave; form.CancelButton = cancel;
            Application.Run(form);
            return 0;
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Legends Reborn Settings", MessageBoxButtons.OK, MessageBoxIcon.Error); return 1; }
    }
}
