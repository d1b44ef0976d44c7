namespace FlowIn.Models;

/// <summary>
/// Exibição da última marcação além do rótulo de tipo.
/// </summary>
public sealed class MarkingDisplayInfo
{
    /// <summary>
    /// These required init members must be set when the object is created; only the home-office
    /// flag is optional.
    /// </summary>
    public required string Type { get; init; }
    public required DateTime TimestampUtc { get; init; }
    public required bool IsPendingSync { get; init; }

    /// <summary>Indica se o intervalo no servidor é home office; <c>null</c> quando desconhecido.</summary>
    public bool? ServerIntervalIsHomeOffice { get; init; }
}
