/*
 * Desktop preferences: run-at-startup and GPS for marking default on, and tray start defaults off.
 */
namespace FlowIn.Models;

public sealed class DesktopSettings
{
    public bool StartMinimizedToTray { get; set; }
    public bool RunAtStartup { get; set; } = true;
    public bool GpsEnabledForMarking { get; set; } = true;
}
