/*
 * Builds the figures and short lists for a dashboard, partly by reusing other repositories'
 * results and filtering them in memory, partly by running aggregate SQL against SQLite. Text dates
 * are stored as either dd.MM.yyyy or ISO text, so every query first rewrites the dotted form into
 * yyyy-MM-dd before comparing with ISO bounds built in C#. The C# side parses dates with the
 * Turkish culture first and then the invariant one, and formats them back as dd.MM.yyyy for
 * display. Sales totals are limited to one currency, which a helper query picks before the totals
 * are computed.
 */
using System.Globalization;
using QuateVel.Data;
using Dapper;
using Microsoft.Data.Sqlite;

namespace QuateVel.Data;

public sealed class ControlPanelRepository
{
    /// <summary>
    /// Helper repositories are created once per instance and shared by every method here. None of
    /// them is handed the connection opened by this class.
    /// </summary>
    private readonly ProductionPlanningRepository _planningRepository = new();
    private readonly ProductionEventsRepository _productionEventsRepository = new();
    private readonly SalesRepository _salesRepository = new();
    private readonly StockItemsRepository _stockItemsRepository = new();
    private readonly BackupSettingsRepository _backupSettingsRepository = new();
    /// <summary>
    /// Used to parse stored date text and to format dates for display in dd.MM.yyyy form.
    /// </summary>
    private static readonly CultureInfo TrCulture = CultureInfo.GetCultureInfo("tr-TR");

    /// <summary>
    /// Opens a new connection on each call. Callers own it and dispose it with await using, so a
    /// query never shares a connection with another method.
    /// </summary>
    private SqliteConnection Open()
    {
        var con = new SqliteConnection(DbPaths.GetConnectionString());
        con.Open();
        return con;
    }

    /// <summary>
    /// Awaits the counts one after another, not in parallel. The planning summary is fetched once
    /// and supplies two of the five fields.
    /// </summary>
    public async Task<ControlPanelSummaryRow> GetSummaryAsync()
    {
        var planning = await _planningRepository.GetSummaryAsync();
        var summary = new ControlPanelSummaryRow
        {
            ActivePlanCount = planning.ActivePlanCount,
            DelayedPlanItemCount = planning.DelayedItemCount,
            UpcomingTaskCount = await GetUpcomingTaskCountAsync(),
            DelayedProductionEventCount = await GetDelayedProductionEventCountAsync(),
            CriticalStockCount = await GetCriticalStockCountAsync()
        };

        return summary;
    }

    public async Task<int> GetActivePlanCountAsync()
        => (await _planningRepository.GetSummaryAsync()).ActivePlanCount;

    public async Task<int> GetDelayedPlanItemCountAsync()
        => (await _planningRepository.GetSummaryAsync()).DelayedItemCount;

    /// <summary>
    /// Asks for every upcoming task by passing int.MaxValue and counts only those due today or
    /// within three days. Overdue tasks, whose DaysRemaining is negative, are not counted.
    /// </summary>
    public async Task<int> GetUpcomingTaskCountAsync()
        => (await _planningRepository.GetUpcomingTasksAsync(int.MaxValue)).Count(x => x.DaysRemaining >= 0 && x.DaysRemaining <= 3);

    /// <summary>
    /// Counts active production events whose status is not the cancelled value and whose date is
    /// before today's local date.
    /// </summary>
    public async Task<int> GetDelayedProductionEventCountAsync()
    {
        await using var con = Open();
        return await con.ExecuteScalarAsync<int>(
            @"SELECT COUNT(*)
FROM UretimOlaylari
WHERE AktifMi = 1
  AND IFNULL(Durum, '') <> 'İptal'
  AND date(
        CASE
          WHEN Tarih LIKE '__.__.____' THEN substr(Tarih, 7, 4) || '-' || substr(Tarih, 4, 2) || '-' || substr(Tarih, 1, 2)
          ELSE Tarih
        END
      ) < date('now', 'localtime');");
    }

    /// <summary>
    /// Uses the same IsCriticalLot test as GetCriticalStockItemsAsync, so this count and that list
    /// agree before the list's cap of eight.
    /// </summary>
    public async Task<int> GetCriticalStockCountAsync()
        => (await _stockItemsRepository.GetLotsWithItemAndDepotAsync()).Count(IsCriticalLot);

    /// <summary>
    /// A lot is critical when it is active and holds five or fewer units. Zero and negative
    /// quantities also qualify.
    /// </summary>
    private static bool IsCriticalLot(StockLotManagementRow lot) => lot.Active == 1 && lot.CurrentQuantity <= 5;

    /// <summary>
    /// Never actually returns null. Missing settings give an empty row, which the caller has to
    /// handle as "no data".
    /// </summary>
    public async Task<ControlPanelBackupStatusRow?> GetBackupStatusAsync()
    {
        var settings = await _backupSettingsRepository.GetAsync();
        if (settings is null)
        {
            return new ControlPanelBackupStatusRow();
        }

        return new ControlPanelBackupStatusRow
        {
            StatusText = string.IsNullOrWhiteSpace(settings.SonDurum) ? "Yedekleme bilgisi bulunamadı." : settings.SonDurum,
            LastBackupDateText = FormatDateTime(settings.SonBasariliYedeklemeTarihi),
            LastFileName = string.IsNullOrWhiteSpace(settings.SonYedekDosyasi) ? null : Path.GetFileName(settings.SonYedekDosyasi)
        };
    }

    /// <summary>
    /// Takes events in the order the events repository returns them and does not sort them here. A
    /// limit of zero or less is raised to one.
    /// </summary>
    public async Task<IReadOnlyList<ControlPanelRecentEventRow>> GetRecentProductionEventsAsync(int limit)
    {
        var rows = await _productionEventsRepository.GetAllAsync();
        return rows.Take(Math.Max(1, limit))
            .Select(x => new ControlPanelRecentEventRow
            {
                Id = x.Id,
                PartiNo = x.PartiNo,
                EventTypeLabel = x.OlayTuruEtiketi,
                DateText = FormatDate(x.Tarih),
                TimeText = string.IsNullOrWhiteSpace(x.Saat) ? null : x.Saat,
                ResponsiblePerson = x.SorumluKisi,
                Status = x.Durum
            })
            .ToList();
    }

    /// <summary>
    /// Reads at most 40 tasks from planning, keeps those due within three days, including overdue
    /// ones with negative DaysRemaining, and sorts the most urgent first. Ties are broken by the
    /// parsed due date.
    /// </summary>
    public async Task<IReadOnlyList<ControlPanelUpcomingTaskRow>> GetUpcomingTasksAsync()
    {
        var rows = await _planningRepository.GetUpcomingTasksAsync(40);
        return rows
            .Where(x => x.DaysRemaining <= 3)
            .OrderBy(x => x.DaysRemaining)
            .ThenBy(x => ParseDate(x.DueDate))
            .Select(x => new ControlPanelUpcomingTaskRow
            {
                PlanItemId = x.PlanItemId,
                PlanNo = x.PlanNo,
                TaskTypeLabel = MapTaskType(x.TaskType),
                CropLabel = string.IsNullOrWhiteSpace(x.VarietyName) ? x.CropName : $"{x.CropName} / {x.VarietyName}",
                DueDateText = FormatDate(x.DueDate),
                DaysRemaining = x.DaysRemaining
            })
            .ToList();
    }

    /// <summary>
    /// The aggregate has no GROUP BY, so SQLite always returns exactly one row and QuerySingleAsync
    /// does not throw on an empty table. Empty sums are coalesced to 0.
    /// </summary>
    public async Task<ControlPanelPlanProgressRow?> GetPlanProgressSummaryAsync()
    {
        await using var con = Open();
        return await con.QuerySingleAsync<ControlPanelPlanProgressRow>(
            @"SELECT
    COALESCE(SUM(CASE WHEN Status <> 'Cancelled' THEN PlannedQuantity ELSE 0 END), 0) AS PlannedQuantity,
    COALESCE(SUM(CASE WHEN Status <> 'Cancelled' THEN IFNULL(ActualQuantity, 0) ELSE 0 END), 0) AS ActualQuantity,
    CASE
        WHEN COALESCE(SUM(CASE WHEN Status <> 'Cancelled' THEN PlannedQuantity ELSE 0 END), 0) <= 0 THEN 0
        ELSE ROUND(
            (
                COALESCE(SUM(CASE WHEN Status <> 'Cancelled' THEN IFNULL(ActualQuantity, 0) ELSE 0 END), 0)
                /
                SUM(CASE WHEN Status <> 'Cancelled' THEN PlannedQuantity ELSE 0 END)
            ) * 100.0,
            1
        )
    END AS CompletionRatePercent
FROM ProductionPlanItems;");
    }

    /// <summary>
    /// Returns at most eight critical lots, with the smallest quantity first and the item name as
    /// tie-breaker.
    /// </summary>
    public async Task<IReadOnlyList<ControlPanelStockWarningRow>> GetCriticalStockItemsAsync()
    {
        var rows = await _stockItemsRepository.GetLotsWithItemAndDepotAsync();
        return rows
            .Where(IsCriticalLot)
            .OrderBy(x => x.CurrentQuantity)
            .ThenBy(x => x.StockItemName)
            .Take(8)
            .Select(x => new ControlPanelStockWarningRow
            {
                StockLotId = x.Id,
                ItemName = x.StockItemName,
                LotNo = x.LotNo,
                DepotName = x.DepotName,
                Quantity = x.CurrentQuantity,
                Unit = x.Unit
            })
            .ToList();
    }

    /// <summary>
    /// Today is read once so every lot is measured against the same day.
    /// </summary>
    public async Task<IReadOnlyList<ControlPanelExpiringLotRow>> GetExpiringLotsAsync()
    {
        var rows = await _stockItemsRepository.GetLotsWithItemAndDepotAsync();
        var today = DateTime.Today;

        return rows
            .Where(x => x.Active == 1 && x.CurrentQuantity > 0)
            .Select(x => new { Row = x, ExpireDate = ParseDate(x.ExpireDate) })
            .Where(x => x.ExpireDate is not null)
            .Select(x => new { x.Row, ExpireDate = x.ExpireDate!.Value, Days = (x.ExpireDate.Value.Date - today).Days })
            .Where(x => x.Days <= 30)
            .OrderBy(x => x.Days)
            .ThenBy(x => x.Row.StockItemName)
            .Take(8)
            .Select(x => new ControlPanelExpiringLotRow
            {
                StockLotId = x.Row.Id,
                ItemName = x.Row.StockItemName,
                LotNo = x.Row.LotNo,
                DepotName = x.Row.DepotName,
                ExpireDateText = x.ExpireDate.ToString("dd.MM.yyyy", TrCulture),
                DaysRemaining = x.Days
            })
            .ToList();
    }

    /// <summary>
    /// Newest sales come first. Sales whose date cannot be parsed map to DateTime.MinValue and fall
    /// to the end; among equal dates the higher Id comes first. A limit below one is raised to one.
    /// </summary>
    public async Task<IReadOnlyList<ControlPanelSaleRow>> GetRecentSalesAsync(int limit)
    {
        var rows = await _salesRepository.GetAllAsync();
        return rows
            .OrderByDescending(x => ParseDate(x.Tarih) ?? DateTime.MinValue)
            .ThenByDescending(x => x.Id)
            .Take(Math.Max(1, limit))
            .Select(x => new ControlPanelSaleRow
            {
                Id = x.Id,
                SaleNo = x.SatisNo,
                CustomerName = x.MusteriAdi,
                DateText = FormatDate(x.Tarih),
                ShipmentDateText = FormatDate(x.SevkTarihi),
                TotalAmount = x.ToplamTutar,
                Currency = x.ParaBirimi,
                Status = x.SatisDurumu
            })
            .ToList();
    }

    /// <summary>
    /// A sale is pending unless its status equals one of the four excluded values, ignoring case. A
    /// null status passes every filter and counts as pending.
    /// </summary>
    public async Task<IReadOnlyList<ControlPanelSaleRow>> GetPendingShipmentsAsync()
    {
        var rows = await _salesRepository.GetAllAsync();
        return rows
            .Where(x => !string.Equals(x.SatisDurumu, "İptal", StringComparison.OrdinalIgnoreCase))
            .Where(x => !string.Equals(x.SatisDurumu, "İade", StringComparison.OrdinalIgnoreCase))
            .Where(x => !string.Equals(x.SatisDurumu, "Tamamlandı", StringComparison.OrdinalIgnoreCase))
            .Where(x => !string.Equals(x.SatisDurumu, "Sevk Edildi", StringComparison.OrdinalIgnoreCase))
            .OrderBy(x => ParseDate(x.SevkTarihi) ?? DateTime.MaxValue)
            .ThenByDescending(x => x.Id)
            .Take(8)
            .Select(x => new ControlPanelSaleRow
            {
                Id = x.Id,
                SaleNo = x.SatisNo,
                CustomerName = x.MusteriAdi,
                DateText = FormatDate(x.Tarih),
                ShipmentDateText = FormatDate(x.SevkTarihi),
                TotalAmount = x.ToplamTutar,
                Currency = x.ParaBirimi,
                Status = x.SatisDurumu
            })
            .ToList();
    }

    /// <summary>
    /// Lists up to eight active quarantine records. A NULL quarantine status is treated as the
    /// active value, and records with no field still appear because of the LEFT JOIN.
    /// </summary>
    public async Task<IReadOnlyList<ControlPanelWarningRow>> GetQuarantineWarningsAsync()
    {
        await using var con = Open();
        var rows = await con.QueryAsync(
            @"SELECT
    PartiNo,
    UrunAdi,
    AlanAd,
    GuvenliHasatTarihi,
    KarantinaDurumu
FROM (
    SELECT
        p.PartiNo,
        k.UrunAdi,
        a.Ad AS AlanAd,
        k.GuvenliHasatTarihi,
        IFNULL(k.KarantinaDurumu, 'Aktif') AS KarantinaDurumu
    FROM KarantinaKayitlari k
    INNER JOIN UretimPartileri p ON p.Id = k.UretimPartisiId
    LEFT JOIN Alanlar a ON a.Id = k.AlanId
    WHERE k.AktifMi = 1
      AND IFNULL(k.KarantinaDurumu, 'Aktif') = 'Aktif'
)
ORDER BY COALESCE(GuvenliHasatTarihi, '9999-12-31') ASC, PartiNo ASC
LIMIT 8;");

        // The rows are dynamic, so nullable columns are cast to string? before being passed to
        // string helpers.
        return rows.Select(x => new ControlPanelWarningRow
        {
            Title = $"{x.PartiNo} | {x.UrunAdi}",
            Subtitle = string.IsNullOrWhiteSpace((string?)x.AlanAd) ? "Aktif karantina kaydı" : $"{x.AlanAd} alanında aktif karantina",
            DueDateText = FormatDate((string?)x.GuvenliHasatTarihi)
        }).ToList();
    }

    /// <summary>
    /// Lists up to eight active pesticide applications whose safe-harvest date is on or before
    /// seven days from today. Dates already passed are included.
    /// </summary>
    public async Task<IReadOnlyList<ControlPanelWarningRow>> GetPesticideWarningsAsync()
    {
        await using var con = Open();
        var rows = await con.QueryAsync(
            @"SELECT
    PartiNo,
    KullanilanUrunAdi,
    GuvenliHasatTarihi,
    AlanAd
FROM (
    SELECT
        p.PartiNo,
        pk.KullanilanUrunAdi,
        pk.GuvenliHasatTarihi,
        a.Ad AS AlanAd
    FROM PestisitKullanimKayitlari pk
    INNER JOIN UretimPartileri p ON p.Id = pk.UretimPartisiId
    LEFT JOIN Alanlar a ON a.Id = pk.AlanId
    WHERE pk.AktifMi = 1
      AND pk.GuvenliHasatTarihi IS NOT NULL
      AND date(
            CASE
              WHEN pk.GuvenliHasatTarihi LIKE '__.__.____' THEN substr(pk.GuvenliHasatTarihi, 7, 4) || '-' || substr(pk.GuvenliHasatTarihi, 4, 2) || '-' || substr(pk.GuvenliHasatTarihi, 1, 2)
              ELSE pk.GuvenliHasatTarihi
            END
          ) <= date('now', 'localtime', '+7 day')
)
ORDER BY COALESCE(GuvenliHasatTarihi, '9999-12-31') ASC, PartiNo ASC
LIMIT 8;");

        return rows.Select(x => new ControlPanelWarningRow
        {
            Title = $"{x.PartiNo} | {x.KullanilanUrunAdi}",
            Subtitle = string.IsNullOrWhiteSpace((string?)x.AlanAd) ? "Güvenli hasat tarihi yaklaşan uygulama" : $"{x.AlanAd} alanında güvenli hasat uyarısı",
            DueDateText = FormatDate((string?)x.GuvenliHasatTarihi)
        }).ToList();
    }

    /// <summary>
    /// The window runs from January 1 to today, with both bounds as ISO text that compares in order
    /// against the normalised event dates.
    /// </summary>
    public async Task<IReadOnlyList<ControlPanelCostByTypeRow>> GetProductionEventCostByTypeForCurrentYearAsync()
    {
        await using var con = Open();
        var yearStart = new DateTime(DateTime.Today.Year, 1, 1).ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        var yearEnd = DateTime.Today.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);

        // Sums positive costs by event type for the year to date and keeps the six largest,
        // ordered by total and then by type name. A NULL type is grouped under an empty string.
        var rows = await con.QueryAsync<ControlPanelCostByTypeRow>(
            @"SELECT
    IFNULL(OlayTuru, '') AS EventType,
    COALESCE(SUM(IFNULL(Maliyet, 0)), 0) AS TotalCost
FROM UretimOlaylari
WHERE AktifMi = 1
  AND IFNULL(Maliyet, 0) > 0
  AND date(
        CASE
          WHEN Tarih LIKE '__.__.____' THEN substr(Tarih, 7, 4) || '-' || substr(Tarih, 4, 2) || '-' || substr(Tarih, 1, 2)
          ELSE Tarih
        END
      ) BETWEEN @YearStart AND @YearEnd
GROUP BY IFNULL(OlayTuru, '')
ORDER BY TotalCost DESC, EventType ASC
LIMIT 6;",
            new { YearStart = yearStart, YearEnd = yearEnd });

        // Drops the empty-type group after the LIMIT, so fewer than six rows can come back.
        return rows
            .Where(x => !string.IsNullOrWhiteSpace(x.EventType))
            .ToList();
    }

    /// <summary>
    /// Compares year-to-date cost with the same stretch of the previous year. Both sums are taken
    /// in one pass over active events, with each row routed into a bucket by its normalised date.
    /// </summary>
    public async Task<ControlPanelCostComparisonRow?> GetProductionEventCostComparisonAsync()
    {
        await using var con = Open();
        var today = DateTime.Today;
        var currentYearStart = new DateTime(today.Year, 1, 1);
        var previousYearStart = new DateTime(today.Year - 1, 1, 1);
        // Counts the same number of days into the previous year: if today is day 74, the previous
        // window ends on day 74 of last year.
        var previousYearSamePeriodEnd = previousYearStart.AddDays(today.DayOfYear - 1);

        var summary = await con.QuerySingleAsync<ControlPanelCostComparisonRow>(
            @"SELECT
    COALESCE(SUM(
        CASE
            WHEN date(
                CASE
                    WHEN Tarih LIKE '__.__.____' THEN substr(Tarih, 7, 4) || '-' || substr(Tarih, 4, 2) || '-' || substr(Tarih, 1, 2)
                    ELSE Tarih
                END
            ) BETWEEN @CurrentStart AND @CurrentEnd
            THEN IFNULL(Maliyet, 0)
            ELSE 0
        END
    ), 0) AS CurrentTotalCost,
    COALESCE(SUM(
        CASE
            WHEN date(
                CASE
                    WHEN Tarih LIKE '__.__.____' THEN substr(Tarih, 7, 4) || '-' || substr(Tarih, 4, 2) || '-' || substr(Tarih, 1, 2)
                    ELSE Tarih
                END
            ) BETWEEN @PreviousStart AND @PreviousEnd
            THEN IFNULL(Maliyet, 0)
            ELSE 0
        END
    ), 0) AS PreviousTotalCost
FROM UretimOlaylari
WHERE AktifMi = 1;",
            new
            {
                CurrentStart = currentYearStart.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
                CurrentEnd = today.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
                PreviousStart = previousYearStart.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
                PreviousEnd = previousYearSamePeriodEnd.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)
            });

        // The returned row is rebuilt with display labels added. The label dates use the current
        // thread culture, not TrCulture.
        return new ControlPanelCostComparisonRow
        {
            CurrentPeriodLabel = $"{today.Year} (01.01 - {today:dd.MM})",
            PreviousPeriodLabel = $"{today.Year - 1} (01.01 - {previousYearSamePeriodEnd:dd.MM})",
            CurrentTotalCost = summary.CurrentTotalCost,
            PreviousTotalCost = summary.PreviousTotalCost
        };
    }

    /// <summary>
    /// Ranks the top five customers by year-to-date sales total. Only sales in the preferred
    /// currency count, so sales in other currencies are left out, not converted.
    /// </summary>
    public async Task<IReadOnlyList<ControlPanelSalesByCustomerRow>> GetSalesByCustomerForCurrentYearAsync()
    {
        await using var con = Open();
        var today = DateTime.Today;
        var yearStart = new DateTime(today.Year, 1, 1).ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        var yearEnd = today.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        // Picks the currency on the same connection and with the same date bounds as the ranking
        // query, so both work on the same period.
        var preferredCurrency = await GetPreferredSalesCurrencyAsync(con, yearStart, yearEnd);

        var rows = await con.QueryAsync<ControlPanelSalesByCustomerRow>(
            @"SELECT
    m.FirmaAdi AS CustomerName,
    COALESCE(SUM(IFNULL(s.ToplamTutar, 0.0)), 0.0) AS TotalAmount,
    s.ParaBirimi AS Currency
FROM Satislar s
INNER JOIN Musteriler m ON m.Id = s.MusteriId
WHERE s.AktifMi = 1
  AND IFNULL(s.ParaBirimi, '') = @Currency
  AND IFNULL(s.SatisDurumu, '') NOT IN ('İptal', 'Iptal', 'İade', 'Iade')
  AND date(
        CASE
          WHEN s.Tarih LIKE '__.__.____' THEN substr(s.Tarih, 7, 4) || '-' || substr(s.Tarih, 4, 2) || '-' || substr(s.Tarih, 1, 2)
          ELSE s.Tarih
        END
      ) BETWEEN @YearStart AND @YearEnd
GROUP BY m.FirmaAdi, s.ParaBirimi
ORDER BY TotalAmount DESC, CustomerName ASC
LIMIT 5;",
            new
            {
                Currency = preferredCurrency,
                YearStart = yearStart,
                YearEnd = yearEnd
            });

        return rows.ToList();
    }

    /// <summary>
    /// Returns totals for the current month to date, the whole previous month, the year to date and
    /// the same part of last year, all in the preferred currency. It returns null when there is no
    /// positive total to show.
    /// </summary>
    public async Task<ControlPanelSalesPeriodSummaryRow?> GetSalesPeriodSummaryAsync()
    {
        await using var con = Open();
        var today = DateTime.Today;
        var currentMonthStart = new DateTime(today.Year, today.Month, 1);
        var previousMonthStart = currentMonthStart.AddMonths(-1);
        // The day before the current month starts is the last day of the previous month, whatever
        // that month's length.
        var previousMonthEnd = currentMonthStart.AddDays(-1);
        var currentYearStart = new DateTime(today.Year, 1, 1);
        var previousYearStart = new DateTime(today.Year - 1, 1, 1);
        var previousYearSamePeriodEnd = previousYearStart.AddDays(today.DayOfYear - 1);
        // The currency is chosen from this year's sales only. If none exist, the helper falls back
        // to all sales and then to a fixed default.
        var preferredCurrency = await GetPreferredSalesCurrencyAsync(con, currentYearStart.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture), today.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));

        // One aggregate pass computes all four totals, and each CASE adds a row's amount only when
        // its normalised date falls inside that window. The windows overlap, so a sale dated this
        // month also counts toward the year total.
        var summary = await con.QuerySingleAsync<ControlPanelSalesPeriodSummaryRow>(
            @"SELECT
    @Currency AS Currency,
    COALESCE(SUM(
        CASE
            WHEN date(
                CASE
                    WHEN s.Tarih LIKE '__.__.____' THEN substr(s.Tarih, 7, 4) || '-' || substr(s.Tarih, 4, 2) || '-' || substr(s.Tarih, 1, 2)
                    ELSE s.Tarih
                END
            ) BETWEEN @CurrentMonthStart AND @CurrentMonthEnd
            THEN IFNULL(s.ToplamTutar, 0)
            ELSE 0
        END
    ), 0) AS CurrentMonthTotal,
    COALESCE(SUM(
        CASE
            WHEN date(
                CASE
                    WHEN s.Tarih LIKE '__.__.____' THEN substr(s.Tarih, 7, 4) || '-' || substr(s.Tarih, 4, 2) || '-' || substr(s.Tarih, 1, 2)
                    ELSE s.Tarih
                END
            ) BETWEEN @PreviousMonthStart AND @PreviousMonthEnd
            THEN IFNULL(s.ToplamTutar, 0)
            ELSE 0
        END
    ), 0) AS PreviousMonthTotal,
    COALESCE(SUM(
        CASE
            WHEN date(
                CASE
                    WHEN s.Tarih LIKE '__.__.____' THEN substr(s.Tarih, 7, 4) || '-' || substr(s.Tarih, 4, 2) || '-' || substr(s.Tarih, 1, 2)
                    ELSE s.Tarih
                END
            ) BETWEEN @CurrentYearStart AND @CurrentYearEnd
            THEN IFNULL(s.ToplamTutar, 0)
            ELSE 0
        END
    ), 0) AS CurrentYearTotal,
    COALESCE(SUM(
        CASE
            WHEN date(
                CASE
                    WHEN s.Tarih LIKE '__.__.____' THEN substr(s.Tarih, 7, 4) || '-' || substr(s.Tarih, 4, 2) || '-' || substr(s.Tarih, 1, 2)
                    ELSE s.Tarih
                END
            ) BETWEEN @PreviousYearStart AND @PreviousYearSamePeriodEnd
            THEN IFNULL(s.ToplamTutar, 0)
            ELSE 0
        END
    ), 0) AS PreviousYearSamePeriodTotal
FROM Satislar s
WHERE s.AktifMi = 1
  AND IFNULL(s.ParaBirimi, '') = @Currency
  AND IFNULL(s.SatisDurumu, '') NOT IN ('İptal', 'Iptal', 'İade', 'Iade');",
            new
            {
                Currency = preferredCurrency,
                CurrentMonthStart = currentMonthStart.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
                CurrentMonthEnd = today.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
                PreviousMonthStart = previousMonthStart.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
                PreviousMonthEnd = previousMonthEnd.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
                CurrentYearStart = currentYearStart.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
                CurrentYearEnd = today.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
                PreviousYearStart = previousYearStart.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
                PreviousYearSamePeriodEnd = previousYearSamePeriodEnd.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)
            });

        // If all four totals are zero or less, the caller gets null instead of a summary full of
        // zeros.
        if (summary.CurrentMonthTotal <= 0 &&
            summary.PreviousMonthTotal <= 0 &&
            summary.CurrentYearTotal <= 0 &&
            summary.PreviousYearSamePeriodTotal <= 0)
        {
            return null;
        }

        return new ControlPanelSalesPeriodSummaryRow
        {
            Currency = preferredCurrency,
            CurrentMonthLabel = $"{today:MMMM yyyy}",
            PreviousMonthLabel = $"{previousMonthStart:MMMM yyyy}",
            CurrentYearLabel = $"{today.Year} (01.01 - {today:dd.MM})",
            PreviousYearSamePeriodLabel = $"{today.Year - 1} (01.01 - {previousYearSamePeriodEnd:dd.MM})",
            CurrentMonthTotal = summary.CurrentMonthTotal,
            PreviousMonthTotal = summary.PreviousMonthTotal,
            CurrentYearTotal = summary.CurrentYearTotal,
            PreviousYearSamePeriodTotal = summary.PreviousYearSamePeriodTotal
        };
    }

    /// <summary>
    /// Picks one currency for sales totals, in three steps. First, a valid sale in the period,
    /// preferring the literal currency code TRY, then the largest total, then the highest Id. Next,
    /// the same ordering over all dates. Last, the fixed code TRY.
    /// </summary>
    private static async Task<string> GetPreferredSalesCurrencyAsync(
        SqliteConnection con,
        string periodStart,
        string periodEnd)
    {
        var existingCurrency = await con.ExecuteScalarAsync<string?>(
            @"SELECT ParaBirimi
FROM Satislar
WHERE AktifMi = 1
  AND IFNULL(SatisDurumu, '') NOT IN ('İptal', 'Iptal', 'İade', 'Iade')
  AND IFNULL(ParaBirimi, '') <> ''
  AND date(
        CASE
          WHEN Tarih LIKE '__.__.____' THEN substr(Tarih, 7, 4) || '-' || substr(Tarih, 4, 2) || '-' || substr(Tarih, 1, 2)
          ELSE Tarih
        END
      ) BETWEEN @PeriodStart AND @PeriodEnd
ORDER BY CASE WHEN ParaBirimi = 'TRY' THEN 0 ELSE 1 END, IFNULL(ToplamTutar, 0) DESC, Id DESC
LIMIT 1;",
            new { PeriodStart = periodStart, PeriodEnd = periodEnd });

        // The ORDER BY puts TRY first whenever any qualifying sale uses it, even if another
        // currency has larger totals.
        if (!string.IsNullOrWhiteSpace(existingCurrency))
        {
            return existingCurrency;
        }

        // Runs only when the period has no qualifying sale. It uses the same filters and ordering
        // without the date bounds.
        var fallbackCurrency = await con.ExecuteScalarAsync<string?>(
            @"SELECT ParaBirimi
FROM Satislar
WHERE AktifMi = 1
  AND IFNULL(SatisDurumu, '') NOT IN ('İptal', 'Iptal', 'İade', 'Iade')
  AND IFNULL(ParaBirimi, '') <> ''
ORDER BY CASE WHEN ParaBirimi = 'TRY' THEN 0 ELSE 1 END, IFNULL(ToplamTutar, 0) DESC, Id DESC
LIMIT 1;");

        return string.IsNullOrWhiteSpace(fallbackCurrency) ? "TRY" : fallbackCurrency;
    }

    private static string MapTaskType(string taskType) => taskType switch
    {
        "Sowing" => "Ekim",
        "Germination" => "Çimlenme",
        "Transplant" => "Şaşırtma",
        "Harvest" => "Hasat",
        "Shipment" => "Sevkiyat",
        _ => taskType
    };

    /// <summary>
    /// Returns null for blank text or text neither culture can read, and callers treat that as "no
    /// date". The Turkish culture is tried first so day-first text such as dd.MM.yyyy is read
    /// day-first before the invariant culture is tried.
    /// </summary>
    private static DateTime? ParseDate(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        if (DateTime.TryParse(text, TrCulture, DateTimeStyles.None, out var tr))
        {
            return tr;
        }

        // The invariant attempt is a fallback for forms the Turkish culture rejects. AssumeLocal
        // reads a value with no time zone as local time.
        if (DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var inv))
        {
            return inv;
        }

        return null;
    }

    /// <summary>
    /// Returns null when the text cannot be parsed, so bad stored dates show as empty rather than
    /// raw text.
    /// </summary>
    private static string? FormatDate(string? text)
    {
        var date = ParseDate(text);
        return date?.ToString("dd.MM.yyyy", TrCulture);
    }

    /// <summary>
    /// Same as FormatDate but keeps the hour and minute, which is used for the last backup time.
    /// </summary>
    private static string? FormatDateTime(string? text)
    {
        var date = ParseDate(text);
        return date?.ToString("dd.MM.yyyy HH:mm", TrCulture);
    }
}
