using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using FlowIn.Helpers;
using Microsoft.Win32;

namespace FlowIn.Services;

/// <summary>
/// Detecta ausência do usuário (bloqueio, display off, suspensão, tampa fechada) e emite eventos
/// <see cref="OnAwayCommitted"/> / <see cref="OnUserReturned"/> para o handoff de saída/retorno.
///
/// Detecção (mecanismos complementares):
/// - <c>WM_POWERBROADCAST</c> (PBT_APMSUSPEND / PBT_APMRESUMESUSPEND / PBT_APMRESUMEAUTOMATIC) e
///   GUIDs de power setting (DISPLAY_STATE, SESSION_USER_PRESENCE, LIDSWITCH) via hook
///   (<see cref="PresenceWndProc"/>) no <c>HwndSource</c> recebido em <see cref="Start"/>.
/// - <see cref="SystemEvents.SessionSwitch"/> (Lock/Unlock, Connect/Disconnect).
/// - <b>Watchdog por salto de tempo</b>: timer (<see cref="InternalAppConfiguration.PresenceWatchdogInterval"/>)
///   detecta salto no relógio sem depender de WM_POWERBROADCAST.
///
/// Grace de ausência: vencido o grace, a saída retroativa é commitada (ExitCommitted) e
/// <see cref="OnAwayCommitted"/> dispara. O estado é persistido em disco
/// (<see cref="LocalStorePaths.PresenceStatePath"/>) para ser recuperado se o app for reiniciado.
///
/// Ausências iniciadas com <see cref="ShutdownGuard"/> ativo são ignoradas.
/// </summary>
public sealed class UserPresenceService : IDisposable
{
    /// <summary>
    /// WM_POWERBROADCAST message and its wParam codes; wParam is cast to int before it is compared
    /// with them.
    /// </summary>
    private const int WM_POWERBROADCAST = 0x0218;
    private const int PBT_APMSUSPEND = 0x0004;
    private const int PBT_APMRESUMESUSPEND = 0x0007;
    private const int PBT_APMRESUMEAUTOMATIC = 0x0012;
    private const int PBT_POWERSETTINGCHANGE = 0x8013;

    /// <summary>
    /// True during the grace period too: away starts at the first trigger, before the exit is
    /// committed.
    /// </summary>
    public bool IsPresent => !_isAway;

    /// <summary>
    /// Decide se o live-ping da marcação pode rodar. Present → <c>true</c>. Away → <c>true</c> durante o
    /// grace enquanto a saída não foi commitada; depois, <c>false</c>.
    /// </summary>
    public bool ShouldReportLivePing =>
        !_isAway
        || (!_exitCommitted && (DateTime.UtcNow - _awaySinceUtc) < InternalAppConfiguration.PresenceAwayGrace);
    private Dispatcher? _dispatcher;
    private HwndSource? _messageWindow;
    private readonly List<nint> _powerSettingHandles = [];
    private DispatcherTimer? _watchdogTimer;
    private DispatcherTimer? _graceTimer;
    /// <summary>
    /// Baseline for time-jump detection. It is reset on every return to present and on resume, so a
    /// sleep that was already handled is not reported again as a jump.
    /// </summary>
    private DateTime _lastWatchdogTickUtc;
    private readonly object _stateFileLock = new();
    private bool _started;
    private bool _isAway;
    private AwayReason _awayReason = AwayReason.None;
    /// <summary>
    /// MinValue until the first absence. It is kept after a return, so it always holds the start of
    /// the most recent absence.
    /// </summary>
    private DateTime _awaySinceUtc = DateTime.MinValue;
    /// <summary>
    /// True only between grace expiry and the next return. Each new absence sets it back to false.
    /// </summary>
    private bool _exitCommitted;

    /// <summary>
    /// Entrou em ausência e o grace venceu: a saída retroativa deve ser commitada.
    /// Args: razão da ausência e início da ausência (UTC).
    /// </summary>
    public event Action<AwayReason, DateTime>? OnAwayCommitted;

    /// <summary>
    /// Usuário retornou (voltou a ficar presente). Entregue quando o grace já venceu ou a saída retroativa
    /// já foi commitada. Args: duração da ausência, início da ausência (UTC),
    /// e se a saída retroativa (grace) já foi commitada antes do retorno.
    /// </summary>
    public event Action<TimeSpan, DateTime, bool>? OnUserReturned;

    /// <summary>Chamado a cada retorno de ausência, de forma assíncrona no dispatcher.</summary>
    public event Action? OnBecamePresent;

    public void Start(HwndSource? messageWindow)
    {
        // Start and Stop act only once each; after Stop, Start can run again.
        if (_started) return;
        _started = true;
        // All state changes are marshalled to this dispatcher. Events that arrive before Start are
        // dropped by RunOnDispatcher.
        _dispatcher = Application.Current.Dispatcher;

        if (messageWindow is not null)
        {
            _messageWindow = messageWindow;
            // The hook is added before registering, so notifications sent right after registration
            // reach the handler.
            _messageWindow.AddHook(PresenceWndProc);
            var hwnd = _messageWindow.Handle;
            RegisterPowerSetting(hwnd, Win32PresenceInterop.GUID_CONSOLE_DISPLAY_STATE);
            RegisterPowerSetting(hwnd, Win32PresenceInterop.GUID_SESSION_USER_PRESENCE);
            RegisterPowerSetting(hwnd, Win32PresenceInterop.GUID_LIDSWITCH_STATE_CHANGE);
        }
        else
        {
            DiagnosticsLog.Warn("presence", "HwndSource indisponível — sem WM_POWERBROADCAST; usando SessionSwitch + watchdog.");
        }

        SystemEvents.SessionSwitch += OnSessionSwitch;
        // The baseline is set before the first tick; otherwise the first delta would be measured
        // from the default DateTime and always look like a jump.
        _lastWatchdogTickUtc = DateTime.UtcNow;
        _watchdogTimer = new DispatcherTimer(DispatcherPriority.Background, _dispatcher)
        {
            Interval = InternalAppConfiguration.PresenceWatchdogInterval
        };
        _watchdogTimer.Tick += (_, _) => OnWatchdogTick();
        _watchdogTimer.Start();

        // Runs last because ArmGraceTimer needs _dispatcher already set.
        InitializeStateFromDiskAndSession();
    }

    public void Stop()
    {
        if (!_started) return;
        _started = false;
        SystemEvents.SessionSwitch -= OnSessionSwitch;
        _watchdogTimer?.Stop();
        _watchdogTimer = null;
        CancelGraceTimer();
        foreach (var handle in _powerSettingHandles)
            Win32PresenceInterop.TryUnregisterPowerSettingNotification(handle);
        _powerSettingHandles.Clear();
        if (_messageWindow is not null)
        {
            try { _messageWindow.RemoveHook(PresenceWndProc); }
            catch { /* shutdown */ }
            _messageWindow = null;
        }
    }

    public void Dispose()
    {
        Stop();
    }

    private void RegisterPowerSetting(nint hwnd, Guid guid)
    {
        var handle = Win32PresenceInterop.TryRegisterPowerSettingNotification(hwnd, guid);
        if (handle != nint.Zero)
        {
            _powerSettingHandles.Add(handle);
            return;
        }
        DiagnosticsLog.Warn("presence", $"RegisterPowerSettingNotification falhou para {guid}.");
    }

    /// <summary>
    /// Recupera um estado de ausência persistido de uma execução anterior e checa se a sessão está bloqueada.
    /// </summary>
    private void InitializeStateFromDiskAndSession()
    {
        var persisted = LoadPersistedState();
        // At startup with a locked session the user stays away. A persisted start later than now
        // (clock moved back) is replaced by now. Reason None means display, lid and presence
        // notifications cannot end this absence; only session events can.
        if (Win32PresenceInterop.IsSessionLockedBestEffort())
        {
            _isAway = true;
            _awayReason = persisted is { IsAway: true }
                ? persisted.Reason
                : AwayReason.None;
            _awaySinceUtc = persisted is { IsAway: true } p && p.AwaySinceUtc < DateTime.UtcNow
                ? p.AwaySinceUtc
                : DateTime.UtcNow;
            _exitCommitted = persisted?.ExitCommitted ?? false;
            PersistState();
            DiagnosticsLog.Info("presence", "Arranque com sessão bloqueada — presença inicia em Away.", new { reason = _awayReason.ToString(), awaySinceUtc = _awaySinceUtc });
            // If the grace already ran out while the app was down, the timer is floored to 1 s and
            // commits almost at once, unless the exit was already committed.
            ArmGraceTimer();
            return;
        }

        _isAway = false;
        _exitCommitted = false;

        // Unlocked at startup with a stored absence: this is treated as a return happening now.
        // The duration includes the time the app was not running.
        if (persisted is { IsAway: true })
        {
            var since = persisted.AwaySinceUtc;
            var duration = DateTime.UtcNow - since;
            // The state is saved as present first, so a later restart does not report the same
            // absence again.
            PersistState();
            DiagnosticsLog.Info("presence", "Ausência não resolvida da execução anterior recuperada no arranque.",
                new { reason = persisted.Reason.ToString(), awaySinceUtc = since, minutes = (int)duration.TotalMinutes });
            // Returns shorter than the grace that were never committed raise nothing here, and
            // OnBecamePresent is not raised at startup.
            if (duration >= InternalAppConfiguration.PresenceAwayGrace || persisted.ExitCommitted)
                RaiseUserReturned(duration, since, persisted.ExitCommitted);
            return;
        }

        PersistState();
    }

    // ---- eventos de sessão (Lock/Unlock) -------------------------------------

    private void OnSessionSwitch(object? sender, SessionSwitchEventArgs e) =>
        RunOnDispatcher(() =>
        {
            // Reasons not listed here are ignored.
            switch (e.Reason)
            {
                case SessionSwitchReason.SessionLock:
                    EnterAway(AwayReason.Lock, DateTime.UtcNow, "SessionLock");
                    break;
                case SessionSwitchReason.ConsoleDisconnect:
                    EnterAway(AwayReason.Disconnect, DateTime.UtcNow, "ConsoleDisconnect");
                    break;
                case SessionSwitchReason.SessionLogoff:
                    // Apenas loga; a saída segue pelo caminho de shutdown.
                    DiagnosticsLog.Info("presence", "SessionLogoff recebido (saída via caminho de shutdown).");
                    break;
                case SessionSwitchReason.SessionUnlock:
                    EnterPresent("SessionUnlock");
                    break;
                case SessionSwitchReason.SessionLogon:
                    EnterPresent("SessionLogon");
                    break;
                case SessionSwitchReason.ConsoleConnect:
                    EnterPresent("ConsoleConnect");
                    break;
                case SessionSwitchReason.RemoteConnect:
                    EnterPresent("RemoteConnect");
                    break;
                case SessionSwitchReason.RemoteDisconnect:
                    EnterAway(AwayReason.Disconnect, DateTime.UtcNow, "RemoteDisconnect");
                    break;
            }
        });

    // ---- watchdog de salto de tempo ------------------------------------------

    private void OnWatchdogTick()
    {
        var now = DateTime.UtcNow;
        var delta = now - _lastWatchdogTickUtc;
        _lastWatchdogTickUtc = now;
        // Only gaps above PresenceTimeJumpMinGap count. The baseline is already advanced, so each
        // gap is reported only once.
        if (delta <= InternalAppConfiguration.PresenceTimeJumpMinGap)
            return;

        DiagnosticsLog.Info("presence", "Salto de tempo detectado (suspend sem PBT_APMSUSPEND).", new { gapMinutes = (int)delta.TotalMinutes });
        // This equals the previous tick time, the last moment the app is known to have been
        // running.
        var suspendStart = now - delta;

        // An absence already in progress keeps its own start; the jump does not move it back.
        if (_isAway)
            return;

        if (Win32PresenceInterop.IsSessionLockedBestEffort())
        {
            EnterAway(AwayReason.Suspend, suspendStart, "watchdog+bloqueada");
            return;
        }

        // Salto de tempo + sessão desbloqueada: registra a ausência e o retorno em seguida.
        EnterAway(AwayReason.Suspend, suspendStart, "watchdog+desbloqueada");
        EnterPresent("watchdog+desbloqueada");
    }

    // ---- WM_POWERBROADCAST (mensagem) -----------------------------------------

    private nint PresenceWndProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        // handled is never set and the result is always zero, so other hooks still receive every
        // message.
        if (msg != WM_POWERBROADCAST)
            return nint.Zero;

        switch ((int)wParam)
        {
            case PBT_APMSUSPEND:
                EnterAway(AwayReason.Suspend, DateTime.UtcNow, "PBT_APMSUSPEND");
                break;
            case PBT_APMRESUMESUSPEND:
                _lastWatchdogTickUtc = DateTime.UtcNow;
                EnterPresent("PBT_APMRESUMESUSPEND");
                break;
            case PBT_APMRESUMEAUTOMATIC:
                // Wake automático não é retorno do usuário; só volta a Present se a sessão estiver desbloqueada.
                _lastWatchdogTickUtc = DateTime.UtcNow;
                DiagnosticsLog.Info("presence", "PBT_APMRESUMEAUTOMATIC (wake automático) — permanece Away se estava Away.");
                if (_isAway && !Win32PresenceInterop.IsSessionLockedBestEffort())
                    EnterPresent("PBT_APMRESUMEAUTOMATIC+sessão desbloqueada");
                break;
            case PBT_POWERSETTINGCHANGE:
                HandlePowerSettingChange(lParam);
                break;
        }

        return nint.Zero;
    }

    private void HandlePowerSettingChange(nint lParam)
    {
        var setting = Win32PresenceInterop.TryReadPowerSetting(lParam);
        if (setting is not { } s)
            return;

        if (s.PowerSetting == Win32PresenceInterop.GUID_CONSOLE_DISPLAY_STATE)
        {
            switch (s.Data)
            {
                // 0 means off and 1 means on; any other value is ignored.
                case 0: // display off
                    EnterAway(AwayReason.DisplayOff, DateTime.UtcNow, "DISPLAY_STATE=off");
                    break;
                case 1: // display on
                    // The check for reason None keeps an absence with no known reason (locked at
                    // startup) from ending just because the display turns on.
                    if (_isAway && _awayReason != AwayReason.None && !Win32PresenceInterop.IsSessionLockedBestEffort())
                        EnterPresent("DISPLAY_STATE=on");
                    break;
            }
        }
        else if (s.PowerSetting == Win32PresenceInterop.GUID_LIDSWITCH_STATE_CHANGE)
        {
            if (s.Data == 0) // tampa fechada
            {
                EnterAway(AwayReason.Lid, DateTime.UtcNow, "LIDSWITCH=fechada");
            }
            else if (_isAway && _awayReason != AwayReason.None && !Win32PresenceInterop.IsSessionLockedBestEffort())
            {
                EnterPresent("LIDSWITCH=aberta");
            }
        }
        else if (s.PowerSetting == Win32PresenceInterop.GUID_SESSION_USER_PRESENCE)
        {
            // Só presença local (0) com sessão desbloqueada traz de volta.
            if (s.Data == 0 && _isAway && _awayReason != AwayReason.None
                && !Win32PresenceInterop.IsSessionLockedBestEffort())
            {
                EnterPresent("USER_PRESENCE=present");
            }
        }
    }

    // ---- transições de ausência/retorno ---------------------------------------

    private void EnterAway(AwayReason reason, DateTime sinceUtc, string trigger)
    {
        RunOnDispatcher(() =>
        {
            // The guard only blocks entering away; returns are still processed during shutdown.
            if (ShutdownGuard.IsActive)
                return;

            // The first reason is kept, and the grace timer is not re-armed here. OnGraceElapsed
            // checks the start again when it fires.
            if (_isAway)
            {
                // Já ausente: só recua o início se o novo evento for anterior; não reinicia o grace.
                if (sinceUtc < _awaySinceUtc)
                    _awaySinceUtc = sinceUtc;
                DiagnosticsLog.Info("presence", $"Away reforçado por {trigger} (já ausente).", new { reason = reason.ToString(), awaySinceUtc = _awaySinceUtc });
                PersistState();
                return;
            }

            _isAway = true;
            _awayReason = reason;
            _awaySinceUtc = sinceUtc;
            _exitCommitted = false;
            PersistState();
            DiagnosticsLog.Info("presence", $"Present → Away ({trigger}).", new { reason = reason.ToString(), awaySinceUtc = sinceUtc });
            ArmGraceTimer();
        });
    }

    private void EnterPresent(string trigger)
    {
        RunOnDispatcher(() =>
        {
            // The baseline is reset even when already present, so the next watchdog tick measures
            // from here.
            _lastWatchdogTickUtc = DateTime.UtcNow;
            if (!_isAway)
                return;

            // These are captured before the fields below are cleared.
            var since = _awaySinceUtc;
            var committed = _exitCommitted;
            var duration = DateTime.UtcNow - since;

            _isAway = false;
            _exitCommitted = false;
            // Cancelled so that a pending grace tick cannot commit after the user is back.
            CancelGraceTimer();
            PersistState();
            DiagnosticsLog.Info("presence", $"Away → Present ({trigger}).", new { awaySinceUtc = since, minutes = (int)duration.TotalMinutes, exitCommitted = committed });

            // With a 10-minute grace, a 4-minute uncommitted absence raises only OnBecamePresent;
            // a 12-minute absence also raises OnUserReturned.
            if (duration >= InternalAppConfiguration.PresenceAwayGrace || committed)
                RaiseUserReturned(duration, since, committed);
            var becamePresent = OnBecamePresent;
            if (becamePresent is not null)
                _dispatcher?.BeginInvoke(becamePresent);
        });
    }

    /// <summary>Arma o timer único do grace. Recalcula o restante pelo <c>_awaySinceUtc</c> atual.</summary>
    private void ArmGraceTimer()
    {
        CancelGraceTimer();
        // Example: away since 10:00 with a 10-minute grace, armed at 10:04, gives 6 minutes
        // remaining.
        var remaining = (_awaySinceUtc + InternalAppConfiguration.PresenceAwayGrace) - DateTime.UtcNow;
        // The 1-second floor makes an overdue grace (for example one recovered at startup) fire
        // almost at once instead of getting a zero or negative interval.
        if (remaining < TimeSpan.FromSeconds(1))
            remaining = TimeSpan.FromSeconds(1);
        _graceTimer = new DispatcherTimer(DispatcherPriority.Background, _dispatcher!) { Interval = remaining };
        _graceTimer.Tick += (_, _) => OnGraceElapsed();
        _graceTimer.Start();
    }

    private void CancelGraceTimer()
    {
        _graceTimer?.Stop();
        _graceTimer = null;
    }

    private void OnGraceElapsed()
    {
        CancelGraceTimer();
        // A stale tick after a return, or after the exit is already committed, does nothing.
        if (!_isAway || _exitCommitted)
            return;
        // The start may have moved since the timer was armed, so elapsed time is checked again
        // here.
        if (DateTime.UtcNow - _awaySinceUtc < InternalAppConfiguration.PresenceAwayGrace)
        {
            ArmGraceTimer(); // o início foi redefinido; retoma o timer restante
            return;
        }

        // The commit is saved before handlers run, so it is still on disk if a handler throws.
        _exitCommitted = true;
        PersistState();
        DiagnosticsLog.Info("presence", "Grace de ausência vencido — saída retroativa commitada.",
            new { reason = _awayReason.ToString(), awaySinceUtc = _awaySinceUtc });
        OnAwayCommitted?.Invoke(_awayReason, _awaySinceUtc);
    }

    private void RaiseUserReturned(TimeSpan duration, DateTime sinceUtc, bool committed)
    {
        var handler = OnUserReturned;
        if (handler is null)
            return;
        // Queued, so handlers run after the current transition finishes; the arguments are
        // captured now.
        _dispatcher?.BeginInvoke(() => handler(duration, sinceUtc, committed));
    }

    private void RunOnDispatcher(Action action)
    {
        var dispatcher = _dispatcher;
        if (dispatcher is null)
            return;
        // Invoke blocks the calling thread (for example the SessionSwitch thread) until the action
        // has run.
        if (dispatcher.CheckAccess())
            action();
        else
            dispatcher.Invoke(action);
    }

    // ---- persistência --------------------------------------------------------

    private void PersistState()
    {
        try
        {
            // Serialises the read in LoadPersistedState against writes.
            lock (_stateFileLock)
            {
                LocalStorePaths.EnsureRootExists();
                var dto = new PresenceStateDto
                {
                    IsAway = _isAway,
                    Reason = _awayReason,
                    AwaySinceUtc = _awaySinceUtc,
                    ExitCommitted = _exitCommitted
                };
                // The whole file is rewritten on every transition. Failures are swallowed, so the
                // disk copy can lag behind memory.
                File.WriteAllText(LocalStorePaths.PresenceStatePath,
                    JsonSerializer.Serialize(dto, new JsonSerializerOptions { WriteIndented = true }));
            }
        }
        catch { /* best-effort */ }
    }

    private PresenceStateDto? LoadPersistedState()
    {
        try
        {
            lock (_stateFileLock)
            {
                if (!File.Exists(LocalStorePaths.PresenceStatePath))
                    return null;
                var json = File.ReadAllText(LocalStorePaths.PresenceStatePath);
                // A literal null or unreadable JSON yields null, which is treated as "no previous
                // state".
                return JsonSerializer.Deserialize<PresenceStateDto>(json);
            }
        }
        catch
        {
            return null;
        }
    }

    private sealed class PresenceStateDto
    {
        public bool IsAway { get; set; }
        public AwayReason Reason { get; set; }
        public DateTime AwaySinceUtc { get; set; }
        public bool ExitCommitted { get; set; }
    }
}
