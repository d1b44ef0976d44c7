/*
 * Result of registering a time entry: a success flag plus an optional error message.
 */
namespace FlowIn.Models;

public readonly record struct RegisterTimeEntryResult(bool Success, string? ErrorMessage);
