using System;
using System.Collections.Generic;
using FlowIn.Models;

namespace FlowIn.Helpers;

/// <summary>Limite entre fechar jornada de ontem e aceitar trabalho para hoje (Brasil).</summary>
public static class IntervalDayBoundary
{
    /// <summary>Instante de início de trabalho conta como «hoje» civil no Brasil?</summary>
    public static bool IntervalStartedOnBrazilDay(DateTime startedUtc, DateTime brazilTodayDateOnly) =>
        BrazilTime.UtcToBrazilWall(startedUtc).Date == brazilTodayDateOnly.Date;

    /// <summary>Legenda do total de horas do dia, calculada a partir dos totais por modalidade.</summary>
    public static string ComputeTotalHoursOfDayCaption(
        IReadOnlyList<TimeEntryIntervalDto> intervals,
        DateTime brazilTodayDateOnly,
        DateTime? nowUtc = null)
    {
        var totals = ModalityDayTotals.ComputeDayTotals(intervals, brazilTodayDateOnly, nowUtc);
        return ModalityDayTotals.FormatTotalCaption(totals.HybridSeconds, totals.HasOpenInterval);
    }

    /// <summary>Duração do intervalo visível no histórico.</summary>
    public static string FormatIntervalWorkedCaption(TimeEntryIntervalDto iv, DateTime? nowUtc = null)
    {
        // An open interval runs to nowUtc when one is given, otherwise to the current clock.
        // Passing the same nowUtc keeps several captions in step.
        var end = iv.EndedAtUtc ?? nowUtc ?? DateTime.UtcNow;
        var difference = end - iv.StartedAtUtc;
        // An end before the start is shown as zero rather than as a negative span.
        if (difference < TimeSpan.Zero)
        {
            difference = TimeSpan.Zero;
        }

        var elapsed = "Duração: " + BrazilTime.FormatDuration(difference);
        // The interval is marked as ongoing whenever EndedAtUtc is null, even if nowUtc was
        // supplied.
        return iv.EndedAtUtc is null ? elapsed + " (em curso)" : elapsed;
    }
}
