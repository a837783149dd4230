/*
 * Compares figures from a current date window with a matching earlier window, both worked out from
 * a reference date. Compare drops undated records and gets two inclusive windows from GetRanges.
 * It splits the records between the windows and builds the total, count and average metrics
 * through BuildMetric. The top group and the highest and lowest single values come from the
 * current window only. CreateRecords maps arbitrary items into PeriodicValueRecord through
 * selector delegates, so its output can feed Compare. The previous window covers the same elapsed
 * span of the earlier period, so partial periods are compared like for like.
 */
using System.Globalization;
using QuateVel.Core.Defaults;

namespace QuateVel.Core.Reporting;

public sealed class StatisticsComparisonService
{
    /// <summary>
    /// Only the day label and the fallback label in BuildRangeLabel format with this culture; the
    /// interpolated labels use the current culture.
    /// </summary>
    private static readonly CultureInfo TrCulture = CultureInfo.GetCultureInfo("tr-TR");

    public StatisticalComparisonResult Compare(
        IEnumerable<PeriodicValueRecord> records,
        ComparisonPeriodType periodType,
        DateTime? referenceDate = null,
        bool topGroupByValue = false)
    {
        // Dropping the time of day keeps window checks on whole dates; a null reference means
        // today.
        var baseDate = (referenceDate ?? DateTime.Today).Date;

        // A null sequence is treated as empty, and records whose Tarih is the default DateTime are
        // excluded from both windows.
        var items = (records ?? Array.Empty<PeriodicValueRecord>())
            .Where(x => x.Tarih != default)
            .ToList();

        // Both windows are inclusive at each end, and records are matched by their date only.
        var (currentStart, currentEnd, previousStart, previousEnd) = GetRanges(periodType, baseDate);

        var currentItems = items
            .Where(x => x.Tarih.Date >= currentStart && x.Tarih.Date <= currentEnd)
            .ToList();

        var previousItems = items
            .Where(x => x.Tarih.Date >= previousStart && x.Tarih.Date <= previousEnd)
            .ToList();

        // A null Deger adds zero to the total, but its record still counts toward the count and so
        // lowers the average.
        var currentValues = currentItems.Select(x => x.Deger ?? 0).ToList();
        var previousValues = previousItems.Select(x => x.Deger ?? 0).ToList();

        double totalCurrent = currentValues.Sum();
        double totalPrevious = previousValues.Sum();

        int currentCount = currentItems.Count;
        int previousCount = previousItems.Count;

        // An empty window gives an average of zero instead of dividing by zero.
        double avgCurrent = currentCount == 0 ? 0 : totalCurrent / currentCount;
        double avgPrevious = previousCount == 0 ? 0 : totalPrevious / previousCount;

        // topGroupByValue is passed through so the result shows which ranking chose the top group.
        return new StatisticalComparisonResult(
            BuildRangeLabel(periodType, currentStart, currentEnd),
            BuildRangeLabel(periodType, previousStart, previousEnd),
            BuildMetric(totalCurrent, totalPrevious),
            BuildMetric(currentCount, previousCount),
            BuildMetric(avgCurrent, avgPrevious),
            BuildTopGroup(currentItems, topGroupByValue),
            BuildExtremeValue(currentItems, true),
            BuildExtremeValue(currentItems, false),
            topGroupByValue);
    }

    /// <summary>
    /// Items whose date selector returns null are dropped. Value, group and label may be null, and
    /// an omitted group or label selector yields null.
    /// </summary>
    public IReadOnlyList<PeriodicValueRecord> CreateRecords<T>(
        IEnumerable<T> items,
        Func<T, DateTime?> dateSelector,
        Func<T, double?> valueSelector,
        Func<T, string?>? groupSelector = null,
        Func<T, string?>? itemLabelSelector = null)
    {
        if (items is null)
            return Array.Empty<PeriodicValueRecord>();

        return items
            .Select(item =>
            {
                var tarih = dateSelector(item);
                if (tarih is null)
                    return null;

                return new PeriodicValueRecord(
                    tarih.Value,
                    valueSelector(item),
                    groupSelector?.Invoke(item),
                    itemLabelSelector?.Invoke(item));
            })
            .Where(x => x is not null)
            .Cast<PeriodicValueRecord>()
            .ToList();
    }

    /// <summary>
    /// With a reference of 20 March 2026, the current window is 1–20 March with three records
    /// totalling 4400, and the previous window is 1–20 February with three records totalling 2500.
    /// The difference is 1900 and the change is 76 percent. By count the top group is Alfa Zirai
    /// with 2 records, the highest value is Alım #3 at 2400 and the lowest is Alım #2 at 800.
    /// </summary>
    public StatisticalComparisonResult BuildSampleMonthlyPurchaseComparison()
    {
        var records = new[]
        {
            new PeriodicValueRecord(new DateTime(2026, 3, 2), 1200, "Alfa Zirai", "Alım #1"),
            new PeriodicValueRecord(new DateTime(2026, 3, 8), 800, "Alfa Zirai", "Alım #2"),
            new PeriodicValueRecord(new DateTime(2026, 3, 12), 2400, "Beta Fide", "Alım #3"),
            new PeriodicValueRecord(new DateTime(2026, 2, 3), 1000, "Alfa Zirai", "Alım #4"),
            new PeriodicValueRecord(new DateTime(2026, 2, 9), 900, "Gamma Tarım", "Alım #5"),
            new PeriodicValueRecord(new DateTime(2026, 2, 17), 600, "Gamma Tarım", "Alım #6"),
        };

        return Compare(records, ComparisonPeriodType.ThisMonthVsPreviousMonth, new DateTime(2026, 3, 20));
    }

    private static ComparisonMetric BuildMetric(double current, double previous)
    {
        var difference = current - previous;

        // When previous is zero there is no base to divide by, so any nonzero current reports 100
        // and zero against zero reports 0. Otherwise 4400 against 2500 gives 1900 / 2500 * 100 =
        // 76.
        var changePercent = previous == 0
            ? (current == 0 ? 0 : 100)
            : (difference / previous) * 100;

        // Rounding happens only here, so the percentage is computed from unrounded values.
        return new ComparisonMetric(
            Math.Round(current, NumberPrecision.DecimalDigits),
            Math.Round(previous, NumberPrecision.DecimalDigits),
            Math.Round(difference, NumberPrecision.DecimalDigits),
            Math.Round(changePercent, NumberPrecision.DecimalDigits));
    }

    private static ComparisonGroupSummary? BuildTopGroup(IEnumerable<PeriodicValueRecord> items, bool orderByValue)
    {
        // Group names are trimmed before grouping, so names that differ only in outer spaces
        // merge, and blank names are excluded. Null values add zero to ToplamDeger but still count
        // in IslemSayisi.
        var groups = items
            .Where(x => !string.IsNullOrWhiteSpace(x.Grup))
            .GroupBy(x => x.Grup!.Trim())
            .Select(group => new ComparisonGroupSummary(
                group.Key,
                group.Count(),
                Math.Round(group.Sum(x => x.Deger ?? 0), NumberPrecision.DecimalDigits)));

        // Ties are broken by label in ascending order; null is returned when no record has a
        // group.
        return orderByValue
            ? groups
                .OrderByDescending(x => x.ToplamDeger)
                .ThenBy(x => x.Etiket)
                .FirstOrDefault()
            : groups
                .OrderByDescending(x => x.IslemSayisi)
                .ThenBy(x => x.Etiket)
                .FirstOrDefault();
    }

    private static ComparisonValueSummary? BuildExtremeValue(
    IEnumerable<PeriodicValueRecord> items,
    bool descending)
    {
        // Records with no value are skipped. The label falls back to the untrimmed group, then to
        // "-".
        var values = items
            .Where(x => x.Deger is not null)
            .Select(x => new ComparisonValueSummary(
                !string.IsNullOrWhiteSpace(x.KayitEtiketi)
                    ? x.KayitEtiketi!
                    : (x.Grup ?? "-"),
                x.Deger!.Value));

        // Equal values are resolved by label in ascending order; null is returned when no record
        // has a value.
        return descending
            ? values
                .OrderByDescending(x => x.Deger)
                .ThenBy(x => x.Etiket)
                .FirstOrDefault()
            : values
                .OrderBy(x => x.Deger)
                .ThenBy(x => x.Etiket)
                .FirstOrDefault();
    }

    private static (DateTime currentStart, DateTime currentEnd, DateTime previousStart, DateTime previousEnd) GetRanges(
        ComparisonPeriodType periodType,
        DateTime referenceDate)
    {
        // An undefined enum value falls back to month ranges.
        return periodType switch
        {
            ComparisonPeriodType.TodayVsYesterday => BuildDayRanges(referenceDate),
            ComparisonPeriodType.ThisWeekVsPreviousWeek => BuildWeekRanges(referenceDate),
            ComparisonPeriodType.ThisMonthVsPreviousMonth => BuildMonthRanges(referenceDate),
            ComparisonPeriodType.ThisYearVsPreviousYear => BuildYearRanges(referenceDate),
            _ => BuildMonthRanges(referenceDate)
        };
    }

    private static (DateTime, DateTime, DateTime, DateTime) BuildDayRanges(DateTime referenceDate)
    {
        // The current and previous windows are each a single day.
        var current = referenceDate.Date;
        var previous = current.AddDays(-1);
        return (current, current, previous, previous);
    }

    private static (DateTime, DateTime, DateTime, DateTime) BuildWeekRanges(DateTime referenceDate)
    {
        // Shifts DayOfWeek so Monday is 0 and Sunday is 6. For Friday 20 March 2026, (5 + 6) % 7 =
        // 4, which gives a current window of 16–20 March and a previous window of 9–13 March.
        int dayOfWeek = ((int)referenceDate.DayOfWeek + 6) % 7;
        var currentStart = referenceDate.Date.AddDays(-dayOfWeek);
        var currentEnd = referenceDate.Date;
        var previousStart = currentStart.AddDays(-7);
        var previousEnd = previousStart.AddDays(dayOfWeek);

        return (currentStart, currentEnd, previousStart, previousEnd);
    }

    private static (DateTime, DateTime, DateTime, DateTime) BuildMonthRanges(DateTime referenceDate)
    {
        var currentStart = new DateTime(referenceDate.Year, referenceDate.Month, 1);
        var currentEnd = referenceDate.Date;

        var previousMonth = currentStart.AddMonths(-1);
        // Clamps to the previous month's length, so a reference of 31 March 2026 gives a previous
        // window of 1–28 February.
        int day = Math.Min(referenceDate.Day, DateTime.DaysInMonth(previousMonth.Year, previousMonth.Month));

        var previousStart = new DateTime(previousMonth.Year, previousMonth.Month, 1);
        var previousEnd = new DateTime(previousMonth.Year, previousMonth.Month, day);

        return (currentStart, currentEnd, previousStart, previousEnd);
    }

    private static (DateTime, DateTime, DateTime, DateTime) BuildYearRanges(DateTime referenceDate)
    {
        var currentStart = new DateTime(referenceDate.Year, 1, 1);
        var currentEnd = referenceDate.Date;

        var previousYear = referenceDate.Year - 1;
        var previousStart = new DateTime(previousYear, 1, 1);

        // Clamps the case of a 29 February reference to 28 February when the previous year is not
        // a leap year.
        int day = Math.Min(referenceDate.Day, DateTime.DaysInMonth(previousYear, referenceDate.Month));
        var previousEnd = new DateTime(previousYear, referenceDate.Month, day);

        return (currentStart, currentEnd, previousStart, previousEnd);
    }

    private static string BuildRangeLabel(ComparisonPeriodType periodType, DateTime start, DateTime end)
    {
        return periodType switch
        {
            ComparisonPeriodType.TodayVsYesterday => start.ToString("dd.MM.yyyy", TrCulture),
            ComparisonPeriodType.ThisWeekVsPreviousWeek => $"{start:dd.MM.yyyy} - {end:dd.MM.yyyy}",
            ComparisonPeriodType.ThisMonthVsPreviousMonth => $"{start:MMMM yyyy} ({start:dd.MM} - {end:dd.MM})",
            ComparisonPeriodType.ThisYearVsPreviousYear => $"{start.Year} ({start:dd.MM} - {end:dd.MM})",
            _ => $"{start.ToString("d", TrCulture)} - {end.ToString("d", TrCulture)}"
        };
    }
}

/// <summary>
/// The explicit numbers fix each member's value; GetRanges and BuildRangeLabel each have a case for
/// every member.
/// </summary>
public enum ComparisonPeriodType
{
    TodayVsYesterday = 0,
    ThisWeekVsPreviousWeek = 1,
    ThisMonthVsPreviousMonth = 2,
    ThisYearVsPreviousYear = 3
}
