/*
 * Appends timestamped, levelled lines to the update-check log, swallowing every error.
 */
using System.Text;

namespace FlowIn.Helpers;

/// <summary>Log próprio das verificações de atualização (<c>update-check.log</c>). Nunca lança.</summary>
internal static class UpdateCheckLogger
{
    /// <summary>
    /// Serializes appends from concurrent callers within the process.
    /// </summary>
    private static readonly object FileLock = new();

    internal static void Info(string message) => Write("INFO", message);

    internal static void Warn(string message) => Write("WARN", message);

    internal static void Error(string message) => Write("ERROR", message);

    internal static void Error(string message, Exception ex) =>
        Write("ERROR", $"{message} — {ex.GetType().Name}: {ex.Message}");

    private static void Write(string level, string message)
    {
        try
        {
            lock (FileLock)
            {
                LocalStorePaths.EnsureRootExists();
                File.AppendAllText(LocalStorePaths.UpdateCheckLogPath,
                    $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] [{level,-5}] {message}{Environment.NewLine}", Encoding.UTF8);
            }
        }
        catch
        {
            // best-effort
        }
    }
}
