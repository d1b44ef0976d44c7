/*
 * Exercises the time-entry client against a stub server: each test signs in, then registers
 * punches or fetches recent entries. The tests check how consecutive punches pair into one
 * interval, how a failed fetch differs from an empty one, and how server refusals are surfaced.
 * They also cover how expired or rejected access tokens lead to a refresh whose result is written
 * back through Credentials. The token tests depend on the stored session as well as the one passed
 * in, so they save or delete it before calling.
 */
using FlowIn.Models;
using FlowIn.Services;
using Xunit;

namespace FlowIn.Tests;

public class PunchAndTokenTests : StubTestBase
{
    [Fact]
    public async Task Register_opens_then_closes_the_interval_that_the_fetch_reads_back()
    {
        var session = await SignInAsync();

        // With no interval open, the first punch opens one, and the fetch returns exactly that
        // interval with no end and source "desktop_auto".
        Assert.True((await Supabase.RegisterTimeEntryAsync(session, OfficeWifi, -23.55, -46.63)).Success);
        var open = Assert.Single(await Supabase.FetchRecentTimeEntriesAsync(session));
        Assert.Null(open.EndedAtUtc);
        Assert.Equal("desktop_auto", open.Source);

        // A second punch closes the same interval instead of opening another, so there is still a
        // single item whose start is unchanged.
        Assert.True((await Supabase.RegisterTimeEntryAsync(session, OfficeWifi, null, null)).Success);
        var fetched = await Supabase.TryFetchRecentTimeEntriesAsync(session);
        Assert.True(fetched.Succeeded);
        var closed = Assert.Single(fetched.Items);
        Assert.Equal(open.StartedAtUtc, closed.StartedAtUtc);
        Assert.True(closed.EndedAtUtc >= closed.StartedAtUtc);
    }

    [Fact]
    public async Task A_failed_fetch_is_told_apart_from_an_empty_one()
    {
        var session = await SignInAsync();

        // A new session has no entries, so success comes back with an empty list, while the
        // unreachable client reports Succeeded false and callers need not mistake a network
        // failure for "no entries".
        var empty = await Supabase.TryFetchRecentTimeEntriesAsync(session);
        var failed = await UnreachableSupabase().TryFetchRecentTimeEntriesAsync(session);

        Assert.True(empty.Succeeded);
        Assert.Empty(empty.Items);
        Assert.False(failed.Succeeded);
    }

    [Fact]
    public async Task A_punch_for_another_employee_fails_with_the_server_message()
    {
        var session = await SignInAsync();
        // An employee id not linked to the signed-in user makes the server refuse the punch, and
        // its message is passed through verbatim.
        session.EmployeeId = "d4f9c8b3-2a5e-4b7c-8f31-8b2d6e4a9f12";

        var result = await Supabase.RegisterTimeEntryAsync(session, null, null, null);

        Assert.False(result.Success);
        Assert.Equal("Colaborador não pertence ao utilizador autenticado.", result.ErrorMessage);
    }

    [Fact]
    public async Task An_expired_access_token_is_refreshed_before_the_call_and_the_new_session_stored()
    {
        var session = await SignInAsync();
        // The unsigned token's expiry is a minute in the past, so the client must refresh before
        // calling rather than wait for a rejection.
        var expired = WithAccessToken(session, UnsignedJwt(DateTime.UtcNow.AddMinutes(-1)));
        Credentials.SaveSession(expired);

        var fetched = await Supabase.TryFetchRecentTimeEntriesAsync(expired);

        Assert.True(fetched.Succeeded);
        var stored = Credentials.LoadSession()!;
        // The refresh spends the old refresh token, so both tokens differ from the originals,
        // while the employee link is carried over.
        Assert.NotEqual(expired.AccessToken, stored.AccessToken);
        Assert.NotEqual(session.RefreshToken, stored.RefreshToken);
        Assert.Equal(session.EmployeeId, stored.EmployeeId);
    }

    [Fact]
    public async Task A_rejected_token_is_retried_once_with_the_fresh_stored_session_or_a_refreshed_one()
    {
        var session = await SignInAsync();
        // This token expires in an hour, so it is not refreshed up front and is only caught when
        // the server rejects it.
        var forged = WithAccessToken(session, UnsignedJwt(DateTime.UtcNow.AddHours(1)));

        // The single retry takes the stored session written at sign-in, which is still valid.
        Assert.True((await Supabase.RegisterTimeEntryAsync(forged, null, null, null)).Success);

        Assert.Single(await Supabase.FetchRecentTimeEntriesAsync(session));
        // The stored session was fresh, so no refresh token was spent.
        Assert.Equal(session.RefreshToken, Credentials.LoadSession()!.RefreshToken);

        // The stored session holds the rejected token too, though it does not expire for an hour.
        Credentials.SaveSession(forged);
        // Now the stored copy is rejected too, so the retry has to fall back to a refresh.
        Assert.True((await Supabase.RegisterTimeEntryAsync(forged, null, null, null)).Success);
        Assert.NotEqual(session.RefreshToken, Credentials.LoadSession()!.RefreshToken);
    }

    [Fact]
    public async Task Probe_tells_a_live_session_from_a_dead_refresh_token_and_an_unreachable_server()
    {
        var session = await SignInAsync();
        var dead = WithAccessToken(session, UnsignedJwt(DateTime.UtcNow.AddMinutes(-1)));
        // The dead session has an expired token and a refresh token the server won't accept, and
        // deleting the stored session removes any fallback.
        dead.RefreshToken = "revogado";
        Credentials.DeleteSession();

        Assert.Equal(SessionProbe.Alive, await Supabase.ProbeSessionAsync(session));
        Assert.Equal(SessionProbe.Invalid, await Supabase.ProbeSessionAsync(dead));
        // Three transient attempts, 5 s and 15 s apart.
        Assert.Equal(SessionProbe.Network, await UnreachableSupabase().ProbeSessionAsync(dead));
    }
}
