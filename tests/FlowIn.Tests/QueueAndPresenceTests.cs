/*
 * Covers the offline punch queue in SyncService and the presence logic built on it. Punches queued
 * while the server is unreachable keep their own instants and are replayed in time order once a
 * reachable client syncs, and pending punches are grouped by Brazil calendar day. At startup the
 * service either skips or registers an entry depending on whether an interval is already open on
 * the server. PowerEventService turns a session end or a committed absence into a queued exit.
 * Separate SyncService instances built on the same Credentials see one queue, since the offline
 * instance fills it and Sync drains it.
 */
using FlowIn.Models;
using FlowIn.Services;
using Xunit;

namespace FlowIn.Tests;

public class QueueAndPresenceTests : StubTestBase
{
    /// <summary>
    /// Cutting off sub-second ticks lets instants be compared with Assert.Equal after coming back
    /// from the server, e.g. 10:15:42.873 becomes 10:15:42.
    /// </summary>
    private static DateTime WholeSecondsAgo(TimeSpan ago)
    {
        var t = DateTime.UtcNow - ago;
        return new DateTime(t.Ticks - t.Ticks % TimeSpan.TicksPerSecond, DateTimeKind.Utc);
    }

    /// <summary>
    /// Saved settings turn GPS marking off for the startup punch in the test that calls this.
    /// </summary>
    private static void DisableGps() => DesktopSettingsStore.Save(new DesktopSettings { GpsEnabledForMarking = false });

    [Fact]
    public async Task Punches_queued_offline_are_sent_oldest_first_with_their_own_instants_once_online()
    {
        var session = await SignInAsync();
        var offline = new SyncService(UnreachableSupabase(), Credentials);
        var entrada = WholeSecondsAgo(TimeSpan.FromMinutes(50));
        var saida = WholeSecondsAgo(TimeSpan.FromMinutes(20));
        // The exit is queued before the entry on purpose, to show that replay follows the
        // timestamps and not the queue order.
        offline.QueueEventSync("saida", null, null, null, session.EmployeeId, session.CompanyId, saida);
        offline.QueueEventSync("entrada", OfficeWifi, -23.5, -46.6, session.EmployeeId, session.CompanyId, entrada);

        // Unreachable, so both stay pending and a failure message is kept, and the display picks
        // the latest instant, the pending exit.
        await offline.TrySyncPendingAsync();

        Assert.Equal(2, offline.PendingCount());
        Assert.NotNull(offline.LastSyncFailureMessage);
        var pending = offline.GetLatestMarkingForDisplay()!;
        Assert.True(pending.IsPendingSync);
        Assert.Equal(("saida", saida), (pending.Type, pending.TimestampUtc));

        // The reachable client drains the queue oldest first: the entry opens the interval at its
        // own instant and the exit closes it.
        await Sync.TrySyncPendingAsync();

        Assert.Equal(0, Sync.PendingCount());
        Assert.Null(Sync.LastSyncFailureMessage);
        var interval = Assert.Single(await Supabase.FetchRecentTimeEntriesAsync(session));
        Assert.Equal((entrada, saida), (interval.StartedAtUtc, interval.EndedAtUtc!.Value));
        var confirmed = Sync.GetLatestMarkingForDisplay()!;
        Assert.False(confirmed.IsPendingSync);
        Assert.Equal(("saida", saida), (confirmed.Type, confirmed.TimestampUtc));
    }

    [Fact]
    public void Pending_punches_are_counted_by_the_Brazil_day()
    {
        // Brazil is three hours behind UTC, so 01:00 UTC on 15 December counts as the 14th, while
        // 12:00 UTC stays on the 15th.
        Sync.QueueEventSync("entrada", null, null, null, "e", "c", new DateTime(2026, 12, 15, 1, 0, 0, DateTimeKind.Utc));
        Sync.QueueEventSync("saida", null, null, null, "e", "c", new DateTime(2026, 12, 15, 12, 0, 0, DateTimeKind.Utc));

        Assert.Equal("entrada", Assert.Single(Sync.GetPendingUnsyncedForLocalCalendarDay(new DateTime(2026, 12, 14))).Type);
        Assert.Equal("saida", Assert.Single(Sync.GetPendingUnsyncedForLocalCalendarDay(new DateTime(2026, 12, 15))).Type);
    }

    [Fact]
    public async Task Start_with_an_interval_already_open_skips_the_punch_and_aligns_the_cache()
    {
        var session = await SignInAsync();
        Assert.True((await Supabase.RegisterTimeEntryAsync(session, OfficeWifi, null, null)).Success);

        // Punching now would close the open interval, so startup skips it and only caches the
        // server's entry as confirmed and not home office.
        var status = await Sync.SyncPendingAndMaybeRegisterPresenceAsync(session);

        Assert.Equal(StartupPresenceStatus.SkippedIntervalAlreadyOpenOnServer, status);
        Assert.Null(Assert.Single(await Supabase.FetchRecentTimeEntriesAsync(session)).EndedAtUtc);
        var cached = Sync.GetLatestMarkingForDisplay()!;
        Assert.Equal("entrada", cached.Type);
        Assert.False(cached.IsPendingSync);
        Assert.False(cached.ServerIntervalIsHomeOffice);
    }

    [Fact]
    public async Task Start_without_an_open_interval_punches_the_entry_or_queues_it_offline()
    {
        var session = await SignInAsync();
        DisableGps();

        // GPS is off and no interval is open, so startup punches an entry that the server records
        // as open.
        Assert.Equal(StartupPresenceStatus.PresenceToggleSuccess, await Sync.SyncPendingAndMaybeRegisterPresenceAsync(session));
        Assert.Null(Assert.Single(await Supabase.FetchRecentTimeEntriesAsync(session)).EndedAtUtc);
        Assert.False(Sync.GetLatestMarkingForDisplay()!.IsPendingSync);

        // Offline the open interval can't be seen, so the entry is queued for the next sync.
        var offline = new SyncService(UnreachableSupabase(), Credentials);
        // The entry is queued under today's Brazil date, and the failed sync leaves a failure
        // message.
        Assert.Equal(StartupPresenceStatus.PresenceToggleQueuedOffline, await offline.SyncPendingAndMaybeRegisterPresenceAsync(session));
        Assert.Equal("entrada", Assert.Single(offline.GetPendingUnsyncedForLocalCalendarDay(BrazilToday())).Type);
        Assert.NotNull(offline.LastSyncFailureMessage);
    }

    private static DateTime BrazilToday() => FlowIn.Helpers.BrazilTime.TodayDateOnlyInBrazil;

    [Fact]
    public async Task Session_end_queues_one_exit_for_two_calls_within_two_seconds()
    {
        var session = await SignInAsync();
        var power = new PowerEventService(Sync, Credentials);
        var statuses = new List<string>();
        power.OnStatusChanged += statuses.Add;

        // Two back-to-back calls fall inside the two-second window, so only one exit is queued and
        // only one status event fires.
        power.RequestShutdownSaidaDeduped();
        power.RequestShutdownSaidaDeduped();

        Assert.Equal("saida", Assert.Single(Sync.GetPendingUnsyncedForLocalCalendarDay(BrazilToday())).Type);
        Assert.Equal(new[] { "saida_queued" }, statuses);
    }

    [Fact]
    public async Task A_committed_absence_ends_the_server_interval_when_the_absence_began()
    {
        var session = await SignInAsync();
        // An entry two hours back gives the absence an open interval to end.
        Assert.True((await Supabase.RegisterQueuedTimeEntryAsync(session, null, null, null,
            WholeSecondsAgo(TimeSpan.FromHours(2)), "entrada")).Success);
        var awaySince = WholeSecondsAgo(TimeSpan.FromMinutes(30));
        var power = new PowerEventService(Sync, Credentials);
        var statuses = new List<string>();
        power.OnStatusChanged += statuses.Add;

        // The exit is stamped with the moment the absence began, not the moment it was committed.
        power.CommitAwayExit(awaySince, AwayReason.Lock);

        Assert.Equal(new[] { "saida_queued" }, statuses);
        // The committed exit is sent in the background, so this polls up to 100 times at 100 ms,
        // about 10 s, until the queue is empty.
        for (var i = 0; i < 100 && Sync.HasPending(); i++)
            await Task.Delay(100);
        Assert.False(Sync.HasPending());
        Assert.Equal(awaySince, Assert.Single(await Supabase.FetchRecentTimeEntriesAsync(session)).EndedAtUtc);
    }

    [Fact]
    public async Task Live_ping_switches_the_modality_by_Wi_Fi_and_the_snapshot_shows_it()
    {
        var session = await SignInAsync();
        Assert.True((await Supabase.RegisterTimeEntryAsync(session, OfficeWifi, null, null)).Success);

        // Pinging from the office Wi-Fi is accepted with the second flag false; a different
        // network name plus a public IP sets it true.
        Assert.Equal(new DesktopPingResult(true, false), await Supabase.DesktopReportLivePingAsync(session, OfficeWifi));
        Assert.Equal(new DesktopPingResult(true, true), await Supabase.DesktopReportLivePingAsync(session, "Casa-5G", "203.0.113.7"));

        // Refreshing the snapshot copies the server's home-office flag into the cached marking.
        await Sync.RefreshLastMarkingSnapshotFromServerAsync(session);
        Assert.True(Sync.GetLatestMarkingForDisplay()!.ServerIntervalIsHomeOffice);
        Assert.True(Assert.Single(await Supabase.FetchRecentTimeEntriesAsync(session)).IsHomeOffice);

        // A copy with the same token but a foreign employee id gets its ping refused.
        var other = WithAccessToken(session, session.AccessToken);
        other.EmployeeId = "d4f9c8b3-2a5e-4b7c-8f31-8b2d6e4a9f12";
        Assert.False((await Supabase.DesktopReportLivePingAsync(other, OfficeWifi)).Accepted);
    }
}
