using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using FlowIn.Helpers;
using FlowIn.Models;

namespace FlowIn.Services;

/// <summary>
/// Cliente Supabase com resiliência de token alinhada ao FlowIn Android:
/// - Refresh proativo (300s de margem) antes de chamadas críticas (register, fetch).
/// - Refresh silencioso em 401/400-murcho via <see cref="RefreshWithRetryAsync"/>
///   (single-flight process-wide, backoffs 0/5s/15s com re-check da sessão
///   salva — paridade FlowInViewModel.ensureFreshSessionOrNull).
/// - Probe passivo para health-check (<see cref="ProbeSessionAsync"/>).
/// </summary>
public class SupabaseService : ISupabaseService
{
    private readonly string _url;
    private readonly string _anonKey;
    private readonly HttpClient _http;

    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// Separate client for the public IP lookup, so the apikey default header set on _http never
    /// goes to that third-party service. Its 5-second timeout sits above the 4-second token used
    /// per lookup.
    /// </summary>
    private static readonly HttpClient IpifyHttp = new() { Timeout = TimeSpan.FromSeconds(5) };

    /// <summary>
    /// Opções de serialização do body dos RPCs <c>register_time_entry</c> e
    /// <c>desktop_report_live_ping</c>.
    /// <see cref="JsonIgnoreCondition.Never"/> força envio EXPLÍCITO das chaves
    /// com valor JSON <c>null</c> quando o caller não passa valor — por exemplo
    /// <c>p_expected_type</c> sem tipo. Omitir a chave faria o PostgREST usar o
    /// DEFAULT da RPC.
    /// </summary>
    private static readonly JsonSerializerOptions RegisterRpcJsonOpts = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.Never
    };

    private const string SessionExpiredUserMessage =
        "A ligação à sua conta expirou. Os apontamentos continuam guardados neste equipamento. " +
        "Inicie sessão novamente e toque em «Sincronizar agora» para concluir o envio.";

    /// <summary>
    /// Carrega a sessão mais recente persistida do disco. Sempre que algum ponto do
    /// código renova os tokens (por exemplo o refresh silencioso antes de um replay
    /// de fila offline), o serviço propaga o resultado via <see cref="OnSessionRefreshed"/>.
    /// Esta propriedade existe para o single-flight poder re-checar a sessão de disco
    /// antes de disparar o POST de refresh: se outra chamada concorrente já renovou,
    /// podemos reaproveitar a sessão sem gastar o refresh_token.
    /// </summary>
    public Func<UserSession?>? SessionLoader { get; set; }

    /// <summary>
    /// One permit, and one gate per instance. Refreshes are serialized only among calls on the same
    /// SupabaseService, so every caller must share one instance for the single-flight to hold.
    /// </summary>
    private readonly SemaphoreSlim _refreshGate = new(1, 1);

    public SupabaseService()
    {
        _url = SupabaseConfig.Url.TrimEnd('/');
        _anonKey = SupabaseConfig.AnonKey;
        _http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        // Every request on _http carries the apikey header. Calls to the REST, RPC and storage
        // endpoints add only the Bearer token.
        _http.DefaultRequestHeaders.Add("apikey", _anonKey);
    }

    public async Task<UserSession?> LoginAsync(string email, string password)
    {
        var body = JsonSerializer.Serialize(new { email, password });
        var req = new HttpRequestMessage(HttpMethod.Post, _url + "/auth/v1/token?grant_type=password")
        {
            Content = new StringContent(body, Encoding.UTF8, "application/json")
        };
        req.Headers.Add("apikey", _anonKey);

        var res = await _http.SendAsync(req);
        var json = await res.Content.ReadAsStringAsync();

        if (!res.IsSuccessStatusCode)
        {
            var error = ParseError(json);
            throw new Exception(error ?? "Credenciais inválidas.");
        }

        var root = JsonDocument.Parse(json).RootElement;
        var accessToken = root.GetProperty("access_token").GetString()!;
        var refreshToken = root.GetProperty("refresh_token").GetString()!;
        var userId = root.GetProperty("user").GetProperty("id").GetString()!;
        // The display name falls back in this order: the email, then user_metadata.full_name, then
        // the employee row's full name when that is not blank.
        var userName = email;

        if (root.GetProperty("user").TryGetProperty("user_metadata", out var metadata)
            && metadata.TryGetProperty("full_name", out var fullName))
        {
            userName = fullName.GetString() ?? email;
        }

        // The token from this login is used directly. EnsureFresh is not applied here.
        var employeeRow = await FetchEmployeeProfileRowAsync(userId, accessToken).ConfigureAwait(false);
        if (employeeRow == null)
        {
            // Also reached when the profile query returns a non-success status, since that also
            // yields null.
            throw new Exception("Este usuário não possui vínculo de colaborador ativo.");
        }

        if (!string.IsNullOrWhiteSpace(employeeRow.FullName))
        {
            userName = employeeRow.FullName;
        }

        return new UserSession
        {
            AccessToken = accessToken,
            RefreshToken = refreshToken,
            UserId = userId,
            EmployeeId = employeeRow.Id,
            CompanyId = employeeRow.CompanyId,
            UserName = userName,
            UserEmail = email,
            EmployeeFullName = employeeRow.FullName,
            EmployeePositionLabel = employeeRow.PositionLabel,
            EmployeeTeamName = employeeRow.TeamName
        };
    }

    /// <summary>
    /// Refresh do JWT pelo mesmo caminho single-flight de
    /// <see cref="RefreshWithRetryAsync"/>. Devolve null em qualquer falha
    /// (credenciais inválidas, rede, cancelamento).
    /// </summary>
    public async Task<UserSession?> RefreshAsync(UserSession session)
    {
        // With no cancellation token, a null result means only invalid credentials or a network
        // failure. The server has just rejected this session's token, so it never counts as fresh.
        var result = await RefreshSingleFlightAsync(session, CancellationToken.None, session.AccessToken).ConfigureAwait(false);
        return result.Session;
    }

    /// <summary>
    /// Refresh single-flight, alinhado com FlowInViewModel.refreshSessionSingleFlight
    /// em Android. Garante que apenas UMA chamada HTTP ao GoTrue é disparada por vez
    /// no processo (os tokens JWT do Supabase são single-use e a rotação
    /// "reuse detection" invalida a cadeia se o mesmo refresh_token for enviado duas
    /// vezes em paralelo). Outros callers aguardam o lock.
    ///
    /// Reentry guard: depois de adquirir o lock, se a ÚLTIMA sessão salva em disco
    /// (via <see cref="SessionLoader"/>) já tem access_token fresh (≥ 60s
    /// de margem) e não é o token que o servidor acabou de rejeitar, devolve essa
    /// sessão sem disparar HTTP — outra chamada acabou de
    /// renovar e propagar via OnSessionRefreshed.
    ///
    /// Backoff: até 3 tentativas com delays 0s, 5s, 15s entre elas (mesmos números
    /// do Android). Cancela cedo se o caller invocar CancellationToken.
    /// </summary>
    public async Task<SilentRefreshResult> RefreshWithRetryAsync(UserSession session, CancellationToken ct = default)
    {
        return await RefreshSingleFlightAsync(session, ct).ConfigureAwait(false);
    }

    private async Task<SilentRefreshResult> RefreshSingleFlightAsync(UserSession session, CancellationToken ct,
        string? rejectedAccessToken = null)
    {
        try
        {
            // A cancelled wait returns before the try/finally below. Release is never called for a
            // permit that was not taken, so the count stays at one.
            await _refreshGate.WaitAsync(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return SilentRefreshResult.Cancelled;
        }

        try
        {
            // Reentry guard: alguém pode ter acabado de propagar uma sessão fresh
            // entre a chamada inicial e o acquire do lock.
            var current = SessionLoader?.Invoke() ?? session;
            // The guard uses a 60-second margin, narrower than the callers' windows. If the token
            // has 200 s left, EnsureFresh (300 s) forwards here, this check sees it as fresh, and
            // it returns the same session with no POST. The refresh token is only spent when under
            // 60 s remain. A token the server rejected is refreshed however long it has left.
            if (!AccessTokenNeedsProactiveRefresh(current.AccessToken, skewSeconds: 60) &&
                current.AccessToken != rejectedAccessToken)
            {
                return SilentRefreshResult.Success(current);
            }

            // The first attempt runs at once, then waits 5 s and 15 s. Including the 20-second cap
            // per attempt, the worst case holds the gate for about 20 s + 3 × 20 s.
            int[] backoffDelaysMs = { 0, 5_000, 15_000 };
            foreach (var delayMs in backoffDelaysMs)
            {
                // Cancellation is checked only between attempts. A POST already in flight runs to
                // its own 20-second limit.
                if (ct.IsCancellationRequested) return SilentRefreshResult.Cancelled;
                if (delayMs > 0)
                {
                    try { await Task.Delay(delayMs, ct).ConfigureAwait(false); }
                    catch (OperationCanceledException) { return SilentRefreshResult.Cancelled; }

                    // Re-check a sessão de disco novamente antes de cada retry: outra
                    // fonte pode ter renovado em paralelo durante o backoff.
                    var now = SessionLoader?.Invoke();
                    // The disk is re-read only after a delay, so the first attempt always uses the
                    // session from the guard above.
                    if (now != null && !AccessTokenNeedsProactiveRefresh(now.AccessToken, skewSeconds: 60) &&
                        now.AccessToken != rejectedAccessToken)
                    {
                        return SilentRefreshResult.Success(now);
                    }
                    // With no loader, or a null result, the retry reuses the tokens of the
                    // previous attempt.
                    if (now != null)
                    {
                        current = now;
                    }
                }

                // RefreshOnceAsync never throws. Every failure comes back as the (null, bool)
                // pair.
                var (refreshed, invalidCredentials) = await RefreshOnceAsync(current).ConfigureAwait(false);
                if (refreshed != null)
                {
                    // Raised only after a real HTTP refresh. The guard returns above do not raise
                    // it.
                    OnSessionRefreshed?.Invoke(refreshed);
                    return SilentRefreshResult.Success(refreshed);
                }
                // Definitive failure stops the loop at once. The remaining backoff steps are not
                // tried.
                if (invalidCredentials)
                {
                    // refresh_token revogado, login em outro dispositivo, conta desativada.
                    return SilentRefreshResult.InvalidCredentials;
                }
                // Falha transitória: deixe o backoff decidir novamente.
            }

            // Reached only when all three attempts failed transiently.
            return SilentRefreshResult.NetworkError;
        }
        finally
        {
            _refreshGate.Release();
        }
    }

    /// <summary>
    /// Probe passivo: chamado pelo health-check periódico e pelo app-resume.
    /// Paridade com FlowInViewModel.probeSession()/probeSessionForAuth().
    /// Se token está fresh (≥ 120s de margem), devolve <see cref="SessionProbe.Alive"/>
    /// sem disparar HTTP algum; caso contrário tenta o refresh single-flight.
    /// </summary>
    public async Task<SessionProbe> ProbeSessionAsync(UserSession session)
    {
        // Window de 120s mais estreita do que os 300s do refresh proativo: o
        // probe é o "meio-termo" entre desconectar tarde demais e disparar o
        // refresh sem necessidade. Mesmo número do Android (PROBE_FRESH_WINDOW_SEC = 120L).
        if (!AccessTokenNeedsProactiveRefresh(session.AccessToken, skewSeconds: 120))
        {
            return SessionProbe.Alive;
        }

        // A token with 90 s left fails the 120 s probe window but passes the 60 s guard inside the
        // refresh. The probe then reports Alive without any HTTP call.
        var result = await RefreshWithRetryAsync(session).ConfigureAwait(false);
        if (result.IsSuccess)
        {
            return SessionProbe.Alive;
        }
        if (result.IsInvalidCredentials)
        {
            return SessionProbe.Invalid;
        }
        return SessionProbe.Network;
    }

    /// <summary>
    /// Executa UMA tentativa de refresh sem retry — pode infringir o single-flight se
    /// chamada diretamente, por isso é privada. Devolve um par (refreshed, invalidCredentials):
    /// - refreshed != null: sucesso;
    /// - invalidCredentials == true: HTTP 401 ou 400 com marca de revogação
    ///   no body — refresh_token revogado/conta desativada. Caller deve criar
    ///   <see cref="SilentRefreshResult.InvalidCredentials"/> sem mais retries.
    /// - ambos default/false: falha transitória (rede fora, timeout, 5xx) — caller pode
    ///   aplicar backoff e retentar.
    /// </summary>
    private async Task<(UserSession? refreshed, bool invalidCredentials)> RefreshOnceAsync(UserSession session)
    {
        try
        {
            var body = JsonSerializer.Serialize(new { refresh_token = session.RefreshToken });
            using var req = new HttpRequestMessage(HttpMethod.Post, _url + "/auth/v1/token?grant_type=refresh_token");
            req.Content = new StringContent(body, Encoding.UTF8, "application/json");
            req.Headers.Add("apikey", _anonKey);

            // The per-attempt cap matches _http's own 20-second Timeout. Whichever fires first
            // surfaces as OperationCanceledException below.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            var res = await _http.SendAsync(req, cts.Token).ConfigureAwait(false);
            if (!res.IsSuccessStatusCode)
            {
                var raw = await res.Content.ReadAsStringAsync().ConfigureAwait(false);
                // 401 always counts as definitive. 400 counts only when the body carries a
                // revocation marker, and "already used" never does. Every other status, 5xx
                // included, is transient.
                var definitiveAuth = res.StatusCode == HttpStatusCode.Unauthorized ||
                                     (res.StatusCode == HttpStatusCode.BadRequest && IsGenuineRefreshRevocation(raw));
                return (null, definitiveAuth);
            }

            var root = JsonDocument.Parse(await res.Content.ReadAsStringAsync().ConfigureAwait(false)).RootElement;

            // Only the two tokens come from the response. The profile fields are copied from the
            // session passed in, so a stale profile stays stale until
            // RefreshEmployeeProfileForSessionAsync runs.
            return (new UserSession
            {
                AccessToken = root.GetProperty("access_token").GetString()!,
                RefreshToken = root.GetProperty("refresh_token").GetString()!,
                UserId = session.UserId,
                EmployeeId = session.EmployeeId,
                CompanyId = session.CompanyId,
                UserName = session.UserName,
                UserEmail = session.UserEmail,
                EmployeeFullName = session.EmployeeFullName,
                EmployeePositionLabel = session.EmployeePositionLabel,
                EmployeeTeamName = session.EmployeeTeamName
            }, false);
        }
        catch (OperationCanceledException)
        {
            // Não classifica cancelamento como invalidCredentials.
            return (null, false);
        }
        catch
        {
            // Parse errors and missing token fields are treated as transient too, so they go
            // through the backoff rather than ending the session.
            return (null, false);
        }
    }

    /// <summary>Linha mínima de colaborador ligado ao JWT (horário + equipa mais legíveis).</summary>
    private sealed class EmployeeProfileRow
    {
        public string Id { get; init; } = "";
        public string CompanyId { get; init; } = "";
        public string FullName { get; init; } = "";
        /// <summary>Nome do cargo (<c>positions.name</c>), com fallback legado em <c>employees.position</c>.</summary>
        public string PositionLabel { get; init; } = "";
        public string TeamName { get; init; } = "";
    }

    private static EmployeeProfileRow? ParseEmployeeProfileRow(JsonElement emp)
    {
        string? employeeId =
            emp.TryGetProperty("id", out var idEl) ? idEl.GetString() : null;
        string? companyId =
            emp.TryGetProperty("company_id", out var cidEl) ? cidEl.GetString() : null;
        // A row without id or company_id counts as no row. LoginAsync then rejects the user as
        // having no active employee link.
        if (string.IsNullOrWhiteSpace(employeeId) || string.IsNullOrWhiteSpace(companyId))
        {
            return null;
        }

        string fullName =
            emp.TryGetProperty("full_name", out var nEl) ? (nEl.GetString()?.Trim() ?? "") : "";

        // Tabela public.positions — nome oficial do cargo.
        string fromPositions = "";
        if (emp.TryGetProperty("positions", out var officialPositionsEl) &&
            officialPositionsEl.ValueKind == JsonValueKind.Object &&
            officialPositionsEl.TryGetProperty("name", out var officialPositionNameEl))
        {
            fromPositions = officialPositionNameEl.GetString()?.Trim() ?? "";
        }

        // employees.position é texto livre legado.
        var fromFreeText =
            emp.TryGetProperty("position", out var pEl) ? (pEl.GetString()?.Trim() ?? "") : "";
        // The positions name wins. Free text is used only when that name is blank or absent.
        var position = !string.IsNullOrWhiteSpace(fromPositions) ? fromPositions : fromFreeText;
        var teamName = "";
        if (emp.TryGetProperty("teams", out var teamsEl)
            && teamsEl.ValueKind == JsonValueKind.Object
            && teamsEl.TryGetProperty("name", out var tnEl))
        {
            teamName = tnEl.GetString()?.Trim() ?? "";
        }

        return new EmployeeProfileRow
        {
            Id = employeeId!,
            CompanyId = companyId!,
            FullName = fullName,
            PositionLabel = position,
            TeamName = teamName
        };
    }

    private async Task<EmployeeProfileRow?> FetchEmployeeProfileRowAsync(string userId, string accessToken)
    {
        // Seleção aninhada (PostgREST).
        const string embed = "id,company_id,full_name,position,teams(name),positions(name)";
        var req = new HttpRequestMessage(HttpMethod.Get,
            $"{_url}/rest/v1/employees?user_id=eq.{userId}&is_active=eq.true&select={Uri.EscapeDataString(embed)}&limit=1");
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);

        var res = await _http.SendAsync(req).ConfigureAwait(false);
        var json = await res.Content.ReadAsStringAsync().ConfigureAwait(false);
        if (!res.IsSuccessStatusCode)
        {
            return null;
        }

        var root = JsonDocument.Parse(json).RootElement;
        // An empty array means no active employee for this user. With limit=1, only the first
        // matching row is read.
        if (root.ValueKind != JsonValueKind.Array || root.GetArrayLength() == 0)
        {
            return null;
        }

        return ParseEmployeeProfileRow(root[0]);
    }

    /// <summary>
    /// Atualiza os campos de colaborador (nome, cargo, equipa) com a mesma sessão.
    /// Falhas de rede no perfil não derrubam a sessão — devolve a sessão garantida sem alterações.
    /// Devolve <c>null</c> apenas quando <see cref="EnsureFreshSessionOrNullAsync"/> não obtém sessão utilizável.
    /// </summary>
    public async Task<UserSession?> RefreshEmployeeProfileForSessionAsync(UserSession session)
    {
        var ensured = await EnsureFreshSessionOrNullAsync(session).ConfigureAwait(false);
        if (ensured == null)
        {
            return null;
        }
        var emp = await FetchEmployeeProfileRowAsync(ensured.UserId, ensured.AccessToken).ConfigureAwait(false);
        if (emp == null)
        {
            // A failed profile fetch keeps the ensured session, possibly with newer tokens, and
            // leaves the old profile fields as they were.
            return ensured;
        }

        // A blank full name on the row keeps the previous UserName but still overwrites
        // EmployeeFullName with the blank value.
        var displayName = !string.IsNullOrWhiteSpace(emp.FullName) ? emp.FullName : ensured.UserName;
        // Uma única instância: refresca todos os campos de perfil em simultâneo
        // (paridade com FlowInViewModel.refreshEmployeeProfile em Android).
        return new UserSession
        {
            AccessToken = ensured.AccessToken,
            RefreshToken = ensured.RefreshToken,
            UserId = ensured.UserId,
            EmployeeId = emp.Id,
            CompanyId = emp.CompanyId,
            UserName = displayName,
            UserEmail = ensured.UserEmail,
            EmployeeFullName = emp.FullName,
            EmployeePositionLabel = emp.PositionLabel,
            EmployeeTeamName = emp.TeamName
        };
    }

    public Task<RegisterTimeEntryResult> RegisterTimeEntryAsync(UserSession session, string? wifiSsid,
        double? latitude, double? longitude) =>
        RegisterTimeEntryInternalAsync(session, wifiSsid, latitude, longitude, null, null, resolveLiveIp: true, allowRefreshRetry: true);

    /// <summary>
    /// Reenvio offline: usa a rede do momento e reenvia o instante do evento +
    /// modalidade esperada (paridade Android com {@code queued_at_utc} e
    /// {@code p_expected_type}).
    /// </summary>
    public Task<RegisterTimeEntryResult> RegisterQueuedTimeEntryAsync(
        UserSession session, string? wifiSsid, double? latitude, double? longitude,
        DateTime eventAtUtc, string expectedType) =>
        RegisterTimeEntryInternalAsync(session, wifiSsid, latitude, longitude, eventAtUtc, expectedType,
            resolveLiveIp: false, allowRefreshRetry: true);

    private async Task<RegisterTimeEntryResult> RegisterTimeEntryInternalAsync(
        UserSession session, string? wifiSsid,
        double? latitude, double? longitude,
        DateTime? eventAtUtc,
        string? expectedType,
        bool resolveLiveIp,
        bool allowRefreshRetry)
    {
        // Runs before the IP lookup, so an unusable session returns without any network call
        // beyond the refresh.
        var ensured = await EnsureFreshSessionOrNullAsync(session).ConfigureAwait(false);
        if (ensured is null)
        {
            return new RegisterTimeEntryResult(false, SessionExpiredUserMessage);
        }
        session = ensured;

        // IP público ANTES de abrir o timeout de 20s do pedido principal, com
        // timeout próprio de 4s. No replay de fila (`resolveLiveIp: false`) não é lido.
        string? ipPublico = resolveLiveIp
            ? await TryFetchPublicIpWithOwnTimeoutAsync().ConfigureAwait(false)
            : null;

        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        var body = JsonSerializer.Serialize(new
        {
            p_employee_id = session.EmployeeId,
            p_source = "desktop_auto",
            p_wifi_ssid = wifiSsid,
            p_latitude = latitude,
            p_longitude = longitude,
            p_ip_address = ipPublico,
            p_is_home_office = false,
            // Instante REAL do evento (UTC ISO-8601, formato "o"). Quando
            // <paramref name="eventAtUtc"/> é null, segue como JSON null explícito.
            p_event_at = eventAtUtc.HasValue ? ToUtcIso(eventAtUtc.Value) : null,
            // Reforço anti-corrida (paridade Android performTimeEntry).
            // Quando null → JSON null explícito (paridade com RegisterRpcJsonOpts).
            p_expected_type = string.IsNullOrWhiteSpace(expectedType) ? null : expectedType.Trim()
        }, RegisterRpcJsonOpts);

        var req = new HttpRequestMessage(HttpMethod.Post, _url + "/rest/v1/rpc/register_time_entry");
        req.Content = new StringContent(body, Encoding.UTF8, "application/json");
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.AccessToken);
        // Em sucesso o PostgREST devolve sem corpo.
        req.Headers.Add("Prefer", "return=minimal");

        try
        {
            var res = await _http.SendAsync(req, cts.Token);
            var raw = await res.Content.ReadAsStringAsync();
            var rpcMsg = ParseRpcError(raw);

            // Retries once on 401, and on 400/403 only when the message reads like a JWT failure.
            if (allowRefreshRetry && ShouldRetryAuthAfterResponse(res.StatusCode, rpcMsg))
            {
                var refreshed = await RefreshAsync(session).ConfigureAwait(false);
                if (refreshed is not null)
                {
                    // OnSessionRefreshed handlers can receive the same session more than once,
                    // because the single-flight path already raised it for a real refresh.
                    OnSessionRefreshed?.Invoke(refreshed);
                    // Passing allowRefreshRetry false bounds this to one extra round. The nested
                    // call repeats EnsureFresh and, for live entries, the IP lookup.
                    return await RegisterTimeEntryInternalAsync(refreshed, wifiSsid, latitude, longitude,
                        eventAtUtc, expectedType, resolveLiveIp, allowRefreshRetry: false).ConfigureAwait(false);
                }
                // The backend's own message is preferred over the generic expired-session text
                // when one was parsed.
                return new RegisterTimeEntryResult(false,
                    rpcMsg ?? SessionExpiredUserMessage);
            }

            if (res.IsSuccessStatusCode)
                return new RegisterTimeEntryResult(true, null);

            return new RegisterTimeEntryResult(false,
                rpcMsg ?? $"Erro ao registar marcação (HTTP {(int)res.StatusCode}).");
        }
        catch (OperationCanceledException)
        {
            // This covers both the 20-second token and the HttpClient timeout.
            return new RegisterTimeEntryResult(false, "Pedido expirou (timeout de rede).");
        }
        catch (Exception ex)
        {
            return new RegisterTimeEntryResult(false, ex.Message);
        }
    }

    // Ping de presença do desktop: envia a versão da aplicação e a rede real
    // (IP público, Wi-Fi, coordenadas) ao RPC desktop_report_live_ping.
    public Task<DesktopPingResult> DesktopReportLivePingAsync(
        UserSession session,
        string? wifiSsid = null,
        string? publicIp = null,
        double? latitude = null,
        double? longitude = null) =>
        DesktopReportLivePingInternalAsync(session, wifiSsid, publicIp, latitude, longitude, allowRefreshRetry: true);

    private async Task<DesktopPingResult> DesktopReportLivePingInternalAsync(
        UserSession session,
        string? wifiSsid,
        string? publicIp,
        double? latitude,
        double? longitude,
        bool allowRefreshRetry)
    {
        var ensured = await EnsureFreshSessionOrNullAsync(session).ConfigureAwait(false);
        // Presence failures are silent. Every failure path returns Accepted false, with no
        // message.
        if (ensured is null)
            return new DesktopPingResult(Accepted: false, ModalitySwitched: false);
        session = ensured;

        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        var body = JsonSerializer.Serialize(new
        {
            p_employee_id = session.EmployeeId,
            p_app_version = AppVersion.GetDisplayVersion(),
            p_ip_address = publicIp,
            // Sem wifi → JSON null explícito.
            p_wifi_ssid = wifiSsid,
            p_latitude = latitude,
            p_longitude = longitude
        }, RegisterRpcJsonOpts);

        var req = new HttpRequestMessage(HttpMethod.Post, _url + "/rest/v1/rpc/desktop_report_live_ping");
        req.Content = new StringContent(body, Encoding.UTF8, "application/json");
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.AccessToken);

        try
        {
            var res = await _http.SendAsync(req, cts.Token);
            var raw = await res.Content.ReadAsStringAsync();
            var rpcMsg = ParseRpcError(raw);

            if (allowRefreshRetry && ShouldRetryAuthAfterResponse(res.StatusCode, rpcMsg))
            {
                var refreshed = await RefreshAsync(session).ConfigureAwait(false);
                if (refreshed is not null)
                {
                    OnSessionRefreshed?.Invoke(refreshed);
                    return await DesktopReportLivePingInternalAsync(refreshed, wifiSsid, publicIp, latitude, longitude,
                        allowRefreshRetry: false).ConfigureAwait(false);
                }
                return new DesktopPingResult(Accepted: false, ModalitySwitched: false);
            }

            if (!res.IsSuccessStatusCode)
                return new DesktopPingResult(Accepted: false, ModalitySwitched: false);

            // Envelope: {"modality_switched": bool}.
            return new DesktopPingResult(
                Accepted: true,
                ModalitySwitched: ParseModalitySwitched(raw));
        }
        catch (OperationCanceledException)
        {
            return new DesktopPingResult(Accepted: false, ModalitySwitched: false); // timeout de rede possivelmente transitório
        }
        catch
        {
            return new DesktopPingResult(Accepted: false, ModalitySwitched: false);
        }
    }

    private static bool ParseModalitySwitched(string raw)
    {
        try
        {
            using var doc = JsonDocument.Parse(raw);
            if (doc.RootElement.ValueKind == JsonValueKind.Object &&
                doc.RootElement.TryGetProperty("modality_switched", out var switchedEl))
            {
                // Only a JSON true counts. A string "true", a number or a missing key all read as
                // not switched.
                return switchedEl.ValueKind == JsonValueKind.True;
            }
            return false;
        }
        catch
        {
            return false; // sem evidência segura → assume que a modalidade não mudou
        }
    }

    private static string ToUtcIso(DateTime value)
    {
        // An unspecified Kind is taken as already UTC and is not shifted from local time.
        var utc = value.Kind switch
        {
            DateTimeKind.Utc => value,
            DateTimeKind.Local => value.ToUniversalTime(),
            _ => DateTime.SpecifyKind(value, DateTimeKind.Utc)
        };
        // Formato roundtrip "o" → "2026-05-14T18:05:23.4567890Z".
        return utc.ToString("o");
    }

    private static async Task<string?> TryFetchPublicIpWithOwnTimeoutAsync()
    {
        try
        {
            using var ipCts = new CancellationTokenSource(TimeSpan.FromSeconds(4));
            return await FetchPublicIpv4Async(ipCts.Token).ConfigureAwait(false);
        }
        catch
        {
            return null;
        }
    }

    private static async Task<string?> FetchPublicIpv4Async(CancellationToken cancellationToken)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, "https://api.ipify.org?format=json");
        using var res = await IpifyHttp.SendAsync(req, cancellationToken).ConfigureAwait(false);
        res.EnsureSuccessStatusCode();
        using var doc = JsonDocument.Parse(await res.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false));
        if (!doc.RootElement.TryGetProperty("ip", out var el))
        {
            return null;
        }

        var ip = el.GetString()?.Trim();
        // A blank or whitespace address is returned as null, the same as a missing "ip" key.
        return string.IsNullOrEmpty(ip) ? null : ip;
    }

    public Task<string?> FetchCurrentPublicIpAsync() => TryFetchPublicIpWithOwnTimeoutAsync();

    public async Task<bool> UploadClientLogsBatchAsync(UserSession session, IReadOnlyList<ClientLogRecord> records)
    {
        // An empty batch succeeds without touching the session or the network.
        if (records.Count == 0)
        {
            return true;
        }

        var ensured = await EnsureFreshSessionOrNullAsync(session).ConfigureAwait(false);
        if (ensured is null)
        {
            return false;
        }
        session = ensured;

        var payload = JsonSerializer.Serialize(records.Select(r => new
        {
            employee_id = session.EmployeeId,
            company_id = string.IsNullOrWhiteSpace(session.CompanyId) ? null : session.CompanyId,
            logged_at = ToUtcIso(r.LoggedAtUtc),
            level = r.Level,
            @event = r.Event,
            message = r.Message,
            context = TryParseJsonElement(r.ContextJson)
        }).ToList());

        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        var req = new HttpRequestMessage(HttpMethod.Post, _url + "/rest/v1/desktop_client_logs");
        req.Content = new StringContent(payload, Encoding.UTF8, "application/json");
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.AccessToken);
        req.Headers.Add("Prefer", "return=minimal");

        try
        {
            var res = await _http.SendAsync(req, cts.Token).ConfigureAwait(false);
            return res.IsSuccessStatusCode;
        }
        catch
        {
            // Rede/timeout: o caller pode reenviar o mesmo lote mais tarde.
            return false;
        }
    }

    private static JsonElement? TryParseJsonElement(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        try
        {
            using var doc = JsonDocument.Parse(json);
            // Clone is required because the using statement disposes the document that RootElement
            // belongs to.
            return doc.RootElement.Clone();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// POST raw em <c>/storage/v1/object/desktop-logs/{objectPath}</c> com o zip de diagnóstico.
    /// </summary>
    public async Task<(bool Ok, string? ServerMessage)> UploadDiagnosticsZipAsync(
        UserSession session, byte[] zipBytes, string objectPath)
    {
        var ensured = await EnsureFreshSessionOrNullAsync(session).ConfigureAwait(false);
        if (ensured is null)
        {
            return (false, SessionExpiredUserMessage);
        }
        session = ensured;

        using var cts = new CancellationTokenSource(TimeSpan.FromMinutes(2));
        var safePath = EncodeStorageObjectPath(objectPath);
        var req = new HttpRequestMessage(HttpMethod.Post,
            _url + "/storage/v1/object/desktop-logs/" + safePath);
        req.Content = new ByteArrayContent(zipBytes);
        req.Content.Headers.ContentType = new MediaTypeHeaderValue("application/zip");
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.AccessToken);

        try
        {
            var res = await _http.SendAsync(req, cts.Token).ConfigureAwait(false);
            if (res.IsSuccessStatusCode)
            {
                return (true, null);
            }
            // The body is read only on failure, to extract a message.
            var raw = await res.Content.ReadAsStringAsync(cts.Token).ConfigureAwait(false);
            return (false, ParseRpcError(raw) ?? $"Falha no envio (HTTP {(int)res.StatusCode}).");
        }
        catch (OperationCanceledException)
        {
            return (false, "Envio expirou (timeout de rede).");
        }
        catch (Exception ex)
        {
            return (false, ex.Message);
        }
    }

    // Mantém o primeiro segmento do path tal como está e percent-encoda o
    // restante (incluindo barras) para o Supabase Storage.
    private static string EncodeStorageObjectPath(string objectPath)
    {
        // The first segment is kept as is and everything after the first slash is escaped as one
        // piece. For example, "dev/logs/a b.zip" becomes "dev/logs%2Fa%20b.zip". A path with no
        // slash is escaped whole, and "/a/b" gives "/a%2Fb".
        var firstSlash = objectPath.IndexOf('/');
        if (firstSlash < 0)
        {
            return Uri.EscapeDataString(objectPath);
        }
        var bucketSegment = objectPath.Substring(0, firstSlash);
        var rest = objectPath.Substring(firstSlash + 1);
        return bucketSegment + "/" + Uri.EscapeDataString(rest);
    }

    /// <summary>
    /// Lê os últimos turnos via <c>GET /rest/v1/time_entries</c>.
    /// Sem access token válido ou em caso de rede/HTTP de erro: devolve os itens do resultado de falha.
    /// </summary>
    public async Task<IReadOnlyList<TimeEntryIntervalDto>> FetchRecentTimeEntriesAsync(UserSession session, int limit = 40)
    {
        var result = await TryFetchRecentTimeEntriesAsync(session, limit).ConfigureAwait(false);
        return result.Items;
    }

    /// <summary>
    /// Mesmo fetch de <see cref="FetchRecentTimeEntriesAsync"/>, mas preserva a
    /// distinção entre SUCESSO COM ZERO LINHAS e FALHA TOTAL, para o caller decidir
    /// entre substituir cache e preservar cache.
    /// </summary>
    public Task<TimeEntriesFetchResult> TryFetchRecentTimeEntriesAsync(UserSession session, int limit = 40) =>
        FetchRecentTimeEntriesInternalAsync(session, limit, allowRefreshRetry: true);

    private async Task<TimeEntriesFetchResult> FetchRecentTimeEntriesInternalAsync(UserSession session, int limit,
        bool allowRefreshRetry)
    {
        var ensured = await EnsureFreshSessionOrNullAsync(session).ConfigureAwait(false);
        if (ensured is null)
        {
            return TimeEntriesFetchResult.Failure();
        }
        session = ensured;

        // The employee id is escaped before it goes into the filter. limit is inserted as the
        // integer given.
        var empSeg = Uri.EscapeDataString(session.EmployeeId);
        var url =
            $"{_url}/rest/v1/time_entries?employee_id=eq.{empSeg}&select=started_at,ended_at,source,is_home_office&order=started_at.desc&limit={limit}";
        try
        {
            var req = new HttpRequestMessage(HttpMethod.Get, url);
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.AccessToken);
            var res = await _http.SendAsync(req);
            var raw = await res.Content.ReadAsStringAsync();
            var rpcMsg = ParseRpcError(raw);
            // Unlike registration, a failed refresh falls through to the status check below and
            // ends as Failure.
            if (allowRefreshRetry && ShouldRetryAuthAfterResponse(res.StatusCode, rpcMsg))
            {
                var refreshed = await RefreshAsync(session).ConfigureAwait(false);
                if (refreshed is not null)
                {
                    OnSessionRefreshed?.Invoke(refreshed);
                    return await FetchRecentTimeEntriesInternalAsync(refreshed, limit, allowRefreshRetry: false).ConfigureAwait(false);
                }
            }

            if (!res.IsSuccessStatusCode)
                return TimeEntriesFetchResult.Failure();

            using var doc = JsonDocument.Parse(raw);
            var list = new List<TimeEntryIntervalDto>();
            // A root that is not an array throws and is caught as Failure. An empty array is
            // Success with zero items, which callers use to replace their cache.
            foreach (var el in doc.RootElement.EnumerateArray())
            {
                // started_at is required. A row without it throws and fails the whole fetch.
                var startedUtc = ParseSupabaseTimestamptzUtc(el.GetProperty("started_at"));
                DateTime? endedUtc = null;
                if (el.TryGetProperty("ended_at", out var endEl) && endEl.ValueKind != JsonValueKind.Null)
                {
                    endedUtc = ParseSupabaseTimestamptzUtc(endEl);
                }

                var source = el.TryGetProperty("source", out var s) ? s.GetString() ?? "" : "";
                var isHomeOffice = ReadIsHomeOffice(el);
                list.Add(new TimeEntryIntervalDto { StartedAtUtc = startedUtc, EndedAtUtc = endedUtc, Source = source, IsHomeOffice = isHomeOffice });
            }
            return TimeEntriesFetchResult.Success(list);
        }
        catch
        {
            return TimeEntriesFetchResult.Failure();
        }
    }

    /// <summary>
    /// Lê is_home_office da linha — tolerante a coluna ausente/null (paridade
    /// FlowInViewModel.fetchTodayTimeEntries: `optNullableBoolean(ENTRY_COL_IS_HOME_OFFICE) == true`).
    /// </summary>
    private static bool ReadIsHomeOffice(JsonElement row)
    {
        if (!row.TryGetProperty("is_home_office", out var valueEl) || valueEl.ValueKind == JsonValueKind.Null)
        {
            return false;
        }
        return valueEl.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.String => bool.TryParse(valueEl.GetString(), out var parsed) && parsed,
            _ => false,
        };
    }

    // ── Resiliência de Token JWT ──────────────────────────────────────────────
    // Disparado com a UserSession renovada sempre que um refresh tem sucesso.
    public Action<UserSession>? OnSessionRefreshed { get; set; }

    /// <summary>
    /// Refresca o token se expirar nos próximos 5 min (paridade Android: 300L).
    /// Chamado por fluxos CRÍTICOS (register, fetch recentes, replay de fila).
    /// Encaminha para <see cref="RefreshSingleFlightAsync"/>.
    /// </summary>
    private async Task<UserSession?> EnsureFreshSessionOrNullAsync(UserSession session)
    {
        // 300-second margin: a token expiring within five minutes goes to the single-flight path.
        if (!AccessTokenNeedsProactiveRefresh(session.AccessToken, skewSeconds: 300))
            return session;

        var result = await RefreshSingleFlightAsync(session, CancellationToken.None).ConfigureAwait(false);
        if (result.IsSuccess) return result.Session;

        // Falha de refresh: re-LÊ do disco — outro caminho pode ter renovado em
        // paralelo enquanto este await estava em voo.
        var latest = SessionLoader?.Invoke() ?? session;
        var exp = TryGetJwtExpiryUtc(latest.AccessToken);
        if (exp is { } expUtc && DateTime.UtcNow < expUtc)
        {
            return latest;
        }

        // JWT realmente expirado e refresh falhou: sessão inutilizável nesta chamada.
        return null;
    }

    private static bool AccessTokenNeedsProactiveRefresh(string accessToken, int skewSeconds)
    {
        var exp = TryGetJwtExpiryUtc(accessToken);
        // A token whose expiry cannot be read is always treated as needing refresh.
        if (exp is not { } expUtc)
        {
            return true;
        }

        // Example: exp 12:00:00 with skew 60 needs refresh from 11:59:00 onward.
        return DateTime.UtcNow >= expUtc.AddSeconds(-skewSeconds);
    }

    private static DateTime? TryGetJwtExpiryUtc(string jwt)
    {
        try
        {
            var parts = jwt.Split('.');
            if (parts.Length < 2)
            {
                return null;
            }

            // Base64url becomes standard Base64 with padding restored. A length of 1 mod 4 cannot
            // be valid, so FromBase64String throws and this returns null.
            var payload = parts[1].Replace('-', '+').Replace('_', '/');
            var pad = payload.Length % 4;
            if (pad == 2) payload += "==";
            else if (pad == 3) payload += "=";

            var bytes = Convert.FromBase64String(payload);
            using var doc = JsonDocument.Parse(Encoding.UTF8.GetString(bytes));
            if (!doc.RootElement.TryGetProperty("exp", out var expEl))
            {
                return null;
            }

            // exp is accepted either as a JSON number or as a numeric string.
            long expUnix = expEl.ValueKind == JsonValueKind.Number
                ? expEl.GetInt64()
                : long.Parse(expEl.GetString()!, System.Globalization.CultureInfo.InvariantCulture);

            return DateTimeOffset.FromUnixTimeSeconds(expUnix).UtcDateTime;
        }
        catch
        {
            return null;
        }
    }

    private static bool ShouldRetryAuthAfterResponse(HttpStatusCode status, string? parsedMessage)
    {
        if (status == HttpStatusCode.Unauthorized)
        {
            return true;
        }

        // With the pattern combinator, 400 or 403 each count only together with the JWT wording.
        if (status is HttpStatusCode.BadRequest or HttpStatusCode.Forbidden &&
            LooksLikeJwtAuthFailure(parsedMessage))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Distingue o que significa cada "marca de revogação" que o GoTrue devolve no 400:
    /// - "already used": reuse-detection do GoTrue — outro caminho já rotacionou este
    ///   refresh_token. <b>NÃO deve derrubar a sessão local</b>; o caller ainda pode
    ///   encontrar tokens "vivos" no disco.
    /// - <c>revoked</c> / <c>not found</c> / <c>invalid_grant</c>: a sessão foi encerrada
    ///   (logout, login em outro device, conta desativada). Sinal definitivo.
    /// O 401 é tratado à parte pelo caller como sempre definitivo.
    /// </summary>
    private static bool IsGenuineRefreshRevocation(string? body)
    {
        if (string.IsNullOrWhiteSpace(body)) return false;
        // 1) Suprimir espúrio: "already used" da reuse detection.
        if (Regex.IsMatch(body, @"already[\s_]*used", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
        {
            return false;
        }
        // 2) Confirmar genuíno: revoked / not_found / invalid_grant / refresh_token_not_found.
        return Regex.IsMatch(
            body,
            @"revoked|not\s*found|invalid[\s_]*grant|refresh[\s_]*token[\s_]*not",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }

    private static bool LooksLikeJwtAuthFailure(string? message)
    {
        if (string.IsNullOrWhiteSpace(message))
        {
            return false;
        }

        // A message with the standalone word "jwt", or the phrase "invalid token", is enough to
        // match.
        return Regex.IsMatch(
            message,
            @"\bjwt\b|jwt\s+expired|invalid\s+jwt|invalid\s+token|malformed\s+jwt",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }

    /// <summary>
    /// Converte started_at/ended_at (timestamptz do Supabase) para DateTime em UTC.
    /// </summary>
    private static DateTime ParseSupabaseTimestamptzUtc(JsonElement el)
    {
        if (el.ValueKind == JsonValueKind.String)
        {
            var s = el.GetString();
            if (string.IsNullOrWhiteSpace(s))
            {
                throw new FormatException("started_at/ended_at vazio.");
            }

            // The offset in the string is honoured. For example, 10:00 at +01:00 becomes 09:00
            // UTC.
            var dto = DateTimeOffset.Parse(s, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.RoundtripKind);
            return DateTime.SpecifyKind(dto.UtcDateTime, DateTimeKind.Utc);
        }

        // Non-string values throw in GetDateTime. In the fetch, that turns the whole result into
        // Failure.
        var dt = el.GetDateTime();
        return dt.Kind switch
        {
            DateTimeKind.Utc => dt,
            DateTimeKind.Local => dt.ToUniversalTime(),
            _ => DateTime.SpecifyKind(dt, DateTimeKind.Utc),
        };
    }

    /// <summary>
    /// Auth responses put the readable text in error_description, so it is checked before message.
    /// ParseRpcError uses the opposite order.
    /// </summary>
    private static string? ParseError(string json)
    {
        try
        {
            var doc = JsonDocument.Parse(json);
            if (doc.RootElement.TryGetProperty("error_description", out var d))
                return d.GetString();
            if (doc.RootElement.TryGetProperty("message", out var m))
                return m.GetString();
        }
        catch { }
        return null;
    }

    private static string? ParseRpcError(string json)
    {
        try
        {
            var root = JsonDocument.Parse(json).RootElement;
            string? msg = null;
            if (root.TryGetProperty("message", out var m))
            {
                msg = m.GetString();
            }

            if (string.IsNullOrWhiteSpace(msg) && root.TryGetProperty("error_description", out var ed))
            {
                msg = ed.GetString();
            }

            if (root.TryGetProperty("hint", out var hint))
            {
                var h = hint.GetString();
                if (!string.IsNullOrWhiteSpace(h))
                {
                    // The message is built as message (hint) — details. Details equal to the
                    // current text are skipped. For example, "denied", "retry" and "x" give
                    // "denied (retry) — x".
                    msg = string.IsNullOrWhiteSpace(msg) ? h : $"{msg} ({h})";
                }
            }

            if (root.TryGetProperty("details", out var det))
            {
                var d = det.GetString();
                if (!string.IsNullOrWhiteSpace(d) && !string.Equals(msg, d, StringComparison.Ordinal))
                {
                    msg = string.IsNullOrWhiteSpace(msg) ? d : $"{msg} — {d}";
                }
            }

            // A non-string field makes GetString throw, so the whole parse returns null.
            return string.IsNullOrWhiteSpace(msg) ? null : msg.Trim();
        }
        catch { return null; }
    }
}
