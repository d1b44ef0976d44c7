/*
 * Runs the app from the tray: on startup it first installs a pending update and shuts down if one
 * is ready. Otherwise it builds the services in the order their constructors need, publishes three
 * of them through static properties for the windows, and wires events between the power, presence,
 * heartbeat, update and sync services and the windows. It then opens the main window when a
 * session is stored, or the login window when none is. Status and session-invalid events reach the
 * windows through Dispatcher.BeginInvoke, and OnExit stops and disposes every service.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Windows;
using System.Windows.Interop;
using FlowIn.Helpers;
using FlowIn.Models;
using FlowIn.Services;
using FlowIn.Views;
using Forms = System.Windows.Forms;

namespace FlowIn;

/// <summary>
/// Arranque: cria os serviços, liga os eventos entre eles e as janelas, e mantém o ícone na área
/// de notificação. As janelas só se escondem; o encerramento é explícito (sair pelo ícone ou fim
/// de sessão do Windows).
/// </summary>
public partial class App : Application
{
    /// <summary>
    /// Set once in OnStartup after the concrete services are built, so they hold null until then.
    /// </summary>
    public static ISupabaseService Supabase { get; private set; } = null!;
    public static ISyncService Sync { get; private set; } = null!;
    public static ICredentialService Credentials { get; private set; } = null!;

    private SupabaseService _supabase = null!;
    private CredentialService _credentials = null!;
    private SyncService _sync = null!;
    private PowerEventService _power = null!;
    private UserPresenceService _presence = null!;
    private DesktopHeartbeatService _heartbeat = null!;
    private AutoUpdateService _updates = null!;
    private HwndSource? _presenceWindow;
    private Forms.NotifyIcon? _tray;
    private MainWindow? _mainWindow;
    private LoginWindow? _loginWindow;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // When the installer was started, Shutdown has already been requested, so returning here
        // creates no services, tray icon or windows.
        if (TryInstallPendingUpdate())
            return;
        // Read before the services start because reading also deletes the marker, so a tray-only
        // start happens just once after an update.
        var trayOnlyAfterUpdate = ReadUpdateAppliedMarker();

        var settings = DesktopSettingsStore.Load();
        // A failure to apply the run-at-startup preference is only logged; startup goes on.
        try { StartupService.ApplyRunAtStartupPreference(settings.RunAtStartup); }
        catch (Exception ex) { DiagnosticsLog.Warn("startup", "Falha ao aplicar o arranque com o Windows.", new { ex.Message }); }

        _credentials = new CredentialService();
        _supabase = new SupabaseService();
        // SyncService takes the Supabase and credential services, so those two must be built
        // first.
        _sync = new SyncService(_supabase, _credentials);
        Supabase = _supabase;
        Sync = _sync;
        Credentials = _credentials;
        DiagnosticsLog.Info("app", "Aplicação iniciada.", new { version = AppVersion.GetDisplayVersion() });

        _power = new PowerEventService(_sync, _credentials);
        // Status can arrive off the UI thread, so it is marshalled; before any session starts
        // _mainWindow is null and the update is dropped.
        _power.OnStatusChanged += status => OnUi(() => _mainWindow?.UpdateStatus(status));
        _power.Start();

        _presence = new UserPresenceService();
        // The presence service only detects absence and return; the power service decides which
        // exit and entry punches to record.
        _presence.OnAwayCommitted += (reason, since) => _power.CommitAwayExit(since, reason);
        _presence.OnUserReturned += (_, since, committed) => _power.EnsureExitAndScheduleReturnEntrada(since, committed);
        // SilentRefreshAsync is async void so it fits this event and can run without being
        // awaited.
        _presence.OnBecamePresent += SilentRefreshAsync;
        // A hidden top-level window: a message-only one gets no WM_POWERBROADCAST broadcast.
        _presenceWindow = new HwndSource(new HwndSourceParameters("FlowInPresence") { WindowStyle = 0, Width = 0, Height = 0 });
        // The presence service listens for power and session notifications through this window's
        // handle.
        _presence.Start(_presenceWindow);

        var logUploader = new ClientLogUploader(_supabase, _credentials);
        _heartbeat = new DesktopHeartbeatService(_supabase, _credentials, _sync, logUploader,
            () => _presence.ShouldReportLivePing);
        _heartbeat.OnSessionInvalidConfirmed += () => OnUi(OnSessionInvalidConfirmed);

        _updates = new AutoUpdateService();
        _updates.StatusChanged += text => _mainWindow?.ShowUpdateStatus(text, null);
        _updates.DownloadProgress += percent => _mainWindow?.ShowUpdateStatus($"A transferir atualização… {percent}%", percent);
        _updates.CheckFinished += () => _mainWindow?.HideUpdateStatus();
        _updates.UpdateReady += version =>
            _mainWindow?.ShowUpdateStatus($"A versão {version} será instalada no próximo arranque.", 100);
        _updates.Start();

        _sync.OnMarkingDisplayChanged += () => OnUi(() => _mainWindow?.RefreshMarkingDisplay());

        // The tray icon exists before a window is chosen, so the app stays reachable when it
        // starts hidden.
        CreateTrayIcon();

        if (_credentials.LoadSession() is not null)
            StartSession(showWindow: !(trayOnlyAfterUpdate || settings.StartMinimizedToTray));
        else
            ShowLogin();
    }

    /// <summary>
    /// A valid pending update (its installer still on disk) is installed now: marker written,
    /// pending file deleted, installer started, app shut down. An invalid one is deleted.
    /// </summary>
    private bool TryInstallPendingUpdate()
    {
        var path = LocalStorePaths.PendingUpdateFile;
        if (!File.Exists(path))
            return false;
        try
        {
            var pending = JsonSerializer.Deserialize<PendingUpdate>(File.ReadAllText(path));
            // A record whose installer is gone is discarded, so the app starts normally instead of
            // retrying.
            if (pending is null || !pending.IsValid() || !File.Exists(pending.InstallerPath))
            {
                File.Delete(path);
                return false;
            }

            var marker = new UpdateAppliedMarker
            {
                Version = pending.Version,
                AppliedAtUtc = DateTime.UtcNow,
                StartInTrayOnly = true
            };
            // Written before the installer runs, so the next start reads StartInTrayOnly and stays
            // in the tray.
            File.WriteAllText(LocalStorePaths.UpdateAppliedMarkerFile, JsonSerializer.Serialize(marker));
            // The pending record is removed before launching, so the next start does not try to
            // install the same update again.
            File.Delete(path);
            UpdateCheckLogger.Info($"A instalar v{pending.Version}: {pending.InstallerPath}");
            Process.Start(new ProcessStartInfo(pending.InstallerPath) { UseShellExecute = true });
            Shutdown();
            return true;
        }
        catch (Exception ex)
        {
            // Any failure deletes both files, so the next start is an ordinary one with no retry
            // and no tray-only start.
            UpdateCheckLogger.Error("Falha ao instalar a atualização pendente", ex);
            try { File.Delete(path); } catch { }
            try { File.Delete(LocalStorePaths.UpdateAppliedMarkerFile); } catch { }
            return false;
        }
    }

    /// <summary>Reads and deletes the marker left by an update; true when it asks for a tray-only start.</summary>
    private static bool ReadUpdateAppliedMarker()
    {
        var path = LocalStorePaths.UpdateAppliedMarkerFile;
        if (!File.Exists(path))
            return false;
        try
        {
            var marker = JsonSerializer.Deserialize<UpdateAppliedMarker>(File.ReadAllText(path));
            // Deleted before validation, so even an unreadable or invalid marker is used up on
            // this start.
            File.Delete(path);
            if (marker is null || !marker.IsValid())
                return false;
            DiagnosticsLog.Info("update", $"Atualização para v{marker.Version} aplicada.");
            return marker.StartInTrayOnly;
        }
        catch
        {
            try { File.Delete(path); } catch { }
            return false;
        }
    }

    private void CreateTrayIcon()
    {
        var menu = new Forms.ContextMenuStrip();
        menu.Items.Add("Abrir", null, (_, _) => OpenMainOrLogin());
        menu.Items.Add("Configurações", null, (_, _) => ShowDesktopSettingsDialog(null));
        menu.Items.Add("Sair", null, async (_, _) => await ExitFromTrayAsync());
        _tray = new Forms.NotifyIcon
        {
            Icon = System.Drawing.SystemIcons.Application,
            Text = "FlowIn",
            ContextMenuStrip = menu,
            Visible = true
        };
        _tray.DoubleClick += (_, _) => OpenMainOrLogin();
    }

    private void OpenMainOrLogin()
    {
        // The login window opens when no session has started yet, or when the main window still
        // exists but its session was deleted by a logout or a server refusal.
        if (_mainWindow is null || _credentials.LoadSession() is null)
        {
            ShowLogin();
            return;
        }

        _mainWindow.Show();
        _mainWindow.WindowState = WindowState.Normal;
        _mainWindow.Activate();
    }

    private void StartSession(bool showWindow)
    {
        // The previous main window is detached from OnLogout before a new one replaces it, so only
        // the current window can log out.
        if (_mainWindow is not null)
            _mainWindow.OnLogout -= OnLogout;
        _mainWindow = new MainWindow();
        _mainWindow.OnLogout += OnLogout;
        if (showWindow)
            _mainWindow.Show();
        // Runs for every session start, whether from a stored session or from a login.
        _heartbeat.Start();
        _power.ScheduleStartupEntrada();
    }

    private void ShowLogin(bool sessionExpired = false)
    {
        // One login window is created and reused, so its success handler is attached only once.
        if (_loginWindow is null)
        {
            _loginWindow = new LoginWindow();
            _loginWindow.OnLoginSuccess += OnLoginSuccess;
        }

        _loginWindow.ClearPasswordAndErrors(sessionExpired);
        _loginWindow.Show();
        _loginWindow.Activate();
    }

    private void OnLoginSuccess(UserSession session)
    {
        _credentials.SaveSession(session);
        DiagnosticsLog.Info("login", "Sessão iniciada.", new { session.EmployeeId });
        StartSession(showWindow: true);
    }

    private void OnLogout()
    {
        // Unlike OnSessionInvalidConfirmed, a user logout also clears the cache of the last synced
        // marking.
        _heartbeat.Stop();
        _credentials.DeleteSession();
        _sync.ClearLastSyncedMarkingCache();
        DiagnosticsLog.Info("login", "Sessão terminada pelo utilizador.");
        ShowLogin();
    }

    private void OnSessionInvalidConfirmed()
    {
        _heartbeat.Stop();
        _credentials.DeleteSession();
        DiagnosticsLog.Warn("login", "Sessão recusada pelo servidor — novo login pedido.");
        // requiresLogin tells the window that the failure comes from the session rather than from
        // the network.
        _mainWindow?.NotifySilentRefreshOutcome(false, requiresLogin: true);
        _mainWindow?.Hide();
        ShowLogin(sessionExpired: true);
    }

    /// <summary>After a return: send what is queued and refresh the main window.</summary>
    private async void SilentRefreshAsync()
    {
        // ok stays false when Supabase cannot be reached or any exception occurs; the empty catch
        // keeps this async void method from throwing.
        var ok = false;
        try
        {
            if (await ConnectivityHelper.CanReachSupabaseAsync())
            {
                await _sync.TrySyncPendingAsync();
                // Success means the sync attempt left no failure message.
                ok = _sync.LastSyncFailureMessage is null;
            }
        }
        catch
        {
        }

        // Before the first session starts there is no main window to refresh.
        if (_mainWindow is null)
            return;
        _mainWindow.NotifySilentRefreshOutcome(ok);
        await _mainWindow.RefreshTodayPanelAsync();
    }

    /// <summary>MainWindow holds its status back until this scheduled entry flow has finished.</summary>
    public Task WaitForStartupReadyForUiAsync() => _power.WaitForScheduledPresenceFlowAsync();

    public void ShowDesktopSettingsDialog(Window? owner)
    {
        var dialog = new DesktopSettingsWindow(_credentials.LoadSession() is not null);
        // The owner is set only on a visible window, so a dialog opened from the tray while the
        // main window is hidden has no owner.
        if (owner is { IsVisible: true })
            dialog.Owner = owner;
        dialog.ShowDialog();
    }

    private async Task ExitFromTrayAsync()
    {
        // The exit punch is attempted first; if it fails, the error is logged and the app still
        // quits.
        try { await _sync.QueueExitPunchAndTrySyncAsync(); }
        catch (Exception ex) { DiagnosticsLog.Error("exit", "Falha ao registar a saída no encerramento.", ex); }
        // Raised before Shutdown, so background work sees the guard while OnExit is stopping the
        // services.
        ShutdownGuard.Activate();
        Shutdown(); // OnExit stops and disposes the services.
    }

    protected override void OnSessionEnding(SessionEndingCancelEventArgs e)
    {
        // Null-conditional because a start that went into the update installer never created the
        // services; StopServices relies on the same guard.
        _power?.RequestShutdownSaidaDeduped();
        base.OnSessionEnding(e);
    }

    protected override void OnExit(ExitEventArgs e)
    {
        StopServices();
        base.OnExit(e);
    }

    private void StopServices()
    {
        _heartbeat?.Stop();
        _updates?.Stop();
        // The presence service, whose events call into the power service, is disposed before it,
        // and the window it listens on only after both.
        _presence?.Dispose();
        _power?.Dispose();
        _presenceWindow?.Dispose();
        _presenceWindow = null;
        if (_tray is not null)
        {
            // Hidden before disposal, so the icon leaves the notification area at once.
            _tray.Visible = false;
            _tray.Dispose();
            _tray = null;
        }
    }

    /// <summary>
    /// BeginInvoke queues the action on the UI thread and returns without waiting for it.
    /// </summary>
    private void OnUi(Action action) => Dispatcher.BeginInvoke(action);
}
