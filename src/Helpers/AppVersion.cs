/*
 * Builds a readable version string for the running assembly and adds it to window titles. It tries
 * three sources in turn: the informational version with any '+' build metadata cut off, then the
 * file version read from the assembly's on-disk location, then the assembly name version. If all
 * of these are empty, it falls back to "0.0.0".
 */
using System.Diagnostics;
using System.Reflection;

namespace FlowIn.Helpers;

internal static class AppVersion
{
    public static string GetDisplayVersion()
    {
        var assembly = Assembly.GetExecutingAssembly();
        var informational = assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion;

        if (!string.IsNullOrWhiteSpace(informational))
        {
            var display = informational.Trim();
            // For example, "1.4.2+abc123" becomes "1.4.2". A value that starts with '+' trims to
            // empty and falls through to the file version.
            var buildMetadataIndex = display.IndexOf('+', StringComparison.Ordinal);
            if (buildMetadataIndex >= 0)
                display = display[..buildMetadataIndex];
            if (!string.IsNullOrEmpty(display))
                return display;
        }

        // Any failure while reading the file version is swallowed, so the assembly-name version
        // still applies.
        try
        {
            var location = assembly.Location;
            if (!string.IsNullOrEmpty(location))
            {
                var fileVersion = FileVersionInfo.GetVersionInfo(location).FileVersion;
                if (!string.IsNullOrWhiteSpace(fileVersion))
                    return fileVersion.Trim();
            }
        }
        catch
        {
            // In-memory assemblies may not expose a file version.
        }

        return assembly.GetName().Version?.ToString() ?? "0.0.0";
    }

    public static string PrefixWindowTitle(string baseTitle)
    {
        // With version "1.4.2" and title "Main", this gives "v1.4.2 — Main".
        return $"v{GetDisplayVersion()} — {baseTitle}";
    }
}
