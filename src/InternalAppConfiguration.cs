namespace FlowIn
{
    /// <summary>Fixed timings of the background services.</summary>
    internal static class InternalAppConfiguration
    {
        /// <summary>Between two heartbeat cycles (session probe, queue drain, live ping, log flush).</summary>
        internal static readonly TimeSpan DesktopHeartbeatInterval = TimeSpan.FromMinutes(5);

        /// <summary>Between two update checks after the one at boot.</summary>
        internal static readonly TimeSpan UpdateCheckInterval = TimeSpan.FromHours(4);

        /// <summary>Tick of the presence watchdog that looks for clock jumps.</summary>
        internal static readonly TimeSpan PresenceWatchdogInterval = TimeSpan.FromSeconds(30);

        /// <summary>
        /// A gap between two watchdog ticks longer than this counts as a suspend. Well above the
        /// watchdog interval, so a busy dispatcher does not look like a sleep.
        /// </summary>
        internal static readonly TimeSpan PresenceTimeJumpMinGap = TimeSpan.FromMinutes(3);

        /// <summary>An absence longer than this commits the backdated exit.</summary>
        internal static readonly TimeSpan PresenceAwayGrace = TimeSpan.FromMinutes(10);
    }
}
