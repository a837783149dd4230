/*
 * Reads and writes stock items and their lots in SQLite through Dapper, which maps result columns
 * by name onto the row classes declared here. Each public method opens its own connection through
 * Open, runs one statement or batch, and disposes the connection on return. No state is shared
 * between calls, and calls can be made in any order. Items and lots are switched on and off
 * through an integer Active column instead of being deleted. The plain readers return only Active
 * = 1 rows, while the management readers can include inactive ones.
 */
using Dapper;
using Microsoft.Data.Sqlite;

namespace QuateVel.Data;

/// <summary>
/// One StockLots row as GetLotsAsync selects it. Active holds the stored integer flag, which the
/// writers here set to 1 or 0. Dates stay as the text stored in the table.
/// </summary>
public sealed class StockLotRow
{
    public long Id { get; init; }
    public long StockItemId { get; init; }
    public string? LotNo { get; init; }
    public long? DepotId { get; init; }
    public double CurrentQuantity { get; init; }
    public string Unit { get; init; } = string.Empty;
    public string? ExpireDate { get; init; }
    public long Active { get; init; }
    public string? Notes { get; init; }
    public string CreatedAtUtc { get; init; } = string.Empty;
    public string? UpdatedAtUtc { get; init; }
}

public sealed class StockItemManagementRow
{
    public long Id { get; init; }
    public string Name { get; init; } = string.Empty;
    public string Category { get; init; } = string.Empty;

    /// <summary>
    /// Maps a stored category code to its display text. Any code not listed, including an empty
    /// string, is returned unchanged.
    /// </summary>
    public string CategoryDisplay => Category switch
    {
        "Ilac" => "İlaç",
        "Gubre" => "Gübre",
        "Biyoteknik" => "Biyoteknik",
        "Sarf" => "Sarf",
        "Diger" => "Diğer",
        _ => Category
    };

    public string Unit { get; init; } = string.Empty;
    public long? SupplierId { get; init; }
    public long Active { get; init; }
    public string? Notes { get; init; }
    public string CreatedAtUtc { get; init; } = string.Empty;
    public string? UpdatedAtUtc { get; init; }
    public string? SupplierName { get; init; }
}

/// <summary>
/// A lot joined with its item's name and category and, where one matches, its depot's name.
/// DepotName is null when DepotId is null or matches no Depolar row.
/// </summary>
public sealed class StockLotManagementRow
{
    public long Id { get; init; }
    public long StockItemId { get; init; }
    public string? LotNo { get; init; }
    public long? DepotId { get; init; }
    public double CurrentQuantity { get; init; }
    public string Unit { get; init; } = string.Empty;
    public string? ExpireDate { get; init; }
    public long Active { get; init; }
    public string? Notes { get; init; }
    public string CreatedAtUtc { get; init; } = string.Empty;
    public string? UpdatedAtUtc { get; init; }

    public string StockItemName { get; init; } = string.Empty;
    public string StockItemCategory { get; init; } = string.Empty;

    /// <summary>
    /// Same mapping as StockItemManagementRow.CategoryDisplay, applied to the joined item's
    /// category, so the two switches have to be changed together.
    /// </summary>
    public string StockItemCategoryDisplay => StockItemCategory switch
    {
        "Ilac" => "İlaç",
        "Gubre" => "Gübre",
        "Biyoteknik" => "Biyoteknik",
        "Sarf" => "Sarf",
        "Diger" => "Diğer",
        _ => StockItemCategory
    };

    public string? DepotName { get; init; }
}

public sealed class StockItemsRepository
{
    /// <summary>
    /// Returns an already opened connection that the caller owns. Every method disposes it with a
    /// using declaration, so it is closed even when the query throws.
    /// </summary>
    private SqliteConnection Open()
    {
        var con = new SqliteConnection(DbPaths.GetConnectionString());
        con.Open();
        return con;
    }

    public async Task<IReadOnlyList<StockItemRow>> GetItemsAsync()
    {
        using var con = Open();

        const string sql = @"
SELECT Id, Name, Category, Unit, SupplierId, Active, Notes, CreatedAtUtc, UpdatedAtUtc
FROM StockItems
WHERE Active = 1
ORDER BY Name, Id;
";

        var rows = await con.QueryAsync<StockItemRow>(sql);
        return rows.ToList();
    }

    public async Task<IReadOnlyList<StockItemRow>> GetItemsByCategoryAsync(string category)
    {
        using var con = Open();

        const string sql = @"
SELECT Id, Name, Category, Unit, SupplierId, Active, Notes, CreatedAtUtc, UpdatedAtUtc
FROM StockItems
WHERE Active = 1
  AND Category = @Category
ORDER BY Name, Id;
";

        var rows = await con.QueryAsync<StockItemRow>(sql, new { Category = category });
        return rows.ToList();
    }

    public async Task<IReadOnlyList<StockLotRow>> GetLotsAsync(long stockItemId)
    {
        using var con = Open();

        // A null ExpireDate is replaced by a far-future sentinel, so undated lots sort after dated
        // ones. The comparison is on text, so dated lots come out in expiry order only when
        // ExpireDate is stored year first. Id breaks ties.
        const string sql = @"
SELECT Id, StockItemId, LotNo, DepotId, CurrentQuantity, Unit, ExpireDate, Active, Notes, CreatedAtUtc, UpdatedAtUtc
FROM StockLots
WHERE StockItemId = @StockItemId
  AND Active = 1
ORDER BY COALESCE(ExpireDate, '9999-12-31'), Id;
";

        var rows = await con.QueryAsync<StockLotRow>(sql, new { StockItemId = stockItemId });
        return rows.ToList();
    }

    public async Task<IReadOnlyList<StockItemManagementRow>> GetManagementItemsAsync(bool includeInactive = true)
    {
        using var con = Open();

        // The flag is sent as 1 or 0 to match the comparison with 1, and with 0 only active items
        // remain. Active DESC lists active items first, and items with equal names show the newest
        // Id first. The LEFT JOIN keeps items with no matching supplier and leaves their
        // SupplierName null.
        const string sql = @"
SELECT si.Id,
       si.Name,
       si.Category,
       si.Unit,
       si.SupplierId,
       si.Active,
       si.Notes,
       si.CreatedAtUtc,
       si.UpdatedAtUtc,
       t.Ad AS SupplierName
FROM StockItems si
LEFT JOIN Tedarikciler t ON t.Id = si.SupplierId
WHERE (@IncludeInactive = 1 OR si.Active = 1)
ORDER BY si.Active DESC, si.Name ASC, si.Id DESC;
";

        var rows = await con.QueryAsync<StockItemManagementRow>(
            sql,
            new { IncludeInactive = includeInactive ? 1 : 0 });

        return rows.ToList();
    }

    public async Task<IReadOnlyList<StockLotManagementRow>> GetLotsWithItemAndDepotAsync(
        long? stockItemId = null,
        bool includeInactiveLots = true)
    {
        using var con = Open();

        // A null stockItemId makes the first condition true for every row, so lots of all items
        // are returned. The INNER JOIN drops any lot whose StockItemId matches no item. The item's
        // own Active flag is not checked, so lots of an inactive item are still listed.
        const string sql = @"
SELECT sl.Id,
       sl.StockItemId,
       sl.LotNo,
       sl.DepotId,
       sl.CurrentQuantity,
       sl.Unit,
       sl.ExpireDate,
       sl.Active,
       sl.Notes,
       sl.CreatedAtUtc,
       sl.UpdatedAtUtc,
       si.Name AS StockItemName,
       si.Category AS StockItemCategory,
       d.Ad AS DepotName
FROM StockLots sl
INNER JOIN StockItems si ON si.Id = sl.StockItemId
LEFT JOIN Depolar d ON d.Id = sl.DepotId
WHERE (@StockItemId IS NULL OR sl.StockItemId = @StockItemId)
  AND (@IncludeInactiveLots = 1 OR sl.Active = 1)
ORDER BY si.Name ASC, COALESCE(sl.ExpireDate, '9999-12-31') ASC, sl.Id DESC;
";

        var rows = await con.QueryAsync<StockLotManagementRow>(
            sql,
            new
            {
                StockItemId = stockItemId,
                IncludeInactiveLots = includeInactiveLots ? 1 : 0
            });

        return rows.ToList();
    }

    /// <summary>
    /// Reads a lot's quantity whatever its Active flag. Reading into double? turns a missing row
    /// into 0, so an unknown Id and an empty lot give the same result.
    /// </summary>
    public async Task<double> GetAvailableQuantityAsync(long stockLotId)
    {
        using var con = Open();

        const string sql = @"
SELECT CurrentQuantity
FROM StockLots
WHERE Id = @Id;
";

        var value = await con.ExecuteScalarAsync<double?>(sql, new { Id = stockLotId });
        return value ?? 0;
    }

    public async Task<long> InsertItemAsync(
        string name,
        string category,
        string unit,
        long? supplierId,
        string? notes,
        bool active = true)
    {
        using var con = Open();

        var now = DateTime.UtcNow.ToString("O");

        // The INSERT and last_insert_rowid() run as one batch on the same connection. The INSERT
        // yields no result row, so the scalar read is the new row's Id. CreatedAtUtc and
        // UpdatedAtUtc both get the single timestamp taken above.
        const string sql = @"
INSERT INTO StockItems
(
    Name, Category, Unit, SupplierId, Active, Notes, CreatedAtUtc, UpdatedAtUtc
)
VALUES
(
    @Name, @Category, @Unit, @SupplierId, @Active, @Notes, @CreatedAtUtc, @UpdatedAtUtc
);
SELECT last_insert_rowid();
";

        return await con.ExecuteScalarAsync<long>(sql, new
        {
            Name = name,
            Category = category,
            Unit = unit,
            SupplierId = supplierId,
            Active = active ? 1 : 0,
            Notes = notes,
            CreatedAtUtc = now,
            UpdatedAtUtc = now
        });
    }

    /// <summary>
    /// Overwrites every editable column and UpdatedAtUtc but keeps CreatedAtUtc. Returns 1 when the
    /// Id exists and 0 otherwise. Unlike the lot writers, the strings are stored untrimmed.
    /// </summary>
    public async Task<int> UpdateItemAsync(
        long id,
        string name,
        string category,
        string unit,
        long? supplierId,
        string? notes,
        bool active)
    {
        using var con = Open();

        const string sql = @"
UPDATE StockItems
SET Name = @Name,
    Category = @Category,
    Unit = @Unit,
    SupplierId = @SupplierId,
    Active = @Active,
    Notes = @Notes,
    UpdatedAtUtc = @UpdatedAtUtc
WHERE Id = @Id;
";

        return await con.ExecuteAsync(sql, new
        {
            Id = id,
            Name = name,
            Category = category,
            Unit = unit,
            SupplierId = supplierId,
            Active = active ? 1 : 0,
            Notes = notes,
            UpdatedAtUtc = DateTime.UtcNow.ToString("O")
        });
    }

    public async Task<long> InsertLotAsync(
        long stockItemId,
        string? lotNo,
        long? depotId,
        double currentQuantity,
        string unit,
        string? expireDate,
        string? notes = null,
        bool active = true)
    {
        using var con = Open();

        var now = DateTime.UtcNow.ToString("O");

        const string sql = @"
INSERT INTO StockLots
(
    StockItemId, LotNo, DepotId, CurrentQuantity, Unit, ExpireDate, Active, Notes, CreatedAtUtc, UpdatedAtUtc
)
VALUES
(
    @StockItemId, @LotNo, @DepotId, @CurrentQuantity, @Unit, @ExpireDate, @Active, @Notes, @CreatedAtUtc, @UpdatedAtUtc
);
SELECT last_insert_rowid();
";

        // Blank or whitespace-only LotNo, ExpireDate and Notes become NULL, and other values are
        // trimmed: "  " stores NULL and " A1 " stores "A1". A NULL ExpireDate then sorts last in
        // the lot readers. Unit and quantity are stored as given.
        return await con.ExecuteScalarAsync<long>(sql, new
        {
            StockItemId = stockItemId,
            LotNo = string.IsNullOrWhiteSpace(lotNo) ? null : lotNo.Trim(),
            DepotId = depotId,
            CurrentQuantity = currentQuantity,
            Unit = unit,
            ExpireDate = string.IsNullOrWhiteSpace(expireDate) ? null : expireDate.Trim(),
            Active = active ? 1 : 0,
            Notes = string.IsNullOrWhiteSpace(notes) ? null : notes.Trim(),
            CreatedAtUtc = now,
            UpdatedAtUtc = now
        });
    }

    /// <summary>
    /// Replaces every column, including StockItemId, so a lot can be moved to another item. Because
    /// active defaults to true, a call that omits it leaves the lot active. Returns 0 for an
    /// unknown Id.
    /// </summary>
    public async Task<int> UpdateLotAsync(
        long id,
        long stockItemId,
        string? lotNo,
        long? depotId,
        double currentQuantity,
        string unit,
        string? expireDate,
        string? notes = null,
        bool active = true)
    {
        using var con = Open();

        const string sql = @"
UPDATE StockLots
SET StockItemId = @StockItemId,
    LotNo = @LotNo,
    DepotId = @DepotId,
    CurrentQuantity = @CurrentQuantity,
    Unit = @Unit,
    ExpireDate = @ExpireDate,
    Active = @Active,
    Notes = @Notes,
    UpdatedAtUtc = @UpdatedAtUtc
WHERE Id = @Id;
";

        return await con.ExecuteAsync(sql, new
        {
            Id = id,
            StockItemId = stockItemId,
            LotNo = string.IsNullOrWhiteSpace(lotNo) ? null : lotNo.Trim(),
            DepotId = depotId,
            CurrentQuantity = currentQuantity,
            Unit = unit,
            ExpireDate = string.IsNullOrWhiteSpace(expireDate) ? null : expireDate.Trim(),
            Active = active ? 1 : 0,
            Notes = string.IsNullOrWhiteSpace(notes) ? null : notes.Trim(),
            UpdatedAtUtc = DateTime.UtcNow.ToString("O")
        });
    }

    /// <summary>
    /// Changes only the StockItems row, so the item's lots keep their own Active values and
    /// GetLotsAsync still returns them.
    /// </summary>
    public async Task<int> SetItemActiveAsync(long id, bool active)
    {
        using var con = Open();

        const string sql = @"
UPDATE StockItems
SET Active = @Active,
    UpdatedAtUtc = @UpdatedAtUtc
WHERE Id = @Id;
";

        return await con.ExecuteAsync(sql, new
        {
            Id = id,
            Active = active ? 1 : 0,
            UpdatedAtUtc = DateTime.UtcNow.ToString("O")
        });
    }

    /// <summary>
    /// An inactive lot drops out of GetLotsAsync but still appears in GetLotsWithItemAndDepotAsync
    /// when inactive lots are included.
    /// </summary>
    public async Task<int> SetLotActiveAsync(long id, bool active)
    {
        using var con = Open();

        const string sql = @"
UPDATE StockLots
SET Active = @Active,
    UpdatedAtUtc = @UpdatedAtUtc
WHERE Id = @Id;
";

        return await con.ExecuteAsync(sql, new
        {
            Id = id,
            Active = active ? 1 : 0,
            UpdatedAtUtc = DateTime.UtcNow.ToString("O")
        });
    }
}
