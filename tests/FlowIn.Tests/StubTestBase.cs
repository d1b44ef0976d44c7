using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using FlowIn.Models;
using FlowIn.Services;
using Microsoft.AspNetCore.Builder;
using SupabaseStub;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FlowIn.Tests;

/// <summary>
/// Each test gets an empty FlowInData folder and a fresh Supabase stand-in on a free loopback
/// port, with SUPABASE_URL pointing at it before the services are made, joined as App joins them.
/// </summary>
public abstract class StubTestBase : IAsyncLifetime
{
    protected const string AnaEmail = "ana.souza@empresa.example";
    protected const string AnaPassword = "ponto-ana-2026";
    protected const string OfficeWifi = "FlowIn-Escritorio";

    private WebApplication? _stub;
    protected string StubUrl { get; private set; } = "";
    protected CredentialService Credentials { get; private set; } = null!;
    protected SupabaseService Supabase { get; private set; } = null!;
    protected SyncService Sync { get; private set; } = null!;

    public async ValueTask InitializeAsync()
    {
        if (Directory.Exists(LocalStorePaths.RootDirectory))
            Directory.Delete(LocalStorePaths.RootDirectory, recursive: true);
        _stub = StubServer.Create(new[] { "--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning" });
        await _stub.StartAsync();
        StubUrl = _stub.Urls.First();
        Environment.SetEnvironmentVariable("SUPABASE_URL", StubUrl);
        Environment.SetEnvironmentVariable("SUPABASE_ANON_KEY", "stub-anon-key");
        Credentials = new CredentialService();
        Supabase = new SupabaseService();
        Sync = new SyncService(Supabase, Credentials);
    }

    public async ValueTask DisposeAsync()
    {
        if (_stub is not null)
            await _stub.DisposeAsync();
    }

    /// <summary>Signs in the seed user and stores the session, as App does on login.</summary>
    protected async Task<UserSession> SignInAsync()
    {
        var session = (await Supabase.LoginAsync(AnaEmail, AnaPassword))!;
        Credentials.SaveSession(session);
        return session;
    }

    /// <summary>A SupabaseService whose server does not answer: a loopback port nobody listens on.</summary>
    protected SupabaseService UnreachableSupabase()
    {
        Environment.SetEnvironmentVariable("SUPABASE_URL", ClosedPortUrl());
        try { return new SupabaseService(); }
        finally { Environment.SetEnvironmentVariable("SUPABASE_URL", StubUrl); }
    }

    protected static string ClosedPortUrl()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return $"http://127.0.0.1:{port}";
    }

    /// <summary>A JWT whose payload says it expires at <paramref name="expUtc"/>; its signature is not valid.</summary>
    protected static string UnsignedJwt(DateTime expUtc)
    {
        static string B64(string s) => Convert.ToBase64String(Encoding.UTF8.GetBytes(s)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        var exp = new DateTimeOffset(expUtc).ToUnixTimeSeconds();
        return $"{B64("{\"alg\":\"HS256\",\"typ\":\"JWT\"}")}.{B64("{\"sub\":\"x\",\"exp\":" + exp + "}")}.c2lnbmF0dXJl";
    }

    protected static UserSession WithAccessToken(UserSession session, string accessToken)
    {
        var copy = JsonSerializer.Deserialize<UserSession>(JsonSerializer.Serialize(session))!;
        copy.AccessToken = accessToken;
        return copy;
    }

    /// <summary>Reads back from the stand-in what the program stored there.</summary>
    protected async Task<HttpResponseMessage> StubGetAsync(string pathAndQuery, UserSession session)
    {
        using var http = new HttpClient();
        var req = new HttpRequestMessage(HttpMethod.Get, StubUrl + pathAndQuery);
        req.Headers.Add("apikey", "stub-anon-key");
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.AccessToken);
        return await http.SendAsync(req);
    }
}
