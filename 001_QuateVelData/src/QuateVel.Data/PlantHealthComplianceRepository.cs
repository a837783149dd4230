/*
 * Reads and writes rows of BitkiKorumaUygulamalari and keeps two linked tables,
 * PestisitKullanimKayitlari and KarantinaKayitlari, in step with them through KaynakUygulamaId.
 * Each public method opens its own SQLite connection through Open and disposes it before
 * returning. The insert, update and sync methods run inside one transaction: they check that the
 * batch and any area exist, write the main row, then upsert or deactivate the linked rows before
 * committing. Rows are never deleted: AktifMi = 0 marks them removed, and the list query reads
 * only rows with AktifMi = 1. UpsertFromProductionEventAsync and SoftDeleteByProductionEventAsync
 * do the same work keyed by KaynakUretimOlayiId instead of the row Id.
 */
using QuateVel.Core;
using Dapper;
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace QuateVel.Data;

/// <summary>
/// Holds no fields, so instances share nothing; all state lives in the database reached through
/// DbPaths.
/// </summary>
public sealed class PlantHealthComplianceRepository
{
    /// <summary>
    /// Builds and opens a fresh connection on every call; the caller owns it and disposes it with
    /// using, so no connection or transaction is shared between public methods.
    /// </summary>
    private SqliteConnection Open()
    {
        var con = new SqliteConnection(DbPaths.GetConnectionString());
        con.Open();
        return con;
    }

    /// <summary>
    /// Returns active applications with the batch number, area name and applying user's name joined
    /// in, optionally narrowed to one batch, one area and a text match. Each filter left null
    /// places no restriction.
    /// </summary>
    public async Task<IReadOnlyList<PlantHealthApplicationRow>> GetApplicationsAsync(
        long? productionBatchId = null,
        long? areaId = null,
        string? search = null)
    {
        using var con = Open();
        // The INNER JOIN drops applications whose batch row is missing, while the LEFT JOINs keep
        // rows without an area or user and leave AlanAd or UygulamayiYapanKullaniciAdi NULL.
        // IFNULL turns NULL columns into '' so their LIKE is plainly false and the OR chain still
        // works. Results are newest application date first, with Id breaking ties.
        const string sql = @"SELECT
    u.Id,
    u.KaynakUretimOlayiId,
    u.UretimPartisiId,
    p.PartiNo,
    u.AlanId,
    a.Ad AS AlanAd,
    u.UrunAdi,
    u.ZararliVeyaHastalikAdi,
    u.KullanilanUrunAdi,
    u.EtkenMadde,
    u.UygulamaTarihi,
    u.Doz,
    u.KullanilanMiktar,
    u.Birim,
    u.UygulamayiYapanKullaniciId,
    k.AdSoyad AS UygulamayiYapanKullaniciAdi,
    u.SorumluMuhendisAdi,
    u.KarantinaSuresiGun,
    u.GuvenliHasatTarihi,
    u.Notlar,
    u.OlusturmaTarihi,
    u.GuncellemeTarihi,
    u.AktifMi
FROM BitkiKorumaUygulamalari u
INNER JOIN UretimPartileri p ON p.Id = u.UretimPartisiId
LEFT JOIN Alanlar a ON a.Id = u.AlanId
LEFT JOIN Kullanicilar k ON k.Id = u.UygulamayiYapanKullaniciId
WHERE u.AktifMi = 1
  AND (@UretimPartisiId IS NULL OR u.UretimPartisiId = @UretimPartisiId)
  AND (@AlanId IS NULL OR u.AlanId = @AlanId)
  AND (
        @Search IS NULL
        OR p.PartiNo LIKE '%' || @Search || '%'
        OR u.UrunAdi LIKE '%' || @Search || '%'
        OR IFNULL(a.Ad, '') LIKE '%' || @Search || '%'
        OR IFNULL(u.ZararliVeyaHastalikAdi, '') LIKE '%' || @Search || '%'
        OR IFNULL(u.KullanilanUrunAdi, '') LIKE '%' || @Search || '%'
        OR IFNULL(u.EtkenMadde, '') LIKE '%' || @Search || '%'
        OR IFNULL(u.SorumluMuhendisAdi, '') LIKE '%' || @Search || '%'
      )
ORDER BY u.UygulamaTarihi DESC, u.Id DESC;";

        // A blank or whitespace-only search becomes NULL, which disables the text filter.
        // Otherwise it is trimmed, so "  ab " is matched as '%ab%' against each listed column.
        var rows = await con.QueryAsync<PlantHealthApplicationRow>(sql, new
        {
            UretimPartisiId = productionBatchId,
            AlanId = areaId,
            Search = string.IsNullOrWhiteSpace(search) ? null : search.Trim()
        });

        // Materializes the rows so the list stays usable after the connection is disposed at the
        // end of this method.
        return rows.ToList();
    }

    /// <summary>
    /// Creates a manually entered application, plus its pesticide-usage row and, when
    /// quarantineDays is positive, its quarantine row. Returns the new application Id.
    /// </summary>
    public async Task<long> InsertApplicationAsync(
        long productionBatchId,
        long? areaId,
        string productName,
        string? pestOrDiseaseName,
        string usedProductName,
        string? activeIngredient,
        string applicationDate,
        string? dose,
        double? usedAmount,
        string? unit,
        long appliedByUserId,
        string? responsibleEngineerName,
        int? quarantineDays,
        string? safeHarvestDate,
        string? notes)
    {
        using var con = Open();
        // All writes below commit together. If any step throws before Commit, disposing the
        // uncommitted transaction rolls them all back, so no half-linked rows remain.
        using var tx = con.BeginTransaction();

        // Both checks run before any write and throw InvalidOperationException when the batch or a
        // given area is missing.
        await EnsureProductionBatchExistsAsync(con, tx, productionBatchId);
        await EnsureAreaExistsAsync(con, tx, areaId);

        // One UTC round-trip ("O") timestamp is shared by every row written in this call, so
        // created and updated times match across the three tables.
        var now = DateTime.UtcNow.ToString("O");

        // last_insert_rowid() runs on the same connection right after the INSERT, so it returns
        // this row's Id.
        const string insertSql = @"INSERT INTO BitkiKorumaUygulamalari
(
    KaynakUretimOlayiId,
    UretimPartisiId,
    AlanId,
    UrunAdi,
    ZararliVeyaHastalikAdi,
    KullanilanUrunAdi,
    EtkenMadde,
    UygulamaTarihi,
    Doz,
    KullanilanMiktar,
    Birim,
    UygulamayiYapanKullaniciId,
    SorumluMuhendisAdi,
    KarantinaSuresiGun,
    GuvenliHasatTarihi,
    Notlar,
    OlusturmaTarihi,
    GuncellemeTarihi,
    AktifMi
)
VALUES
(
    @KaynakUretimOlayiId,
    @UretimPartisiId,
    @AlanId,
    @UrunAdi,
    @ZararliVeyaHastalikAdi,
    @KullanilanUrunAdi,
    @EtkenMadde,
    @UygulamaTarihi,
    @Doz,
    @KullanilanMiktar,
    @Birim,
    @UygulamayiYapanKullaniciId,
    @SorumluMuhendisAdi,
    @KarantinaSuresiGun,
    @GuvenliHasatTarihi,
    @Notlar,
    @OlusturmaTarihi,
    @GuncellemeTarihi,
    1
);
SELECT last_insert_rowid();";

        // The first null is the Id, which the INSERT does not use. The second null leaves
        // KaynakUretimOlayiId empty, because a manual entry has no source production event.
        var id = await con.ExecuteScalarAsync<long>(insertSql, BuildParameters(
            null,
            null,
            productionBatchId,
            areaId,
            productName,
            pestOrDiseaseName,
            usedProductName,
            activeIngredient,
            applicationDate,
            dose,
            usedAmount,
            unit,
            appliedByUserId,
            responsibleEngineerName,
            quarantineDays,
            safeHarvestDate,
            notes,
            now), tx);

        // The linked row is keyed by the new application Id. It receives the caller's strings as
        // given, without the trimming BuildParameters applies to the application row.
        await UpsertPesticideUsageAsync(
            con,
            tx,
            id,
            productionBatchId,
            areaId,
            productName,
            pestOrDiseaseName,
            usedProductName,
            activeIngredient,
            applicationDate,
            dose,
            usedAmount,
            unit,
            appliedByUserId,
            responsibleEngineerName,
            quarantineDays,
            safeHarvestDate,
            notes,
            now);

        // Writes or refreshes a quarantine row only when quarantineDays is above zero; otherwise
        // any linked quarantine row is set inactive.
        await UpsertQuarantineAsync(
            con,
            tx,
            id,
            productionBatchId,
            areaId,
            productName,
            pestOrDiseaseName,
            applicationDate,
            appliedByUserId,
            responsibleEngineerName,
            quarantineDays,
            safeHarvestDate,
            notes,
            now);

        // Commit must come last, after both linked writes have succeeded.
        tx.Commit();
        return id;
    }

    /// <summary>
    /// Rewrites an existing application and its linked rows in one transaction. Returns how many
    /// application rows the UPDATE changed, 0 when no row has this id.
    /// </summary>
    public async Task<int> UpdateApplicationAsync(
        long id,
        long productionBatchId,
        long? areaId,
        string productName,
        string? pestOrDiseaseName,
        string usedProductName,
        string? activeIngredient,
        string applicationDate,
        string? dose,
        double? usedAmount,
        string? unit,
        long appliedByUserId,
        string? responsibleEngineerName,
        int? quarantineDays,
        string? safeHarvestDate,
        string? notes)
    {
        using var con = Open();
        using var tx = con.BeginTransaction();

        await EnsureProductionBatchExistsAsync(con, tx, productionBatchId);
        await EnsureAreaExistsAsync(con, tx, areaId);

        var now = DateTime.UtcNow.ToString("O");

        // This method passes null for KaynakUretimOlayiId, so IFNULL keeps any existing
        // production-event link. OlusturmaTarihi and AktifMi are not in the SET list, so the
        // creation time and the active flag stay as stored.
        const string updateSql = @"UPDATE BitkiKorumaUygulamalari
SET KaynakUretimOlayiId = IFNULL(@KaynakUretimOlayiId, KaynakUretimOlayiId),
    UretimPartisiId = @UretimPartisiId,
    AlanId = @AlanId,
    UrunAdi = @UrunAdi,
    ZararliVeyaHastalikAdi = @ZararliVeyaHastalikAdi,
    KullanilanUrunAdi = @KullanilanUrunAdi,
    EtkenMadde = @EtkenMadde,
    UygulamaTarihi = @UygulamaTarihi,
    Doz = @Doz,
    KullanilanMiktar = @KullanilanMiktar,
    Birim = @Birim,
    UygulamayiYapanKullaniciId = @UygulamayiYapanKullaniciId,
    SorumluMuhendisAdi = @SorumluMuhendisAdi,
    KarantinaSuresiGun = @KarantinaSuresiGun,
    GuvenliHasatTarihi = @GuvenliHasatTarihi,
    Notlar = @Notlar,
    GuncellemeTarihi = @GuncellemeTarihi
WHERE Id = @Id;";

        var affected = await con.ExecuteAsync(updateSql, BuildParameters(
            id,
            null,
            productionBatchId,
            areaId,
            productName,
            pestOrDiseaseName,
            usedProductName,
            activeIngredient,
            applicationDate,
            dose,
            usedAmount,
            unit,
            appliedByUserId,
            responsibleEngineerName,
            quarantineDays,
            safeHarvestDate,
            notes,
            now), tx);

        // Refreshes the linked pesticide-usage row with the new values, or inserts one if none is
        // linked to this id yet.
        await UpsertPesticideUsageAsync(
            con,
            tx,
            id,
            productionBatchId,
            areaId,
            productName,
            pestOrDiseaseName,
            usedProductName,
            activeIngredient,
            applicationDate,
            dose,
            usedAmount,
            unit,
            appliedByUserId,
            responsibleEngineerName,
            quarantineDays,
            safeHarvestDate,
            notes,
            now);

        // If quarantineDays was cleared or set to 0 in this edit, the linked quarantine rows are
        // set inactive rather than removed.
        await UpsertQuarantineAsync(
            con,
            tx,
            id,
            productionBatchId,
            areaId,
            productName,
            pestOrDiseaseName,
            applicationDate,
            appliedByUserId,
            responsibleEngineerName,
            quarantineDays,
            safeHarvestDate,
            notes,
            now);

        tx.Commit();
        return affected;
    }

    /// <summary>
    /// Marks an application and its linked rows inactive in one transaction. Returns the number of
    /// application rows changed, not counting linked rows.
    /// </summary>
    public async Task<int> SoftDeleteApplicationAsync(long id)
    {
        using var con = Open();
        using var tx = con.BeginTransaction();

        var now = DateTime.UtcNow.ToString("O");

        const string sql = @"UPDATE BitkiKorumaUygulamalari
SET AktifMi = 0,
    GuncellemeTarihi = @Now
WHERE Id = @Id;";

        var affected = await con.ExecuteAsync(sql, new
        {
            Id = id,
            Now = now
        }, tx);

        // Linked rows are matched by KaynakUygulamaId, so every pesticide-usage and quarantine row
        // pointing at this application is deactivated with the same timestamp.
        await con.ExecuteAsync(@"UPDATE PestisitKullanimKayitlari
SET AktifMi = 0,
    GuncellemeTarihi = @Now
WHERE KaynakUygulamaId = @Id;", new
        {
            Id = id,
            Now = now
        }, tx);

        await con.ExecuteAsync(@"UPDATE KarantinaKayitlari
SET AktifMi = 0,
    GuncellemeTarihi = @Now
WHERE KaynakUygulamaId = @Id;", new
        {
            Id = id,
            Now = now
        }, tx);

        tx.Commit();
        return affected;
    }

    /// <summary>
    /// Records a pest observation against a batch and optional area and returns its new Id.
    /// </summary>
    public async Task<long> InsertObservationAsync(
        long productionBatchId,
        long? areaId,
        string productName,
        string pestName,
        string observationDate,
        long createdByUserId,
        string? responsibleEngineerName,
        string? notes)
    {
        using var con = Open();

        // A null transaction is passed because this method opens none; the later insert is a
        // single statement.
        await EnsureProductionBatchExistsAsync(con, null, productionBatchId);
        await EnsureAreaExistsAsync(con, null, areaId);

        var now = DateTime.UtcNow.ToString("O");

        // The observation table uses the same column layout as the application tables. Columns
        // that do not apply are written as NULL, the observation date goes into UygulamaTarihi,
        // and the creating user goes into UygulamayiYapanKullaniciId.
        const string sql = @"INSERT INTO ZararliGozlemKayitlari
(
    UretimPartisiId,
    AlanId,
    UrunAdi,
    ZararliVeyaHastalikAdi,
    KullanilanUrunAdi,
    EtkenMadde,
    UygulamaTarihi,
    Doz,
    KullanilanMiktar,
    Birim,
    UygulamayiYapanKullaniciId,
    SorumluMuhendisAdi,
    KarantinaSuresiGun,
    GuvenliHasatTarihi,
    Notlar,
    OlusturmaTarihi,
    GuncellemeTarihi,
    AktifMi,
    GozlemSeviyesi
)
VALUES
(
    @UretimPartisiId,
    @AlanId,
    @UrunAdi,
    @ZararliVeyaHastalikAdi,
    NULL,
    NULL,
    @UygulamaTarihi,
    NULL,
    NULL,
    NULL,
    @UygulamayiYapanKullaniciId,
    @SorumluMuhendisAdi,
    NULL,
    NULL,
    @Notlar,
    @OlusturmaTarihi,
    @GuncellemeTarihi,
    1,
    @GozlemSeviyesi
);
SELECT last_insert_rowid();";

        // Strings are stored as given, with no trimming or blank-to-NULL step, and GozlemSeviyesi
        // is always written as "Orta".
        return await con.ExecuteScalarAsync<long>(sql, new
        {
            Id = (long?)null,
            UretimPartisiId = productionBatchId,
            AlanId = areaId,
            UrunAdi = productName,
            ZararliVeyaHastalikAdi = pestName,
            UygulamaTarihi = observationDate,
            UygulamayiYapanKullaniciId = createdByUserId,
            SorumluMuhendisAdi = responsibleEngineerName,
            Notlar = notes,
            OlusturmaTarihi = now,
            GuncellemeTarihi = now,
            GozlemSeviyesi = "Orta"
        });
    }

    /// <summary>
    /// Throws InvalidOperationException with a user-facing message when no UretimPartileri row has
    /// this Id. Inside a transaction this happens before any write, so nothing is left to roll
    /// back.
    /// </summary>
    private static async Task EnsureProductionBatchExistsAsync(
        SqliteConnection con,
        SqliteTransaction? tx,
        long productionBatchId)
    {
        const string sql = "SELECT COUNT(1) FROM UretimPartileri WHERE Id = @Id;";
        var count = await con.ExecuteScalarAsync<long>(sql, new { Id = productionBatchId }, tx);
        if (count == 0)
            throw new InvalidOperationException("Geçerli bir üretim partisi seçin.");
    }

    /// <summary>
    /// A null area is allowed and skips the lookup. A given area id must match a row in Alanlar, or
    /// the method throws.
    /// </summary>
    private static async Task EnsureAreaExistsAsync(
        SqliteConnection con,
        SqliteTransaction? tx,
        long? areaId)
    {
        if (!areaId.HasValue)
            return;

        const string sql = "SELECT COUNT(1) FROM Alanlar WHERE Id = @Id;";
        var count = await con.ExecuteScalarAsync<long>(sql, new { Id = areaId.Value }, tx);
        if (count == 0)
            throw new InvalidOperationException("Geçerli bir alan seçin.");
    }

    /// <summary>
    /// Builds the one parameter object shared by the application INSERT and UPDATE statements;
    /// Dapper binds only the names each statement references. Required strings are trimmed but not
    /// null-checked, so a null one throws here.
    /// </summary>
    private static object BuildParameters(
        long? id,
        long? sourceProductionEventId,
        long productionBatchId,
        long? areaId,
        string productName,
        string? pestOrDiseaseName,
        string usedProductName,
        string? activeIngredient,
        string applicationDate,
        string? dose,
        double? usedAmount,
        string? unit,
        long appliedByUserId,
        string? responsibleEngineerName,
        int? quarantineDays,
        string? safeHarvestDate,
        string? notes,
        string now)
    {
        // Optional strings that are null, empty or whitespace become NULL; otherwise they are
        // trimmed. For example, dose "  5 " is stored as "5" and "   " as NULL. Both timestamps
        // get the same now value.
        return new
        {
            Id = id,
            KaynakUretimOlayiId = sourceProductionEventId,
            UretimPartisiId = productionBatchId,
            AlanId = areaId,
            UrunAdi = productName.Trim(),
            ZararliVeyaHastalikAdi = string.IsNullOrWhiteSpace(pestOrDiseaseName) ? null : pestOrDiseaseName.Trim(),
            KullanilanUrunAdi = usedProductName.Trim(),
            EtkenMadde = string.IsNullOrWhiteSpace(activeIngredient) ? null : activeIngredient.Trim(),
            UygulamaTarihi = applicationDate.Trim(),
            Doz = string.IsNullOrWhiteSpace(dose) ? null : dose.Trim(),
            KullanilanMiktar = usedAmount,
            Birim = string.IsNullOrWhiteSpace(unit) ? null : unit.Trim(),
            UygulamayiYapanKullaniciId = appliedByUserId,
            SorumluMuhendisAdi = string.IsNullOrWhiteSpace(responsibleEngineerName) ? null : responsibleEngineerName.Trim(),
            KarantinaSuresiGun = quarantineDays,
            GuvenliHasatTarihi = string.IsNullOrWhiteSpace(safeHarvestDate) ? null : safeHarvestDate.Trim(),
            Notlar = string.IsNullOrWhiteSpace(notes) ? null : notes.Trim(),
            OlusturmaTarihi = now,
            GuncellemeTarihi = now
        };
    }


    // =========================================================
    // ÜRETİM OLAYI -> BİTKİ KORUMA SENKRONİZASYONU
    // =========================================================

    public async Task UpsertFromProductionEventAsync(PlantHealthSyncRequest request)
    {
        // Creates or refreshes the application tied to request.ProductionEventId, then syncs its
        // linked rows, all in one transaction. Calling it again with the same event id updates the
        // same row instead of adding a new one.
        using var con = Open();
        using var tx = con.BeginTransaction();

        await EnsureProductionBatchExistsAsync(con, tx, request.ProductionBatchId);
        await EnsureAreaExistsAsync(con, tx, request.AreaId);

        // The lookup ignores AktifMi, so an application that was soft-deleted for this event is
        // found and reactivated below rather than duplicated. LIMIT 1 picks a single row if
        // several share the event id.
        const string bitkiKorumaFindSql = @"SELECT Id
FROM BitkiKorumaUygulamalari
WHERE KaynakUretimOlayiId = @KaynakUretimOlayiId
LIMIT 1;";

        // Reading as long? yields null when no row matches, which selects the insert branch.
        var applicationId = await con.ExecuteScalarAsync<long?>(bitkiKorumaFindSql, new
        {
            KaynakUretimOlayiId = request.ProductionEventId
        }, tx);

        var now = DateTime.UtcNow.ToString("O");

        if (applicationId.HasValue)
        {
            // Sets AktifMi back to 1 and leaves OlusturmaTarihi unchanged, so a re-synced event
            // restores its row with its original creation time.
            const string updateBitkiKorumaSql = @"UPDATE BitkiKorumaUygulamalari
SET KaynakUretimOlayiId = @KaynakUretimOlayiId,
    UretimPartisiId = @UretimPartisiId,
    AlanId = @AlanId,
    UrunAdi = @UrunAdi,
    ZararliVeyaHastalikAdi = @ZararliVeyaHastalikAdi,
    KullanilanUrunAdi = @KullanilanUrunAdi,
    EtkenMadde = @EtkenMadde,
    UygulamaTarihi = @UygulamaTarihi,
    Doz = @Doz,
    KullanilanMiktar = @KullanilanMiktar,
    Birim = @Birim,
    UygulamayiYapanKullaniciId = @UygulamayiYapanKullaniciId,
    SorumluMuhendisAdi = @SorumluMuhendisAdi,
    KarantinaSuresiGun = @KarantinaSuresiGun,
    GuvenliHasatTarihi = @GuvenliHasatTarihi,
    Notlar = @Notlar,
    GuncellemeTarihi = @GuncellemeTarihi,
    AktifMi = 1
WHERE Id = @Id;";

            await con.ExecuteAsync(updateBitkiKorumaSql, BuildParameters(
                applicationId.Value,
                request.ProductionEventId,
                request.ProductionBatchId,
                request.AreaId,
                request.ProductName,
                request.PestOrDiseaseName,
                request.UsedProductName,
                request.ActiveIngredient,
                request.ApplicationDate,
                request.Dose,
                request.UsedAmount,
                request.Unit,
                request.AppliedByUserId,
                request.ResponsibleEngineerName,
                request.QuarantineDays,
                request.SafeHarvestDate,
                request.Notes,
                now), tx);
        }
        else
        {
            // Stores KaynakUretimOlayiId so later syncs and SoftDeleteByProductionEventAsync can
            // find this row by event id.
            const string insertBitkiKorumaSql = @"INSERT INTO BitkiKorumaUygulamalari
(
    KaynakUretimOlayiId,
    UretimPartisiId,
    AlanId,
    UrunAdi,
    ZararliVeyaHastalikAdi,
    KullanilanUrunAdi,
    EtkenMadde,
    UygulamaTarihi,
    Doz,
    KullanilanMiktar,
    Birim,
    UygulamayiYapanKullaniciId,
    SorumluMuhendisAdi,
    KarantinaSuresiGun,
    GuvenliHasatTarihi,
    Notlar,
    OlusturmaTarihi,
    GuncellemeTarihi,
    AktifMi
)
VALUES
(
    @KaynakUretimOlayiId,
    @UretimPartisiId,
    @AlanId,
    @UrunAdi,
    @ZararliVeyaHastalikAdi,
    @KullanilanUrunAdi,
    @EtkenMadde,
    @UygulamaTarihi,
    @Doz,
    @KullanilanMiktar,
    @Birim,
    @UygulamayiYapanKullaniciId,
    @SorumluMuhendisAdi,
    @KarantinaSuresiGun,
    @GuvenliHasatTarihi,
    @Notlar,
    @OlusturmaTarihi,
    @GuncellemeTarihi,
    1
);
SELECT last_insert_rowid();";

            // Assigns the new Id back to applicationId so both branches reach the linked upserts
            // with a value.
            applicationId = await con.ExecuteScalarAsync<long>(insertBitkiKorumaSql, BuildParameters(
                null,
                request.ProductionEventId,
                request.ProductionBatchId,
                request.AreaId,
                request.ProductName,
                request.PestOrDiseaseName,
                request.UsedProductName,
                request.ActiveIngredient,
                request.ApplicationDate,
                request.Dose,
                request.UsedAmount,
                request.Unit,
                request.AppliedByUserId,
                request.ResponsibleEngineerName,
                request.QuarantineDays,
                request.SafeHarvestDate,
                request.Notes,
                now), tx);
        }

        // Linked rows are keyed by the application Id, not the event id.
        await UpsertPesticideUsageAsync(
            con,
            tx,
            applicationId.Value,
            request.ProductionBatchId,
            request.AreaId,
            request.ProductName,
            request.PestOrDiseaseName,
            request.UsedProductName,
            request.ActiveIngredient,
            request.ApplicationDate,
            request.Dose,
            request.UsedAmount,
            request.Unit,
            request.AppliedByUserId,
            request.ResponsibleEngineerName,
            request.QuarantineDays,
            request.SafeHarvestDate,
            request.Notes,
            now);

        // A request with no positive QuarantineDays deactivates any quarantine row left from an
        // earlier sync.
        await UpsertQuarantineAsync(
            con,
            tx,
            applicationId.Value,
            request.ProductionBatchId,
            request.AreaId,
            request.ProductName,
            request.PestOrDiseaseName,
            request.ApplicationDate,
            request.AppliedByUserId,
            request.ResponsibleEngineerName,
            request.QuarantineDays,
            request.SafeHarvestDate,
            request.Notes,
            now);

        tx.Commit();
    }

    /// <summary>
    /// Deactivates every application created from the given production event, together with the
    /// linked rows of those that were active.
    /// </summary>
    public async Task SoftDeleteByProductionEventAsync(long productionEventId)
    {
        using var con = Open();
        using var tx = con.BeginTransaction();

        var now = DateTime.UtcNow.ToString("O");

        const string findSql = @"SELECT Id
FROM BitkiKorumaUygulamalari
WHERE KaynakUretimOlayiId = @KaynakUretimOlayiId
  AND AktifMi = 1;";

        // Collects the Ids of the still-active applications; these decide which linked rows are
        // deactivated below.
        var ids = (await con.QueryAsync<long>(findSql, new
        {
            KaynakUretimOlayiId = productionEventId
        }, tx)).ToList();

        // With no active application there is nothing to do. The empty transaction is committed
        // and the linked tables are left untouched.
        if (ids.Count == 0)
        {
            tx.Commit();
            return;
        }

        // This matches every row with the event id, including rows already inactive, whose
        // GuncellemeTarihi is also refreshed.
        const string bitkiKorumaSql = @"UPDATE BitkiKorumaUygulamalari
SET AktifMi = 0,
    GuncellemeTarihi = @Now
WHERE KaynakUretimOlayiId = @KaynakUretimOlayiId;";

        await con.ExecuteAsync(bitkiKorumaSql, new
        {
            KaynakUretimOlayiId = productionEventId,
            Now = now
        }, tx);

        const string pestSql = @"UPDATE PestisitKullanimKayitlari
SET AktifMi = 0,
    GuncellemeTarihi = @Now
WHERE KaynakUygulamaId IN @Ids;";

        // Dapper expands the list for IN; for ids [5, 9] the clause becomes IN (@Ids1, @Ids2).
        // Only linked rows of the applications found active above are changed.
        await con.ExecuteAsync(pestSql, new
        {
            Ids = ids,
            Now = now
        }, tx);

        const string quarantineSql = @"UPDATE KarantinaKayitlari
SET AktifMi = 0,
    GuncellemeTarihi = @Now
WHERE KaynakUygulamaId IN @Ids;";

        await con.ExecuteAsync(quarantineSql, new
        {
            Ids = ids,
            Now = now
        }, tx);

        tx.Commit();
    }

    /// <summary>
    /// Ensures exactly one pesticide-usage row is linked to applicationId through an
    /// insert-or-update. It must run inside the caller's transaction, which is required here.
    /// </summary>
    private static async Task UpsertPesticideUsageAsync(
        SqliteConnection con,
        SqliteTransaction tx,
        long applicationId,
        long productionBatchId,
        long? areaId,
        string productName,
        string? pestOrDiseaseName,
        string usedProductName,
        string? activeIngredient,
        string applicationDate,
        string? dose,
        double? usedAmount,
        string? unit,
        long appliedByUserId,
        string? responsibleEngineerName,
        int? quarantineDays,
        string? safeHarvestDate,
        string? notes,
        string now)
    {
        // One parameter set serves both branches. AktifMi is always 1, so any call leaves the
        // linked row active.
        var parameters = new
        {
            KaynakUygulamaId = applicationId,
            UretimPartisiId = productionBatchId,
            AlanId = areaId,
            UrunAdi = productName,
            ZararliVeyaHastalikAdi = pestOrDiseaseName,
            KullanilanUrunAdi = usedProductName,
            EtkenMadde = activeIngredient,
            UygulamaTarihi = applicationDate,
            Doz = dose,
            KullanilanMiktar = usedAmount,
            Birim = unit,
            UygulamayiYapanKullaniciId = appliedByUserId,
            SorumluMuhendisAdi = responsibleEngineerName,
            KarantinaSuresiGun = quarantineDays,
            GuvenliHasatTarihi = safeHarvestDate,
            Notlar = notes,
            OlusturmaTarihi = now,
            GuncellemeTarihi = now,
            AktifMi = 1
        };

        // The lookup ignores AktifMi, so a previously deactivated row is reused and reactivated
        // instead of a second one being inserted.
        const string findSql = @"SELECT Id
FROM PestisitKullanimKayitlari
WHERE KaynakUygulamaId = @KaynakUygulamaId
LIMIT 1;";

        var existingId = await con.ExecuteScalarAsync<long?>(findSql, new
        {
            KaynakUygulamaId = applicationId
        }, tx);

        if (existingId.HasValue)
        {
            const string updateSql = @"UPDATE PestisitKullanimKayitlari
SET UretimPartisiId = @UretimPartisiId,
    AlanId = @AlanId,
    UrunAdi = @UrunAdi,
    ZararliVeyaHastalikAdi = @ZararliVeyaHastalikAdi,
    KullanilanUrunAdi = @KullanilanUrunAdi,
    EtkenMadde = @EtkenMadde,
    UygulamaTarihi = @UygulamaTarihi,
    Doz = @Doz,
    KullanilanMiktar = @KullanilanMiktar,
    Birim = @Birim,
    UygulamayiYapanKullaniciId = @UygulamayiYapanKullaniciId,
    SorumluMuhendisAdi = @SorumluMuhendisAdi,
    KarantinaSuresiGun = @KarantinaSuresiGun,
    GuvenliHasatTarihi = @GuvenliHasatTarihi,
    Notlar = @Notlar,
    GuncellemeTarihi = @GuncellemeTarihi,
    AktifMi = @AktifMi
WHERE Id = @Id;";

            // Anonymous objects cannot gain properties, so the values are copied by reflection
            // into a dictionary, which Dapper accepts as parameters, and Id is added.
            // OlusturmaTarihi is in the dictionary but not in the SET list, so the creation time
            // is kept.
            await con.ExecuteAsync(updateSql, new Dictionary<string, object?>(
                parameters.GetType().GetProperties().ToDictionary(p => p.Name, p => p.GetValue(parameters))) { ["Id"] = existingId.Value }, tx);
        }
        else
        {
            const string insertSql = @"INSERT INTO PestisitKullanimKayitlari
(
    KaynakUygulamaId,
    UretimPartisiId,
    AlanId,
    UrunAdi,
    ZararliVeyaHastalikAdi,
    KullanilanUrunAdi,
    EtkenMadde,
    UygulamaTarihi,
    Doz,
    KullanilanMiktar,
    Birim,
    UygulamayiYapanKullaniciId,
    SorumluMuhendisAdi,
    KarantinaSuresiGun,
    GuvenliHasatTarihi,
    Notlar,
    OlusturmaTarihi,
    GuncellemeTarihi,
    AktifMi
)
VALUES
(
    @KaynakUygulamaId,
    @UretimPartisiId,
    @AlanId,
    @UrunAdi,
    @ZararliVeyaHastalikAdi,
    @KullanilanUrunAdi,
    @EtkenMadde,
    @UygulamaTarihi,
    @Doz,
    @KullanilanMiktar,
    @Birim,
    @UygulamayiYapanKullaniciId,
    @SorumluMuhendisAdi,
    @KarantinaSuresiGun,
    @GuvenliHasatTarihi,
    @Notlar,
    @OlusturmaTarihi,
    @GuncellemeTarihi,
    @AktifMi
);";

            await con.ExecuteAsync(insertSql, parameters, tx);
        }
    }

    /// <summary>
    /// Keeps the quarantine row of an application in line with quarantineDays. A positive value
    /// inserts or updates one active row; anything else deactivates the existing rows.
    /// </summary>
    private static async Task UpsertQuarantineAsync(
        SqliteConnection con,
        SqliteTransaction tx,
        long applicationId,
        long productionBatchId,
        long? areaId,
        string productName,
        string? pestOrDiseaseName,
        string applicationDate,
        long appliedByUserId,
        string? responsibleEngineerName,
        int? quarantineDays,
        string? safeHarvestDate,
        string? notes,
        string now)
    {
        // For example, quarantineDays null, 0 or -3 deactivates every quarantine row of this
        // application and returns, while 7 goes on to the upsert.
        if (!quarantineDays.HasValue || quarantineDays.Value <= 0)
        {
            await con.ExecuteAsync(@"UPDATE KarantinaKayitlari
SET AktifMi = 0,
    GuncellemeTarihi = @GuncellemeTarihi
WHERE KaynakUygulamaId = @KaynakUygulamaId;", new
            {
                KaynakUygulamaId = applicationId,
                GuncellemeTarihi = now
            }, tx);

            return;
        }

        const string findSql = @"SELECT Id
FROM KarantinaKayitlari
WHERE KaynakUygulamaId = @KaynakUygulamaId
LIMIT 1;";

        // As in the pesticide upsert, the lookup ignores AktifMi, so an inactive row is found and
        // reused.
        var existingId = await con.ExecuteScalarAsync<long?>(findSql, new
        {
            KaynakUygulamaId = applicationId
        }, tx);

        // KullanilanUrunAdi and KarantinaDurumu always get the fixed strings shown, and the dose,
        // amount, unit and active ingredient are always NULL.
        var parameters = new
        {
            KaynakUygulamaId = applicationId,
            UretimPartisiId = productionBatchId,
            AlanId = areaId,
            UrunAdi = productName,
            ZararliVeyaHastalikAdi = pestOrDiseaseName,
            KullanilanUrunAdi = "Karantina",
            EtkenMadde = (string?)null,
            UygulamaTarihi = applicationDate,
            Doz = (string?)null,
            KullanilanMiktar = (double?)null,
            Birim = (string?)null,
            UygulamayiYapanKullaniciId = appliedByUserId,
            SorumluMuhendisAdi = responsibleEngineerName,
            KarantinaSuresiGun = quarantineDays,
            GuvenliHasatTarihi = safeHarvestDate,
            Notlar = notes,
            OlusturmaTarihi = now,
            GuncellemeTarihi = now,
            AktifMi = 1,
            KarantinaDurumu = "Aktif"
        };

        if (existingId.HasValue)
        {
            const string updateSql = @"UPDATE KarantinaKayitlari
SET UretimPartisiId = @UretimPartisiId,
    AlanId = @AlanId,
    UrunAdi = @UrunAdi,
    ZararliVeyaHastalikAdi = @ZararliVeyaHastalikAdi,
    KullanilanUrunAdi = @KullanilanUrunAdi,
    EtkenMadde = @EtkenMadde,
    UygulamaTarihi = @UygulamaTarihi,
    Doz = @Doz,
    KullanilanMiktar = @KullanilanMiktar,
    Birim = @Birim,
    UygulamayiYapanKullaniciId = @UygulamayiYapanKullaniciId,
    SorumluMuhendisAdi = @SorumluMuhendisAdi,
    KarantinaSuresiGun = @KarantinaSuresiGun,
    GuvenliHasatTarihi = @GuvenliHasatTarihi,
    Notlar = @Notlar,
    GuncellemeTarihi = @GuncellemeTarihi,
    AktifMi = @AktifMi,
    KarantinaDurumu = @KarantinaDurumu
WHERE Id = @Id;";

            // Uses the same reflection-to-dictionary step to add Id. The update sets AktifMi to 1
            // and KarantinaDurumu back to its fixed value, even if the row had been deactivated or
            // changed before.
            await con.ExecuteAsync(updateSql, new Dictionary<string, object?>(
                parameters.GetType().GetProperties().ToDictionary(p => p.Name, p => p.GetValue(parameters))) { ["Id"] = existingId.Value }, tx);
        }
        else
        {
            const string insertSql = @"INSERT INTO KarantinaKayitlari
(
    KaynakUygulamaId,
    UretimPartisiId,
    AlanId,
    UrunAdi,
    ZararliVeyaHastalikAdi,
    KullanilanUrunAdi,
    EtkenMadde,
    UygulamaTarihi,
    Doz,
    KullanilanMiktar,
    Birim,
    UygulamayiYapanKullaniciId,
    SorumluMuhendisAdi,
    KarantinaSuresiGun,
    GuvenliHasatTarihi,
    Notlar,
    OlusturmaTarihi,
    GuncellemeTarihi,
    AktifMi,
    KarantinaDurumu
)
VALUES
(
    @KaynakUygulamaId,
    @UretimPartisiId,
    @AlanId,
    @UrunAdi,
    @ZararliVeyaHastalikAdi,
    @KullanilanUrunAdi,
    @EtkenMadde,
    @UygulamaTarihi,
    @Doz,
    @KullanilanMiktar,
    @Birim,
    @UygulamayiYapanKullaniciId,
    @SorumluMuhendisAdi,
    @KarantinaSuresiGun,
    @GuvenliHasatTarihi,
    @Notlar,
    @OlusturmaTarihi,
    @GuncellemeTarihi,
    @AktifMi,
    @KarantinaDurumu
);";

            // A new row gets the same timestamp for OlusturmaTarihi and GuncellemeTarihi.
            await con.ExecuteAsync(insertSql, parameters, tx);
        }
    }
}
