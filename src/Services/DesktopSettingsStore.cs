/*
 * Reads and writes DesktopSettings as snake_case JSON at LocalStorePaths.DesktopSettingsJsonPath,
 * through a private DTO. Load falls back to a fresh DesktopSettings when the file is missing,
 * holds the JSON literal null, or cannot be read or parsed. Save overwrites the whole file and
 * then notifies SettingsSaved subscribers.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using FlowIn.Models;

namespace FlowIn.Services;

/// <summary>
/// Settings file for the desktop client. Values never stored take the defaults of the DTO and of
/// <see cref="DesktopSettings"/>.
/// </summary>
internal static class DesktopSettingsStore
{
    internal static event Action? SettingsSaved;

    private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    private sealed class DesktopSettingsDto
    {
        [JsonPropertyName("start_minimized_to_tray")]
        public bool StartMinimizedToTray { get; set; }

        [JsonPropertyName("gps_enabled_for_marking")]
        public bool? GpsEnabledForMarking { get; set; }

        [JsonPropertyName("run_at_startup")]
        public bool RunAtStartup { get; set; } = true;
    }

    public static DesktopSettings Load()
    {
        LocalStorePaths.EnsureRootExists();
        var path = LocalStorePaths.DesktopSettingsJsonPath;
        if (!File.Exists(path))
            return new DesktopSettings();
        try
        {
            var json = File.ReadAllText(path);
            var dto = JsonSerializer.Deserialize<DesktopSettingsDto>(json, JsonOptions);
            // Covers a file whose entire content is the JSON literal null.
            if (dto == null)
                return new DesktopSettings();
            return new DesktopSettings
            {
                RunAtStartup = dto.RunAtStartup,
                StartMinimizedToTray = dto.StartMinimizedToTray,
                GpsEnabledForMarking = dto.GpsEnabledForMarking ?? true,
            };
        }
        catch
        {
            // Malformed JSON or a read error gives defaults, and the bad file is left as it is
            // until the next Save overwrites it.
            return new DesktopSettings();
        }
    }

    public static void Save(DesktopSettings settings)
    {
        LocalStorePaths.EnsureRootExists();
        var dto = new DesktopSettingsDto
        {
            RunAtStartup = settings.RunAtStartup,
            StartMinimizedToTray = settings.StartMinimizedToTray,
            GpsEnabledForMarking = settings.GpsEnabledForMarking
        };
        var json = JsonSerializer.Serialize(dto, JsonOptions);
        // If the write throws, the exception propagates to the caller and SettingsSaved is not
        // raised.
        File.WriteAllText(LocalStorePaths.DesktopSettingsJsonPath, json);
        // Raised after every write.
        SettingsSaved?.Invoke();
    }
}
