// Stand-in for the Supabase project that FlowIn talks to, which can't be had here: auth (password
// and refresh-token grants), the PostgREST tables and RPCs, and storage, holding only what
// SupabaseService calls. Data lives in memory, seeded from seed.json beside this file; tokens are
// HS256 JWTs signed with a secret of its own. Sign-in is a plain stand-in: seed passwords are
// compared as written.
// Start: dotnet run --project stubs/SupabaseStub (http://127.0.0.1:54321; --urls overrides).
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Http.Features;

namespace SupabaseStub;

public static class StubServer
{
    public const string DefaultUrl = "http://127.0.0.1:54321";
    private const string UserIdKey = "stub.user_id";

    public static Task Main(string[] args) => Create(args).RunAsync();

    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        if (string.IsNullOrEmpty(builder.Configuration["urls"]))
            builder.WebHost.UseUrls(DefaultUrl);
        var store = StubStore.FromSeedFile(Path.Combine(AppContext.BaseDirectory, "seed.json"));
        var app = builder.Build();

        app.Use(async (context, next) =>
        {
            // The stub accepts any non-empty apikey value, unlike Supabase, which rejects a key
            // that does not belong to the project.
            if (string.IsNullOrEmpty(context.Request.Headers["apikey"]))
            {
                await Error(StatusCodes.Status401Unauthorized, "No API key found in request").ExecuteAsync(context);
                return;
            }
            await next(context);
        });

        app.MapPost("/auth/v1/token", async Task<IResult> (HttpContext context, string? grant_type) =>
        {
            var body = await ReadBodyAsync(context);
            StubStore.User? user;
            if (grant_type == "password")
            {
                var email = (string?)body?["email"];
                var password = (string?)body?["password"];
                user = store.Users.FirstOrDefault(u =>
                    string.Equals(u.Email, email, StringComparison.OrdinalIgnoreCase) && u.Password == password);
                if (user is null)
                    return AuthError("Invalid login credentials");
            }
            else if (grant_type == "refresh_token")
            {
                user = store.SpendRefreshToken((string?)body?["refresh_token"]);
                if (user is null)
                    return AuthError("Invalid Refresh Token: Refresh Token Not Found");
            }
            else
            {
                return AuthError("unsupported_grant_type");
            }

            return Results.Json(store.IssueSession(user));
        });

        var rest = app.MapGroup("/rest/v1");
        var storage = app.MapGroup("/storage/v1");
        foreach (var group in new[] { rest, storage })
        {
            group.AddEndpointFilter(async (filterContext, next) =>
            {
                var header = filterContext.HttpContext.Request.Headers.Authorization.ToString();
                // A request without a Bearer token gets a 401 here, whereas Supabase would run it
                // under the anon role.
                if (!header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
                    return Error(StatusCodes.Status401Unauthorized, "JWT invalid", "PGRST301");
                var (userId, error) = await store.ValidateAccessTokenAsync(header["Bearer ".Length..].Trim());
                if (userId is null)
                    return Error(StatusCodes.Status401Unauthorized, error!, error == "JWT expired" ? "PGRST303" : "PGRST301");
                filterContext.HttpContext.Items[UserIdKey] = userId;
                return await next(filterContext);
            });
        }

        rest.MapGet("/employees", (string? user_id, string? is_active, string? limit) =>
        {
            lock (store.Gate)
            {
                // Filters are read only in the "eq." form; any other PostgREST operator matches no
                // row here, unlike PostgREST, which applies it.
                var rows = store.Employees
                    .Where(e => Eq(user_id, (string?)e["user_id"]) && Eq(is_active, e["is_active"]?.ToJsonString()))
                    .Take(Limit(limit))
                    .Select(e => e.DeepClone());
                return Results.Json(new JsonArray(rows.ToArray()));
            }
        });

        rest.MapGet("/time_entries", (string? employee_id, string? limit) =>
        {
            lock (store.Gate)
            {
                var rows = store.TimeEntries
                    .Where(t => Eq(employee_id, t.EmployeeId))
                    .OrderByDescending(t => t.StartedAt)
                    .Take(Limit(limit))
                    .Select(t => (JsonNode)StubStore.ToRow(t));
                return Results.Json(new JsonArray(rows.ToArray()));
            }
        });

        rest.MapPost("/rpc/register_time_entry", async Task<IResult> (HttpContext context) =>
        {
            var body = await ReadBodyAsync(context);
            var employeeId = (string?)body?["p_employee_id"] ?? "";
            lock (store.Gate)
            {
                if (RefuseOthersEmployee(store, context, employeeId) is { } refused)
                    return refused;

                var eventAt = (string?)body!["p_event_at"] is { } at
                    ? DateTimeOffset.Parse(at, CultureInfo.InvariantCulture)
                    : DateTimeOffset.UtcNow;
                var open = store.OpenEntry(employeeId);
                var toggle = open is null ? "entrada" : "saida";
                var expected = ((string?)body["p_expected_type"])?.Trim().ToLowerInvariant().Replace("saída", "saida");
                // The punch already happened: a disagreeing expected type changes nothing.
                if (expected is not null && expected != toggle)
                    return Results.NoContent();

                if (open is not null)
                {
                    open.EndedAt = eventAt;
                    return Results.NoContent();
                }

                store.TimeEntries.Add(new StubStore.TimeEntry
                {
                    EmployeeId = employeeId,
                    StartedAt = eventAt,
                    Source = (string?)body["p_source"],
                    IsHomeOffice = (bool?)body["p_is_home_office"] ?? false,
                    WifiSsid = (string?)body["p_wifi_ssid"],
                    Latitude = (double?)body["p_latitude"],
                    Longitude = (double?)body["p_longitude"],
                    IpAddress = (string?)body["p_ip_address"]
                });
                return Results.NoContent();
            }
        });

        rest.MapPost("/rpc/desktop_report_live_ping", async Task<IResult> (HttpContext context) =>
        {
            var body = await ReadBodyAsync(context);
            var employeeId = (string?)body?["p_employee_id"] ?? "";
            lock (store.Gate)
            {
                if (RefuseOthersEmployee(store, context, employeeId) is { } refused)
                    return refused;

                body!["received_at"] = DateTimeOffset.UtcNow.ToString("o");
                store.LivePings.Add(body.AsObject());
                var switched = false;
                var ssid = (string?)body["p_wifi_ssid"];
                if (store.OpenEntry(employeeId) is { } open && !string.IsNullOrWhiteSpace(ssid))
                {
                    // An office network means presencial, any other home office.
                    var homeOffice = !store.OfficeWifi.Contains(ssid);
                    switched = open.IsHomeOffice != homeOffice;
                    open.IsHomeOffice = homeOffice;
                }
                return Results.Json(new { modality_switched = switched });
            }
        });

        rest.MapPost("/desktop_client_logs", async Task<IResult> (HttpContext context) =>
        {
            var rows = await ReadBodyAsync(context) is JsonArray array ? array : null;
            if (rows is null)
                return Error(StatusCodes.Status400BadRequest, "Expected a JSON array of rows.", "PGRST102");
            lock (store.Gate)
                store.ClientLogs.AddRange(rows.Select(r => r!.DeepClone().AsObject()));
            return Results.StatusCode(StatusCodes.Status201Created);
        });

        rest.MapGet("/desktop_client_logs", (string? employee_id) =>
        {
            lock (store.Gate)
            {
                var rows = store.ClientLogs.Where(r => Eq(employee_id, (string?)r["employee_id"])).Select(r => r.DeepClone());
                return Results.Json(new JsonArray(rows.ToArray()));
            }
        });

        storage.MapPost("/object/desktop-logs/{**path}", async Task<IResult> (HttpContext context) =>
        {
            var key = ObjectKey(context);
            using var buffer = new MemoryStream();
            await context.Request.Body.CopyToAsync(buffer);
            lock (store.Gate)
            {
                if (store.Objects.ContainsKey(key))
                    return Results.Json(new { statusCode = "409", error = "Duplicate", message = "The resource already exists" },
                        statusCode: StatusCodes.Status400BadRequest);
                store.Objects[key] = (buffer.ToArray(), context.Request.ContentType ?? "application/octet-stream");
            }
            return Results.Json(new { Key = "desktop-logs/" + key });
        });

        storage.MapGet("/object/desktop-logs/{**path}", IResult (HttpContext context) =>
        {
            lock (store.Gate)
            {
                return store.Objects.TryGetValue(ObjectKey(context), out var obj)
                    ? Results.Bytes(obj.Bytes, obj.ContentType)
                    : Results.Json(new { statusCode = "404", error = "not_found", message = "Object not found" },
                        statusCode: StatusCodes.Status404NotFound);
            }
        });

        return app;
    }

    private static async Task<JsonNode?> ReadBodyAsync(HttpContext context)
    {
        try
        {
            return await JsonNode.ParseAsync(context.Request.Body);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>A PostgREST filter "eq.value"; no filter matches everything.</summary>
    private static bool Eq(string? filter, string? value) =>
        filter is null || (filter.StartsWith("eq.", StringComparison.Ordinal) && filter[3..] == value);

    private static int Limit(string? limit) => int.TryParse(limit, out var n) && n >= 0 ? n : int.MaxValue;

    /// <summary>The object path after the bucket, decoded from the raw request target (slashes may come as %2F).</summary>
    private static string ObjectKey(HttpContext context)
    {
        var raw = context.Features.Get<IHttpRequestFeature>()!.RawTarget;
        var query = raw.IndexOf('?');
        if (query >= 0)
            raw = raw[..query];
        const string prefix = "/storage/v1/object/desktop-logs/";
        return Uri.UnescapeDataString(raw[(raw.IndexOf(prefix, StringComparison.Ordinal) + prefix.Length)..]);
    }

    /// <summary>A 403 unless the employee belongs to the caller, as the RPCs' row checks answer.</summary>
    private static IResult? RefuseOthersEmployee(StubStore store, HttpContext context, string employeeId) =>
        store.EmployeeOf(employeeId, (string)context.Items[UserIdKey]!) is null
            ? Error(StatusCodes.Status403Forbidden, "Colaborador não pertence ao utilizador autenticado.", "42501")
            : null;

    private static IResult AuthError(string description) =>
        Results.Json(new { error = "invalid_grant", error_description = description }, statusCode: StatusCodes.Status400BadRequest);

    private static IResult Error(int status, string message, string? code = null) =>
        Results.Json(new { code, details = (string?)null, hint = (string?)null, message }, statusCode: status);
}
