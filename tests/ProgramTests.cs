/*
 * Drives the setup, settings, helper and play programs through Client in the order a user would.
 * Most tests first install into a fresh temp folder. Settings or the helper script then saves a
 * resolution profile. Play then verifies or launches that saved profile. Each refusal case checks
 * the error text and also checks that nothing was written.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Web.Script.Serialization;
using Xunit;

public class SetupTests
{
    [Fact]
    public void VerifyInstallWritesAndChecksEveryManifestFile()
    {
        string folder = Client.NewFolder();
        var r = Client.Install(folder);
        // The manifest is a JSON array of objects, each with a relative "path" and a "sha256"
        // digest.
        var manifest = (object[])new JavaScriptSerializer().DeserializeObject(File.ReadAllText(Path.Combine(folder, "client-manifest.json")));
        Assert.Equal(0, r.Code);
        Assert.Contains("Installing and verifying files: " + manifest.Length + " / " + manifest.Length, r.Out);
        Assert.Contains("PASS full payload extraction and per-file SHA256 verification", r.Out);
        foreach (Dictionary<string, object> file in manifest) Assert.Equal((string)file["sha256"], Client.Hash(Path.Combine(folder, (string)file["path"])));
        Assert.True(File.Exists(Path.Combine(folder, "installation-receipt.txt")));
        // Apart from the manifest entries, only client-manifest.json and installation-receipt.txt
        // may exist, so any extra file written by setup fails the count.
        Assert.Equal(manifest.Length + 2, Directory.GetFiles(folder, "*", SearchOption.AllDirectories).Length);
    }

    [Fact]
    public void InstallRefusesExistingFoldersRunningClientsAndChangedPackages()
    {
        // An existing folder with one file in it must be rejected and left holding only that file.
        string existing = Directory.CreateDirectory(Client.NewFolder()).FullName, kept = Path.Combine(existing, "kept.txt");
        File.WriteAllText(kept, "");
        var r = Client.Install(existing);
        Assert.Contains("Choose a NEW folder. Existing client folders will not be overwritten.", r.Err);
        Assert.Equal(new[] { kept }, Directory.GetFileSystemEntries(existing));

        string conquer = Path.Combine(Directory.CreateDirectory(Client.NewFolder()).FullName, "Conquer");
        // A copy of sleep named Conquer gives the system a running process with that name for 60
        // seconds; it is killed even if Install throws.
        Client.Run("/", "cp", "/bin/sleep " + conquer);
        using (var running = Process.Start(new ProcessStartInfo(conquer, "60") { UseShellExecute = false }))
            try { r = Client.Install(Client.NewFolder()); } finally { running.Kill(); }
        Assert.Contains("Close Conquer clients before installing.", r.Err);

        string copy = Directory.CreateDirectory(Client.NewFolder()).FullName, setup = Path.Combine(copy, "CleanClientSetup.exe");
        File.Copy(Client.Setup, setup);
        // The setup copy sits next to a ClientData.zip with one zero byte appended, so its hash no
        // longer matches. The target folder must not even be created.
        File.WriteAllBytes(Path.Combine(copy, "ClientData.zip"), File.ReadAllBytes(Path.Combine(Path.GetDirectoryName(Client.Setup), "ClientData.zip")).Concat(new byte[1]).ToArray());
        string target = Client.NewFolder();
        r = Client.Install(target, setup);
        Assert.Contains("ClientData.zip is missing or its hash differs.", r.Err);
        Assert.False(Directory.Exists(target));
    }
}

public class SettingsTests
{
    static readonly string[] Seven = { "1024x768", "1280x800", "1280x1024", "1366x768", "1600x900", "1680x1050", "1920x1080" };
    /// <summary>
    /// Builds the profile JSON from "WxH" names, so "1600x900" gives name "1600x900", width 1600
    /// and height 900. The edit at the second bad case changes only the name, so width and height
    /// stay numeric.
    /// </summary>
    static string Json(IEnumerable<string> names) { return "[" + string.Join(",", names.Select(n => "{\"name\":\"" + n + "\",\"width\":" + n.Split('x')[0] + ",\"height\":" + n.Split('x')[1] + "}")) + "]"; }
    static (int Code, string Out, string Err) SelfTest(string json)
    {
        // The test writes the JSON to a unique temp file, and Settings reads it through
        // --self-test instead of the installed manifest.
        string file = Client.NewFolder() + ".json";
        File.WriteAllText(file, json);
        return Client.Mono(Path.GetTempPath(), Client.Built("Legends5165Settings", "Legends5165Settings"), "--self-test \"" + file + "\"");
    }

    [Fact]
    public void SelfTestPassesOnTheSevenProfiles()
    {
        var r = SelfTest(Json(Seven));
        Assert.Equal(0, r.Code);
        Assert.Contains("PASS seven manifest profiles, fit filtering and title bar allowance", r.Out);
    }

    [Fact]
    public void SelfTestRefusesBadProfileLists()
    {
        // Each case maps a profile list to the error text expected on stderr. The cases are six
        // profiles, a name with spaces, a 7680x4321 entry, and a second 1600x900 in place of
        // 1920x1080.
        var bad = new Dictionary<string, string> {
            { Json(Seven.Take(6)), "Expected seven profiles" },
            { Json(Seven).Replace("\"name\":\"1280x800\"", "\"name\":\"1280 x 800\""), "Invalid resolution profile." },
            { Json(Seven.Take(6).Concat(new[] { "7680x4321" })), "Invalid resolution profile." },
            { Json(Seven.Take(6).Concat(new[] { "1600x900" })), "Display bounds failed" } };
        foreach (var list in bad) { var r = SelfTest(list.Key); Assert.NotEqual(0, r.Code); Assert.Contains(list.Value, r.Err); }
    }

    [Fact]
    public void SettingsRefusesAnEditedHelper()
    {
        string game = Client.Installed();
        // Appending a newline changes the helper's hash while keeping the script runnable.
        File.AppendAllText(Path.Combine(game, "Select-5165Resolution.ps1"), "\n");
        var r = Client.Mono(game, Path.Combine(game, "Legends5165Settings.exe"), "", p => {
            // These are the same keys that save 1280x800 in PlayTests. The window title is then
            // anchored with ^ and $, so only a window named exactly "Legends Reborn Settings"
            // matches.
            Client.Window("Legends Reborn - 5165 Settings"); Client.Xdotool("key Down Return");
            Client.Window("^Legends Reborn Settings$"); Client.Xdotool("key Return"); Thread.Sleep(1000);
            Client.Xdotool("search --name \"Legends Reborn - 5165 Settings\" mousemove --window %1 434 204 click 1"); });
        Assert.Equal(0, r.Code);
        // Settings must still exit with 0, but no profile may be saved once the helper is edited.
        Assert.False(File.Exists(Path.Combine(game, ".native-preview/selected.json")));
    }

    [Fact]
    public void HelperRefusesUnknownSizesAndChangedProfileFiles()
    {
        string game = Client.Installed(), selected = Path.Combine(game, ".native-preview/selected.json");
        // A valid save writes selected.json. Its text is kept so the test can show that the later
        // refused calls leave it unchanged.
        Assert.Equal(0, Client.Helper(game, "1280x800").Code);
        string saved = File.ReadAllText(selected);
        Assert.NotEqual(0, Client.Helper(game, "999x999").Code);
        // Editing a stored profile file must make the helper refuse that profile.
        File.AppendAllText(Path.Combine(game, ".native-preview/1600x900/ini/info.ini"), "\n");
        Assert.NotEqual(0, Client.Helper(game, "1600x900").Code);
        Assert.Equal(saved, File.ReadAllText(selected));
    }
}

public class PlayTests
{
    [Fact]
    public void SaveInSettingsThenVerifyAndLaunch()
    {
        string game = Client.Installed(), play = Path.Combine(game, "Legends5165Play.exe");
        var save = Client.Mono(game, Path.Combine(game, "Legends5165Settings.exe"), "", p => {
            Client.Window("Legends Reborn - 5165 Settings"); Client.Xdotool("key Down Return");
            // After the first Return, the test presses Return once a second until Settings exits,
            // for at most 30 tries.
            for (int i = 0; i < 30 && !p.WaitForExit(1000); i++) Client.Xdotool("key Return"); });
        Assert.Equal(0, save.Code);
        var selected = (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(File.ReadAllText(Path.Combine(game, ".native-preview/selected.json")));
        Assert.Equal("1280x800", selected["name"]);
        // Saving copies both ini files from the profile folder into the game's ini folder byte for
        // byte.
        foreach (string ini in new[] { "ini/GUI.ini", "ini/info.ini" }) Assert.Equal(Client.Hash(Path.Combine(game, ".native-preview/1280x800", ini)), Client.Hash(Path.Combine(game, ini)));

        var preset = Client.Mono(game, play, "--verify-preset");
        Assert.Equal(0, preset.Code);
        Assert.Equal("PRESET 1280x800", preset.Out.Trim());

        var launch = Client.Mono(game, play);
        Assert.Equal(0, launch.Code);
        Assert.Contains("Client loader stand-in", launch.Out);
        // After a launch, the updater in the game root must match the copy kept in .launcher.
        Assert.Equal(Client.Hash(Path.Combine(game, ".launcher/Legends5165Updater.exe")), Client.Hash(Path.Combine(game, "Legends5165Updater.exe")));

        // A launch in this process (started with MONO_IOMAP=all, as the README says) must leave
        // the launch mutex free for another thread.
        Assert.Equal("all", Environment.GetEnvironmentVariable("MONO_IOMAP"));
        // ExecuteAssembly runs Play's Main on this thread in a separate domain rooted at the game
        // folder, so a mutex Play leaves held stays in this process.
        var domain = AppDomain.CreateDomain("play", null, new AppDomainSetup { ApplicationBase = game + "/" });
        using (var launching = new Mutex(false, "Local\\Legends5165ClientLaunch"))
        {
            Assert.Equal(0, domain.ExecuteAssembly(play));
            bool free = false;
            // The check must run on another thread, because a mutex owned by the test thread would
            // still let that same thread acquire it again.
            var other = new Thread(() => { free = launching.WaitOne(0); if (free) launching.ReleaseMutex(); });
            other.Start(); other.Join();
            Assert.True(free);
        }
        AppDomain.Unload(domain);
    }

    [Fact]
    public void VerifyPresetRefusesChangedFilesAndForeignFolders()
    {
        string game = Client.Installed(), play = Path.Combine(game, "Legends5165Play.exe");
        Assert.Equal(0, Client.Helper(game, "1280x800").Code);
        // Changing GUI.ini after a valid save must make --verify-preset exit with 1.
        File.AppendAllText(Path.Combine(game, "ini/GUI.ini"), "\n");
        var r = Client.Mono(game, play, "--verify-preset");
        Assert.Equal(1, r.Code);
        Assert.Contains("Saved profile files differ.", r.Err);
        // Without .native-preview-marker, the folder is not taken as a game folder, and the error
        // must include the message that tells where to put Play.
        File.Delete(Path.Combine(game, ".native-preview-marker"));
        r = Client.Mono(game, play, "--verify-preset");
        Assert.Equal(1, r.Code);
        Assert.Contains("Put Legends5165Play.exe in your 5165 game folder.", r.Err);
    }
}
