using System;
using System.Collections.Generic;
using FlowIn.Models;

namespace FlowIn.Helpers;

/// <summary>Totais de trabalho do dia (Brasil) por modalidade: presencial, home office e ambos.</summary>
public static class ModalityDayTotals
{
    public readonly record struct DayTotals(double PresencialSeconds, double HomeOfficeSeconds, bool HasOpenInterval)
    {
        /// <summary>Presencial e home office somados.</summary>
        public double HybridSeconds => PresencialSeconds + HomeOfficeSeconds;
    }

    /// <summary>
    /// Soma os intervalos iniciados no dia civil do Brasil. Um intervalo aberto corre até
    /// <paramref name="nowUtc"/> (ou agora); uma duração negativa conta como zero.
    /// </summary>
    public static DayTotals ComputeDayTotals(
        IReadOnlyList<TimeEntryIntervalDto> intervals,
        DateTime brazilTodayDateOnly,
        DateTime? nowUtc = null)
    {
        var now = nowUtc ?? DateTime.UtcNow;
        double presencial = 0, homeOffice = 0;
        var hasOpen = false;
        foreach (var iv in intervals)
        {
            if (!IntervalDayBoundary.IntervalStartedOnBrazilDay(iv.StartedAtUtc, brazilTodayDateOnly))
                continue;
            hasOpen |= iv.EndedAtUtc is null;
            var seconds = Math.Max(0, ((iv.EndedAtUtc ?? now) - iv.StartedAtUtc).TotalSeconds);
            if (iv.IsHomeOffice)
                homeOffice += seconds;
            else
                presencial += seconds;
        }

        return new DayTotals(presencial, homeOffice, hasOpen);
    }

    /// <summary>Ex.: 3 900 s com intervalo aberto → "Total do dia: 1h 5min (em curso)".</summary>
    public static string FormatTotalCaption(double seconds, bool hasOpenInterval)
    {
        var caption = "Total do dia: " + BrazilTime.FormatDuration(TimeSpan.FromSeconds(Math.Max(0, seconds)));
        return hasOpenInterval ? caption + " (em curso)" : caption;
    }
}
