/*
 * Obtains the device position through the Windows Geolocator for two uses: marking, which demands
 * a fresh reading and may take a second one when the first looks imprecise, and heartbeat, which
 * accepts a position up to five minutes old. Both entry points return nulls at once when
 * ShutdownGuard.IsActive is true; otherwise they run the acquisition on the application dispatcher
 * through RunOnDispatcherAsync. Cancellation tokens bound every stage. Denied access, timeouts,
 * errors and non-finite coordinates all come back as a pair of nulls instead of exceptions, and a
 * blocking wrapper serves callers that cannot await.
 */
using System;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using Windows.Devices.Geolocation;
using System.Windows;
using System.Windows.Threading;

namespace FlowIn.Helpers;

public static class LocationHelper
{
    /// <summary>
    /// Reported accuracy above this many meters counts as coarse and triggers a second marking
    /// reading: 500 m retries, 50 m does not.
    /// </summary>
    private const double CoarseUncertaintyRetryThresholdMeters = 330.0;

    /// <summary>
    /// Idade máxima de posição em cache aceita na marcação. Zero = exige uma leitura fresca.
    /// </summary>
    internal static readonly TimeSpan MarkingMaximumPositionAge = TimeSpan.Zero;

    /// <summary>Timeout de aquisição usado na inicialização.</summary>
    public static readonly TimeSpan StartupAcquisitionTimeout = TimeSpan.FromSeconds(20);
    /// <summary>Timeout curto de aquisição no encerramento.</summary>
    public static readonly TimeSpan ShutdownAcquisitionTimeout = TimeSpan.FromSeconds(2);
    /// <summary>Eventos de energia/sessão não aguardam localização.</summary>
    public static readonly TimeSpan PowerEventLocationTimeout = TimeSpan.Zero;
    /// <summary>
    /// The heartbeat accepts a cached position up to five minutes old, so it can often return
    /// without a new fix.
    /// </summary>
    private static readonly TimeSpan HeartbeatMaximumPositionAge = TimeSpan.FromMinutes(5);
    /// <summary>
    /// Time given to the Geolocator itself. The heartbeat token allows 4 s more to cover the access
    /// request, and the read's own token allows 3 s more.
    /// </summary>
    private static readonly TimeSpan HeartbeatAcquisitionTimeout = TimeSpan.FromSeconds(8);

    /// <summary>
    /// Síncrono — bloqueia até a aquisição terminar. Usar só quando não há escolha
    /// (encerramento/pausa/retorno de energia).
    ///
    /// Com ShutdownGuard.IsActive, esta helper retorna null sem tocar no Geolocator.
    /// </summary>
    [SupportedOSPlatform("windows10.0.17763.0")]
    public static (double? Lat, double? Lng) TryGetCoordinatesBlocking(TimeSpan acquisitionTimeout)
    {
        try
        {
            // Blocks the calling thread on the async path; any exception raised through the wait
            // becomes a pair of nulls.
            return TryGetCoordinatesAsync(acquisitionTimeout).GetAwaiter().GetResult();
        }
        catch
        {
            return (null, null);
        }
    }

    [SupportedOSPlatform("windows10.0.17763.0")]
    public static Task<(double? Lat, double? Lng)> TryGetHeartbeatCoordinatesAsync()
    {
        if (ShutdownGuard.IsActive)
        {
            return Task.FromResult<(double?, double?)>((null, null));
        }

        return RunOnDispatcherAsync(AcquireHeartbeatCoordinatesCoreAsync);
    }

    private static async Task<(double? Lat, double? Lng)> AcquireHeartbeatCoordinatesCoreAsync()
    {
        try
        {
            // One token bounds both the access request and the read: 8 + 4 = 12 s.
            using var cts = new CancellationTokenSource(HeartbeatAcquisitionTimeout + TimeSpan.FromSeconds(4));
            var access = await Geolocator.RequestAccessAsync().AsTask(cts.Token);
            if (access != GeolocationAccessStatus.Allowed)
            {
                return (null, null);
            }

            var pos = await ReadGeopositionOrNullAsync(
                BuildMarkingLocator(),
                HeartbeatMaximumPositionAge,
                HeartbeatAcquisitionTimeout,
                cts.Token);
            if (pos is null)
            {
                return (null, null);
            }

            var (lat, lng, _) = pos.Value;
            return (lat, lng);
        }
        catch
        {
            return (null, null);
        }
    }

    /// <summary>
    /// Marcação: obtém lat/lon pelo Geolocator, com uma segunda leitura quando a primeira é imprecisa.
    /// </summary>
    /// <param name="acquisitionTimeout">Tempo máximo para obter a posição.</param>
    [SupportedOSPlatform("windows10.0.17763.0")]
    public static Task<(double? Lat, double? Lng)> TryGetCoordinatesAsync(TimeSpan acquisitionTimeout)
    {
        // A zero or negative timeout skips acquisition entirely, which is how
        // PowerEventLocationTimeout yields no location.
        if (ShutdownGuard.IsActive || acquisitionTimeout <= TimeSpan.Zero)
        {
            return Task.FromResult<(double?, double?)>((null, null));
        }

        return RunOnDispatcherAsync(() => AcquireCoordinatesCoreAsync(acquisitionTimeout));
    }

    // Executa a aquisição no dispatcher da aplicação quando chamado fora dele.
    private static Task<T> RunOnDispatcherAsync<T>(Func<Task<T>> worker)
    {
        try
        {
            // Off the dispatcher thread, the worker is posted to the dispatcher and a
            // TaskCompletionSource carries the outcome back. Asynchronous continuations keep
            // awaiting code from resuming inline on the thread that completes it.
            if (Application.Current?.Dispatcher is { } dispatcher && !dispatcher.CheckAccess())
            {
                var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
                dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                {
                    worker().ContinueWith(
                        t =>
                        {
                            // Faults are unwrapped to the first inner exception, so awaiting
                            // callers see that error and not the AggregateException.
                            if (t.IsFaulted && (t.Exception?.InnerException ?? t.Exception) is { } ex)
                                tcs.TrySetException(ex);
                            else if (t.IsCanceled)
                                tcs.TrySetCanceled();
                            else
                                tcs.TrySetResult(t.Result);
                        },
                        CancellationToken.None,
                        TaskContinuationOptions.None,
                        TaskScheduler.Default);
                }));
                return tcs.Task;
            }
        }
        catch
        {
        }

        // The worker runs on the current thread when that thread is already the dispatcher, when
        // there is no application, or when posting failed.
        return worker();
    }

    private static async Task<(double? Lat, double? Lng)> AcquireCoordinatesCoreAsync(TimeSpan acquisitionTimeout)
    {
        try
        {
            // The outer deadline covers the access request and both readings: timeout +
            // clamp(0.6·timeout + 12, 14, 32) + 6 s. With the 20 s startup timeout that is 20 + 24
            // + 6 = 50 s; with the 2 s shutdown timeout the middle term clamps to 14, giving 22 s.
            var outerDeadline = acquisitionTimeout
                                + TimeSpan.FromSeconds(Math.Clamp(acquisitionTimeout.TotalSeconds * 0.6 + 12, 14, 32))
                                + TimeSpan.FromSeconds(6);
            using var outerCts = new CancellationTokenSource(outerDeadline);

            var access = await Geolocator.RequestAccessAsync().AsTask(outerCts.Token);
            if (access != GeolocationAccessStatus.Allowed)
            {
                return (null, null);
            }

            var locator = BuildMarkingLocator();

            var firstPos = await ReadGeopositionOrNullAsync(locator, MarkingMaximumPositionAge, acquisitionTimeout, outerCts.Token);
            if (firstPos is null)
            {
                return (null, null);
            }

            var (lat1, lng1, unc1) = firstPos.Value;
            // A reading whose accuracy is above 1 m and at most 330 m is used as is.
            if (!SeemsUncertainEnoughToRetry(unc1))
            {
                return (lat1, lng1);
            }

            // The retry gets a longer limit, clamp(timeout + 12, 18, 45): 32 s for a 20 s timeout
            // and 18 s for 2 s. The outer token can still cut it short.
            var retryLimit = TimeSpan.FromSeconds(Math.Clamp(acquisitionTimeout.TotalSeconds + 12, 18, 45));
            var secondPos = await ReadGeopositionOrNullAsync(
                locator,
                MarkingMaximumPositionAge,
                retryLimit,
                outerCts.Token);

            if (secondPos is null)
            {
                // A failed retry keeps the first reading.
                return (lat1, lng1);
            }

            var (lat2, lng2, unc2) = secondPos.Value;
            // Unknown or non-positive accuracy normalizes to infinity, so such a reading loses to
            // any known one, and ties go to the second, newer reading.
            return NormalizeUncertainty(unc2) <= NormalizeUncertainty(unc1)
                ? (lat2, lng2)
                : (lat1, lng1);
        }
        catch (OperationCanceledException)
        {
            return (null, null);
        }
        catch
        {
            return (null, null);
        }
    }

    // Precisão deliberadamente reduzida: `PositionAccuracy.Default` com meta de 35 m evita acionar o
    // chip GPS sem necessidade; uma posição aproximada basta para a marcação.
    private static Geolocator BuildMarkingLocator() => new()
    {
        DesiredAccuracy = PositionAccuracy.Default,
        DesiredAccuracyInMeters = 35,
    };

    /// <summary>
    /// Vale uma segunda leitura quando a precisão é desconhecida, implausível (≤ 1 m)
    /// ou acima do limite de leitura grosseira.
    /// </summary>
    private static bool SeemsUncertainEnoughToRetry(double accuracyMeters)
    {
        // NaN means the accuracy is unknown, and values at or below 1 m are treated as
        // implausible.
        return double.IsNaN(accuracyMeters)
               || accuracyMeters <= 1.0
               || accuracyMeters > CoarseUncertaintyRetryThresholdMeters;
    }

    private static double NormalizeUncertainty(double uncertaintyMeters) =>
        double.IsNaN(uncertaintyMeters) || uncertaintyMeters <= 0 ? double.PositiveInfinity : uncertaintyMeters;

    /// <summary>
    /// Timeout/cancelamento e erros do Geolocator viram null,
    /// mantendo one-shot best-effort sem popup de erro em loop.
    /// </summary>
    private static async Task<(double, double, double)?> ReadGeopositionOrNullAsync(
        Geolocator locator,
        TimeSpan maximumAge,
        TimeSpan timeout,
        CancellationToken outerToken)
    {
        // The linked token ends the await at the outer deadline or 3 s after the Geolocator's own
        // timeout, whichever comes first, even if the read has not returned by then.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(outerToken);
        linked.CancelAfter(timeout + TimeSpan.FromSeconds(3));

        Geoposition pos;
        try
        {
            pos = await locator.GetGeopositionAsync(maximumAge, timeout).AsTask(linked.Token);
        }
        catch (OperationCanceledException)
        {
            return null;
        }
        catch
        {
            return null;
        }

        var lat = pos.Coordinate.Latitude;
        var lng = pos.Coordinate.Longitude;
        // Non-finite coordinates are reported as no position.
        if (double.IsNaN(lat) || double.IsNaN(lng) || double.IsInfinity(lat) || double.IsInfinity(lng))
        {
            return null;
        }

        // Accuracy is returned with the coordinates so the marking path can decide on a retry and
        // compare two readings.
        return (lat, lng, pos.Coordinate.Accuracy);
    }
}
