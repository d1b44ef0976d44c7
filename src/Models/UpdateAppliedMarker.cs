/*
 * JSON record, with snake_case keys, of an applied update's version and UTC time. Tray-only start
 * defaults to true.
 */
using System.Text.Json.Serialization;

namespace FlowIn.Models;

public sealed class UpdateAppliedMarker
{
    [JsonPropertyName("version")]
    public string Version { get; init; } = string.Empty;

    [JsonPropertyName("applied_at_utc")]
    public DateTime AppliedAtUtc { get; init; }

    /// <summary>Após a atualização, iniciar apenas na bandeja (sem janela).</summary>
    [JsonPropertyName("start_in_tray_only")]
    public bool StartInTrayOnly { get; init; } = true;

    /// <summary>
    /// Only the version is checked, so a default AppliedAtUtc still counts as valid.
    /// </summary>
    public bool IsValid()
    {
        return !string.IsNullOrWhiteSpace(Version);
    }
}
