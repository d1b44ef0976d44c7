/*
 * Records diagnostic events in two places: each call through Info, Warn or Error formats one line
 * into a rotating local text file and also appends a structured record to a JSON queue file kept
 * for later upload. The two destinations are independent, each guarded by its own lock, and every
 * failure is swallowed so logging never throws into the caller. A drainer calls
 * PeekQueuedForUpload, sends the records, then calls RemoveUploaded with the count sent, while
 * HasQueuedForUpload tells whether anything is waiting. File lines carry local time, while queued
 * records carry UTC.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using FlowIn.Models;

namespace FlowIn.Helpers;

/// <summary>
/// Diagnóstico persistente inspecionável.
///
/// Escreve eventos com timestamp + nível + código em dois destinos:
///  1) Arquivo local de diagnóstico — rotaciona quando passa de 1 MB,
///     mantendo até 5 arquivos antigos.
///  2) Fila local de logs pendentes — os registros ficam guardados em disco (até 500)
///     para envio posterior.
/// </summary>
internal static class DiagnosticsLog
{
    /// <summary>
    /// Size at which the current log is rotated. It is checked before appending, so a file can end
    /// slightly above this by the line being written.
    /// </summary>
    private const long MaxFileBytes = 1_000_000;
    /// <summary>
    /// Rotated files kept beside the current one, numbered 1 (newest) to 5 (oldest), with anything
    /// older deleted.
    /// </summary>
    private const int MaxGenerations = 5;
    /// <summary>
    /// Cap on queued records; when it is exceeded, the oldest are dropped first.
    /// </summary>
    private const int MaxQueuedLogs = 500;
    /// <summary>
    /// Separate locks let a file append and a queue rewrite run at the same time; each only orders
    /// threads inside this process.
    /// </summary>
    private static readonly object FileLock = new();
    private static readonly object QueueLock = new();
    private static readonly JsonSerializerOptions QueueJsonOpts = new() { WriteIndented = true };

    internal static void Info(string evt, string message, object? context = null) =>
        Write("info", evt, message, context);

    internal static void Warn(string evt, string message, object? context = null) =>
        Write("warn", evt, message, context);

    internal static void Error(string evt, string message, object? context = null) =>
        Write("error", evt, message, context);

    /// <summary>
    /// The exception variant takes no context object; the exception type name and message are
    /// folded into the text instead.
    /// </summary>
    internal static void Error(string evt, string message, Exception ex) =>
        Write("error", evt, $"{message} — {ex.GetType().Name}: {ex.Message}");

    private static void Write(string level, string evt, string message, object? context = null)
    {
        string? contextJson = null;
        if (context is not null)
        {
            // A context that cannot be serialized is dropped, and the event is still logged
            // without it.
            try { contextJson = JsonSerializer.Serialize(context); } catch { /* ignore */ }
        }

        AppendToLocalFile(level, evt, message, contextJson);
        EnqueueForUpload(level, evt, message, contextJson);
    }

    private static void AppendToLocalFile(string level, string evt, string message, string? contextJson)
    {
        try
        {
            // The level is upper-cased and padded to five characters so the columns line up across
            // INFO, WARN and ERROR.
            var line = contextJson is null
                ? $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] [{level.ToUpperInvariant(),-5}] [{evt}] {message}"
                : $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] [{level.ToUpperInvariant(),-5}] [{evt}] {message} | {contextJson}";

            lock (FileLock)
            {
                LocalStorePaths.EnsureRootExists();
                // Rotation runs under the same lock as the append, so no thread writes to a file
                // while it is being moved.
                RotateIfNeeded();
                File.AppendAllText(LocalStorePaths.DiagnosticsLogPath, line + Environment.NewLine, Encoding.UTF8);
            }
        }
        catch
        {
            // Nunca propaga — o log local é best-effort.
        }
    }

    private static void RotateIfNeeded()
    {
        try
        {
            var path = LocalStorePaths.DiagnosticsLogPath;
            if (!File.Exists(path))
            {
                return;
            }

            var info = new FileInfo(path);
            if (info.Length < MaxFileBytes)
            {
                return;
            }

            // Apaga a mais antiga e desloca as anteriores.
            var oldest = GenerationPath(MaxGenerations);
            if (File.Exists(oldest))
            {
                File.Delete(oldest);
            }

            // Shifts from the highest generation down so each move targets a name already freed:
            // with 5 kept, 4→5 runs first, then 3→4, down to 1→2.
            for (var gen = MaxGenerations - 1; gen >= 1; gen--)
            {
                var src = GenerationPath(gen);
                if (File.Exists(src))
                {
                    File.Move(src, GenerationPath(gen + 1));
                }
            }

            // The current file becomes generation 1, and the next append creates a fresh current
            // file.
            File.Move(path, GenerationPath(1));
        }
        catch
        {
            // best-effort
        }
    }

    private static string GenerationPath(int generation)
    {
        var baseDir = LocalStorePaths.DiagnosticsLogPath;
        var directory = Path.GetDirectoryName(baseDir)!;
        var name = Path.GetFileNameWithoutExtension(baseDir);
        // Rotated files sit in the same folder with -N appended to the base name and the extension
        // set to .log, so a base name app gives app-2.log for generation 2.
        return Path.Combine(directory, $"{name}-{generation}.log");
    }

    /// <summary>Devolve o arquivo principal + rotacionados, do mais novo para o mais antigo.</summary>
    internal static IReadOnlyList<string> GetAllLocalLogFiles()
    {
        var files = new List<string>();
        try
        {
            if (File.Exists(LocalStorePaths.DiagnosticsLogPath))
            {
                files.Add(LocalStorePaths.DiagnosticsLogPath);
            }

            for (var gen = 1; gen <= MaxGenerations; gen++)
            {
                var path = GenerationPath(gen);
                if (File.Exists(path))
                {
                    files.Add(path);
                }
            }
        }
        catch
        {
        }

        return files;
    }

    private static void EnqueueForUpload(string level, string evt, string message, string? contextJson)
    {
        try
        {
            lock (QueueLock)
            {
                var queue = LoadQueueUnsafe();
                queue.Add(new ClientLogRecord
                {
                    LoggedAtUtc = DateTime.UtcNow,
                    Level = level,
                    Event = evt,
                    Message = message,
                    ContextJson = contextJson,
                });

                if (queue.Count > MaxQueuedLogs)
                {
                    // Trims from the front, where the oldest records are; with 503 records, the
                    // first 3 are removed.
                    queue.RemoveRange(0, queue.Count - MaxQueuedLogs);
                }

                SaveQueueUnsafe(queue);
            }
        }
        catch
        {
            // best-effort
        }
    }

    internal static IReadOnlyList<ClientLogRecord> PeekQueuedForUpload(int maxBatch)
    {
        try
        {
            lock (QueueLock)
            {
                // Reads without removing anything. A negative batch size is treated as zero, and a
                // missing or unreadable queue yields an empty list.
                return LoadQueueUnsafe().Take(Math.Max(0, maxBatch)).ToList();
            }
        }
        catch
        {
            return Array.Empty<ClientLogRecord>();
        }
    }

    /// <summary>
    /// Call after an upload with the number of records sent from a preceding peek; it removes that
    /// many from the front, never more than the queue holds.
    /// </summary>
    internal static void RemoveUploaded(int count)
    {
        if (count <= 0)
        {
            return;
        }

        try
        {
            lock (QueueLock)
            {
                var queue = LoadQueueUnsafe();
                queue.RemoveRange(0, Math.Min(count, queue.Count));
                SaveQueueUnsafe(queue);
            }
        }
        catch
        {
        }
    }

    internal static bool HasQueuedForUpload()
    {
        try
        {
            lock (QueueLock)
            {
                return LoadQueueUnsafe().Count > 0;
            }
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// No locking happens here, and every caller holds QueueLock. A queue file that cannot be read
    /// or parsed is treated as empty, so the next save replaces it with only the new records.
    /// </summary>
    private static List<ClientLogRecord> LoadQueueUnsafe()
    {
        if (!File.Exists(LocalStorePaths.PendingLogsPath))
        {
            return new List<ClientLogRecord>();
        }

        try
        {
            var json = File.ReadAllText(LocalStorePaths.PendingLogsPath);
            return JsonSerializer.Deserialize<List<ClientLogRecord>>(json) ?? new List<ClientLogRecord>();
        }
        catch
        {
            return new List<ClientLogRecord>();
        }
    }

    /// <summary>
    /// Rewrites the whole queue file on every change, so each enqueue reads and writes up to 500
    /// records.
    /// </summary>
    private static void SaveQueueUnsafe(List<ClientLogRecord> records)
    {
        LocalStorePaths.EnsureRootExists();
        var json = JsonSerializer.Serialize(records, QueueJsonOpts);
        File.WriteAllText(LocalStorePaths.PendingLogsPath, json);
    }
}
