/*
 * Keeps a local JSON queue of clock-in ("entrada") and clock-out ("saida") events and replays it
 * to the server through SupabaseService, alongside a cached snapshot of the last server-confirmed
 * marking used by the UI card. QueueEventSync appends to the queue and SyncPendingAsync sends
 * unsynced records oldest-first. After each server round trip the public flows re-read the session
 * from CredentialService, because the Supabase client may have refreshed and saved it, then pull
 * the latest interval to rewrite the snapshot. OnMarkingDisplayChanged is raised after the queue
 * or the snapshot is rewritten so the UI can call GetLatestMarkingForDisplay again.
 */
using System.Text.Json;
using System.IO;
using FlowIn.Helpers;
using FlowIn.Models;

namespace FlowIn.Services;

public class SyncService : ISyncService
{
    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true };

    private readonly SupabaseService _supabase;
    private readonly CredentialService _credentials;

    /// <summary>Disparado quando pendências ou o último registo em cache mudam (atualizar UI).</summary>
    public event Action? OnMarkingDisplayChanged;

    public string? LastSyncFailureMessage { get; private set; }

    /// <summary>
    /// Keeps unsynced records whose UTC time, converted to Brazil local time, falls on the given
    /// day. For example, with a zone three hours behind UTC, 01:30 UTC on the 11th becomes 22:30 on
    /// the 10th, so it counts for the 10th.
    /// </summary>
    public IReadOnlyList<PendingRecord> GetPendingUnsyncedForLocalCalendarDay(DateTime brazilCalendarDay)
    {
        // Drops any time part of the argument so the comparison is by calendar day only.
        var day = brazilCalendarDay.Date;
        var tz = BrazilTime.Zone;
        return LoadPending()
            .Where(r => !r.Synced && TimeZoneInfo.ConvertTimeFromUtc(r.TimestampUtc, tz).Date == day)
            .OrderBy(r => r.TimestampUtc)
            .ToList();
    }

    public SyncService(SupabaseService supabase, CredentialService credentials)
    {
        _supabase = supabase;
        _credentials = credentials;
        LocalStorePaths.EnsureRootExists();
        // The refresh callback persists new tokens, and the loader hands stored ones back; this is
        // why later code reloads the session from _credentials after server calls.
        _supabase.OnSessionRefreshed = session => _credentials.SaveSession(session);
        _supabase.SessionLoader = () => _credentials.LoadSession();
    }

    public void QueueEventSync(string type, string? wifiSsid, double? latitude, double? longitude, string employeeId, string companyId) =>
        QueueEventSync(type, wifiSsid, latitude, longitude, employeeId, companyId, DateTime.UtcNow);

    /// <summary>
    /// Each call reads the whole file, appends one record and rewrites the file, so the queue on
    /// disk is the only shared state.
    /// </summary>
    public void QueueEventSync(
        string type,
        string? wifiSsid,
        double? latitude,
        double? longitude,
        string employeeId,
        string companyId,
        DateTime timestampUtc)
    {
        var records = LoadPending();
        records.Add(new PendingRecord
        {
            Type = type,
            TimestampUtc = timestampUtc,
            WifiSsid = wifiSsid,
            Latitude = latitude,
            Longitude = longitude,
            EmployeeId = employeeId,
            CompanyId = companyId,
            Synced = false
        });
        SavePending(records);
        OnMarkingDisplayChanged?.Invoke();
    }

    private List<PendingRecord> LoadPending()
    {
        // A missing file means an empty queue.
        if (!File.Exists(LocalStorePaths.PendingSyncPath))
            return new List<PendingRecord>();
        try
        {
            var json = File.ReadAllText(LocalStorePaths.PendingSyncPath);
            return JsonSerializer.Deserialize<List<PendingRecord>>(json) ?? new List<PendingRecord>();
        }
        catch
        {
            // Unreadable or malformed JSON is also treated as empty, and the next SavePending
            // overwrites that file.
            return new List<PendingRecord>();
        }
    }

    private void SavePending(List<PendingRecord> records)
    {
        var json = JsonSerializer.Serialize(records, JsonOpts);
        File.WriteAllText(LocalStorePaths.PendingSyncPath, json);
    }

    private sealed class LastSyncedMarkingDto
    {
        public string Type { get; set; } = "";
        public DateTime TimestampUtc { get; set; }
        /// <summary>
        /// Nullable so the value stays null when it is absent from the stored JSON.
        /// </summary>
        public bool? IsHomeOffice { get; set; }
    }

    private LastSyncedMarkingDto? LoadLastSyncedMarking()
    {
        if (!File.Exists(LocalStorePaths.LastSyncedMarkingPath))
            return null;
        try
        {
            var json = File.ReadAllText(LocalStorePaths.LastSyncedMarkingPath);
            return JsonSerializer.Deserialize<LastSyncedMarkingDto>(json);
        }
        catch
        {
            return null;
        }
    }

    private void SaveLastSyncedMarking(string type, DateTime timestampUtc, bool isHomeOffice)
    {
        var dto = new LastSyncedMarkingDto
        {
            Type = type,
            TimestampUtc = timestampUtc,
            IsHomeOffice = isHomeOffice
        };
        var json = JsonSerializer.Serialize(dto, JsonOpts);
        File.WriteAllText(LocalStorePaths.LastSyncedMarkingPath, json);
    }

    /// <summary>Texto do card "Acompanhamentos" (fuso America/Sao_Paulo para a hora exibida).</summary>
    public MarkingDisplayInfo? GetLatestMarkingForDisplay()
    {
        // Compares the newest unsynced record with the cached server snapshot and shows whichever
        // is later. Ties go to the pending record: pending 12:00 against synced 12:00 shows the
        // pending one with IsPendingSync true and no home-office flag, since only the server
        // snapshot carries that.
        var pending = LoadPending().Where(r => !r.Synced).ToList();
        var lastPending = pending.Count == 0 ? null : pending.OrderByDescending(r => r.TimestampUtc).First();
        var synced = LoadLastSyncedMarking();

        if (lastPending == null && synced == null)
            return null;

        if (lastPending == null)
        {
            return new MarkingDisplayInfo
            {
                Type = synced!.Type,
                TimestampUtc = synced.TimestampUtc,
                IsPendingSync = false,
                ServerIntervalIsHomeOffice = synced.IsHomeOffice
            };
        }

        if (synced == null)
        {
            return new MarkingDisplayInfo
            {
                Type = lastPending.Type,
                TimestampUtc = lastPending.TimestampUtc,
                IsPendingSync = true,
                ServerIntervalIsHomeOffice = null
            };
        }

        if (lastPending.TimestampUtc >= synced.TimestampUtc)
        {
            return new MarkingDisplayInfo
            {
                Type = lastPending.Type,
                TimestampUtc = lastPending.TimestampUtc,
                IsPendingSync = true,
                ServerIntervalIsHomeOffice = null
            };
        }

        return new MarkingDisplayInfo
        {
            Type = synced.Type,
            TimestampUtc = synced.TimestampUtc,
            IsPendingSync = false,
            ServerIntervalIsHomeOffice = synced.IsHomeOffice
        };
    }

    public async Task<StartupPresenceStatus> SyncPendingAndMaybeRegisterPresenceAsync(
        UserSession session,
        Action? onAboutToInvokeRegisterRpc = null)
    {
        // Clears any earlier message so that only a failure from this run is reported.
        ArgumentNullException.ThrowIfNull(session);
        LastSyncFailureMessage = null;

        await SyncPendingAsync(session);
        // SyncPendingAsync may have refreshed the tokens, so the stored session is preferred over
        // the argument.
        session = _credentials.LoadSession() ?? session;

        var recent = await _supabase.FetchRecentTimeEntriesAsync(session, 1);
        // An interval with no end on the server means the user is already clocked in; only the
        // cache is refreshed and no new entry is sent.
        if (recent.Count > 0 && recent[0].EndedAtUtc is null)
        {
            ApplyLatestIntervalToLocalCache(recent[0]);
            return StartupPresenceStatus.SkippedIntervalAlreadyOpenOnServer;
        }

        // Invoked only when a register call is about to happen, after the open-interval check.
        onAboutToInvokeRegisterRpc?.Invoke();

        var ssid = WifiHelper.GetCurrentSsid();
        var (lat, lng) = await TryGetCoordinatesForMarkingAsync(LocationHelper.StartupAcquisitionTimeout);

        var result = await _supabase.RegisterTimeEntryAsync(session, ssid, lat, lng);
        if (result.Success)
        {
            session = _credentials.LoadSession() ?? session;
            await RefreshLastMarkingSnapshotFromServerAsync(session);
            return StartupPresenceStatus.PresenceToggleSuccess;
        }

        // A failed registration is not lost: it is queued as an "entrada" with the current UTC
        // time and retried by a later sync.
        LastSyncFailureMessage = result.ErrorMessage ?? "Não foi possível registar presença.";
        QueueEventSync("entrada", ssid, lat, lng, session.EmployeeId, session.CompanyId);
        return StartupPresenceStatus.PresenceToggleQueuedOffline;
    }

    /// <summary>Fecha o dia se ainda houver intervalo aberto (ponto de saída na maximização / fecho do app).</summary>
    public async Task QueueExitPunchAndTrySyncAsync()
    {
        var session = _credentials.LoadSession();
        if (session == null)
            return;

        // Older queued events are sent first, so the server state checked next includes them.
        await SyncPendingAsync(session);
        session = _credentials.LoadSession() ?? session;

        var recent = await _supabase.FetchRecentTimeEntriesAsync(session, 1);
        // An exit is only recorded when the latest server interval is still open; no entries, or a
        // closed one, means nothing to close.
        if (recent.Count == 0 || recent[0].EndedAtUtc is not null)
            return;

        var ssid = WifiHelper.GetCurrentSsid();
        var (lat, lng) = await TryGetCoordinatesForMarkingAsync(LocationHelper.ShutdownAcquisitionTimeout);

        // Queued before trying to send, so the exit survives on disk if the sync fails or the app
        // closes.
        QueueEventSync("saida", ssid, lat, lng, session.EmployeeId, session.CompanyId);
        await TrySyncPendingAsync();
    }

    public async Task TrySyncPendingAsync()
    {
        var session = _credentials.LoadSession();
        if (session == null) return;
        await SyncPendingAsync(session);
        session = _credentials.LoadSession() ?? session;
        await RefreshLastMarkingSnapshotFromServerAsync(session);
    }

    /// <summary>
    /// Alinha a cache em disco com o último intervalo na <c>timesheet_punches</c> (evento mais recente via RPC).
    /// Atualiza "Último registo" na UI.
    /// </summary>
    public async Task RefreshLastMarkingSnapshotFromServerAsync(UserSession session)
    {
        // Uses the Try variant so that a failed fetch leaves the cached snapshot untouched,
        // whereas a successful empty result clears it.
        var result = await _supabase.TryFetchRecentTimeEntriesAsync(session, 1);
        if (!result.Succeeded)
            return;

        if (result.Items.Count == 0)
        {
            ClearLastSyncedMarkingCache();
            OnMarkingDisplayChanged?.Invoke();
            return;
        }

        ApplyLatestIntervalToLocalCache(result.Items[0]);
    }

    private void ApplyLatestIntervalToLocalCache(TimeEntryIntervalDto iv)
    {
        // An open interval maps to an "entrada" at its start, and a closed one to a "saida" at its
        // end.
        if (iv.EndedAtUtc is null)
            SaveLastSyncedMarking("entrada", EnsureUtc(iv.StartedAtUtc), iv.IsHomeOffice);
        else
            SaveLastSyncedMarking("saida", EnsureUtc(iv.EndedAtUtc.Value), iv.IsHomeOffice);

        OnMarkingDisplayChanged?.Invoke();
    }

    /// <summary>
    /// SpecifyKind only relabels the kind; the clock value is not shifted.
    /// </summary>
    private static DateTime EnsureUtc(DateTime utc) =>
        utc.Kind == DateTimeKind.Utc ? utc : DateTime.SpecifyKind(utc, DateTimeKind.Utc);

    private static Task<(double? Lat, double? Lng)> TryGetCoordinatesForMarkingAsync(TimeSpan acquisitionTimeout)
    {
        // When GPS is turned off in settings, no location lookup is attempted and both coordinates
        // are null.
        if (!DesktopSettingsStore.Load().GpsEnabledForMarking)
            return Task.FromResult<(double?, double?)>((null, null));
        return LocationHelper.TryGetCoordinatesAsync(acquisitionTimeout);
    }

    private async Task SyncPendingAsync(UserSession? initialSession)
    {
        LastSyncFailureMessage = null;
        var records = LoadPending();
        // An empty queue returns here without rewriting the file or raising the event.
        if (records.Count == 0) return;

        var unsynced = records
            .Where(r => !r.Synced)
            .OrderBy(r => r.TimestampUtc)
            .ToList();

        foreach (var record in unsynced)
        {
            // Reloaded on every iteration because each server call may refresh and persist the
            // session.
            var session = _credentials.LoadSession() ?? initialSession;
            var r = await _supabase.RegisterQueuedTimeEntryAsync(session!, record.WifiSsid, record.Latitude, record.Longitude,
                record.TimestampUtc, record.Type);
            if (r.Success)
                record.Synced = true;
            else
            {
                LastSyncFailureMessage = r.ErrorMessage ?? "Falha ao sincronizar.";
                // Stops at the first failure so a later event is never sent before an earlier one
                // that failed. For example, with A, B, C where B fails, A is sent and B and C stay
                // queued.
                break;
            }
        }

        // Only successfully sent records are removed; the failed record and any after it remain
        // for the next attempt.
        records.RemoveAll(r => r.Synced);
        SavePending(records);
        OnMarkingDisplayChanged?.Invoke();
    }

    /// <summary>
    /// Both this and PendingCount re-read the file on every call.
    /// </summary>
    public bool HasPending() => LoadPending().Any(r => !r.Synced);

    public int PendingCount() => LoadPending().Count(r => !r.Synced);

    public void ClearLastSyncedMarkingCache()
    {
        try
        {
            // Delete errors are swallowed; this method does not raise OnMarkingDisplayChanged, so
            // callers such as RefreshLastMarkingSnapshotFromServerAsync raise it themselves.
            if (File.Exists(LocalStorePaths.LastSyncedMarkingPath))
                File.Delete(LocalStorePaths.LastSyncedMarkingPath);
        }
        catch { }
    }
}
