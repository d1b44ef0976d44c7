namespace FlowIn.Helpers;

/// <summary>Representação de duração na UI: arredondamento em minutos inteiros e formatação curta.</summary>
public static class DurationDisplay
{
    /// <summary>
    /// Segundos acumulados → minutos inteiros exibíveis (arredonda para cima).
    /// Garante que um intervalo nunca aparece como "0 min" sendo fechado mais de 0 s depois.
    /// </summary>
    public static int SecondsToDisplayMinutes(double totalSeconds)
    {
        if (totalSeconds <= 0)
        {
            return 0;
        }

        // Partial minutes round up: 61 s → 2, 0.5 s → 1, 120 s → 2.
        return (int)Math.Ceiling(totalSeconds / 60.0);
    }
}
