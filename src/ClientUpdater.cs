using System.Text.Json.Serialization;

namespace NullLauncher;

/// <summary>
/// Deserialized from the server manifest; the JSON property names must match what the server
/// writes.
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

public sealed class LocalHashCache
{
    [JsonPropertyName("manifestVersion")]
    public string ManifestVersion { get; set; } = "";

    /// <summary>
    /// Keys are compared case-insensitively so paths that differ only in letter case on Windows
    /// share one entry.
    /// </summary>
    [JsonPropertyName("files")]
    public Dictionary<string, CachedFile> Files { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}

public sealed class CachedFile
{
    [JsonPropertyName("size")]
    public long Size { get; set; }

    [JsonPropertyName("sha256")]
    public string Sha256 { get; set; } = "";
}
