/*
 * Keeps a SQLite inventory of biological agent products, their stock lots and the usage records
 * tied to production events, and reads back lists, lookups and summary figures. Each public method
 * opens its own connection through Open and disposes it when done. Lot status and days left are
 * not read from the stored column. ApplyLotStatuses works them out again from the expiry date and
 * shelf life each time lots are loaded. The two usage methods change lot quantities and usage rows
 * inside one transaction. A thrown error leaves that transaction uncommitted, so disposing it
 * rolls every step back.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Dapper;
using Microsoft.Data.Sqlite;

namespace QuateVel.Data;

public sealed class BiologicalAgentsRepository
{
    /// <summary>
    /// Culture for Turkish number and date text. It gives N2 quantities with '.' grouping and a ','
    /// decimal, and it is the first culture TryParseDate tries.
    /// </summary>
    private static readonly CultureInfo TrCulture = CultureInfo.GetCultureInfo("tr-TR");

    /// <summary>
    /// Returns a connection that is already open. The caller owns it and must dispose it, which
    /// every method here does with await using.
    /// </summary>
    private SqliteConnection Open()
    {
        var con = new SqliteConnection(DbPaths.GetConnectionString());
        con.Open();
        return con;
    }

    public async Task<IReadOnlyList<BiologicalAgentProductRow>> GetProductsAsync(bool activeOnly = true)
    {
        await using var con = Open();

        const string sql = @"
SELECT
    p.Id,
    p.UrunAdi,
    p.OrganizmaAdi,
    p.TurKategorisi,
    p.HedefZararli,
    p.Form,
    p.SaklamaSicakligiMin,
    p.SaklamaSicakligiMax,
    p.TavsiyeRafOmruGun,
    p.TedarikciId,
    t.Ad AS TedarikciAd,
    p.Notlar,
    p.AktifMi,
    p.OlusturmaTarihi,
    p.GuncellemeTarihi
FROM BiyolojikAjanUrunleri p
LEFT JOIN Tedarikciler t ON t.Id = p.TedarikciId
WHERE (@ActiveOnly = 0 OR p.AktifMi = 1)
ORDER BY p.AktifMi DESC, p.UrunAdi ASC, p.Id DESC;
";

        var rows = await con.QueryAsync<BiologicalAgentProductRow>(sql, new
        {
            ActiveOnly = activeOnly ? 1 : 0
        });

        return rows.ToList();
    }

    /// <summary>
    /// Id and display name pairs for pickers. The name is "UrunAdi (OrganizmaAdi)", or just UrunAdi
    /// when the organism is null or empty.
    /// </summary>
    public async Task<IReadOnlyList<BiologicalAgentProductLookupRow>> GetProductLookupAsync(bool activeOnly = true)
    {
        await using var con = Open();

        const string sql = @"
SELECT
    Id,
    CAST(
        CASE
            WHEN IFNULL(OrganizmaAdi, '') = '' THEN UrunAdi
            ELSE UrunAdi || ' (' || OrganizmaAdi || ')'
        END
        AS TEXT
    ) AS DisplayName
FROM BiyolojikAjanUrunleri
WHERE (@ActiveOnly = 0 OR AktifMi = 1)
ORDER BY UrunAdi ASC;
";

        // Queried as dynamic rows. Each Dapper row is read as a name-to-value dictionary, and the
        // text is converted by ReadDbText, which copes with null, string or byte array values.
        var rows = await con.QueryAsync(sql, new
        {
            ActiveOnly = activeOnly ? 1 : 0
        });

        var result = new List<BiologicalAgentProductLookupRow>();

        foreach (var row in rows)
        {
            var item = (IDictionary<string, object>)row;

            long id = Convert.ToInt64(item["Id"], CultureInfo.InvariantCulture);
            string displayName = ReadDbText(item, "DisplayName");

            result.Add(new BiologicalAgentProductLookupRow(id, displayName));
        }

        return result;
    }

    /// <summary>
    /// Lists lots with product and supplier details. search matches product, organism, lot number,
    /// storage place or supplier name as a substring. status then filters on the status worked out
    /// in memory.
    /// </summary>
    public async Task<IReadOnlyList<BiologicalAgentLotRow>> GetLotsAsync(string? search = null, string? status = null, bool activeOnly = true)
    {
        await using var con = Open();

        const string sql = @"
SELECT
    l.Id,
    l.UrunId,
    p.UrunAdi,
    p.OrganizmaAdi,
    p.TurKategorisi,
    p.HedefZararli,
    p.Form,
    p.TavsiyeRafOmruGun,
    l.PartiNo,
    l.GirisTarihi,
    l.SonKullanmaTarihi,
    l.Miktar,
    l.Birim,
    l.DepoKonumu,
    l.SaklamaDurumu,
    l.Notlar,
    l.AktifMi,
    t.Ad AS TedarikciAd,
    l.OlusturmaTarihi,
    l.GuncellemeTarihi
FROM BiyolojikAjanPartileri l
INNER JOIN BiyolojikAjanUrunleri p ON p.Id = l.UrunId
LEFT JOIN Tedarikciler t ON t.Id = p.TedarikciId
WHERE (@ActiveOnly = 0 OR l.AktifMi = 1)
  AND (
        @Search IS NULL
        OR p.UrunAdi LIKE '%' || @Search || '%'
        OR IFNULL(p.OrganizmaAdi, '') LIKE '%' || @Search || '%'
        OR l.PartiNo LIKE '%' || @Search || '%'
        OR IFNULL(l.DepoKonumu, '') LIKE '%' || @Search || '%'
        OR IFNULL(t.Ad, '') LIKE '%' || @Search || '%'
      )
ORDER BY l.SonKullanmaTarihi ASC, p.UrunAdi ASC, l.PartiNo ASC;
";

        // A null or whitespace search becomes SQL NULL, which turns the whole search clause true.
        // Other input is trimmed, so " abc " matches like "abc".
        var rows = (await con.QueryAsync<BiologicalAgentLotRow>(sql, new
        {
            ActiveOnly = activeOnly ? 1 : 0,
            Search = string.IsNullOrWhiteSpace(search) ? null : search.Trim()
        })).ToList();

        // Overwrites SaklamaDurumu and KalanGun from the expiry date. The status filter below must
        // run after this, because the stored column is not the status it tests.
        ApplyLotStatuses(rows);

        // "Tum", in any letter case, or an empty status means no status filter.
        if (!string.IsNullOrWhiteSpace(status) && !string.Equals(status, "Tum", StringComparison.OrdinalIgnoreCase))
        {
            rows = rows
                .Where(x => string.Equals(x.SaklamaDurumu, status, StringComparison.OrdinalIgnoreCase))
                .ToList();
        }

        return rows;
    }

    /// <summary>
    /// Builds on GetLotsAsync with active lots only, then keeps lots with a positive quantity. It
    /// also drops expired lots unless includeExpired is set. The label reads like "P1 | Name |
    /// 1.234,50 kg | Normal", with the quantity formatted in tr-TR N2.
    /// </summary>
    public async Task<IReadOnlyList<BiologicalAgentLotLookupRow>> GetLotLookupAsync(long? productId = null, bool includeExpired = false)
    {
        var rows = await GetLotsAsync(activeOnly: true);

        return rows
            .Where(x => !productId.HasValue || x.UrunId == productId.Value)
            .Where(x => x.Miktar > 0)
            .Where(x => includeExpired || !string.Equals(x.SaklamaDurumu, "Süresi Geçmiş", StringComparison.OrdinalIgnoreCase))
            .Select(x => new BiologicalAgentLotLookupRow(
                x.Id,
                x.UrunId,
                $"{x.PartiNo} | {x.UrunAdi} | {x.Miktar.ToString("N2", TrCulture)} {x.Birim} | {x.SaklamaDurumu}",
                x.Miktar,
                x.Birim,
                x.SonKullanmaTarihi,
                x.SaklamaDurumu ?? "Normal",
                x.KalanGun))
            .ToList();
    }

    /// <summary>
    /// Active usage records with their production batch, product and lot joined by INNER JOIN, so a
    /// usage whose batch, product or lot row is missing is left out. The area uses a LEFT JOIN and
    /// may be null. Newest application date comes first.
    /// </summary>
    public async Task<IReadOnlyList<BiologicalAgentUsageRow>> GetUsageHistoryAsync()
    {
        await using var con = Open();

        const string sql = @"
SELECT
    u.Id,
    u.UretimOlayiId,
    u.UretimPartisiId,
    p.PartiNo,
    u.AlanId,
    a.Ad AS AlanAd,
    u.BiyolojikAjanUrunId,
    pr.UrunAdi AS BiyolojikAjanUrunAdi,
    u.BiyolojikAjanPartiId,
    l.PartiNo AS LotNo,
    u.HedefZararli,
    u.KullanilanMiktar,
    u.Birim,
    u.UygulamaTarihi,
    u.KontrolPeriyodu,
    u.Aciklama,
    u.AktifMi
FROM BiyolojikAjanKullanimlari u
INNER JOIN UretimPartileri p ON p.Id = u.UretimPartisiId
INNER JOIN BiyolojikAjanUrunleri pr ON pr.Id = u.BiyolojikAjanUrunId
INNER JOIN BiyolojikAjanPartileri l ON l.Id = u.BiyolojikAjanPartiId
LEFT JOIN Alanlar a ON a.Id = u.AlanId
WHERE u.AktifMi = 1
ORDER BY u.UygulamaTarihi DESC, u.Id DESC;
";

        var rows = await con.QueryAsync<BiologicalAgentUsageRow>(sql);
        return rows.ToList();
    }

    /// <summary>
    /// Dashboard figures from active products, active lots and active usage. The three loads run
    /// one after another, each on its own connection.
    /// </summary>
    public async Task<BiologicalAgentSummary> GetSummaryAsync()
    {
        var products = await GetProductsAsync(activeOnly: true);
        var lots = await GetLotsAsync(activeOnly: true);
        var usage = await GetUsageHistoryAsync();

        // The product with the largest total used amount, with ties broken by name order. When
        // there is no usage this gives "-".
        var mostUsedAgent = usage
            .GroupBy(x => x.BiyolojikAjanUrunAdi)
            .OrderByDescending(x => x.Sum(y => y.KullanilanMiktar))
            .ThenBy(x => x.Key)
            .Select(x => x.Key)
            .FirstOrDefault() ?? "-";

        // The pest named in the most usage records, with blank values ignored and ties broken by
        // name. When nothing qualifies this gives "-".
        var mostTargetPest = usage
            .Where(x => !string.IsNullOrWhiteSpace(x.HedefZararli))
            .GroupBy(x => x.HedefZararli)
            .OrderByDescending(x => x.Count())
            .ThenBy(x => x.Key)
            .Select(x => x.Key)
            .FirstOrDefault() ?? "-";

        // The fifth figure counts lots expiring within 0 to 7 days, whatever their status. A lot
        // with 20 days left on a 100-day shelf life is Kritik but is not counted there.
        return new BiologicalAgentSummary(
            products.Count,
            lots.Count,
            lots.Count(x => x.SaklamaDurumu == "Kritik"),
            lots.Count(x => x.SaklamaDurumu == "Süresi Geçmiş"),
            lots.Count(x => x.KalanGun >= 0 && x.KalanGun <= 7),
            mostUsedAgent,
            mostTargetPest);
    }

    /// <summary>
    /// Inserts a product and returns its new rowid. last_insert_rowid runs in the same command on
    /// the same connection. Blank optional text is stored as NULL, and both timestamps are UTC
    /// round-trip ("O") text.
    /// </summary>
    public async Task<long> InsertProductAsync(
        string urunAdi,
        string? organizmaAdi,
        string turKategorisi,
        string? hedefZararli,
        string form,
        double? saklamaMin,
        double? saklamaMax,
        int? tavsiyeRafOmruGun,
        long? tedarikciId,
        string? notlar,
        bool aktifMi)
    {
        await using var con = Open();

        const string sql = @"
INSERT INTO BiyolojikAjanUrunleri
(
    UrunAdi, OrganizmaAdi, TurKategorisi, HedefZararli, Form,
    SaklamaSicakligiMin, SaklamaSicakligiMax, TavsiyeRafOmruGun,
    TedarikciId, Notlar, AktifMi, OlusturmaTarihi, GuncellemeTarihi
)
VALUES
(
    @UrunAdi, @OrganizmaAdi, @TurKategorisi, @HedefZararli, @Form,
    @SaklamaSicakligiMin, @SaklamaSicakligiMax, @TavsiyeRafOmruGun,
    @TedarikciId, @Notlar, @AktifMi, @OlusturmaTarihi, @GuncellemeTarihi
);
SELECT last_insert_rowid();
";

        return await con.ExecuteScalarAsync<long>(sql, new
        {
            UrunAdi = urunAdi,
            OrganizmaAdi = NullIfWhiteSpace(organizmaAdi),
            TurKategorisi = turKategorisi,
            HedefZararli = NullIfWhiteSpace(hedefZararli),
            Form = form,
            SaklamaSicakligiMin = saklamaMin,
            SaklamaSicakligiMax = saklamaMax,
            TavsiyeRafOmruGun = tavsiyeRafOmruGun,
            TedarikciId = tedarikciId,
            Notlar = NullIfWhiteSpace(notlar),
            AktifMi = aktifMi ? 1 : 0,
            OlusturmaTarihi = DateTime.UtcNow.ToString("O"),
            GuncellemeTarihi = DateTime.UtcNow.ToString("O")
        });
    }

    /// <summary>
    /// Overwrites every editable column of the product, including AktifMi, and leaves
    /// OlusturmaTarihi alone. An id that matches no row updates nothing and raises no error.
    /// </summary>
    public async Task UpdateProductAsync(
        long id,
        string urunAdi,
        string? organizmaAdi,
        string turKategorisi,
        string? hedefZararli,
        string form,
        double? saklamaMin,
        double? saklamaMax,
        int? tavsiyeRafOmruGun,
        long? tedarikciId,
        string? notlar,
        bool aktifMi)
    {
        await using var con = Open();

        const string sql = @"
UPDATE BiyolojikAjanUrunleri
SET UrunAdi = @UrunAdi,
    OrganizmaAdi = @OrganizmaAdi,
    TurKategorisi = @TurKategorisi,
    HedefZararli = @HedefZararli,
    Form = @Form,
    SaklamaSicakligiMin = @SaklamaSicakligiMin,
    SaklamaSicakligiMax = @SaklamaSicakligiMax,
    TavsiyeRafOmruGun = @TavsiyeRafOmruGun,
    TedarikciId = @TedarikciId,
    Notlar = @Notlar,
    AktifMi = @AktifMi,
    GuncellemeTarihi = @GuncellemeTarihi
WHERE Id = @Id;
";

        await con.ExecuteAsync(sql, new
        {
            Id = id,
            UrunAdi = urunAdi,
            OrganizmaAdi = NullIfWhiteSpace(organizmaAdi),
            TurKategorisi = turKategorisi,
            HedefZararli = NullIfWhiteSpace(hedefZararli),
            Form = form,
            SaklamaSicakligiMin = saklamaMin,
            SaklamaSicakligiMax = saklamaMax,
            TavsiyeRafOmruGun = tavsiyeRafOmruGun,
            TedarikciId = tedarikciId,
            Notlar = NullIfWhiteSpace(notlar),
            AktifMi = aktifMi ? 1 : 0,
            GuncellemeTarihi = DateTime.UtcNow.ToString("O")
        });
    }

    /// <summary>
    /// Marks the product inactive and keeps the row. Its lots are not changed here.
    /// </summary>
    public async Task SoftDeleteProductAsync(long id)
    {
        await using var con = Open();

        const string sql = @"
UPDATE BiyolojikAjanUrunleri
SET AktifMi = 0,
    GuncellemeTarihi = @Now
WHERE Id = @Id;
";

        await con.ExecuteAsync(sql, new
        {
            Id = id,
            Now = DateTime.UtcNow.ToString("O")
        });
    }

    /// <summary>
    /// New lots are always active. SaklamaDurumu is stored as an empty string because the real
    /// status is worked out on every read. Dates are stored as the text passed in, and TryParseDate
    /// must be able to read SonKullanmaTarihi later.
    /// </summary>
    public async Task<long> InsertLotAsync(
        long urunId,
        string partiNo,
        string girisTarihi,
        string sonKullanmaTarihi,
        double miktar,
        string birim,
        string? depoKonumu,
        string? notlar)
    {
        await using var con = Open();

        const string sql = @"
INSERT INTO BiyolojikAjanPartileri
(
    UrunId, PartiNo, GirisTarihi, SonKullanmaTarihi, Miktar, Birim,
    DepoKonumu, SaklamaDurumu, Notlar, AktifMi, OlusturmaTarihi, GuncellemeTarihi
)
VALUES
(
    @UrunId, @PartiNo, @GirisTarihi, @SonKullanmaTarihi, @Miktar, @Birim,
    @DepoKonumu, @SaklamaDurumu, @Notlar, 1, @OlusturmaTarihi, @GuncellemeTarihi
);
SELECT last_insert_rowid();
";

        return await con.ExecuteScalarAsync<long>(sql, new
        {
            UrunId = urunId,
            PartiNo = partiNo,
            GirisTarihi = girisTarihi,
            SonKullanmaTarihi = sonKullanmaTarihi,
            Miktar = miktar,
            Birim = birim,
            DepoKonumu = NullIfWhiteSpace(depoKonumu),
            SaklamaDurumu = string.Empty,
            Notlar = NullIfWhiteSpace(notlar),
            OlusturmaTarihi = DateTime.UtcNow.ToString("O"),
            GuncellemeTarihi = DateTime.UtcNow.ToString("O")
        });
    }

    /// <summary>
    /// Rewrites the lot's fields but never its AktifMi or stored status.
    /// </summary>
    public async Task UpdateLotAsync(
        long id,
        long urunId,
        string partiNo,
        string girisTarihi,
        string sonKullanmaTarihi,
        double miktar,
        string birim,
        string? depoKonumu,
        string? notlar)
    {
        await using var con = Open();

        const string sql = @"
UPDATE BiyolojikAjanPartileri
SET UrunId = @UrunId,
    PartiNo = @PartiNo,
    GirisTarihi = @GirisTarihi,
    SonKullanmaTarihi = @SonKullanmaTarihi,
    Miktar = @Miktar,
    Birim = @Birim,
    DepoKonumu = @DepoKonumu,
    Notlar = @Notlar,
    GuncellemeTarihi = @GuncellemeTarihi
WHERE Id = @Id;
";

        await con.ExecuteAsync(sql, new
        {
            Id = id,
            UrunId = urunId,
            PartiNo = partiNo,
            GirisTarihi = girisTarihi,
            SonKullanmaTarihi = sonKullanmaTarihi,
            Miktar = miktar,
            Birim = birim,
            DepoKonumu = NullIfWhiteSpace(depoKonumu),
            Notlar = NullIfWhiteSpace(notlar),
            GuncellemeTarihi = DateTime.UtcNow.ToString("O")
        });
    }

    /// <summary>
    /// Marks the lot inactive so GetLotsAsync with activeOnly and GetLotLookupAsync skip it.
    /// </summary>
    public async Task SoftDeleteLotAsync(long id)
    {
        await using var con = Open();

        const string sql = @"
UPDATE BiyolojikAjanPartileri
SET AktifMi = 0,
    GuncellemeTarihi = @Now
WHERE Id = @Id;
";

        await con.ExecuteAsync(sql, new
        {
            Id = id,
            Now = DateTime.UtcNow.ToString("O")
        });
    }

    /// <summary>
    /// Creates or replaces the single active usage for a production event and adjusts lot stock to
    /// match. Any earlier amount is first returned to its old lot, then the new amount is taken
    /// from the requested lot. Example: an old usage of 5 from lot A, which now holds 10, brings A
    /// back to 15. A new use of 8 from A then leaves 7.
    /// </summary>
    public async Task<BiologicalAgentUsageSyncResult> UpsertUsageFromProductionEventAsync(BiologicalAgentUsageSyncRequest request)
    {
        await using var con = Open();
        await using var tx = con.BeginTransaction();

        const string getExistingSql = @"
SELECT Id, BiyolojikAjanPartiId, KullanilanMiktar
FROM BiyolojikAjanKullanimlari
WHERE UretimOlayiId = @UretimOlayiId
  AND AktifMi = 1
LIMIT 1;
";

        // The tuple is filled by column position. When no active usage exists the default tuple
        // comes back with Id 0, which the existing.Id > 0 checks depend on.
        var existing = await con.QuerySingleOrDefaultAsync<(long Id, long OldLotId, double OldAmount)>(getExistingSql, new
        {
            UretimOlayiId = request.ProductionEventId
        }, tx);

        if (existing.Id > 0)
        {
            // Returns the previous amount before the lot is read below. This way, reusing the same
            // lot sees the restored quantity when checking stock.
            await con.ExecuteAsync(@"
UPDATE BiyolojikAjanPartileri
SET Miktar = Miktar + @Miktar,
    GuncellemeTarihi = @Now
WHERE Id = @LotId;
", new
            {
                LotId = existing.OldLotId,
                Miktar = existing.OldAmount,
                Now = DateTime.UtcNow.ToString("O")
            }, tx);
        }

        const string lotSelectSql = @"
SELECT
    l.Id,
    l.UrunId,
    p.UrunAdi,
    p.OrganizmaAdi,
    p.TurKategorisi,
    p.HedefZararli,
    p.Form,
    p.TavsiyeRafOmruGun,
    l.PartiNo,
    l.GirisTarihi,
    l.SonKullanmaTarihi,
    l.Miktar,
    l.Birim,
    l.DepoKonumu,
    l.SaklamaDurumu,
    l.Notlar,
    l.AktifMi,
    l.OlusturmaTarihi,
    l.GuncellemeTarihi
FROM BiyolojikAjanPartileri l
INNER JOIN BiyolojikAjanUrunleri p ON p.Id = l.UrunId
WHERE l.Id = @LotId
  AND l.AktifMi = 1
LIMIT 1;
";

        // Read inside the transaction, so it sees the stock that was just restored. Only an active
        // lot is found. An inactive or missing one ends the call with an error, and everything is
        // rolled back.
        var lot = await con.QuerySingleOrDefaultAsync<BiologicalAgentLotRow>(lotSelectSql, new
        {
            LotId = request.LotId
        }, tx);

        if (lot == null)
            throw new InvalidOperationException("Seçilen biyolojik ajan lotu bulunamadı.");

        // Status is worked out here as for listings. An unreadable expiry date counts as expired
        // and blocks use.
        ApplyLotStatuses(new[] { lot });

        if (lot.SaklamaDurumu == "Süresi Geçmiş")
            throw new InvalidOperationException("Süresi geçmiş biyolojik ajan üretim olayında kullanılamaz.");

        if (request.UsedAmount <= 0)
            throw new InvalidOperationException("Kullanılan miktar sıfırdan büyük olmalıdır.");

        // Stock must cover the whole amount. Using exactly all of it is allowed and leaves 0.
        if (lot.Miktar < request.UsedAmount)
            throw new InvalidOperationException("Seçilen lotta yeterli stok yok.");

        var remainingAmount = lot.Miktar - request.UsedAmount;
        var now = DateTime.UtcNow.ToString("O");

        // Sets the absolute remaining amount instead of subtracting in SQL. The value comes from
        // the lot read earlier in this same transaction.
        await con.ExecuteAsync(@"
UPDATE BiyolojikAjanPartileri
SET Miktar = @Miktar,
    GuncellemeTarihi = @Now
WHERE Id = @Id;
", new
        {
            Id = request.LotId,
            Miktar = remainingAmount,
            Now = now
        }, tx);

        if (existing.Id > 0)
        {
            // Reuses the existing usage row, pointing it at the new lot, amount and details, and
            // keeps its UretimOlayiId and OlusturmaTarihi.
            await con.ExecuteAsync(@"
UPDATE BiyolojikAjanKullanimlari
SET UretimPartisiId = @UretimPartisiId,
    AlanId = @AlanId,
    BiyolojikAjanUrunId = @BiyolojikAjanUrunId,
    BiyolojikAjanPartiId = @BiyolojikAjanPartiId,
    HedefZararli = @HedefZararli,
    KullanilanMiktar = @KullanilanMiktar,
    Birim = @Birim,
    UygulamaTarihi = @UygulamaTarihi,
    KontrolPeriyodu = @KontrolPeriyodu,
    Aciklama = @Aciklama,
    GuncellemeTarihi = @GuncellemeTarihi,
    AktifMi = 1
WHERE Id = @Id;
", new
            {
                Id = existing.Id,
                UretimPartisiId = request.ProductionBatchId,
                AlanId = request.AreaId,
                BiyolojikAjanUrunId = request.ProductId,
                BiyolojikAjanPartiId = request.LotId,
                HedefZararli = NullIfWhiteSpace(request.TargetPest),
                KullanilanMiktar = request.UsedAmount,
                Birim = request.Unit,
                UygulamaTarihi = request.ApplicationDate,
                KontrolPeriyodu = NullIfWhiteSpace(request.ControlPeriod),
                Aciklama = NullIfWhiteSpace(request.Notes),
                GuncellemeTarihi = now
            }, tx);
        }
        else
        {
            await con.ExecuteAsync(@"
INSERT INTO BiyolojikAjanKullanimlari
(
    UretimOlayiId, UretimPartisiId, AlanId, BiyolojikAjanUrunId, BiyolojikAjanPartiId,
    HedefZararli, KullanilanMiktar, Birim, UygulamaTarihi, KontrolPeriyodu,
    Aciklama, AktifMi, OlusturmaTarihi, GuncellemeTarihi
)
VALUES
(
    @UretimOlayiId, @UretimPartisiId, @AlanId, @BiyolojikAjanUrunId, @BiyolojikAjanPartiId,
    @HedefZararli, @KullanilanMiktar, @Birim, @UygulamaTarihi, @KontrolPeriyodu,
    @Aciklama, 1, @OlusturmaTarihi, @GuncellemeTarihi
);
", new
            {
                UretimOlayiId = request.ProductionEventId,
                UretimPartisiId = request.ProductionBatchId,
                AlanId = request.AreaId,
                BiyolojikAjanUrunId = request.ProductId,
                BiyolojikAjanPartiId = request.LotId,
                HedefZararli = NullIfWhiteSpace(request.TargetPest),
                KullanilanMiktar = request.UsedAmount,
                Birim = request.Unit,
                UygulamaTarihi = request.ApplicationDate,
                KontrolPeriyodu = NullIfWhiteSpace(request.ControlPeriod),
                Aciklama = NullIfWhiteSpace(request.Notes),
                OlusturmaTarihi = now,
                GuncellemeTarihi = now
            }, tx);
        }

        // The steps above take effect only once this commit runs. Anything after it does not touch
        // the database.
        tx.Commit();

        // Builds a throwaway row with just the fields ApplyLotStatuses reads, so the returned
        // status matches the lot's state after this change.
        var refreshed = new BiologicalAgentLotRow
        {
            TavsiyeRafOmruGun = lot.TavsiyeRafOmruGun,
            SonKullanmaTarihi = lot.SonKullanmaTarihi,
            Miktar = remainingAmount
        };

        ApplyLotStatuses(new[] { refreshed });

        // The third value is true when nothing is left in the lot.
        return new BiologicalAgentUsageSyncResult(
            refreshed.SaklamaDurumu ?? "Normal",
            remainingAmount,
            remainingAmount <= 0);
    }

    /// <summary>
    /// Deactivates the event's active usage. When restoreStock is true it also adds the used amount
    /// back to its lot. An event with no active usage commits an empty transaction and returns.
    /// </summary>
    public async Task RemoveUsageByProductionEventAsync(long productionEventId, bool restoreStock)
    {
        await using var con = Open();
        await using var tx = con.BeginTransaction();

        const string getUsageSql = @"
SELECT Id, BiyolojikAjanPartiId, KullanilanMiktar
FROM BiyolojikAjanKullanimlari
WHERE UretimOlayiId = @UretimOlayiId
  AND AktifMi = 1
LIMIT 1;
";

        var usage = await con.QuerySingleOrDefaultAsync<(long Id, long LotId, double Amount)>(getUsageSql, new
        {
            UretimOlayiId = productionEventId
        }, tx);

        if (usage.Id == 0)
        {
            tx.Commit();
            return;
        }

        var now = DateTime.UtcNow.ToString("O");

        if (restoreStock)
        {
            await con.ExecuteAsync(@"
UPDATE BiyolojikAjanPartileri
SET Miktar = Miktar + @Miktar,
    GuncellemeTarihi = @Now
WHERE Id = @LotId;
", new
            {
                LotId = usage.LotId,
                Miktar = usage.Amount,
                Now = now
            }, tx);
        }

        // The usage row is kept with AktifMi 0, so later reads for this event find nothing and
        // calling again does nothing.
        await con.ExecuteAsync(@"
UPDATE BiyolojikAjanKullanimlari
SET AktifMi = 0,
    GuncellemeTarihi = @Now
WHERE Id = @Id;
", new
        {
            Id = usage.Id,
            Now = now
        }, tx);

        tx.Commit();
    }

    /// <summary>
    /// The event's active usage with joined names, or null when there is none. Because of the INNER
    /// JOINs, a usage whose batch, product or lot row is missing also gives null.
    /// </summary>
    public async Task<BiologicalAgentUsageRow?> GetUsageByProductionEventAsync(long productionEventId)
    {
        await using var con = Open();

        const string sql = @"
SELECT
    u.Id,
    u.UretimOlayiId,
    u.UretimPartisiId,
    p.PartiNo,
    u.AlanId,
    a.Ad AS AlanAd,
    u.BiyolojikAjanUrunId,
    pr.UrunAdi AS BiyolojikAjanUrunAdi,
    u.BiyolojikAjanPartiId,
    l.PartiNo AS LotNo,
    u.HedefZararli,
    u.KullanilanMiktar,
    u.Birim,
    u.UygulamaTarihi,
    u.KontrolPeriyodu,
    u.Aciklama,
    u.AktifMi
FROM BiyolojikAjanKullanimlari u
INNER JOIN UretimPartileri p ON p.Id = u.UretimPartisiId
INNER JOIN BiyolojikAjanUrunleri pr ON pr.Id = u.BiyolojikAjanUrunId
INNER JOIN BiyolojikAjanPartileri l ON l.Id = u.BiyolojikAjanPartiId
LEFT JOIN Alanlar a ON a.Id = u.AlanId
WHERE u.UretimOlayiId = @UretimOlayiId
  AND u.AktifMi = 1
LIMIT 1;
";

        return await con.QuerySingleOrDefaultAsync<BiologicalAgentUsageRow>(sql, new
        {
            UretimOlayiId = productionEventId
        });
    }

    /// <summary>
    /// Mutates each row in place, setting KalanGun and SaklamaDurumu together so the two always
    /// agree.
    /// </summary>
    private static void ApplyLotStatuses(IEnumerable<BiologicalAgentLotRow> rows)
    {
        foreach (var row in rows)
        {
            var remainingDays = CalculateRemainingDays(row.SonKullanmaTarihi);
            row.KalanGun = remainingDays;
            row.SaklamaDurumu = CalculateStatus(remainingDays, row.TavsiyeRafOmruGun);
        }
    }

    /// <summary>
    /// Whole days from today's local date to the expiry date, with times of day ignored. Expiry
    /// today gives 0, which is not yet expired. An empty or unparseable date gives -1, so the lot
    /// reads as expired.
    /// </summary>
    private static int CalculateRemainingDays(string? sonKullanmaTarihi)
    {
        if (!TryParseDate(sonKullanmaTarihi, out var expiration))
            return -1;

        return (expiration.Date - DateTime.Today).Days;
    }

    /// <summary>
    /// Below 0 days the lot is expired. With a positive shelf life the status follows days left
    /// divided by shelf life. Example: 20/100 = 0.2 gives Kritik, 50/100 = 0.5 gives Riskli, and
    /// 80/100 gives Normal. Without a usable shelf life, 7 days or fewer gives Riskli. Kritik can
    /// only come from the ratio.
    /// </summary>
    private static string CalculateStatus(int remainingDays, int? totalShelfLifeDays)
    {
        if (remainingDays < 0)
            return "Süresi Geçmiş";

        if (totalShelfLifeDays.HasValue && totalShelfLifeDays.Value > 0)
        {
            var ratio = (double)remainingDays / totalShelfLifeDays.Value;

            if (ratio < 0.30)
                return "Kritik";

            if (ratio <= 0.70)
                return "Riskli";

            return "Normal";
        }

        if (remainingDays <= 7)
            return "Riskli";

        return "Normal";
    }

    /// <summary>
    /// Tries Turkish day-first formats first, then invariant formats, on the trimmed text. When
    /// both fail, date stays at default and false is returned.
    /// </summary>
    private static bool TryParseDate(string? text, out DateTime date)
    {
        date = default;
        if (string.IsNullOrWhiteSpace(text))
            return false;

        return DateTime.TryParse(text.Trim(), TrCulture, DateTimeStyles.None, out date)
               || DateTime.TryParse(text.Trim(), CultureInfo.InvariantCulture, DateTimeStyles.None, out date);
    }

    /// <summary>
    /// Turns null, empty or whitespace into null and trims everything else before it is stored.
    /// </summary>
    private static string? NullIfWhiteSpace(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Missing keys, null and DBNull all become an empty string. Strings pass through, byte arrays
    /// are decoded as text, and other values are formatted with the tr-TR culture.
    /// </summary>
    private static string ReadDbText(IDictionary<string, object> values, string key)
    {
        if (!values.TryGetValue(key, out var raw) || raw == null || raw is DBNull)
            return string.Empty;

        return raw switch
        {
            string s => s,
            byte[] bytes => DecodeBytes(bytes),
            _ => Convert.ToString(raw, CultureInfo.GetCultureInfo("tr-TR")) ?? string.Empty
        };
    }

    /// <summary>
    /// UTF-8 is tried first. Only when that yields blank or whitespace-only text does the
    /// platform's default encoding decode the bytes instead.
    /// </summary>
    private static string DecodeBytes(byte[] bytes)
    {
        if (bytes.Length == 0)
            return string.Empty;

        var utf8 = Encoding.UTF8.GetString(bytes);
        if (!string.IsNullOrWhiteSpace(utf8))
            return utf8;

        return Encoding.Default.GetString(bytes);
    }
}
