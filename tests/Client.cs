/*
 * Runs every build output as a child process from the repo's bin folders and returns its exit
 * code, stdout and stderr, so each test checks only outside behaviour. Install, Helper and the
 * xdotool wrappers all go through Run. Tests run one at a time, so xdotool keystrokes, which go to
 * whichever window has focus, cannot reach another test's window.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Starts the built programs as a user would: under Mono with MONO_IOMAP=all, on the display that
// the test command gives, each killed after a minute.
static class Client
{
    /// <summary>
    /// Four levels above the test output folder, which Built treats as the root that holds each
    /// project folder.
    /// </summary>
    static readonly string Repo = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));
    public static readonly string Setup = Built("CleanClientSetup", "CleanClientSetup");
    public static string Built(string folder, string name) { return Path.Combine(Repo, folder, "bin/Debug/net48", name + ".exe"); }
    public static string NewFolder() { return Path.Combine(Path.GetTempPath(), "legends5165-" + Guid.NewGuid().ToString("N")); }
    /// <summary>
    /// BitConverter gives uppercase hex pairs joined by dashes; removing the dashes leaves a
    /// 64-character uppercase digest that the tests compare with manifest values and with other
    /// files.
    /// </summary>
    public static string Hash(string path) { using (var s = File.OpenRead(path)) using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(s)).Replace("-", ""); }

    public static (int Code, string Out, string Err) Run(string dir, string file, string args, Action<Process> drive = null)
    {
        var psi = new ProcessStartInfo(file, args) { WorkingDirectory = dir, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        psi.EnvironmentVariables["MONO_IOMAP"] = "all";
        using (var p = Process.Start(psi))
            try
            {
                // Both pipes are read asynchronously before drive or the wait runs, so a child
                // that fills an unread pipe buffer cannot stall.
                var output = p.StandardOutput.ReadToEndAsync(); var error = p.StandardError.ReadToEndAsync();
                drive?.Invoke(p);
                // After 60 seconds the test fails with a TimeoutException, and the finally block
                // kills the child if it is still running.
                if (!p.WaitForExit(60000)) throw new TimeoutException(file + " " + args + " did not finish.");
                return (p.ExitCode, output.Result, error.Result);
            }
            finally { if (!p.HasExited) p.Kill(); }
    }
    public static (int Code, string Out, string Err) Mono(string dir, string exe, string args = "", Action<Process> drive = null) { return Run(dir, "mono", "\"" + exe + "\" " + args, drive); }
    /// <summary>
    /// Setup runs from the temp folder rather than the target, and the target folder is passed
    /// quoted.
    /// </summary>
    public static (int Code, string Out, string Err) Install(string folder, string setup = null) { return Mono(Path.GetTempPath(), setup ?? Setup, "--verify-install \"" + folder + "\""); }
    public static string Installed() { string folder = NewFolder(); Assert.Equal(0, Install(folder).Code); return folder; }
    public static (int Code, string Out, string Err) Helper(string game, string size) { return Run(game, "pwsh", "-NoProfile -ExecutionPolicy Bypass -File Select-5165Resolution.ps1 -Resolution " + size); }
    public static void Xdotool(string args) { Run(".", "xdotool", args); }
    /// <summary>
    /// search --sync blocks until a window whose name matches the title, read as a pattern, exists;
    /// the one-second pause follows before any keys are sent.
    /// </summary>
    public static void Window(string title) { Xdotool("search --sync --name \"" + title + "\""); Thread.Sleep(1000); }
}
