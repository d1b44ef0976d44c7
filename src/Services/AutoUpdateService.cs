/*
 * Polls a remote manifest on a background-priority dispatcher timer and once at startup after a
 * random delay. When the advertised version is newer, it streams the installer into a temp folder,
 * checks its SHA-256 and records it in the pending-update file. Start creates the timer and
 * schedules the boot check, and every trigger goes through RunBestEffort, which hands
 * CheckAndDownloadAsync to the thread pool. An integer gate stops timer-driven checks from
 * overlapping, while the boot check bypasses it. Events are raised through the application
 * dispatcher, so subscribers run on the UI thread, and a check that runs queues CheckFinished when
 * it ends.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using FlowIn.Helpers;
using FlowIn.Models;

namespace FlowIn.Services;

/// <summary>
/// Verifica periodicamente se existe uma versão nova (mais alta que a instalada)
/// publicada no manifesto remoto.
///
/// Fluxo completo:
///   1. Consulta o manifesto remoto (<c>manifest.json</c>).
///   2. Se a versão remota for maior que a local:
///      a. Faz o download do <c>FlowIn_Setup_X.Y.Z.exe</c> para a pasta temporária de atualizações.
///      b. Verifica o SHA-256 para garantir integridade.
///      c. Salva <c>pending_update.json</c> em <c>LocalStorePaths.PendingUpdateFile</c>.
///      d. Dispara o evento <see cref="UpdateReady"/> na UI thread.
/// </summary>
public sealed class AutoUpdateService
{
    /// <summary>
    /// Resolved from Application.Current on each use, so the timer and every event need a running
    /// WPF application with a live dispatcher.
    /// </summary>
    private static Dispatcher UiDispatcher => Application.Current!.Dispatcher;

    private DispatcherTimer? _timer;
    /// <summary>
    /// 0 means free and 1 means a timer-driven check is running. It is only changed through
    /// Interlocked because it is set on the UI thread and cleared on a pool thread.
    /// </summary>
    private int _checkGate;
    /// <summary>
    /// One client is shared by the manifest and installer requests, so this timeout applies to
    /// both; the manifest fetch also has its own 10-second token.
    /// </summary>
    private static readonly HttpClient _http = new() { Timeout = TimeSpan.FromMinutes(15) };

    // ── Eventos ────────────────────────────────────────────────────────────

    /// <summary>Disparado (na UI thread) quando um instalador válido está pronto.</summary>
    public event Action<string>? UpdateReady;

    /// <summary>Disparado com mensagem curta de progresso (verificação, download).</summary>
    public event Action<string>? StatusChanged;

    /// <summary>Percentual 0–100 durante o download do instalador.</summary>
    public event Action<int>? DownloadProgress;

    /// <summary>Disparado ao final de cada verificação (quer tenha atualizado ou não).</summary>
    public event Action? CheckFinished;

    // ── API pública ────────────────────────────────────────────────────────

    public void Start()
    {
        // Stopping first means a second Start replaces the old timer instead of leaving two timers
        // ticking.
        Stop();

        // Bound to the UI dispatcher, so Tick runs on the UI thread; RunBestEffort then moves the
        // actual work off it.
        _timer = new DispatcherTimer(DispatcherPriority.Background, UiDispatcher)
        {
            Interval = InternalAppConfiguration.UpdateCheckInterval
        };
        _timer.Tick += (_, _) => RunBestEffortWithGate();
        _timer.Start();

        // The first check does not wait a full UpdateCheckInterval, because this boot check runs
        // separately from the timer.
        ScheduleBootCheckAsync();
    }

    /// <summary>
    /// Only the timer is stopped; a check already running or a boot check still waiting on its
    /// delay will still run.
    /// </summary>
    public void Stop()
    {
        _timer?.Stop();
        _timer = null;
    }

    // ── Polling ────────────────────────────────────────────────────────────

    private async void ScheduleBootCheckAsync()
    {
        if (ShutdownGuard.IsActive)
            return;
        // The upper bound of Random.Next is exclusive, so the +1 makes 60 000 ms reachable; the
        // delay is 10 to 60 seconds inclusive.
        var delayMs = Random.Shared.Next(10_000, 60_000 + 1);
        // This is an async void method, so nothing may escape it; a dispatcher that has shut down
        // makes InvokeAsync fail here.
        try
        {
            await Task.Delay(delayMs).ConfigureAwait(false);
            await UiDispatcher.InvokeAsync(RunBestEffortSkipGate);
        }
        catch { /* shutdown do dispatcher */ }
    }

    private void RunBestEffortWithGate()
    {
        RunBestEffort(useGate: true);
    }

    private void RunBestEffortSkipGate()
    {
        RunBestEffort(useGate: false);
    }

    private void RunBestEffort(bool useGate)
    {
        if (ShutdownGuard.IsActive)
            return;
        // CompareExchange sets 1 only when the gate holds 0, so a tick that arrives during a gated
        // check is dropped, not queued. Ungated boot checks never read the gate and can run
        // alongside a timer check.
        if (useGate && Interlocked.CompareExchange(ref _checkGate, 1, 0) != 0)
            return;

        _ = Task.Run(async () =>
        {
            try { await CheckAndDownloadAsync().ConfigureAwait(false); }
            catch (Exception ex)
            {
                UpdateCheckLogger.Error("Erro não tratado em CheckAndDownloadAsync", ex);
                // Even an unexpected exception queues CheckFinished, so the UI is not left showing
                // a check in progress.
                FireCheckFinished();
            }
            finally
            {
                // Only a run that took the gate clears it, so an ungated boot check cannot free a
                // gate held by a timer check.
                if (useGate)
                    Interlocked.Exchange(ref _checkGate, 0);
            }
        });
    }

    /// <summary>
    /// Núcleo da verificação. Roda em background thread.
    /// Se uma atualização for encontrada e baixada, salva <c>pending_update.json</c>
    /// e notifica a UI via <see cref="UpdateReady"/>.
    /// </summary>
    private async Task CheckAndDownloadAsync()
    {
        var localVersion = AppVersion.GetDisplayVersion();
        UpdateCheckLogger.Info($"UpdateSvc.Check — versão local: {localVersion}");

        // While this file exists, no new download starts. Each later check stops here until the
        // file is removed.
        if (File.Exists(LocalStorePaths.PendingUpdateFile))
        {
            UpdateCheckLogger.Info("pending_update.json já existe — aguardando reinicialização.");
            FireCheckFinished();
            return;
        }

        FireStatus("Verificando atualização…");

        UpdateManifest? manifest;
        try
        {
            UpdateCheckLogger.Info($"Buscando manifest: {SupabaseConfig.UpdateManifestUrl}");
            manifest = await FetchManifestAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            UpdateCheckLogger.Error("Falha ao buscar manifest", ex);
            FireCheckFinished();
            return;
        }

        if (manifest == null || !manifest.IsValid())
        {
            UpdateCheckLogger.Warn($"Manifest inválido ou nulo — version='{manifest?.Version}' url='{manifest?.DownloadUrl}'");
            FireCheckFinished();
            return;
        }

        UpdateCheckLogger.Info($"Manifest recebido: version={manifest.Version}, url={manifest.DownloadUrl}");

        // IsNewerVersion reads the local version again itself instead of using localVersion.
        if (!IsNewerVersion(manifest.Version))
        {
            UpdateCheckLogger.Info($"Versão remota {manifest.Version} não é maior que local {localVersion} — nenhuma ação.");
            FireCheckFinished();
            return;
        }

        UpdateCheckLogger.Info($"Versão remota {manifest.Version} > local {localVersion} — iniciando download.");

        string? installerPath;
        try
        {
            installerPath = await DownloadInstallerAsync(manifest).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            UpdateCheckLogger.Error("Falha no download do instalador", ex);
            FireCheckFinished();
            return;
        }

        // Null means a non-success HTTP status or a hash rejection; exceptions from the download
        // were handled by the catch above.
        if (installerPath == null)
        {
            UpdateCheckLogger.Error("Download retornou null (hash inválido ou falha de IO).");
            FireCheckFinished();
            return;
        }

        // If writing the file throws, the exception reaches RunBestEffort's catch, which still
        // queues CheckFinished; UpdateReady is not raised.
        SavePendingUpdate(manifest.Version, installerPath);
        UpdateCheckLogger.Info($"pending_update.json gravado. UpdateReady sendo disparado para v{manifest.Version}.");

        // UpdateReady is raised on the UI thread, and only after the pending file has been
        // written. CheckFinished is queued first, so hiding the status does not hide this message.
        FireCheckFinished();
        // This is awaited, so the task, and the gate release in RunBestEffort, finish only after
        // the UpdateReady handlers have run on the UI thread.
        await UiDispatcher.InvokeAsync(() => UpdateReady?.Invoke(manifest.Version));
    }

    // ── Manifesto ──────────────────────────────────────────────────────────

    private static async Task<UpdateManifest?> FetchManifestAsync()
    {
        // The 10-second token bounds only the manifest request, well below the client's 15-minute
        // timeout.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        var json = await _http.GetStringAsync(SupabaseConfig.UpdateManifestUrl, cts.Token).ConfigureAwait(false);
        // Malformed JSON throws into the caller's catch, and a literal null body returns null,
        // which the caller's validity check rejects.
        return JsonSerializer.Deserialize<UpdateManifest>(json);
    }

    // ── Comparação de versão ───────────────────────────────────────────────

    /// <summary>
    /// Retorna <c>true</c> quando <paramref name="remoteVersion"/> é estritamente
    /// mais alta que a versão atualmente instalada, tentando parse semântico
    /// antes de cair na comparação lexicográfica.
    /// </summary>
    private static bool IsNewerVersion(string remoteVersion)
    {
        var localVersion = AppVersion.GetDisplayVersion();
        // When the local version is blank, nothing is ever considered newer, so no download
        // starts.
        if (string.IsNullOrWhiteSpace(localVersion))
            return false;

        // Numeric comparison applies when both strings parse as 2–4 dotted integers. For example,
        // "1.10.0" against "1.9.0" compares 10 > 9 and returns true.
        if (Version.TryParse(remoteVersion, out var rv) && Version.TryParse(localVersion, out var lv))
            return rv > lv;

        // Fallback compares character by character. "1.10.0-beta" against "1.9.0" fails to parse,
        // then '1' < '9' at the third character makes it not newer.
        return string.Compare(remoteVersion, localVersion, StringComparison.OrdinalIgnoreCase) > 0;
    }

    // ── Download ───────────────────────────────────────────────────────────

    private async Task<string?> DownloadInstallerAsync(UpdateManifest manifest)
    {
        // The folder is fixed and the file name holds the version, so a repeat download of the
        // same version reuses the same path.
        var tempDir = Path.Combine(Path.GetTempPath(), "FlowIn_Updates");
        Directory.CreateDirectory(tempDir);

        var fileName = $"FlowIn_Setup_{manifest.Version}.exe";
        var destPath = Path.Combine(tempDir, fileName);

        UpdateCheckLogger.Info($"Download iniciado: {fileName} → {destPath}");

        // A leftover file from an earlier attempt is removed so a failed download cannot leave old
        // bytes to be hashed.
        if (File.Exists(destPath))
            File.Delete(destPath);

        // With ResponseHeadersRead, the call returns once headers arrive and the body is read as a
        // stream below, instead of being buffered whole in memory.
        using var response = await _http.GetAsync(
            manifest.DownloadUrl,
            HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);

        if (!response.IsSuccessStatusCode)
        {
            UpdateCheckLogger.Error($"Download falhou: StatusCode {(int)response.StatusCode} {response.StatusCode}");
            return null;
        }

        // -1 marks an unknown length; progress is then neither logged nor reported, and the
        // download still runs to the end.
        var totalBytes = response.Content.Headers.ContentLength ?? -1L;
        await using var networkStream   = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
        long received    = 0;
        // The file is written inside its own block so it is closed before VerifyHash reopens it,
        // which FileShare.None would otherwise block.
        await using (var fileStream = new FileStream(
            destPath, FileMode.Create, FileAccess.Write, FileShare.None,
            bufferSize: 81920, useAsync: true))
        {
            var buffer       = new byte[81920];
            var lastReported = -1;

            int read;
            while ((read = await networkStream.ReadAsync(buffer).ConfigureAwait(false)) > 0)
            {
                await fileStream.WriteAsync(buffer.AsMemory(0, read)).ConfigureAwait(false);
                received += read;

                if (totalBytes > 0)
                {
                    // Computed in long, so received*100 cannot overflow. For example, 5 242 880 of
                    // 20 971 520 bytes gives 25.
                    var pct = (int)(received * 100 / totalBytes);
                    // Reports only when the whole percent changes, so at most about 101 UI
                    // dispatches happen; only multiples of 5 are logged.
                    if (pct != lastReported)
                    {
                        lastReported = pct;
                        if (pct % 5 == 0)
                            UpdateCheckLogger.Info($"Download: {pct}% ({received / 1024 / 1024} MB / {totalBytes / 1024 / 1024} MB)");
                        // Awaited, so each chunk waits for the progress handlers on the UI thread
                        // before the next read.
                        await UiDispatcher.InvokeAsync(() => DownloadProgress?.Invoke(pct));
                    }
                }
            }
            await fileStream.FlushAsync().ConfigureAwait(false);
        }

        UpdateCheckLogger.Info($"Download concluído ({received / 1024 / 1024} MB). Verificando SHA-256…");

        // A missing or mismatched hash deletes the installer and returns null, so no pending
        // update is recorded for it.
        if (!VerifyHash(destPath, manifest.Sha256))
        {
            UpdateCheckLogger.Error($"SHA-256 falhou. Esperado: {manifest.Sha256 ?? "(nulo)"}. Apagando instalador.");
            File.Delete(destPath);
            return null;
        }

        UpdateCheckLogger.Info("SHA-256 OK.");
        return destPath;
    }

    // ── Verificação de integridade ─────────────────────────────────────────

    private static bool VerifyHash(string filePath, string? expectedHex)
    {
        // A manifest without a hash is rejected rather than skipping the check.
        if (string.IsNullOrWhiteSpace(expectedHex))
        {
            UpdateCheckLogger.Error("SHA-256 não fornecido no manifest — instalador rejeitado.");
            return false;
        }

        using var sha = SHA256.Create();
        using var file = File.OpenRead(filePath);
        // ToHexString produces upper-case hex, and the case-insensitive compare accepts a
        // lower-case hash in the manifest.
        var hash = Convert.ToHexString(sha.ComputeHash(file));
        var ok = string.Equals(hash, expectedHex, StringComparison.OrdinalIgnoreCase);
        if (!ok)
            UpdateCheckLogger.Error($"SHA-256 mismatch. Esperado: {expectedHex}  Obtido: {hash}");
        return ok;
    }

    // ── pending_update.json ────────────────────────────────────────────────

    private static void SavePendingUpdate(string version, string installerPath)
    {
        // The store directory is created first so the write below does not fail on a fresh
        // profile.
        LocalStorePaths.EnsureRootExists();
        var pending = new PendingUpdate
        {
            Version       = version,
            InstallerPath = installerPath
        };
        var json = JsonSerializer.Serialize(pending, new JsonSerializerOptions { WriteIndented = true });
        // Overwrites any previous content; the file's existence is what makes later checks stop
        // early.
        File.WriteAllText(LocalStorePaths.PendingUpdateFile, json);
    }

    // ── Helpers de disparo de eventos ──────────────────────────────────────

    private void FireStatus(string text)
    {
        // Queued without awaiting, so the background check is not held up by UI handlers; items
        // queued at the same priority run in order.
        UiDispatcher.InvokeAsync(() => StatusChanged?.Invoke(text));
    }

    private void FireCheckFinished()
    {
        UiDispatcher.InvokeAsync(() => CheckFinished?.Invoke());
    }
}
