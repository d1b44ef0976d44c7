/*
 * Wraps the outcome of fetching time-entry intervals. Instances come only from Success or Failure
 * because the setters are private init.
 */
namespace FlowIn.Models;

public sealed class TimeEntriesFetchResult
{
    public bool Succeeded { get; private init; }

    public IReadOnlyList<TimeEntryIntervalDto> Items { get; private init; } = Array.Empty<TimeEntryIntervalDto>();

    public static TimeEntriesFetchResult Success(IReadOnlyList<TimeEntryIntervalDto> items) => new()
    {
        Succeeded = true,
        Items = items
    };

    /// <summary>
    /// Failure carries an empty array, so callers can enumerate Items without a null check.
    /// </summary>
    public static TimeEntriesFetchResult Failure() => new()
    {
        Succeeded = false,
        Items = Array.Empty<TimeEntryIntervalDto>()
    };
}
