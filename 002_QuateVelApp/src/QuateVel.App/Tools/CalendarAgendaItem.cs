/*
 * Calendar agenda entries with an optional badge, plus a timed variant that pairs an entry with
 * its date.
 */
using System;

namespace QuateVel.App.Tools;

public sealed record CalendarAgendaItem(string Title, string Subtitle, string? Badge = null)
{
    public bool HasBadge => !string.IsNullOrWhiteSpace(Badge);
}

internal sealed record CalendarTimedAgendaItem(DateTime Date, CalendarAgendaItem Item);
