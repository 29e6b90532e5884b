/*
 * Entry point that parses command-line switches and then either opens the window or runs one
 * update headlessly with console output. The --manifest value reaches the window through the
 * NULL_LAUNCHER_MANIFEST environment variable, while the headless path receives it directly.
 * Output becomes visible by attaching to the parent process's console.
 */
using System.Runtime.InteropServices;

namespace NullLauncher;

internal static class Program
{
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool AttachConsole(int dwProcessId);

    private const int AttachParentProcess = -1;

    [STAThread]
    private static void Main(string[] args)
    {
        ApplicationConfiguration.Initialize();

        string? manifestOverride = null;
        string? dirOverride = null;
        string mode = "ui";

        // Unknown arguments, and a value switch given as the last argument, are ignored. A later
        // mode switch overrides an earlier one.
        for (var i = 0; i < args.Length; i++)
        {
            var arg = args[i];
            if (arg is "--manifest" or "-m" && i + 1 < args.Length)
                manifestOverride = args[++i];
            else if (arg is "--dir" or "-d" && i + 1 < args.Length)
                dirOverride = args[++i];
            else if (arg == "--check")
                mode = "check";
            else if (arg == "--repair")
                mode = "repair";
            else if (arg == "--play")
                mode = "play";
            else if (arg is "--help" or "-h")
            {
                AttachConsole(AttachParentProcess);
                Console.WriteLine("NullLauncher [--manifest URL] [--dir PATH] [--check|--repair|--play]");
                return;
            }
        }

        if (manifestOverride != null)
            Environment.SetEnvironmentVariable("NULL_LAUNCHER_MANIFEST", manifestOverride);

        if (mode == "ui")
        {
            Application.Run(new MainForm(dirOverride));
            return;
        }

        // Headless modes block until the run finishes.
        AttachConsole(AttachParentProcess);
        RunHeadlessAsync(manifestOverride, dirOverride, mode).GetAwaiter().GetResult();
    }

    private static async Task RunHeadlessAsync(string? manifestUrl, string? installDir, string mode)
    {
        manifestUrl ??= Environment.GetEnvironmentVariable("NULL_LAUNCHER_MANIFEST")
            ?? "https://updates.example/client/manifest.json";
        // Unlike the window, this path does no folder search: the install folder defaults to the
        // current directory.
        installDir ??= Directory.GetCurrentDirectory();

        Console.WriteLine($"Manifest: {manifestUrl}");
        Console.WriteLine($"Install:  {installDir}");

        var updater = new ClientUpdater();
        // Prints one line per report, including every chunk read during downloads.
        var progress = new Progress<UpdateProgress>(p =>
            Console.WriteLine($"{p.Status} ({p.FilesDone}/{p.FilesTotal})"));

        try
        {
            // Headless runs cannot be cancelled.
            var manifest = await updater.FetchManifestAsync(manifestUrl, CancellationToken.None);
            Console.WriteLine($"Version:  {manifest.Version} ({manifest.Files.Count} files)");

            var forceFull = mode == "repair";
            var (updated, bytes) = await updater.VerifyAndUpdateAsync(
                installDir, manifest, forceFull, progress, CancellationToken.None);

            Console.WriteLine($"Done. Updated {updated} file(s), {bytes} bytes.");

            if (mode == "play")
                ClientUpdater.StartGame(installDir);
        }
        catch (Exception ex)
        {
            // Any failure, including a missing game executable in play mode, prints to stderr and
            // sets exit code 1.
            Console.Error.WriteLine("ERROR: " + ex.Message);
            Environment.ExitCode = 1;
        }
    }
}
