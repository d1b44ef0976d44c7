using FlowIn.Models;

namespace FlowIn.Services;

/// <summary>O que as janelas leem da fila de marcações através de <c>App.Sync</c>.</summary>
public interface ISyncService
{
    string? LastSyncFailureMessage { get; }

    int PendingCount();

    MarkingDisplayInfo? GetLatestMarkingForDisplay();
}
