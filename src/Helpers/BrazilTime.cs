using System;

namespace FlowIn.Helpers;

/// <summary>
/// Calendário do produto: dia civil e instantes exibidos na timezone do Brasil (grandes capitais).
/// Persistência continua UTC no backend; só exibição/"hoje" usam este fuso.
/// </summary>
public static class BrazilTime
{
    private static readonly Lazy<TimeZoneInfo> ZoneLazy = new(ResolveZone);

    /// <summary>Timezone de produto: America/Sao_Paulo; fallback para o ID do Windows e, por fim, o fuso local.</summary>
    public static TimeZoneInfo Zone => ZoneLazy.Value;

    /// <summary>Data única (sem componente de hora) de "hoje" no Brasil.</summary>
    public static DateTime TodayDateOnlyInBrazil
    {
        get
        {
            // Converted from UTC so "today" follows the Brazilian wall clock, not the machine's
            // local date.
            var wall = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, Zone);
            return wall.Date;
        }
    }

    private static TimeZoneInfo ResolveZone()
    {
        // The IANA ID is tried first, then the Windows ID, and whichever the OS time zone data
        // knows wins. If neither resolves, the machine's local zone is used.
        foreach (var id in new[] { "America/Sao_Paulo", "E. South America Standard Time" })
        {
            try
            {
                return TimeZoneInfo.FindSystemTimeZoneById(id);
            }
            catch (TimeZoneNotFoundException)
            {
            }
            catch (InvalidTimeZoneException)
            {
            }
        }

        return TimeZoneInfo.Local;
    }

    public static DateTime UtcToBrazilWall(DateTime utcInstant)
    {
        // Unspecified values are taken as already UTC, not local; only Local values are converted
        // first.
        var utc = utcInstant.Kind switch
        {
            DateTimeKind.Utc => utcInstant,
            DateTimeKind.Local => utcInstant.ToUniversalTime(),
            _ => DateTime.SpecifyKind(utcInstant, DateTimeKind.Utc),
        };
        return TimeZoneInfo.ConvertTimeFromUtc(utc, Zone);
    }

    public static string FormatTime(DateTime utcInstant) =>
        UtcToBrazilWall(utcInstant).ToString("HH:mm");

    /// <summary>Hora com segundos.</summary>
    public static string FormatTimeWithSeconds(DateTime utcInstant) =>
        UtcToBrazilWall(utcInstant).ToString("HH:mm:ss");

    public static string FormatDateTime(DateTime utcInstant) =>
        UtcToBrazilWall(utcInstant).ToString("dd/MM/yyyy HH:mm");

    /// <summary>Duração curta em horas e minutos.</summary>
    public static string FormatDuration(TimeSpan span)
    {
        // Minutes are rounded up before splitting: 3601 s → 61 → "1h 1min"; 59 s → "1min"; zero →
        // "0min".
        var totalMinutes = DurationDisplay.SecondsToDisplayMinutes(span.TotalSeconds);
        var h = totalMinutes / 60;
        var m = totalMinutes % 60;
        if (h == 0)
        {
            return $"{m}min";
        }

        return m == 0 ? $"{h}h" : $"{h}h {m}min";
    }
}
