// Part of the Supabase stand-in (see Program.cs): its in-memory data, seeded from seed.json, and
// its own HS256 tokens.
using System.Security.Cryptography;
using System.Security.Claims;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;

namespace SupabaseStub;

public sealed class StubStore
{
    public sealed record User(string Id, string Email, string Password, string FullName);

    public sealed class TimeEntry
    {
        public required string EmployeeId { get; init; }
        public DateTimeOffset StartedAt { get; init; }
        public DateTimeOffset? EndedAt { get; set; }
        public string? Source { get; init; }
        public bool IsHomeOffice { get; set; }
        public string? WifiSsid { get; init; }
        public double? Latitude { get; init; }
        public double? Longitude { get; init; }
        public string? IpAddress { get; init; }
    }

    private static readonly TimeSpan AccessTokenLifetime = TimeSpan.FromHours(1);
    private readonly SymmetricSecurityKey _signingKey = new(RandomNumberGenerator.GetBytes(32));
    private readonly JsonWebTokenHandler _tokens = new();
    private readonly Dictionary<string, string> _refreshTokens = new(); // refresh token → user id

    public object Gate { get; } = new();
    public List<User> Users { get; } = new();
    public List<JsonObject> Employees { get; } = new();
    public HashSet<string> OfficeWifi { get; } = new(StringComparer.OrdinalIgnoreCase);
    public List<TimeEntry> TimeEntries { get; } = new();
    public List<JsonObject> LivePings { get; } = new();
    public List<JsonObject> ClientLogs { get; } = new();
    public Dictionary<string, (byte[] Bytes, string ContentType)> Objects { get; } = new();

    public static StubStore FromSeedFile(string path)
    {
        var seed = JsonNode.Parse(File.ReadAllText(path))!.AsObject();
        var store = new StubStore();
        foreach (var ssid in seed["office_wifi"]!.AsArray())
            store.OfficeWifi.Add(ssid!.GetValue<string>());
        foreach (var u in seed["users"]!.AsArray())
            store.Users.Add(new User(u!["id"]!.GetValue<string>(), u["email"]!.GetValue<string>(),
                u["password"]!.GetValue<string>(), u["full_name"]!.GetValue<string>()));
        foreach (var e in seed["employees"]!.AsArray())
            store.Employees.Add(e!.AsObject().DeepClone().AsObject());
        return store;
    }

    /// <summary>A new access token and a new single-use refresh token, as GoTrue answers a grant.</summary>
    public object IssueSession(User user)
    {
        var refreshToken = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
        lock (Gate)
            _refreshTokens[refreshToken] = user.Id;
        var accessToken = _tokens.CreateToken(new SecurityTokenDescriptor
        {
            Subject = new ClaimsIdentity(new[]
            {
                new Claim("sub", user.Id),
                new Claim("email", user.Email),
                new Claim("role", "authenticated")
            }),
            Expires = DateTime.UtcNow + AccessTokenLifetime,
            SigningCredentials = new SigningCredentials(_signingKey, SecurityAlgorithms.HmacSha256)
        });
        return new
        {
            access_token = accessToken,
            token_type = "bearer",
            expires_in = (int)AccessTokenLifetime.TotalSeconds,
            refresh_token = refreshToken,
            user = new { id = user.Id, email = user.Email, user_metadata = new { full_name = user.FullName } }
        };
    }

    /// <summary>The user of a refresh token, which is spent by this call; null when unknown or spent.</summary>
    public User? SpendRefreshToken(string? refreshToken)
    {
        lock (Gate)
        {
            if (refreshToken is null || !_refreshTokens.Remove(refreshToken, out var userId))
                return null;
            return Users.FirstOrDefault(u => u.Id == userId);
        }
    }

    /// <summary>The caller's user id, or the PostgREST-style reason the token is refused.</summary>
    public async Task<(string? UserId, string? Error)> ValidateAccessTokenAsync(string token)
    {
        var result = await _tokens.ValidateTokenAsync(token, new TokenValidationParameters
        {
            IssuerSigningKey = _signingKey,
            ValidateIssuer = false,
            ValidateAudience = false,
            ClockSkew = TimeSpan.Zero
        });
        if (result.IsValid)
            return (((JsonWebToken)result.SecurityToken).Subject, null);
        return (null, result.Exception is SecurityTokenExpiredException ? "JWT expired" : "JWT invalid");
    }

    public JsonObject? EmployeeOf(string employeeId, string userId) =>
        Employees.FirstOrDefault(e => (string?)e["id"] == employeeId && (string?)e["user_id"] == userId);

    public TimeEntry? OpenEntry(string employeeId) =>
        TimeEntries.LastOrDefault(t => t.EmployeeId == employeeId && t.EndedAt is null);

    public static JsonObject ToRow(TimeEntry t) => new()
    {
        ["started_at"] = Timestamptz(t.StartedAt),
        ["ended_at"] = t.EndedAt is { } end ? Timestamptz(end) : null,
        ["source"] = t.Source,
        ["is_home_office"] = t.IsHomeOffice
    };

    private static string Timestamptz(DateTimeOffset value) =>
        value.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss.ffffffzzz", System.Globalization.CultureInfo.InvariantCulture);
}
