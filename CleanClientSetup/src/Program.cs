/*
 * Installs a game client from an archive that sits beside the executable, either from a small
 * setup window or headless through a command-line flag. Install checks the whole archive's SHA-256
 * and then reads a JSON manifest inside it. It validates every listed entry before writing
 * anything, then extracts and re-hashes each file. The window runs Install on a BackgroundWorker
 * and relays progress to its controls. After success, the same button launches a settings program
 * from the new folder.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Windows.Forms;

internal static class CleanClientSetup
{
    /// <summary>
    /// Expected uppercase hex digest of the whole archive, compared in Install before the archive
    /// is opened.
    /// </summary>
    const string PayloadHash = "162C1E71BE636D6E4887927980AAF679556CC4F2B70CC0E6BD7F20264DE65E12";
    static string Payload { get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ClientData.zip"); } }
    /// <summary>
    /// BitConverter yields "AB-CD-..." in uppercase, so stripping the dashes gives the same form as
    /// PayloadHash and the manifest values; the later != comparisons are case-sensitive.
    /// </summary>
    static string Hash(string path) { using (var f=File.OpenRead(path)) using (var sha=SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(f)).Replace("-", ""); }
    static string SafePath(string root, string name)
    {
        // Rooted names and any colon are rejected before combining, because Path.Combine would
        // otherwise discard the root.
        if (Path.IsPathRooted(name) || name.IndexOf(':') >= 0) throw new Exception("Unsafe archive path");
        string full = Path.GetFullPath(Path.Combine(root, name.Replace('/', Path.DirectorySeparatorChar)));
        // The root is trimmed and one separator is appended so a sibling such as C:\Games\X2 is
        // not taken as inside C:\Games\X; "../y" under C:\Games\X resolves to C:\Games\y and
        // throws.
        if (!full.StartsWith(root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new Exception("Archive escapes installation folder");
        return full;
    }
    static void Install(string destination, Action<int,string> progress)
    {
        destination = Path.GetFullPath(destination);
        // Only a path that does not yet exist is accepted, so no earlier install can be
        // overwritten.
        if (Directory.Exists(destination) || File.Exists(destination)) throw new Exception("Choose a NEW folder. Existing client folders will not be overwritten.");
        if (Process.GetProcessesByName("Conquer").Length != 0) throw new Exception("Close Conquer clients before installing.");
        progress(0, "Verifying complete client package...");
        if (!File.Exists(Payload) || Hash(Payload) != PayloadHash) throw new Exception("ClientData.zip is missing or its hash differs. Keep it beside this installer and recopy the complete package.");
        using (var zip = ZipFile.OpenRead(Payload))
        {
            var manifestEntry = zip.GetEntry("client-manifest.json"); if (manifestEntry == null) throw new Exception("Manifest missing");
            // A top-level JSON array deserializes to object[]; any other shape fails the cast. The
            // length limit is raised to 16,000,000 characters.
            object[] files; using (var r=new StreamReader(manifestEntry.Open())) files=(object[])new JavaScriptSerializer{ MaxJsonLength=16000000 }.DeserializeObject(r.ReadToEnd());
            long total=0; HashSet<string> names=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // This first pass writes nothing: it checks each path, rejects duplicates and entries
            // absent from the archive, and sums the declared sizes.
            foreach(object o in files) { var map=(Dictionary<string,object>)o; string name=(string)map["path"]; SafePath(destination,name); if(!names.Add(name) || zip.GetEntry(name)==null) throw new Exception("Invalid manifest"); total+=Convert.ToInt64(map["bytes"]); }
            // The archive must hold exactly the listed files plus the manifest, e.g. 1000 listed
            // entries require 1001 archive entries.
            if(zip.Entries.Count!=files.Length+1) throw new Exception("Unexpected files in payload");
            // A 100,000,000-byte margin is added, so 1.4e9 declared bytes need at least 1.5e9
            // bytes free.
            var drive=new DriveInfo(Path.GetPathRoot(destination)); if(drive.AvailableFreeSpace < total+100000000) throw new Exception("Insufficient free disk space");
            Directory.CreateDirectory(destination); int verified=0;
            foreach(object o in files)
            {
                var map=(Dictionary<string,object>)o; string name=(string)map["path"]; string output=SafePath(destination,name); Directory.CreateDirectory(Path.GetDirectoryName(output));
                // CreateNew throws if the file already exists, which backs up the duplicate-name
                // check.
                using(var input=zip.GetEntry(name).Open()) using(var fs=new FileStream(output,FileMode.CreateNew,FileAccess.Write)) input.CopyTo(fs);
                // On a mismatch, files already written stay on disk, as the message says.
                if(new FileInfo(output).Length != Convert.ToInt64(map["bytes"]) || Hash(output)!=(string)map["sha256"]) throw new Exception("Verification failed: "+name+". Incomplete installation retained at "+destination);
                // Progress is reported on every 100th file and on the last one: 250 of 1000 gives
                // 25%, and the last file always gives 100%.
                verified++; if(verified%100==0 || verified==files.Length) progress(verified*100/files.Length, "Installing and verifying files: "+verified+" / "+files.Length);
            }
            // The manifest is copied only after every file has passed verification.
            using(var input=manifestEntry.Open()) using(var fs=new FileStream(Path.Combine(destination,"client-manifest.json"),FileMode.CreateNew)) input.CopyTo(fs);
        }
        // The receipt is written last, so it exists only after a run that completed without an
        // exception.
        File.WriteAllText(Path.Combine(destination,"installation-receipt.txt"),"Verified full installation\r\nUTC="+DateTime.UtcNow.ToString("o")+"\r\nPayload SHA256="+PayloadHash+"\r\n");
    }
    static void Shortcut(string destination)
    {
        // WScript.Shell is created through COM and used late-bound via dynamic.
        Type shellType = Type.GetTypeFromProgID("WScript.Shell");
        dynamic shell = Activator.CreateInstance(shellType);
        string shortcut=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),"Legends Reborn 5165 Beta Play.lnk");
        // An existing shortcut with this name is left unchanged.
        if(File.Exists(shortcut)) return;
        dynamic link=shell.CreateShortcut(shortcut);
        link.TargetPath=Path.Combine(destination,"Legends5165Updater.exe"); link.WorkingDirectory=destination; link.IconLocation=Path.Combine(destination,"Legends5165Play.exe")+",0"; link.Description="5165 client with production updater"; link.Save();
    }
    [STAThread] static int Main(string[] args)
    {
        // Headless mode prints only the final 100% message. Any failure escapes Main as an
        // exception instead of reaching the PASS line.
        if(args.Length==2 && args[0]=="--verify-install")
        {
            Install(args[1],delegate(int percent,string text){ if(percent==100) Console.WriteLine(text); });
            Console.WriteLine("PASS full payload extraction and per-file SHA256 verification"); return 0;
        }
        Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
        Form form=new Form{ Icon=Icon.ExtractAssociatedIcon(Application.ExecutablePath), Text="Legends Reborn 5165 Beta Setup", ClientSize=new Size(570,280), StartPosition=FormStartPosition.CenterScreen, FormBorderStyle=FormBorderStyle.FixedDialog, MaximizeBox=false, Font=new Font("Segoe UI",10) };
        Label label=new Label{ Text="Install the complete 5165 client.\r\nExisting client folders stay untouched. Sign in with your 5165 or migrated account.", Location=new Point(20,18), Size=new Size(530,48) };
        TextBox box=new TextBox{ Text=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Legends Reborn\\5165 Beta"), Location=new Point(20,82), Size=new Size(430,26) };
        // A fixed subfolder is appended to the chosen parent, so the new-folder rule in Install is
        // met.
        Button browse=new Button{ Text="Browse...", Location=new Point(460,80), Size=new Size(90,28) }; browse.Click+=delegate{ using(FolderBrowserDialog d=new FolderBrowserDialog{ Description="Choose the PARENT folder. A new Legends Reborn 5165 Beta folder will be created."}) if(d.ShowDialog()==DialogResult.OK) box.Text=Path.Combine(d.SelectedPath,"Legends Reborn 5165 Beta"); };
        CheckBox shortcut=new CheckBox{ Text="Create desktop shortcut", Checked=true, Location=new Point(20,120), AutoSize=true };
        Label status=new Label{ Text="Requires about 1.5 GB free space. No account or password included.", Location=new Point(20,152), Size=new Size(530,40) };
        ProgressBar bar=new ProgressBar{ Location=new Point(20,195), Size=new Size(530,18) }; Button install=new Button{ Text="Install", Location=new Point(330,230), Size=new Size(105,32) }, close=new Button{ Text="Close", Location=new Point(445,230), Size=new Size(105,32) };
        // While busy, FormClosing is cancelled so the window cannot close during extraction.
        bool busy=false; close.Click+=delegate{ form.Close(); }; form.FormClosing+=delegate(object sender,FormClosingEventArgs e){ if(busy) e.Cancel=true; };
        // After a success the button text is "Set window size", and a click then starts the
        // settings program instead of installing. The path and checkbox state are read here on the
        // UI thread, before the worker starts.
        install.Click+=delegate{ string destination=box.Text; bool makeShortcut=shortcut.Checked; if(install.Text=="Set window size") { ProcessStartInfo settings=new ProcessStartInfo{ FileName=Path.Combine(destination,"Legends5165Settings.exe"), WorkingDirectory=destination, UseShellExecute=true }; Process.Start(settings); form.Close(); return; } busy=true; install.Enabled=box.Enabled=browse.Enabled=close.Enabled=shortcut.Enabled=false; var worker=new BackgroundWorker{ WorkerReportsProgress=true };
            worker.ProgressChanged+=delegate(object s,ProgressChangedEventArgs e){ bar.Value=e.ProgressPercentage; status.Text=(string)e.UserState; };
            // DoWork runs off the UI thread. ReportProgress raises ProgressChanged back on the UI
            // thread, and an exception thrown here arrives as e.Error.
            worker.DoWork+=delegate{ Install(destination,delegate(int percent,string text){ worker.ReportProgress(percent,text); }); };
            // On error only Close is re-enabled. On success a failed shortcut is reported but does
            // not undo the install, and the Install button is relabelled and widened for the
            // settings step.
            worker.RunWorkerCompleted+=delegate(object s,RunWorkerCompletedEventArgs e){ busy=false; close.Enabled=true; if(e.Error!=null) { status.Text="Installation stopped. Existing clients are unchanged."; MessageBox.Show(form,e.Error.Message,"Setup stopped",MessageBoxButtons.OK,MessageBoxIcon.Error); } else { if(makeShortcut) { try{Shortcut(destination);}catch(Exception shortcutError){MessageBox.Show(form,"Client installed. Desktop shortcut could not be created: "+shortcutError.Message);} } status.Text="Choose your window size once. Later, use the Play shortcut."; bar.Value=100; install.Text="Set window size"; install.Width=125; install.Left=310; install.Enabled=true; } }; worker.RunWorkerAsync(); };
        form.Controls.AddRange(new Control[]{label,box,browse,shortcut,status,bar,install,close}); Application.Run(form); return 0;
    }
}
