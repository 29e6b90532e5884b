/*
 * Each test builds its own temp root with a served folder of two small files and an empty install
 * folder. It runs the built NullLauncher.exe as a child process against update_server.py serving
 * that folder, then asserts on the exit code, the combined output and the installed files.
 * StartServer has to run before LaunchInto, because the launcher needs the manifest URL it
 * returns. Each server process is kept so Dispose can kill it before the root is deleted. The
 * window test instead calls Program.Main by reflection on an STA thread and drives MainForm
 * through its private fields.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace NullLauncher.Tests;

/// <summary>Runs the launcher's own executable against the update server stand-in.</summary>
public sealed class LauncherTests : IDisposable
{
    private static readonly string BinDir = AppDomain.CurrentDomain.BaseDirectory;
    private const string Game = "Maplestory Null.exe";
    /// <summary>
    /// A GUID-named root per instance keeps tests from sharing files.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "nulllauncher-" + Guid.NewGuid().ToString("N"));
    private readonly List<Process> _servers = new();

    private string Served => Path.Combine(_root, "served");
    private string Install => Path.Combine(_root, "install");

    public LauncherTests()
    {
        // Both served files hold five bytes, so fetching both gives the 10-byte total asserted in
        // the check test.
        Directory.CreateDirectory(Path.Combine(Served, "data"));
        File.WriteAllText(Path.Combine(Served, "data", "a.txt"), "alpha");
        File.WriteAllText(Path.Combine(Served, "b.txt"), "bravo");
        Directory.CreateDirectory(Install);
    }

    public void Dispose()
    {
        // The servers are killed first, so none is still running from the tree when it is removed.
        foreach (var server in _servers)
            server.Kill();
        Directory.Delete(_root, true);
    }

    /// <summary>Starts stubs/update_server.py on the served folder and returns its manifest URL.</summary>
    private string StartServer()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var repo = BinDir;
        // Walks up from the bin directory to the first ancestor holding stubs/update_server.py. If
        // there is no such ancestor, the walk ends in a null path and an exception.
        while (!File.Exists(Path.Combine(repo, "stubs", "update_server.py")))
            repo = Path.GetDirectoryName(repo)!;
        var server = Process.Start(new ProcessStartInfo("python3",
            $"\"{Path.Combine(repo, "stubs", "update_server.py")}\" \"{Served}\" {port} 1.0")
        {
            UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true
        })!;
        _servers.Add(server);
        // Draining stderr in the background keeps the server from blocking on a full pipe. Waiting
        // for the "Serving" line also waits until the server is ready.
        server.BeginErrorReadLine();
        Assert.StartsWith("Serving", server.StandardOutput.ReadLine());
        return $"http://127.0.0.1:{port}/manifest.json";
    }

    private static (int ExitCode, string Output) Launch(params string[] args)
    {
        using var process = Process.Start(new ProcessStartInfo(Path.Combine(BinDir, "NullLauncher.exe"),
            string.Join(" ", args.Select(a => $"\"{a}\"")))
        {
            UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true
        })!;
        // stderr is read asynchronously while stdout is read to the end, so neither pipe can fill
        // and stall the child. The output is stdout followed by stderr, so the assertions match
        // text from either stream.
        var stderr = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd() + stderr.Result;
        Assert.True(process.WaitForExit(60000), "the launcher did not exit");
        return (process.ExitCode, output);
    }

    private (int ExitCode, string Output) LaunchInto(string mode, string manifestUrl) =>
        Launch(mode, "--manifest", manifestUrl, "--dir", Install);

    [Fact]
    public void HelpPrintsUsageAndOpensNoWindow()
    {
        // Even with --check present, --help exits 0 with usage, and the absence of "Manifest:"
        // shows no check ran.
        var (code, output) = Launch("--check", "--help");
        Assert.Equal(0, code);
        Assert.Contains("NullLauncher [--manifest URL] [--dir PATH] [--check|--repair|--play]", output);
        Assert.DoesNotContain("Manifest:", output);
    }

    [Fact]
    public void CheckDownloadsMissingAndChangedFilesOnce()
    {
        var url = StartServer();
        // One file is missing and one differs, giving 2 updates of 5 + 5 = 10 bytes. The second
        // run then finds nothing to do.
        File.WriteAllText(Path.Combine(Install, "b.txt"), "old");

        var (code, output) = LaunchInto("--check", url);
        Assert.Equal(0, code);
        Assert.Contains("Done. Updated 2 file(s), 10 bytes.", output);
        Assert.Equal("alpha", File.ReadAllText(Path.Combine(Install, "data", "a.txt")));
        Assert.Equal("bravo", File.ReadAllText(Path.Combine(Install, "b.txt")));
        Assert.Contains("Done. Updated 0 file(s), 0 bytes.", LaunchInto("--check", url).Output);
    }

    [Fact]
    public void RepairFindsASameSizeChangeThatTheCacheTrusts()
    {
        var url = StartServer();
        LaunchInto("--check", url);
        // "ALPHA" has the same size as "alpha". With the cache entry renamed, --check reports no
        // update while --repair fetches the 5 bytes again.
        File.WriteAllText(Path.Combine(Install, "data", "a.txt"), "ALPHA");
        // The cache keeps matching paths that differ only in letter case.
        var cache = Directory.GetFiles(Install, "*.json").Single();
        File.WriteAllText(cache, File.ReadAllText(cache).Replace("data/a.txt", "DATA/A.TXT"));

        Assert.Contains("Done. Updated 0 file(s), 0 bytes.", LaunchInto("--check", url).Output);
        Assert.Contains("Done. Updated 1 file(s), 5 bytes.", LaunchInto("--repair", url).Output);
        Assert.Equal("alpha", File.ReadAllText(Path.Combine(Install, "data", "a.txt")));
    }

    [Fact]
    public void DownloadWithAnotherHashFailsAndLeavesTheFile()
    {
        var url = StartServer();
        File.WriteAllText(Path.Combine(Install, "b.txt"), "old");
        // The served file changes only after the server has started. The launcher must exit 1,
        // name b.txt and keep "old" in place.
        File.WriteAllText(Path.Combine(Served, "b.txt"), "BRAVO");

        var (code, output) = LaunchInto("--check", url);
        Assert.Equal(1, code);
        Assert.Contains("ERROR: b.txt", output);
        Assert.Equal("old", File.ReadAllText(Path.Combine(Install, "b.txt")));
    }

    [Fact]
    public void PlayStartsTheGameInTheInstallFolderAndFailsWithoutIt()
    {
        var url = StartServer();
        var (code, output) = LaunchInto("--play", url);
        Assert.Equal(1, code);
        Assert.Contains($"ERROR: {Game} was not found in {Install}", output);

        File.Copy(Path.Combine(BinDir, Game), Path.Combine(Served, Game));
        Directory.Delete(Install, true);
        // The served folder has changed, so a fresh server is started for it.
        url = StartServer();
        Assert.Equal(0, LaunchInto("--play", url).ExitCode);
        var log = Path.Combine(Install, "game-started.log");
        // The launcher can exit before the game writes its log, so this polls for up to 100 × 100
        // ms = 10 s.
        for (var i = 0; i < 100 && !File.Exists(log); i++)
            Thread.Sleep(100);
        Assert.Equal($"Game started in {Install}", File.ReadAllText(log).Trim());
    }

    [Fact]
    public void WindowCheckDownloadsIntoTheFolderGivenWithDir()
    {
        var url = StartServer();
        string? status = null;
        var thread = new Thread(() =>
        {
            // These flags reach both the static non-public Main and MainForm's private control
            // fields.
            const System.Reflection.BindingFlags Hidden = System.Reflection.BindingFlags.NonPublic
                | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Static;
            // Idle fires once Main's message loop is running. The handler removes itself so it
            // runs only once.
            Application.Idle += Started;
            typeof(MainForm).Assembly.GetType("NullLauncher.Program")!.GetMethod("Main", Hidden)!
                .Invoke(null, new object[] { new[] { "--manifest", url, "--dir", Install } });

            void Started(object? sender, EventArgs e)
            {
                Application.Idle -= Started;
                var form = Application.OpenForms.OfType<MainForm>().Single();
                T Field<T>(string name) => (T)typeof(MainForm).GetField(name, Hidden)!.GetValue(form)!;
                var timer = new System.Windows.Forms.Timer { Interval = 100 };
                // The tick takes an enabled check button as a finished check, records the status
                // label and closes the form, which ends Main and the thread.
                timer.Tick += (_, _) =>
                {
                    if (!Field<Button>("btnCheck").Enabled)
                        return;
                    status = Field<Label>("lblStatus").Text;
                    form.Close();
                };
                Field<Button>("btnCheck").PerformClick();
                timer.Start();
            }
        }) { IsBackground = true };
        // WinForms needs an STA thread. Making it a background thread keeps a hung window from
        // holding the test process open.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();

        Assert.True(thread.Join(60000), "the window did not finish its check");
        Assert.Equal("Update complete.", status);
        Assert.Equal("bravo", File.ReadAllText(Path.Combine(Install, "b.txt")));
    }
}
