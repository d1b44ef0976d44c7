/*
 * One time-entry interval in UTC with an optional end time, a home-office flag and a source label.
 */
namespace FlowIn.Models;

public sealed class TimeEntryIntervalDto
{
    public DateTime StartedAtUtc { get; init; }
    public DateTime? EndedAtUtc { get; init; }
    public bool IsHomeOffice { get; init; }
    public string Source { get; init; } = "";
}
