/*
 * Main window that gathers an install folder and a manifest URL and runs ClientUpdater on them.
 * Check, Repair and Play all go through RunUpdateAsync and differ only in whether hashing is
 * forced and whether the game launches afterwards. The busy state disables every button except
 * Cancel, so only one run with its own token source exists at a time. Progress reports drive the
 * bar, status and detail labels, and every run ends back in the idle state.
 */
namespace NullLauncher;

public partial class MainForm : Form
{
    private readonly string _defaultManifestUrl;
    /// <summary>
    /// Non-null only while a run is in progress. Cancel signals it, and the run disposes and clears
    /// it when it ends.
    /// </summary>
    private CancellationTokenSource? _cts;

    public MainForm(string? installDir = null)
    {
        InitializeComponent();
        // The NULL_LAUNCHER_MANIFEST variable, which Program sets from --manifest, overrides the
        // built-in URL.
        _defaultManifestUrl = Environment.GetEnvironmentVariable("NULL_LAUNCHER_MANIFEST")
            ?? "https://updates.example/client/manifest.json";
        txtManifest.Text = _defaultManifestUrl;
        txtInstallDir.Text = installDir ?? SuggestInstallDir();
        UpdateUiIdle();
    }

    /// <summary>
    /// Returns the first folder that holds the game executable: the launcher's own folder, then a
    /// fixed folder, then a Game Files folder four levels up. It falls back to the launcher's
    /// folder.
    /// </summary>
    private static string SuggestInstallDir()
    {
        var baseDir = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

        if (File.Exists(Path.Combine(baseDir, "Maplestory Null.exe")))
            return baseDir;

        var defaultGameDir = @"C:\MelraZo\MaplestoryNull";
        if (File.Exists(Path.Combine(defaultGameDir, "Maplestory Null.exe")))
            return defaultGameDir;

        // Sibling dev layout: repo\MelraZo.Launcher + repo\Game Files
        var sibling = Path.GetFullPath(Path.Combine(baseDir, "..", "..", "..", "..", "Game Files"));
        if (File.Exists(Path.Combine(sibling, "Maplestory Null.exe")))
            return sibling;

        return baseDir;
    }

    private void UpdateUiIdle()
    {
        btnBrowse.Enabled = true;
        btnCheck.Enabled = true;
        btnRepair.Enabled = true;
        btnPlay.Enabled = true;
        btnCancel.Enabled = false;
        progressBar.Style = ProgressBarStyle.Continuous;
    }

    private void UpdateUiBusy()
    {
        btnBrowse.Enabled = false;
        btnCheck.Enabled = false;
        btnRepair.Enabled = false;
        btnPlay.Enabled = false;
        btnCancel.Enabled = true;
    }

    private void btnBrowse_Click(object? sender, EventArgs e)
    {
        using var dialog = new FolderBrowserDialog
        {
            Description = "Select the Maplestory Null install folder (contains Maplestory Null.exe)",
            SelectedPath = Directory.Exists(txtInstallDir.Text) ? txtInstallDir.Text : ""
        };
        if (dialog.ShowDialog(this) == DialogResult.OK)
            txtInstallDir.Text = dialog.SelectedPath;
    }

    /// <summary>
    /// RunUpdateAsync catches failures of the run itself and shows them in the form.
    /// </summary>
    private async void btnCheck_Click(object? sender, EventArgs e) =>
        await RunUpdateAsync(forceFullVerify: false, launchAfter: false);

    private async void btnRepair_Click(object? sender, EventArgs e) =>
        await RunUpdateAsync(forceFullVerify: true, launchAfter: false);

    private async void btnPlay_Click(object? sender, EventArgs e) =>
        await RunUpdateAsync(forceFullVerify: false, launchAfter: true);

    private void btnCancel_Click(object? sender, EventArgs e) => _cts?.Cancel();

    private async Task RunUpdateAsync(bool forceFullVerify, bool launchAfter)
    {
        var installDir = txtInstallDir.Text.Trim();
        var manifestUrl = txtManifest.Text.Trim();
        if (string.IsNullOrWhiteSpace(installDir))
        {
            MessageBox.Show(this, "Choose an install folder.", "Null Launcher",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        if (string.IsNullOrWhiteSpace(manifestUrl))
        {
            MessageBox.Show(this, "Manifest URL is required.", "Null Launcher",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        _cts = new CancellationTokenSource();
        UpdateUiBusy();
        lblStatus.Text = "Fetching manifest...";
        progressBar.Value = 0;

        try
        {
            var updater = new ClientUpdater();
            // Progress is created here on the UI thread, so its callback runs there even though
            // the update works on the thread pool.
            var progress = new Progress<UpdateProgress>(p =>
            {
                lblStatus.Text = p.Status;
                if (p.BytesTotal > 0)
                {
                    // During download the percentage is byte-based. For example, 3 MiB of 8 MiB
                    // gives 300 / 8 = 37. Min caps it at 100 when received bytes exceed the
                    // manifest totals.
                    var pct = (int)Math.Min(100, p.BytesDone * 100 / p.BytesTotal);
                    progressBar.Value = Math.Max(0, pct);
                    lblDetail.Text = $"{p.FilesDone}/{p.FilesTotal} files  |  {FormatBytes(p.BytesDone)} / {FormatBytes(p.BytesTotal)}";
                }
                else if (p.FilesTotal > 0)
                {
                    // While checking, FilesDone is the index being checked, so five files show 0
                    // to 80 percent. The bar is set to 100 once the run completes.
                    var pct = p.FilesDone * 100 / p.FilesTotal;
                    progressBar.Value = Math.Max(0, Math.Min(100, pct));
                    lblDetail.Text = $"{p.FilesDone}/{p.FilesTotal} files checked";
                }
                else
                {
                    lblDetail.Text = "";
                }
            });

            var manifest = await updater.FetchManifestAsync(manifestUrl, _cts.Token);
            lblVersion.Text = $"Server: {manifest.Version}";

            var (updated, bytes) = await updater.VerifyAndUpdateAsync(
                installDir, manifest, forceFullVerify, progress, _cts.Token);

            progressBar.Value = 100;
            if (updated == 0)
            {
                lblStatus.Text = "Ready.";
                lblDetail.Text = "All files match the server manifest.";
            }
            else
            {
                lblStatus.Text = "Update complete.";
                lblDetail.Text = $"Updated {updated} file(s), {FormatBytes(bytes)}.";
            }

            // The game launches only after a successful update. Closing the main window then ends
            // the application loop.
            if (launchAfter)
            {
                ClientUpdater.StartGame(installDir);
                Close();
            }
        }
        catch (OperationCanceledException)
        {
            lblStatus.Text = "Cancelled.";
            lblDetail.Text = "";
        }
        catch (Exception ex)
        {
            lblStatus.Text = "Failed.";
            lblDetail.Text = ex.Message;
            MessageBox.Show(this, ex.Message, "Null Launcher",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            // Runs after success, failure and cancellation alike, so the buttons are always
            // re-enabled and a later Cancel click finds no token.
            _cts?.Dispose();
            _cts = null;
            UpdateUiIdle();
        }
    }

    /// <summary>
    /// Divides by 1024 until under 1024 or at TB. For example, 1536 gives "1.5 KB" and 1023 gives
    /// "1023 B".
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        if (bytes < 1024)
            return $"{bytes} B";
        double v = bytes;
        string[] suffix = { "KB", "MB", "GB", "TB" };
        var i = -1;
        do
        {
            v /= 1024;
            i++;
        } while (v >= 1024 && i < suffix.Length - 1);

        return $"{v:0.##} {suffix[i]}";
    }
}
