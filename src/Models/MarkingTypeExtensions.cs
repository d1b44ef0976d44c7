namespace FlowIn.Models;

/// <summary>
/// Conversões dos tipos de marcação para o valor da API e para rótulos de tela.
/// </summary>
public static class MarkingTypeExtensions
{
    /// <summary>Valor enviado na API: <c>"entrada"</c> ou <c>"saida"</c>.</summary>
    public static string ToWireString(this MarkingType type) => type switch
    {
        MarkingType.Entrada => "entrada",
        MarkingType.Saida => "saida",
        _ => throw new ArgumentOutOfRangeException(nameof(type))
    };

    /// <summary>Rótulo em pt-BR para a tela.</summary>
    public static string ToDisplayLabel(this MarkingType type) => type switch
    {
        MarkingType.Entrada => "Entrada",
        MarkingType.Saida => "Saída",
        _ => "—"
    };

    /// <summary>
    /// Converte o valor de <c>type</c> recebido em consultas (entrada / saida / saída). Demais valores → <c>null</c>.
    /// </summary>
    public static MarkingType? TryParseWire(string? wire)
    {
        // Null, empty or whitespace input gives null.
        if (string.IsNullOrWhiteSpace(wire))
            return null;
        // Input is trimmed and lowercased, so " Saída " parses. Both spellings give Saida, and
        // ToWireString always writes "saida", without the accent.
        return wire.Trim().ToLowerInvariant() switch
        {
            "entrada" => MarkingType.Entrada,
            "saida" or "saída" => MarkingType.Saida,
            _ => null
        };
    }

    /// <summary>Rótulo pt-BR para um tipo textual do servidor ou fallback local.</summary>
    public static string WireToDisplayLabel(string? wire) =>
        TryParseWire(wire)?.ToDisplayLabel() ?? "—";
}
