/*
 * Keeps a local game install in line with a JSON manifest fetched over HTTP. FetchManifestAsync
 * parses and checks the manifest. VerifyAndUpdateAsync then walks the manifest's file list and
 * decides, for each file, whether the local copy matches, using its size, a per-install hash cache
 * or a fresh hash. Each mismatch is downloaded through a temporary file and checked against the
 * manifest SHA-256. The hash cache is read at the start and rewritten only after every file has
 * passed or been fetched, so a failed or cancelled run leaves the previous cache in place.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace NullLauncher;

/// <summary>
/// Files holds '/'-separated relative paths, which serve both as local paths under the install
/// folder and as URL paths under BaseUrl.
/// </summary>
public sealed class ClientManifest
{
    [JsonPropertyName("version")]
    public string Version { get; set; } = "";

    [JsonPropertyName("baseUrl")]
    public string BaseUrl { get; set; } = "";

    [JsonPropertyName("generated")]
    public string? Generated { get; set; }

    [JsonPropertyName("files")]
    public List<ManifestFile> Files { get; set; } = new();
}

public sealed class ManifestFile
{
    [JsonPropertyName("path")]
    public string Path { get; set; } = "";

    [JsonPropertyName("size")]
    public long Size { get; set; }

    [JsonPropertyName("sha256")]
    public string Sha256 { get; set; } = "";
}

/// <summary>
/// Stored in the install folder and keyed by manifest path. An entry records a size and hash that
/// the file was last confirmed to match, so a later check can skip hashing it.
/// </summary>
public sealed class LocalHashCache
{
    [JsonPropertyName("manifestVersion")]
    public string ManifestVersion { get; set; } = "";

    [JsonPropertyName("files")]
    [JsonObjectCreationHandling(JsonObjectCreationHandling.Populate)]
    public Dictionary<string, CachedFile> Files { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}

public sealed class CachedFile
{
    [JsonPropertyName("size")]
    public long Size { get; set; }

    [JsonPropertyName("sha256")]
    public string Sha256 { get; set; } = "";
}

/// <summary>
/// Reported while checking (file counts, BytesTotal 0) and while downloading (byte totals over all
/// files to fetch).
/// </summary>
public sealed class UpdateProgress
{
    public string Status { get; set; } = "";
    public int FilesDone { get; set; }
    public int FilesTotal { get; set; }
    public long BytesDone { get; set; }
    public long BytesTotal { get; set; }
}

public sealed class ClientUpdater
{
    private const string CacheFileName = "launcher-cache.json";
    private const string GameExecutable = "Maplestory Null.exe";
    /// <summary>
    /// One client is shared by every updater and every call, for the manifest and for file
    /// downloads.
    /// </summary>
    private static readonly HttpClient Http = new();

    public async Task<ClientManifest> FetchManifestAsync(string manifestUrl, CancellationToken ct)
    {
        using var response = await Http.GetAsync(manifestUrl, ct).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        var json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        ClientManifest? manifest;
        try
        {
            manifest = JsonSerializer.Deserialize<ClientManifest>(json);
        }
        catch (JsonException)
        {
            manifest = null;
        }

        // Malformed JSON, a JSON null, a missing files list or an empty baseUrl all surface as one
        // InvalidDataException naming the URL. HTTP error statuses have already thrown from
        // EnsureSuccessStatusCode.
        if (manifest?.Files == null || string.IsNullOrEmpty(manifest.BaseUrl))
            throw new InvalidDataException($"{manifestUrl} did not return a client manifest.");
        return manifest;
    }

    /// <summary>
    /// Runs on the thread pool so that hashing never blocks the window; progress reaches the UI
    /// through the IProgress it was created with.
    /// </summary>
    public Task<(int, long)> VerifyAndUpdateAsync(string installDir, ClientManifest manifest,
        bool forceFullVerify, IProgress<UpdateProgress>? progress, CancellationToken ct) =>
        Task.Run(() => VerifyAndUpdateCoreAsync(installDir, manifest, forceFullVerify, progress, ct), ct);

    private static async Task<(int, long)> VerifyAndUpdateCoreAsync(string installDir,
        ClientManifest manifest, bool forceFullVerify, IProgress<UpdateProgress>? progress, CancellationToken ct)
    {
        var cachePath = Path.Combine(installDir, CacheFileName);
        var cache = ReadCache(cachePath);
        // Built fresh rather than copied from the old cache, so entries for paths no longer in the
        // manifest are dropped when it is written.
        var result = new LocalHashCache { ManifestVersion = manifest.Version };
        var toFetch = new List<ManifestFile>();

        for (var i = 0; i < manifest.Files.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            var file = manifest.Files[i];
            progress?.Report(new UpdateProgress
            {
                Status = $"Checking {file.Path}...", FilesDone = i, FilesTotal = manifest.Files.Count
            });

            var local = new FileInfo(LocalPath(installDir, file));
            // A missing file or a size mismatch goes straight to download without hashing. A size
            // match is hashed only on a forced repair, or when the cache lacks an entry agreeing
            // with both the local size and the manifest hash. For example, a 1000-byte file whose
            // cached entry says 1000 bytes with the manifest's hash is trusted unhashed.
            var current = local.Exists && local.Length == file.Size;
            if (current && (forceFullVerify || !cache.Files.TryGetValue(file.Path, out var cached)
                    || cached.Size != local.Length || !SameHash(cached.Sha256, file.Sha256)))
            {
                using var stream = local.OpenRead();
                current = SameHash(await HashAsync(stream, null, null, ct).ConfigureAwait(false), file.Sha256);
            }

            if (current)
                result.Files[file.Path] = new CachedFile { Size = file.Size, Sha256 = file.Sha256 };
            else
                toFetch.Add(file);
        }

        var bytesTotal = toFetch.Sum(f => f.Size);
        long bytesDone = 0;
        for (var i = 0; i < toFetch.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            var file = toFetch[i];
            var target = LocalPath(installDir, file);
            var temp = target + ".download";
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            // Each path segment is escaped but the slashes are kept. A trailing '/' on BaseUrl is
            // dropped first, so 'data/Map 1.wz' becomes BaseUrl + '/data/Map%201.wz'.
            var url = manifest.BaseUrl.TrimEnd('/') + "/" + string.Join("/", file.Path.Split('/').Select(Uri.EscapeDataString));
            try
            {
                string hash;
                // ResponseHeadersRead lets the body stream into the temp file and through the hash
                // in one pass instead of being buffered whole.
                using (var response = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false))
                {
                    response.EnsureSuccessStatusCode();
                    using var input = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
                    using var output = File.Create(temp);
                    hash = await HashAsync(input, output, read =>
                    {
                        // bytesDone accumulates across all files to fetch, so the reported totals
                        // cover the whole download. FilesDone is the index of the file currently
                        // downloading.
                        bytesDone += read;
                        progress?.Report(new UpdateProgress
                        {
                            Status = $"Downloading {file.Path}...", FilesDone = i, FilesTotal = toFetch.Count,
                            BytesDone = bytesDone, BytesTotal = bytesTotal
                        });
                    }, ct).ConfigureAwait(false);
                }

                // The target is replaced only after the hash matches, so a corrupt or interrupted
                // download never overwrites the existing file. The delete is needed because
                // File.Move with two arguments throws if the target exists.
                if (!SameHash(hash, file.Sha256))
                    throw new InvalidDataException($"{file.Path} downloaded with SHA-256 {hash}, not {file.Sha256} as the manifest says.");
                if (File.Exists(target))
                    File.Delete(target);
                File.Move(temp, target);
            }
            finally
            {
                // Removes the partial temp file after a hash mismatch, HTTP error or cancellation.
                // After a successful move it no longer exists.
                if (File.Exists(temp))
                    File.Delete(temp);
            }

            result.Files[file.Path] = new CachedFile { Size = file.Size, Sha256 = file.Sha256 };
        }

        // The folder may not exist yet if the manifest lists no files.
        Directory.CreateDirectory(installDir);
        File.WriteAllText(cachePath, JsonSerializer.Serialize(result, new JsonSerializerOptions { WriteIndented = true }));
        // The byte count is what was actually read from the network, which need not equal the
        // manifest sizes.
        return (toFetch.Count, bytesDone);
    }

    public static void StartGame(string installDir)
    {
        var exe = Path.Combine(installDir, GameExecutable);
        if (!File.Exists(exe))
            throw new FileNotFoundException($"{GameExecutable} was not found in {installDir}.", exe);
        // The process handle is released at once; the launcher does not wait for the game to exit.
        Process.Start(new ProcessStartInfo(exe) { WorkingDirectory = installDir, UseShellExecute = false })?.Dispose();
    }

    private static LocalHashCache ReadCache(string path)
    {
        try
        {
            // A missing, unreadable or malformed cache just yields an empty one, so every
            // size-matching file gets hashed.
            return JsonSerializer.Deserialize<LocalHashCache>(File.ReadAllText(path)) ?? new LocalHashCache();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return new LocalHashCache();
        }
    }

    /// <summary>
    /// Turns the manifest's '/' separators into the local platform separator.
    /// </summary>
    private static string LocalPath(string installDir, ManifestFile file) =>
        Path.Combine(installDir, file.Path.Replace('/', Path.DirectorySeparatorChar));

    /// <summary>
    /// Case-insensitive, so upper- and lowercase hex digests compare equal.
    /// </summary>
    private static bool SameHash(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    /// <summary>Reads the stream to its end, copying it to output when given, and returns its SHA-256 in hex.</summary>
    private static async Task<string> HashAsync(Stream input, Stream? output, Action<int>? onRead, CancellationToken ct)
    {
        using var sha = SHA256.Create();
        // 81920 bytes keeps the buffer below the large object heap threshold.
        var buffer = new byte[81920];
        int read;
        while ((read = await input.ReadAsync(buffer, 0, buffer.Length, ct).ConfigureAwait(false)) > 0)
        {
            ct.ThrowIfCancellationRequested();
            sha.TransformBlock(buffer, 0, read, null, 0);
            if (output != null)
                await output.WriteAsync(buffer, 0, read, ct).ConfigureAwait(false);
            onRead?.Invoke(read);
        }

        // The zero-length final block completes the digest after every chunk has gone through
        // TransformBlock. The result is 64 lowercase hex characters.
        sha.TransformFinalBlock(buffer, 0, 0);
        return BitConverter.ToString(sha.Hash).Replace("-", "").ToLowerInvariant();
    }
}
