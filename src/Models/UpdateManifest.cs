/*
 * JSON update manifest mapping the version, the download URL and an optional SHA-256 hash.
 */
using System.Text.Json.Serialization;

namespace FlowIn.Models;

public sealed class UpdateManifest
{
    [JsonPropertyName("version")]
    public string Version { get; init; } = string.Empty;

    [JsonPropertyName("download_url")]
    public string DownloadUrl { get; init; } = string.Empty;

    [JsonPropertyName("sha256")]
    public string? Sha256 { get; init; }

    /// <summary>
    /// Only the version and URL are required, so a manifest without a hash still passes.
    /// </summary>
    public bool IsValid()
    {
        return !string.IsNullOrWhiteSpace(Version) && !string.IsNullOrWhiteSpace(DownloadUrl);
    }
}
