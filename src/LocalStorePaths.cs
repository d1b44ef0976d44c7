/*
 * Resolves every local data file to one folder named FlowInData beside the running executable, and
 * can copy two files once from an older per-user application-data folder. Each path property
 * builds its string anew on every read, so nothing is cached. None of the properties create the
 * folder, so callers must run EnsureRootExists before writing.
 */
namespace FlowIn
{
    internal static class LocalStorePaths
    {
        /// <summary>
        /// Recomputed on each access from GetExeDirectory, so every file path below follows
        /// wherever the executable currently runs.
        /// </summary>
        internal static string RootDirectory =>
            Path.Combine(GetExeDirectory(), "FlowInData");

        internal static string SessionJsonPath => Path.Combine(RootDirectory, "session.json");
        internal static string PendingSyncPath => Path.Combine(RootDirectory, "pending_sync.json");
        internal static string PendingLogsPath => Path.Combine(RootDirectory, "pending_logs.json");
        internal static string DiagnosticsLogPath => Path.Combine(RootDirectory, "diagnostics.log");
        internal static string LastSyncedMarkingPath => Path.Combine(RootDirectory, "last_synced_marking.json");
        internal static string DesktopSettingsJsonPath => Path.Combine(RootDirectory, "desktop_settings.json");
        internal static string PresenceStatePath => Path.Combine(RootDirectory, "presence_state.json");

        internal static string PendingUpdateFile => Path.Combine(RootDirectory, "pending_update.json");
        internal static string UpdateAppliedMarkerFile => Path.Combine(RootDirectory, "update_applied.json");
        internal static string UpdateCheckLogPath => Path.Combine(RootDirectory, "update-check.log");

        internal static void EnsureRootExists() { Directory.CreateDirectory(RootDirectory); }

        /// <summary>
        /// Prefers the directory of Environment.ProcessPath and falls back to
        /// AppContext.BaseDirectory when that path is empty, has no directory part or throws. The
        /// fallback has trailing separators trimmed, so "C:\App\" becomes "C:\App" and both
        /// branches give the same shape.
        /// </summary>
        private static string GetExeDirectory()
        {
            try
            {
                var procPath = Environment.ProcessPath;
                if (!string.IsNullOrEmpty(procPath))
                {
                    var d = Path.GetDirectoryName(procPath);
                    if (!string.IsNullOrEmpty(d)) return d;
                }
            }
            catch { }
            return AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }

        /// <summary>
        /// Returns at once when the legacy folder is absent. Otherwise it copies only files that
        /// the new folder lacks, so calling it again never overwrites newer data. The legacy files
        /// are left in place.
        /// </summary>
        internal static void MigrateLegacyAppDataFolderOnce()
        {
            var legacyDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "FlowIn");
            if (!Directory.Exists(legacyDir))
                return;
            EnsureRootExists();
            TryCopyIfMissing(Path.Combine(legacyDir, "pending_sync.json"), PendingSyncPath);
            TryCopyIfMissing(Path.Combine(legacyDir, "last_synced_marking.json"), LastSyncedMarkingPath);
        }

        private static void TryCopyIfMissing(string legacyPath, string destPath)
        {
            try
            {
                // Skips when there is no source or the destination already exists. Any copy error
                // is swallowed, so one unreadable file does not block the other.
                if (!File.Exists(legacyPath) || File.Exists(destPath))
                    return;
                File.Copy(legacyPath, destPath);
            }
            catch { }
        }
    }
}
