/*
 * An update entry pairing a version with an installer path under snake_case JSON keys. IsValid
 * requires both values to be non-blank.
 */
using System.Text.Json.Serialization;

namespace FlowIn.Models;

public sealed class PendingUpdate
{
    [JsonPropertyName("version")]
    public string Version { get; init; } = string.Empty;

    [JsonPropertyName("installer_path")]
    public string InstallerPath { get; init; } = string.Empty;

    public bool IsValid()
    {
        return !string.IsNullOrWhiteSpace(Version) && !string.IsNullOrWhiteSpace(InstallerPath);
    }
}
