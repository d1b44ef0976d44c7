namespace FlowIn.Helpers;

/// <summary>
/// Process-wide flag raised once the machine or the app starts shutting down. Once active it stays
/// active: heartbeats, update checks, new absences and location reads stop.
/// </summary>
public static class ShutdownGuard
{
    private static int _active;

    public static bool IsActive => Volatile.Read(ref _active) != 0;

    public static void Activate() => Interlocked.Exchange(ref _active, 1);
}
