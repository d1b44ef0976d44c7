/*
 * Checks sign-in through the Supabase client and local storage of the session: login fills the
 * employee profile, refusals surface the server's reason as the exception message, a tampered
 * session file is rejected and removed, and a profile refresh overwrites stale names while keeping
 * the access token.
 */
using System.Text.Json.Nodes;
using Xunit;

namespace FlowIn.Tests;

public class SignInTests : StubTestBase
{
    [Fact]
    public async Task Login_gives_the_employee_profile_and_the_saved_session_loads_back()
    {
        var session = (await Supabase.LoginAsync(AnaEmail, AnaPassword))!;

        Assert.Equal("Ana Souza", session.UserName);
        Assert.Equal("Ana Souza", session.EmployeeFullName);
        Assert.Equal("Analista Financeira", session.EmployeePositionLabel);
        Assert.Equal("Financeiro", session.EmployeeTeamName);
        Assert.Equal("c3e8b7a2-1f4d-4a6b-9e20-7a1c5d3f8e11", session.EmployeeId);

        // A save-then-load round trip must bring back both the token and the profile fields.
        Credentials.SaveSession(session);
        var loaded = Credentials.LoadSession();
        Assert.NotNull(loaded);
        Assert.Equal(session.AccessToken, loaded!.AccessToken);
        Assert.Equal(session.EmployeeTeamName, loaded.EmployeeTeamName);
    }

    /// <summary>
    /// A wrong password yields the auth error, while the second account signs in but lacks an
    /// active employee link and is refused with the app's message.
    /// </summary>
    [Theory]
    [InlineData(AnaEmail, "senha-errada", "Invalid login credentials")]
    [InlineData("bruno.lima@empresa.example", "ponto-bruno-2026", "Este usuário não possui vínculo de colaborador ativo.")]
    public async Task Refused_login_raises_the_reason(string email, string password, string message)
    {
        // Assert.ThrowsAsync requires exactly Exception, so a subclass thrown by LoginAsync would
        // fail this test.
        var ex = await Assert.ThrowsAsync<Exception>(() => Supabase.LoginAsync(email, password));
        Assert.Equal(message, ex.Message);
    }

    [Fact]
    public async Task An_altered_session_file_loads_as_nothing_and_is_deleted()
    {
        await SignInAsync();
        // The session file is a JSON envelope holding a base64 protected payload; flipping every
        // bit of its last byte corrupts it.
        var envelope = JsonNode.Parse(File.ReadAllText(LocalStorePaths.SessionJsonPath))!;
        var payload = Convert.FromBase64String((string)envelope["ProtectedPayloadBase64"]!);
        payload[^1] ^= 0xFF;
        envelope["ProtectedPayloadBase64"] = Convert.ToBase64String(payload);
        File.WriteAllText(LocalStorePaths.SessionJsonPath, envelope.ToJsonString());

        // Loading the corrupted file returns null instead of throwing, and the file is deleted.
        Assert.Null(Credentials.LoadSession());
        Assert.False(File.Exists(LocalStorePaths.SessionJsonPath));
    }

    [Fact]
    public async Task Header_refresh_replaces_stale_profile_fields()
    {
        var session = await SignInAsync();
        // The copy keeps the valid token but carries outdated name, position and team.
        var stale = WithAccessToken(session, session.AccessToken);
        stale.UserName = stale.EmployeeFullName = "Nome antigo";
        stale.EmployeePositionLabel = "Cargo antigo";
        stale.EmployeeTeamName = "Equipa antiga";

        var updated = (await Supabase.RefreshEmployeeProfileForSessionAsync(stale))!;

        Assert.Equal("Ana Souza", updated.UserName);
        Assert.Equal("Ana Souza", updated.EmployeeFullName);
        Assert.Equal("Analista Financeira", updated.EmployeePositionLabel);
        Assert.Equal("Financeiro", updated.EmployeeTeamName);
        // Only profile fields are replaced; the refresh returns the same access token it was
        // given.
        Assert.Equal(session.AccessToken, updated.AccessToken);
    }
}
