/*
 * Turns power and presence transitions into queued "saida" and delayed presence events through
 * SyncService. Start hooks SystemEvents.SessionEnding, and a shutdown request activates
 * ShutdownGuard, is deduplicated within 2 seconds, cancels any pending delayed flow, and queues a
 * saida without location. After an absence, CommitAwayExit queues a backdated saida with SSID and
 * optional GPS and syncs in the background; EnsureExitAndScheduleReturnEntrada queues one only
 * when not already committed, then starts the delayed flow. Only the newest delayed flow proceeds,
 * enforced by a replaceable CancellationTokenSource and a generation counter. The flow reports
 * "aguardando", "registrando", and then "ok" or "erro" through OnStatusChanged.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using FlowIn.Helpers;
using FlowIn.Models;
using Microsoft.Win32;

namespace FlowIn.Services
{
    public class PowerEventService : IDisposable
    {
        private readonly SyncService _sync;
        private readonly CredentialService _credentials;

        /// <summary>
        /// Read when a delayed flow starts its wait, so a change affects only flows that start
        /// their wait afterwards.
        /// </summary>
        public int StartupDelaySeconds { get; set; } = 30;
        public event Action<string>? OnStatusChanged;

        /// <summary>
        /// Replaced, cancelled and disposed only under _disposeLock.
        /// </summary>
        private CancellationTokenSource? _resumeCts;
        private readonly object _disposeLock = new object();

        /// <summary>
        /// Incremented by each new schedule and by Dispose; a flow whose captured value no longer
        /// matches stops after its delay.
        /// </summary>
        private int _delayedEntradaGeneration;
        /// <summary>
        /// Null until the first schedule, in which case WaitForScheduledPresenceFlowAsync returns
        /// an already completed task.
        /// </summary>
        private TaskCompletionSource<bool>? _scheduledPresenceFlowTcs;

        public PowerEventService(SyncService sync, CredentialService credentials)
        {
            _sync = sync;
            _credentials = credentials;
        }

        public void Start()
        {
            SystemEvents.SessionEnding += OnSessionEnding;
        }

        public void Stop()
        {
            SystemEvents.SessionEnding -= OnSessionEnding;
        }

        private void OnSessionEnding(object sender, SessionEndingEventArgs e)
        {
            RequestShutdownSaidaDeduped();
        }

        private readonly object _saidaDedupeLock = new object();
        private DateTime _lastQueueSaidaUtc = DateTime.MinValue;

        public void RequestShutdownSaidaDeduped()
        {
            // Activated before the dedupe check, so even a request that is dropped as a duplicate
            // still marks shutdown.
            ShutdownGuard.Activate();
            lock (_saidaDedupeLock)
            {
                var now = DateTime.UtcNow;
                // The first request compares against DateTime.MinValue and always passes; a second
                // request 1.5 s later returns here without queuing.
                if ((now - _lastQueueSaidaUtc).TotalSeconds < 2)
                    return;
                _lastQueueSaidaUtc = now;
            }

            lock (_disposeLock)
            {
                // Cancelling stops a pending delayed flow so that it cannot register presence
                // after this saida; the source is disposed later by KickOffDelayedEntrada or
                // Dispose.
                _resumeCts?.Cancel();
            }

            QueueSaidaForSystemShutdown();
        }

        private void QueueSaidaForSystemShutdown()
        {
            var session = _credentials.LoadSession();
            if (session == null)
                return;

            // Queued with no SSID, no location and no timestamp argument, unlike the backdated
            // saidas below.
            _sync.QueueEventSync("saida", null, null, null,
                session.EmployeeId, session.CompanyId);
            OnStatusChanged?.Invoke("saida_queued");
        }

        public void CommitAwayExit(DateTime awaySinceUtc, AwayReason reason)
        {
            var session = _credentials.LoadSession();
            if (session == null)
                return;

            var ssid = WifiHelper.GetCurrentSsid();
            double? lat = null, lng = null;
            var desk = DesktopSettingsStore.Load();
            if (desk.GpsEnabledForMarking)
            {
                // Blocks the calling thread until coordinates arrive or the timeout expires.
                var coords = LocationHelper.TryGetCoordinatesBlocking(LocationHelper.PowerEventLocationTimeout);
                lat = coords.Lat;
                lng = coords.Lng;
            }

            // awaySinceUtc is passed as the event time, which backdates the saida to the start of
            // the absence.
            _sync.QueueEventSync("saida", ssid, lat, lng, session.EmployeeId, session.CompanyId, awaySinceUtc);
            DiagnosticsLog.Info("power", "Saída retroativa enfileirada (ausência ≥ grace, máquina acordada).", new
            {
                reason = reason.ToString(),
                awaySinceUtc
            });
            OnStatusChanged?.Invoke("saida_queued");
            // Sync is fire-and-forget and its errors are swallowed; the status "saida_queued" has
            // already been reported.
            _ = Task.Run(async () =>
            {
                try { await _sync.TrySyncPendingAsync(); }
                catch { }
            });
        }

        public void EnsureExitAndScheduleReturnEntrada(DateTime awaySinceUtc, bool exitAlreadyCommitted)
        {
            // While shutdown is active, nothing is queued and no presence flow is scheduled.
            if (ShutdownGuard.IsActive)
                return;
            // When true, CommitAwayExit already queued the saida, and this call only schedules the
            // delayed flow.
            if (!exitAlreadyCommitted)
            {
                var session = _credentials.LoadSession();
                if (session == null)
                    return;
                _sync.QueueEventSync("saida", null, null, null,
                    session.EmployeeId, session.CompanyId, awaySinceUtc);
                DiagnosticsLog.Info("power", "Saída retroativa enfileirada no retorno (ausência por suspensão).", new
                {
                    awaySinceUtc
                });
            }

            KickOffDelayedEntrada();
        }

        public Task WaitForScheduledPresenceFlowAsync()
            => Volatile.Read(ref _scheduledPresenceFlowTcs)?.Task ?? Task.CompletedTask;

        private void KickOffDelayedEntrada()
        {
            CancellationToken token;
            lock (_disposeLock)
            {
                // The previous source is cancelled before it is disposed, so the older flow's
                // delay ends with a cancellation.
                _resumeCts?.Cancel();
                _resumeCts?.Dispose();
                _resumeCts = new CancellationTokenSource();
                token = _resumeCts.Token;
            }

            // The generation check covers an older flow whose delay completes before its
            // cancellation is seen.
            var generation = Interlocked.Increment(ref _delayedEntradaGeneration);
            // Asynchronous continuations keep awaiters of this task from running inline on the
            // worker thread that completes it.
            var flowTcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            Volatile.Write(ref _scheduledPresenceFlowTcs, flowTcs);

            OnStatusChanged?.Invoke("aguardando");

            _ = Task.Run(async () =>
            {
                try
                {
                    // With the default of 30, the flow waits 30 seconds unless a newer schedule, a
                    // shutdown request or Dispose cancels the token.
                    await Task.Delay(TimeSpan.FromSeconds(StartupDelaySeconds), token);
                    if (token.IsCancellationRequested)
                        return;
                    if (Volatile.Read(ref _delayedEntradaGeneration) != generation)
                        return;

                    var session = _credentials.LoadSession();
                    if (session == null)
                        return;

                    var presenceStatus = await _sync.SyncPendingAndMaybeRegisterPresenceAsync(session, () =>
                        OnStatusChanged?.Invoke("registrando"));

                    // A presence toggle that could only be queued offline is reported as "erro";
                    // every other outcome is reported as "ok".
                    if (presenceStatus == StartupPresenceStatus.PresenceToggleQueuedOffline)
                        OnStatusChanged?.Invoke("erro");
                    else
                        OnStatusChanged?.Invoke("ok");
                }
                catch (OperationCanceledException)
                {
                }
                catch
                {
                    // Any failure other than a cancellation, including one from
                    // SyncPendingAndMaybeRegisterPresenceAsync, is reported as "erro".
                    OnStatusChanged?.Invoke("erro");
                }
                finally
                {
                    // Sempre completar, mesmo em OperationCanceledException.
                    flowTcs.TrySetResult(true);
                }
            });
        }

        /// <summary>
        /// Startup uses the same delayed path as a return from suspension, without queuing any
        /// saida first.
        /// </summary>
        public void ScheduleStartupEntrada() => KickOffDelayedEntrada();

        /// <summary>
        /// Unsubscribes from SessionEnding, cancels the pending wait, and bumps the generation so
        /// that a flow still in its delay stops without registering presence.
        /// </summary>
        public void Dispose()
        {
            Stop();

            lock (_disposeLock)
            {
                _resumeCts?.Cancel();
                _resumeCts?.Dispose();
                _resumeCts = null;
            }

            Interlocked.Increment(ref _delayedEntradaGeneration);
        }
    }
}
