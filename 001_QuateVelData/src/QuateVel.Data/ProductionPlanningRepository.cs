/*
 * Stores production plans, their line items and per-item events in SQLite through Dapper, and
 * builds read-only views such as upcoming tasks, delay lists, area conflicts and a dashboard
 * summary. The constructor creates the four tables if they are missing. Each public method opens
 * its own connection, runs one statement or one short transaction, and disposes the connection.
 * The task, warning and summary methods first load every plan item through GetPlanItemsAsync and
 * then work in memory. Planned dates are stored as text in a day.month.year layout: the SQL slices
 * them by character position, and ParseDate reads them with the tr-TR culture.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using Microsoft.Data.Sqlite;

namespace QuateVel.Data
{
    public sealed class ProductionPlanningRepository
    {
        /// <summary>
        /// Each new instance runs the table check, so building a repository costs one connection
        /// and four CREATE TABLE IF NOT EXISTS statements.
        /// </summary>
        public ProductionPlanningRepository()
        {
            EnsureProductionPlanningTables();
        }

        /// <summary>
        /// Returns a new, already opened connection; the caller owns it and disposes it through
        /// `using`.
        /// </summary>
        private SqliteConnection Open()
        {
            var con = new SqliteConnection(DbPaths.GetConnectionString());
            con.Open();
            return con;
        }

        /// <summary>
        /// Safe to repeat, because existing tables are left as they are; a table that already
        /// exists with different columns is not altered.
        /// </summary>
        public void EnsureProductionPlanningTables()
        {
            using var con = Open();

            // Foreign keys point at Musteriler, Alanlar and UretimOlaylari, so those tables are
            // expected in the same database file.
            CreateTableIfMissing(con, "ProductionPlans", @"Id INTEGER PRIMARY KEY AUTOINCREMENT,
PlanNo TEXT NOT NULL UNIQUE,
Name TEXT NOT NULL,
Season TEXT,
CustomerId INTEGER,
StartDate TEXT NOT NULL,
EndDate TEXT,
Status TEXT NOT NULL,
Notes TEXT,
CreatedAtUtc TEXT NOT NULL,
UpdatedAtUtc TEXT,
FOREIGN KEY (CustomerId) REFERENCES Musteriler(Id)");

            CreateTableIfMissing(con, "ProductionPlanItems", @"Id INTEGER PRIMARY KEY AUTOINCREMENT,
PlanId INTEGER NOT NULL,
CropName TEXT NOT NULL,
VarietyName TEXT,
SourceType TEXT NOT NULL,
AreaId INTEGER,
PlannedQuantity REAL NOT NULL,
Unit TEXT NOT NULL,
PlannedSowingDate TEXT,
PlannedGerminationDate TEXT,
PlannedTransplantDate TEXT,
PlannedHarvestDate TEXT,
PlannedShipmentDate TEXT,
ActualQuantity REAL,
WasteQuantity REAL,
Status TEXT NOT NULL,
Priority TEXT NOT NULL,
Notes TEXT,
CreatedAtUtc TEXT NOT NULL,
UpdatedAtUtc TEXT,
FOREIGN KEY (PlanId) REFERENCES ProductionPlans(Id) ON DELETE CASCADE,
FOREIGN KEY (AreaId) REFERENCES Alanlar(Id)");

            CreateTableIfMissing(con, "ProductionCapacitySnapshots", @"Id INTEGER PRIMARY KEY AUTOINCREMENT,
AreaId INTEGER NOT NULL,
Date TEXT NOT NULL,
CapacityM2 REAL,
UsedM2 REAL,
AvailableM2 REAL,
PlannedUnits REAL,
Notes TEXT,
FOREIGN KEY (AreaId) REFERENCES Alanlar(Id)");

            CreateTableIfMissing(con, "ProductionPlanEvents", @"Id INTEGER PRIMARY KEY AUTOINCREMENT,
PlanItemId INTEGER NOT NULL,
EventType TEXT NOT NULL,
EventDate TEXT NOT NULL,
RelatedOperationId INTEGER,
Notes TEXT,
CreatedAtUtc TEXT NOT NULL,
FOREIGN KEY (PlanItemId) REFERENCES ProductionPlanItems(Id) ON DELETE CASCADE,
FOREIGN KEY (RelatedOperationId) REFERENCES UretimOlaylari(Id)");
        }

        /// <summary>
        /// Returns one row per plan with aggregates over its items; both filters are optional, and
        /// a status of "Tum" or "Tüm" behaves like no status filter.
        /// </summary>
        public async Task<IReadOnlyList<ProductionPlanRow>> GetPlansAsync(string? status = null, long? customerId = null)
        {
            using var con = Open();
            // The LEFT JOIN keeps plans that have no items: COUNT(i.Id) is then 0, COALESCE turns
            // the missing SUM into 0.0, and the CASE yields 0 because a NULL status fails NOT IN.
            // An item counts as delayed when it is neither Completed nor Cancelled and its
            // shipment or harvest text, rebuilt from characters 7-10, 4-5 and 1-2 into yyyy-MM-dd
            // (for example "05.03.YYYY" becomes "YYYY-03-05"), falls before today's local date. A
            // malformed date gives NULL from date() and so does not count.
            return (await con.QueryAsync<ProductionPlanRow>(@"SELECT
    p.Id,
    p.PlanNo,
    p.Name,
    p.Season,
    p.CustomerId,
    c.FirmaAdi AS CustomerName,
    p.StartDate,
    p.EndDate,
    p.Status,
    p.Notes,
    p.CreatedAtUtc,
    p.UpdatedAtUtc,
    COUNT(i.Id) AS ItemCount,
    COALESCE(SUM(i.PlannedQuantity), 0.0) AS TotalPlannedQuantity,
    SUM(
        CASE
            WHEN i.Status NOT IN ('Completed', 'Cancelled')
                 AND (
                    (i.PlannedShipmentDate IS NOT NULL AND i.PlannedShipmentDate <> '' AND date(substr(i.PlannedShipmentDate, 7, 4) || '-' || substr(i.PlannedShipmentDate, 4, 2) || '-' || substr(i.PlannedShipmentDate, 1, 2)) < date('now', 'localtime'))
                    OR
                    (i.PlannedHarvestDate IS NOT NULL AND i.PlannedHarvestDate <> '' AND date(substr(i.PlannedHarvestDate, 7, 4) || '-' || substr(i.PlannedHarvestDate, 4, 2) || '-' || substr(i.PlannedHarvestDate, 1, 2)) < date('now', 'localtime'))
                 )
            THEN 1 ELSE 0
        END
    ) AS DelayedItemCount
FROM ProductionPlans p
LEFT JOIN Musteriler c ON c.Id = p.CustomerId
LEFT JOIN ProductionPlanItems i ON i.PlanId = p.Id
WHERE (@Status IS NULL OR p.Status = @Status)
  AND (@CustomerId IS NULL OR p.CustomerId = @CustomerId)
GROUP BY p.Id, p.PlanNo, p.Name, p.Season, p.CustomerId, c.FirmaAdi, p.StartDate, p.EndDate, p.Status, p.Notes, p.CreatedAtUtc, p.UpdatedAtUtc
ORDER BY p.CreatedAtUtc DESC, p.Id DESC;", new
            {
                Status = NormalizeFilter(status),
                CustomerId = customerId
            })).ToList();
        }

        /// <summary>
        /// Every argument is an optional filter, and null means "don't filter". With no arguments
        /// it returns every item of every plan, which the in-memory report methods below depend on.
        /// </summary>
        public async Task<IReadOnlyList<ProductionPlanItemRow>> GetPlanItemsAsync(
            long? planId = null,
            string? status = null,
            string? cropName = null,
            string? varietyName = null,
            long? areaId = null,
            DateTime? startDate = null,
            DateTime? endDate = null,
            long? customerId = null,
            string? priority = null)
        {
            using var con = Open();
            // Crop and variety match as substrings through LIKE. The date window keeps only items
            // lying wholly inside it: the start bound tests the item's earliest known date
            // (sowing, transplant, harvest, shipment, then the plan's StartDate), and the end
            // bound tests its latest known date (shipment back to sowing, then the plan's EndDate
            // and StartDate). NULLIF(..., '--') is what skips empty-string dates, because slicing
            // '' and joining with hyphens gives exactly '--', while a NULL column already gives
            // NULL. Both bounds are inclusive.
            return (await con.QueryAsync<ProductionPlanItemRow>(@"SELECT
    i.Id,
    i.PlanId,
    p.PlanNo,
    p.Name AS PlanName,
    p.Season,
    p.CustomerId,
    c.FirmaAdi AS CustomerName,
    i.CropName,
    i.VarietyName,
    i.SourceType,
    i.AreaId,
    a.Ad AS AreaName,
    i.PlannedQuantity,
    i.Unit,
    i.PlannedSowingDate,
    i.PlannedGerminationDate,
    i.PlannedTransplantDate,
    i.PlannedHarvestDate,
    i.PlannedShipmentDate,
    i.ActualQuantity,
    i.WasteQuantity,
    i.Status,
    i.Priority,
    i.Notes,
    i.CreatedAtUtc,
    i.UpdatedAtUtc
FROM ProductionPlanItems i
INNER JOIN ProductionPlans p ON p.Id = i.PlanId
LEFT JOIN Musteriler c ON c.Id = p.CustomerId
LEFT JOIN Alanlar a ON a.Id = i.AreaId
WHERE (@PlanId IS NULL OR i.PlanId = @PlanId)
  AND (@Status IS NULL OR i.Status = @Status)
  AND (@CropName IS NULL OR i.CropName LIKE '%' || @CropName || '%')
  AND (@VarietyName IS NULL OR IFNULL(i.VarietyName, '') LIKE '%' || @VarietyName || '%')
  AND (@AreaId IS NULL OR i.AreaId = @AreaId)
  AND (@CustomerId IS NULL OR p.CustomerId = @CustomerId)
  AND (@Priority IS NULL OR i.Priority = @Priority)
  AND (
        @StartDate IS NULL
        OR date(
            COALESCE(
                NULLIF(substr(i.PlannedSowingDate, 7, 4) || '-' || substr(i.PlannedSowingDate, 4, 2) || '-' || substr(i.PlannedSowingDate, 1, 2), '--'),
                NULLIF(substr(i.PlannedTransplantDate, 7, 4) || '-' || substr(i.PlannedTransplantDate, 4, 2) || '-' || substr(i.PlannedTransplantDate, 1, 2), '--'),
                NULLIF(substr(i.PlannedHarvestDate, 7, 4) || '-' || substr(i.PlannedHarvestDate, 4, 2) || '-' || substr(i.PlannedHarvestDate, 1, 2), '--'),
                NULLIF(substr(i.PlannedShipmentDate, 7, 4) || '-' || substr(i.PlannedShipmentDate, 4, 2) || '-' || substr(i.PlannedShipmentDate, 1, 2), '--'),
                substr(p.StartDate, 7, 4) || '-' || substr(p.StartDate, 4, 2) || '-' || substr(p.StartDate, 1, 2)
            )
        ) >= date(@StartDate)
      )
  AND (
        @EndDate IS NULL
        OR date(
            COALESCE(
                NULLIF(substr(i.PlannedShipmentDate, 7, 4) || '-' || substr(i.PlannedShipmentDate, 4, 2) || '-' || substr(i.PlannedShipmentDate, 1, 2), '--'),
                NULLIF(substr(i.PlannedHarvestDate, 7, 4) || '-' || substr(i.PlannedHarvestDate, 4, 2) || '-' || substr(i.PlannedHarvestDate, 1, 2), '--'),
                NULLIF(substr(i.PlannedTransplantDate, 7, 4) || '-' || substr(i.PlannedTransplantDate, 4, 2) || '-' || substr(i.PlannedTransplantDate, 1, 2), '--'),
                NULLIF(substr(i.PlannedSowingDate, 7, 4) || '-' || substr(i.PlannedSowingDate, 4, 2) || '-' || substr(i.PlannedSowingDate, 1, 2), '--'),
                NULLIF(substr(p.EndDate, 7, 4) || '-' || substr(p.EndDate, 4, 2) || '-' || substr(p.EndDate, 1, 2), '--'),
                substr(p.StartDate, 7, 4) || '-' || substr(p.StartDate, 4, 2) || '-' || substr(p.StartDate, 1, 2)
            )
        ) <= date(@EndDate)
      )
ORDER BY p.CreatedAtUtc DESC, i.CreatedAtUtc DESC, i.Id DESC;", new
            {
                PlanId = planId,
                Status = NormalizeFilter(status),
                CropName = string.IsNullOrWhiteSpace(cropName) ? null : cropName.Trim(),
                VarietyName = string.IsNullOrWhiteSpace(varietyName) ? null : varietyName.Trim(),
                AreaId = areaId,
                CustomerId = customerId,
                Priority = NormalizeFilter(priority),
                StartDate = startDate?.ToString("yyyy-MM-dd"),
                EndDate = endDate?.ToString("yyyy-MM-dd")
            })).ToList();
        }

        /// <summary>
        /// Computes the next plan number and inserts on the same connection, then returns the new
        /// row id from last_insert_rowid(). CreatedAtUtc and UpdatedAtUtc both get the same
        /// round-trip "O" UTC string.
        /// </summary>
        public async Task<long> InsertPlanAsync(string name, string? season, long? customerId, string startDate, string? endDate, string status, string? notes)
        {
            using var con = Open();
            var now = DateTime.UtcNow.ToString("O");
            var planNo = await GetNextPlanNoAsync(con);
            // The dates are stored exactly as the caller passes them, so they must already use the
            // day.month.year layout that the SQL slicing and ParseDate expect.
            return await con.ExecuteScalarAsync<long>(@"INSERT INTO ProductionPlans
(
    PlanNo, Name, Season, CustomerId, StartDate, EndDate, Status, Notes, CreatedAtUtc, UpdatedAtUtc
)
VALUES
(
    @PlanNo, @Name, @Season, @CustomerId, @StartDate, @EndDate, @Status, @Notes, @Now, @Now
);
SELECT last_insert_rowid();", new
            {
                PlanNo = planNo,
                Name = name,
                Season = NullIfWhiteSpace(season),
                CustomerId = customerId,
                StartDate = startDate,
                EndDate = NullIfWhiteSpace(endDate),
                Status = status,
                Notes = NullIfWhiteSpace(notes),
                Now = now
            });
        }

        /// <summary>
        /// Returns the number of rows changed, 0 when no plan has that id. PlanNo and CreatedAtUtc
        /// are never changed here. Optional texts are trimmed, and whitespace-only values are
        /// stored as NULL.
        /// </summary>
        public async Task<int> UpdatePlanAsync(long id, string name, string? season, long? customerId, string startDate, string? endDate, string status, string? notes)
        {
            using var con = Open();
            return await con.ExecuteAsync(@"UPDATE ProductionPlans
SET Name = @Name,
    Season = @Season,
    CustomerId = @CustomerId,
    StartDate = @StartDate,
    EndDate = @EndDate,
    Status = @Status,
    Notes = @Notes,
    UpdatedAtUtc = @Now
WHERE Id = @Id;", new
            {
                Id = id,
                Name = name,
                Season = NullIfWhiteSpace(season),
                CustomerId = customerId,
                StartDate = startDate,
                EndDate = NullIfWhiteSpace(endDate),
                Status = status,
                Notes = NullIfWhiteSpace(notes),
                Now = DateTime.UtcNow.ToString("O")
            });
        }

        /// <summary>
        /// Deletes events, then items, then the plan, inside one transaction, so the cleanup does
        /// not depend on ON DELETE CASCADE. If any statement throws before Commit, disposing the
        /// transaction rolls all of them back.
        /// </summary>
        public async Task<int> DeletePlanAsync(long id)
        {
            using var con = Open();
            using var tx = con.BeginTransaction();

            await con.ExecuteAsync(@"DELETE FROM ProductionPlanEvents
WHERE PlanItemId IN (SELECT Id FROM ProductionPlanItems WHERE PlanId = @PlanId);", new { PlanId = id }, tx);

            await con.ExecuteAsync(@"DELETE FROM ProductionPlanItems WHERE PlanId = @PlanId;", new { PlanId = id }, tx);
            var affectedPlan = await con.ExecuteAsync(@"DELETE FROM ProductionPlans WHERE Id = @Id;", new { Id = id }, tx);
            tx.Commit();
            // Only the plan delete count is returned, 0 or 1; the number of removed items and
            // events is not reported.
            return affectedPlan;
        }

        /// <summary>
        /// Inserts one item under planId and returns its new id. Whitespace-only optional texts are
        /// stored as NULL, and the quantities are stored unchanged.
        /// </summary>
        public async Task<long> InsertPlanItemAsync(
            long planId,
            string cropName,
            string? varietyName,
            string sourceType,
            long? areaId,
            double plannedQuantity,
            string unit,
            string? plannedSowingDate,
            string? plannedGerminationDate,
            string? plannedTransplantDate,
            string? plannedHarvestDate,
            string? plannedShipmentDate,
            double? actualQuantity,
            double? wasteQuantity,
            string status,
            string priority,
            string? notes)
        {
            using var con = Open();
            var now = DateTime.UtcNow.ToString("O");

            return await con.ExecuteScalarAsync<long>(@"INSERT INTO ProductionPlanItems
(
    PlanId, CropName, VarietyName, SourceType, AreaId, PlannedQuantity, Unit,
    PlannedSowingDate, PlannedGerminationDate, PlannedTransplantDate, PlannedHarvestDate, PlannedShipmentDate,
    ActualQuantity, WasteQuantity, Status, Priority, Notes, CreatedAtUtc, UpdatedAtUtc
)
VALUES
(
    @PlanId, @CropName, @VarietyName, @SourceType, @AreaId, @PlannedQuantity, @Unit,
    @PlannedSowingDate, @PlannedGerminationDate, @PlannedTransplantDate, @PlannedHarvestDate, @PlannedShipmentDate,
    @ActualQuantity, @WasteQuantity, @Status, @Priority, @Notes, @Now, @Now
);
SELECT last_insert_rowid();", new
            {
                PlanId = planId,
                CropName = cropName,
                VarietyName = NullIfWhiteSpace(varietyName),
                SourceType = sourceType,
                AreaId = areaId,
                PlannedQuantity = plannedQuantity,
                Unit = unit,
                PlannedSowingDate = NullIfWhiteSpace(plannedSowingDate),
                PlannedGerminationDate = NullIfWhiteSpace(plannedGerminationDate),
                PlannedTransplantDate = NullIfWhiteSpace(plannedTransplantDate),
                PlannedHarvestDate = NullIfWhiteSpace(plannedHarvestDate),
                PlannedShipmentDate = NullIfWhiteSpace(plannedShipmentDate),
                ActualQuantity = actualQuantity,
                WasteQuantity = wasteQuantity,
                Status = status,
                Priority = priority,
                Notes = NullIfWhiteSpace(notes),
                Now = now
            });
        }

        /// <summary>
        /// Replaces every editable column of the item and refreshes UpdatedAtUtc. PlanId and
        /// CreatedAtUtc stay as they were. Returns 0 when the id does not exist.
        /// </summary>
        public async Task<int> UpdatePlanItemAsync(
            long id,
            string cropName,
            string? varietyName,
            string sourceType,
            long? areaId,
            double plannedQuantity,
            string unit,
            string? plannedSowingDate,
            string? plannedGerminationDate,
            string? plannedTransplantDate,
            string? plannedHarvestDate,
            string? plannedShipmentDate,
            double? actualQuantity,
            double? wasteQuantity,
            string status,
            string priority,
            string? notes)
        {
            using var con = Open();

            return await con.ExecuteAsync(@"UPDATE ProductionPlanItems
SET CropName = @CropName,
    VarietyName = @VarietyName,
    SourceType = @SourceType,
    AreaId = @AreaId,
    PlannedQuantity = @PlannedQuantity,
    Unit = @Unit,
    PlannedSowingDate = @PlannedSowingDate,
    PlannedGerminationDate = @PlannedGerminationDate,
    PlannedTransplantDate = @PlannedTransplantDate,
    PlannedHarvestDate = @PlannedHarvestDate,
    PlannedShipmentDate = @PlannedShipmentDate,
    ActualQuantity = @ActualQuantity,
    WasteQuantity = @WasteQuantity,
    Status = @Status,
    Priority = @Priority,
    Notes = @Notes,
    UpdatedAtUtc = @Now
WHERE Id = @Id;", new
            {
                Id = id,
                CropName = cropName,
                VarietyName = NullIfWhiteSpace(varietyName),
                SourceType = sourceType,
                AreaId = areaId,
                PlannedQuantity = plannedQuantity,
                Unit = unit,
                PlannedSowingDate = NullIfWhiteSpace(plannedSowingDate),
                PlannedGerminationDate = NullIfWhiteSpace(plannedGerminationDate),
                PlannedTransplantDate = NullIfWhiteSpace(plannedTransplantDate),
                PlannedHarvestDate = NullIfWhiteSpace(plannedHarvestDate),
                PlannedShipmentDate = NullIfWhiteSpace(plannedShipmentDate),
                ActualQuantity = actualQuantity,
                WasteQuantity = wasteQuantity,
                Status = status,
                Priority = priority,
                Notes = NullIfWhiteSpace(notes),
                Now = DateTime.UtcNow.ToString("O")
            });
        }

        /// <summary>
        /// Removes the item's events before the item, in one transaction, the same order
        /// DeletePlanAsync uses. Returns 0 or 1.
        /// </summary>
        public async Task<int> DeletePlanItemAsync(long id)
        {
            using var con = Open();
            using var tx = con.BeginTransaction();
            await con.ExecuteAsync(@"DELETE FROM ProductionPlanEvents WHERE PlanItemId = @PlanItemId;", new { PlanItemId = id }, tx);
            var affected = await con.ExecuteAsync(@"DELETE FROM ProductionPlanItems WHERE Id = @Id;", new { Id = id }, tx);
            tx.Commit();
            return affected;
        }

        /// <summary>
        /// Turns each open item (neither Completed nor Cancelled) into up to five tasks, one for
        /// each planned date that parses. Past dates are kept with a negative DaysRemaining, so
        /// overdue work sorts first. For example, a harvest two days ago gives -2, ahead of a
        /// sowing due today at 0.
        /// </summary>
        public async Task<IReadOnlyList<ProductionUpcomingTaskRow>> GetUpcomingTasksAsync(int maxRows = 40)
        {
            var items = await GetPlanItemsAsync();
            var today = DateTime.Today;
            var tasks = new List<ProductionUpcomingTaskRow>();

            // Dates that are empty or don't parse produce no task, so an item with only a harvest
            // date adds a single row.
            void Add(ProductionPlanItemRow item, string? dueDate, string taskType)
            {
                var parsedDueDate = ParseDate(dueDate);
                if (parsedDueDate is null)
                    return;

                tasks.Add(new ProductionUpcomingTaskRow
                {
                    PlanItemId = item.Id,
                    PlanNo = item.PlanNo,
                    CropName = item.CropName,
                    VarietyName = item.VarietyName,
                    AreaName = item.AreaName,
                    TaskType = taskType,
                    DueDate = dueDate ?? string.Empty,
                    Status = item.Status,
                    DaysRemaining = (parsedDueDate.Value.Date - today).Days
                });
            }

            // `is not "Completed" and not "Cancelled"` is one pattern, so only those two statuses
            // are skipped, and a null status is kept.
            foreach (var item in items.Where(x => x.Status is not "Completed" and not "Cancelled"))
            {
                Add(item, item.PlannedSowingDate, "Sowing");
                Add(item, item.PlannedGerminationDate, "Germination");
                Add(item, item.PlannedTransplantDate, "Transplant");
                Add(item, item.PlannedHarvestDate, "Harvest");
                Add(item, item.PlannedShipmentDate, "Shipment");
            }

            // Take(maxRows) cuts the list after sorting, so zero or a negative value returns an
            // empty list.
            return tasks
                .OrderBy(x => x.DaysRemaining)
                .ThenBy(x => ParseDate(x.DueDate) ?? DateTime.MaxValue)
                .Take(maxRows)
                .ToList();
        }

        /// <summary>
        /// Filters the full item list by the row's own IsDelayed property rather than by SQL.
        /// </summary>
        public async Task<IReadOnlyList<ProductionPlanItemRow>> GetDelayedItemsAsync()
        {
            var items = await GetPlanItemsAsync();
            return items.Where(x => x.IsDelayed).ToList();
        }

        /// <summary>
        /// Checks only items whose status is Planned or InProgress. Each item yields at most one
        /// warning: an item without an area can only get AreaMissing, and an item with an area can
        /// only get Overlap.
        /// </summary>
        public async Task<IReadOnlyList<ProductionCapacityWarningRow>> GetCapacityWarningsAsync()
        {
            var items = await GetPlanItemsAsync();
            var warnings = new List<ProductionCapacityWarningRow>();
            var activeItems = items.Where(x => x.Status is "Planned" or "InProgress").ToList();

            foreach (var item in activeItems)
            {
                // The 10000 threshold is compared with PlannedQuantity whatever its Unit is.
                if (item.AreaId is null && item.PlannedQuantity >= 10000)
                {
                    warnings.Add(new ProductionCapacityWarningRow
                    {
                        PlanItemId = item.Id,
                        AreaId = null,
                        AreaName = null,
                        WarningType = "AreaMissing",
                        WarningMessage = "Planlanan miktar yüksek ancak alan seçilmedi."
                    });
                }

                if (item.AreaId is null)
                    continue;

                // Every other active item in the same area is compared with this one, so the cost
                // is quadratic in the number of active items. When two items overlap, each of them
                // gets its own Overlap warning. The status test here repeats the filter that built
                // activeItems.
                var overlaps = activeItems.Any(other =>
                    other.Id != item.Id &&
                    other.AreaId == item.AreaId &&
                    other.Status is "Planned" or "InProgress" &&
                    RangesOverlap(item, other));

                if (overlaps)
                {
                    warnings.Add(new ProductionCapacityWarningRow
                    {
                        PlanItemId = item.Id,
                        AreaId = item.AreaId,
                        AreaName = item.AreaName,
                        WarningType = "Overlap",
                        WarningMessage = "Bu alanda aynı tarih aralığında başka aktif planlar bulunuyor."
                    });
                }
            }

            return warnings;
        }

        /// <summary>
        /// Returns the events of one item, sorted by EventDate as stored text and then by newest
        /// Id.
        /// </summary>
        public async Task<IReadOnlyList<ProductionPlanEventRow>> GetPlanEventsAsync(long planItemId)
        {
            using var con = Open();
            return (await con.QueryAsync<ProductionPlanEventRow>(@"SELECT Id, PlanItemId, EventType, EventDate, RelatedOperationId, Notes, CreatedAtUtc
FROM ProductionPlanEvents
WHERE PlanItemId = @PlanItemId
ORDER BY EventDate DESC, Id DESC;", new { PlanItemId = planItemId })).ToList();
        }

        /// <summary>
        /// The eventDate is stored as given, without trimming, while blank notes become NULL.
        /// Returns the new event id.
        /// </summary>
        public async Task<long> InsertPlanEventAsync(long planItemId, string eventType, string eventDate, long? relatedOperationId, string? notes)
        {
            using var con = Open();
            return await con.ExecuteScalarAsync<long>(@"INSERT INTO ProductionPlanEvents
(
    PlanItemId, EventType, EventDate, RelatedOperationId, Notes, CreatedAtUtc
)
VALUES
(
    @PlanItemId, @EventType, @EventDate, @RelatedOperationId, @Notes, @Now
);
SELECT last_insert_rowid();", new
            {
                PlanItemId = planItemId,
                EventType = eventType,
                EventDate = eventDate,
                RelatedOperationId = relatedOperationId,
                Notes = NullIfWhiteSpace(notes),
                Now = DateTime.UtcNow.ToString("O")
            });
        }

        /// <summary>
        /// Opens several connections in turn: plans, then all items, then the area total.
        /// PlannedTotalQuantity adds up every item whatever its status or unit, while
        /// UsedCapacityPercent counts only m2 items.
        /// </summary>
        public async Task<ProductionPlanningSummaryRow> GetSummaryAsync()
        {
            var plans = await GetPlansAsync();
            var items = await GetPlanItemsAsync();
            var delayed = items.Count(x => x.IsDelayed);
            var shipmentThisMonth = CountShipmentsThisMonth(items);
            var plannedTotal = items.Sum(x => x.PlannedQuantity);
            var capacityPercent = await GetUsedCapacityPercentAsync(items);

            return new ProductionPlanningSummaryRow
            {
                ActivePlanCount = plans.Count(x => x.Status == "Active"),
                DelayedItemCount = delayed,
                ShipmentDueThisMonth = shipmentThisMonth,
                UsedCapacityPercent = capacityPercent,
                PlannedTotalQuantity = plannedTotal
            };
        }

        /// <summary>
        /// Works out the same number InsertPlanAsync would use, but on its own connection; nothing
        /// is reserved, so a later insert may receive a different number.
        /// </summary>
        public async Task<string> GetNextPlanNoAsync()
        {
            using var con = Open();
            return await GetNextPlanNoAsync(con);
        }

        /// <summary>
        /// Looks for the newest UretimPartileri row whose product name matches cropName ignoring
        /// case, preferring one whose variety also matches. cropName must not be null, because it
        /// is trimmed before the query runs.
        /// </summary>
        public async Task<long?> FindSuggestedProductionBatchIdAsync(string cropName, string? varietyName)
        {
            using var con = Open();

            // A null or blank variety turns off the variety test, so this query then returns the
            // same row as the fallback below.
            var exactMatch = await con.ExecuteScalarAsync<long?>(@"SELECT Id
FROM UretimPartileri
WHERE lower(UrunAdi) = lower(@CropName)
  AND (@VarietyName IS NULL OR lower(IFNULL(CesitAdi, '')) = lower(@VarietyName))
ORDER BY Id DESC
LIMIT 1;", new
            {
                CropName = cropName.Trim(),
                VarietyName = string.IsNullOrWhiteSpace(varietyName) ? null : varietyName.Trim()
            });

            if (exactMatch is not null)
                return exactMatch;

            // Runs only when no crop-and-variety match exists: it ignores the variety and returns
            // the newest batch for the crop, or null when there is none.
            return await con.ExecuteScalarAsync<long?>(@"SELECT Id
FROM UretimPartileri
WHERE lower(UrunAdi) = lower(@CropName)
ORDER BY Id DESC
LIMIT 1;", new
            {
                CropName = cropName.Trim()
            });
        }

        /// <summary>
        /// Numbers restart each local calendar year, with a four-digit zero-padded counter after
        /// the "PLAN-&lt;year&gt;-" prefix. For example, a last number of "PLAN-&lt;year&gt;-0041"
        /// splits on '-' into a last token "0041", which parses to 41 and gives
        /// "PLAN-&lt;year&gt;-0042".
        /// </summary>
        private async Task<string> GetNextPlanNoAsync(SqliteConnection con)
        {
            var year = DateTime.Today.Year;
            var prefix = $"PLAN-{year}-";
            // Sorting PlanNo as text puts the highest counter first only while counters keep the
            // same zero-padded width.
            var lastPlanNo = await con.ExecuteScalarAsync<string?>(@"SELECT PlanNo
FROM ProductionPlans
WHERE PlanNo LIKE @Prefix || '%'
ORDER BY PlanNo DESC
LIMIT 1;", new { Prefix = prefix });

            // With no plan this year, or with a last token that is not an integer, numbering
            // starts at 0001.
            var nextNumber = 1;
            if (!string.IsNullOrWhiteSpace(lastPlanNo))
            {
                var lastToken = lastPlanNo.Split('-', StringSplitOptions.None).LastOrDefault();
                if (int.TryParse(lastToken, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed))
                    nextNumber = parsed + 1;
            }

            return $"{prefix}{nextNumber:0000}";
        }

        /// <summary>
        /// Counts open items whose shipment date falls in the current local month, including days
        /// of this month that have already passed.
        /// </summary>
        private static int CountShipmentsThisMonth(IEnumerable<ProductionPlanItemRow> items)
        {
            var today = DateTime.Today;
            return items.Count(item =>
            {
                var d = ParseDate(item.PlannedShipmentDate);
                return d.HasValue &&
                       d.Value.Year == today.Year &&
                       d.Value.Month == today.Month &&
                       item.Status is not "Completed" and not "Cancelled";
            });
        }

        /// <summary>
        /// Divides the m2 quantity of Planned, InProgress and Completed items by the total
        /// Metrekare of all areas and rounds to one decimal. For example, 1500 planned over 6000
        /// total gives 25.0. The result is not capped, so it can go above 100.
        /// </summary>
        private async Task<double> GetUsedCapacityPercentAsync(IReadOnlyList<ProductionPlanItemRow> items)
        {
            using var con = Open();
            var totalAreaM2 = await con.ExecuteScalarAsync<double?>(@"SELECT COALESCE(SUM(Metrekare), 0) FROM Alanlar WHERE Metrekare IS NOT NULL;");
            // A zero or missing area total returns 0 instead of dividing by zero.
            if (totalAreaM2 is null || totalAreaM2.Value <= 0)
                return 0;

            var planned = items
                .Where(x => x.Status is "Planned" or "InProgress" or "Completed")
                .Where(x => string.Equals(NormalizeUnit(x.Unit), "m2", StringComparison.OrdinalIgnoreCase))
                .Sum(x => x.PlannedQuantity);

            return Math.Round((planned / totalAreaM2.Value) * 100.0, 1);
        }

        /// <summary>
        /// Trims real values. Blank values and the literal "Tum" or "Tüm" become null, which the
        /// SQL reads as "match all".
        /// </summary>
        private static string? NormalizeFilter(string? value)
            => string.IsNullOrWhiteSpace(value) || value == "Tum" || value == "Tüm" ? null : value.Trim();

        private static string? NullIfWhiteSpace(string? value)
            => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

        /// <summary>
        /// Tries the tr-TR culture first, where "05.03.YYYY" reads as day 5 of March. It falls back
        /// to the invariant culture for text tr-TR rejects. Any time part is dropped, and the
        /// result is null for blank or unparseable text.
        /// </summary>
        private static DateTime? ParseDate(string? text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return null;

            if (DateTime.TryParse(
                    text,
                    CultureInfo.GetCultureInfo("tr-TR"),
                    DateTimeStyles.None,
                    out var trDate))
            {
                return trDate.Date;
            }

            return DateTime.TryParse(
                text,
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out var invariantDate)
                    ? invariantDate.Date
                    : null;
        }

        /// <summary>
        /// Builds an inclusive span for each item. The start is the first parseable date among
        /// sowing, transplant, harvest and shipment, or today if none parses. The end is the first
        /// parseable date among shipment, harvest and transplant, or the start itself. Germination
        /// is never used. Spans that share one day count as overlapping: items spanning 01.03 to
        /// 10.03 and 10.03 to 20.03 overlap.
        /// </summary>
        private static bool RangesOverlap(ProductionPlanItemRow left, ProductionPlanItemRow right)
        {
            var leftStart = ParseDate(left.PlannedSowingDate) ?? ParseDate(left.PlannedTransplantDate) ?? ParseDate(left.PlannedHarvestDate) ?? ParseDate(left.PlannedShipmentDate) ?? DateTime.Today;
            var leftEnd = ParseDate(left.PlannedShipmentDate) ?? ParseDate(left.PlannedHarvestDate) ?? ParseDate(left.PlannedTransplantDate) ?? leftStart;
            var rightStart = ParseDate(right.PlannedSowingDate) ?? ParseDate(right.PlannedTransplantDate) ?? ParseDate(right.PlannedHarvestDate) ?? ParseDate(right.PlannedShipmentDate) ?? DateTime.Today;
            var rightEnd = ParseDate(right.PlannedShipmentDate) ?? ParseDate(right.PlannedHarvestDate) ?? ParseDate(right.PlannedTransplantDate) ?? rightStart;

            return leftStart.Date <= rightEnd.Date && rightStart.Date <= leftEnd.Date;
        }

        /// <summary>
        /// Null becomes empty, the text is trimmed and lowercased, and the superscript two is
        /// replaced by the digit 2.
        /// </summary>
        private static string NormalizeUnit(string? value)
            => (value ?? string.Empty).Trim().ToLowerInvariant().Replace("²", "2");

        /// <summary>
        /// The table name and the column list are inserted into the command text, because SQLite
        /// cannot bind identifiers or DDL as parameters. Every caller here passes constant strings.
        /// </summary>
        private static void CreateTableIfMissing(SqliteConnection con, string tableName, string schema)
        {
            using var cmd = con.CreateCommand();
            cmd.CommandText = $"CREATE TABLE IF NOT EXISTS {tableName} ({schema});";
            cmd.ExecuteNonQuery();
        }
    }
}
