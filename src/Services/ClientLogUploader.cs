/*
 * Uploads queued diagnostic log entries in batches of up to 100 using the stored user session, and
 * removes each batch from the queue only after the server accepts it. A zero-wait semaphore drops
 * calls made while a flush is running. A rejected batch, a missing session or an exception leaves
 * the rest queued for the next call.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using FlowIn.Helpers;

namespace FlowIn.Services;

/// <summary>Envia em lotes os registos do <see cref="DiagnosticsLog"/> para o servidor, com a sessão do utilizador.</summary>
public sealed class ClientLogUploader
{
    private const int BatchSize = 100;

    private readonly SupabaseService _supabase;
    private readonly CredentialService _credentials;
    private readonly SemaphoreSlim _gate = new(1, 1);

    public ClientLogUploader(SupabaseService supabase, CredentialService credentials)
    {
        _supabase = supabase;
        _credentials = credentials;
    }

    public async Task TryFlushAsync()
    {
        if (!DiagnosticsLog.HasQueuedForUpload())
            return;

        // WaitAsync(0) returns false at once if another flush holds the gate, so concurrent
        // callers return instead of waiting.
        if (!await _gate.WaitAsync(0).ConfigureAwait(false))
            return;

        try
        {
            var session = _credentials.LoadSession();
            // Returning here still passes through finally, so the gate is released.
            if (session == null)
                return;

            while (true)
            {
                var batch = DiagnosticsLog.PeekQueuedForUpload(BatchSize);
                if (batch.Count == 0)
                    return;

                var ok = await _supabase.UploadClientLogsBatchAsync(session, batch).ConfigureAwait(false);
                if (!ok)
                    return;

                DiagnosticsLog.RemoveUploaded(batch.Count);
                // A batch shorter than BatchSize means the queue has been drained.
                if (batch.Count < BatchSize)
                    return;

                // The session is reloaded before each further batch; if that load returns null,
                // the previous session is kept.
                session = _credentials.LoadSession() ?? session;
            }
        }
        catch
        {
            /* fila e retry na próxima execução */
        }
        finally
        {
            _gate.Release();
        }
    }
}
