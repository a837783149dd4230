using Microsoft.Data.Sqlite;
using QuateVel.Data;
using System.Collections.Generic;
using System;
using System.Data.Common;

namespace QuateVel.Data;

/// <summary>
/// Stateless holder for schema setup. Every helper receives the open connection from Initialize
/// instead of opening its own connection.
/// </summary>
public static class DbInit
{
    /// <summary>
    /// Upgrades the database in dependency order, because each step needs the tables or columns
    /// made before it. Any SQLite error surfaces as an exception to the caller. Only the rebuild
    /// step runs inside a transaction, so steps that finished before a failure stay applied. The
    /// connection is disposed on exit either way.
    /// </summary>
    public static void Initialize()
    {
        // The connection string comes from DbPaths. This connection stays open until Initialize
        // returns and is shared by every helper below.
        using var con = new SqliteConnection(DbPaths.GetConnectionString());
        con.Open();

        using var cmd = con.CreateCommand();
        // Microsoft.Data.Sqlite runs each statement of this text in turn. foreign_keys is a
        // per-connection setting, so it affects only this connection's later work. CREATE TABLE IF
        // NOT EXISTS leaves an existing table untouched even when its columns differ, which is why
        // the EnsureColumn calls follow. IsletmeBilgileri and YedeklemeAyarlari carry CHECK (Id =
        // 1), so each can hold at most one row. DepoHareketleri names StockItems and StockLots
        // before they exist here. SQLite accepts that declaration and checks references only when
        // rows change.
        cmd.CommandText = """
        PRAGMA foreign_keys = ON;

        CREATE TABLE IF NOT EXISTS Alanlar (
            Id INTEGER PRIMARY KEY AUTOINCREMENT,
            Ad TEXT NOT NULL,
            Tur TEXT NOT NULL,
            Konum TEXT,
            Metrekare REAL,
            Notlar TEXT,
            OlusturmaTarihi TEXT NOT NULL
        );

        CREATE TABLE IF NOT EXISTS Tedarikciler (
            Id INTEGER PRIMARY KEY AUTOINCREMENT,
            Ad TEXT NOT NULL,
            Tur TEXT NOT NULL,
            FavoriMi INTEGER NOT NULL DEFAULT 0,
            Telefon TEXT,
            Eposta TEXT,
            Adres TEXT,
            Notlar TEXT,
            OlusturmaTarihi TEXT NOT NULL
        );

        CREATE TABLE IF NOT EXISTS Musteriler (
            Id INTEGER PRIMARY KEY AUTOINCREMENT,
            FirmaAdi TEXT NOT NULL,
            YetkiliKisi TEXT,
            Telefon TEXT,
            Telefon2 TEXT,
            Eposta TEXT,
            Adres TEXT,
            Il TEXT,
            Ilce TEXT,
            VergiNo TEXT,
            VergiDairesi TEXT,
            Notlar TEXT,
            AktifMi INTEGER NOT NULL DEFAULT 1,
            OlusturmaTarihi TEXT NOT NULL,
            GuncellemeTarihi TEXT
        );

        CREATE TABLE IF NOT EXISTS Kullanicilar (
            Id INTEGER PRIMARY KEY AUTOINCREMENT,
            AdSoyad TEXT NOT NULL,
            KullaniciAdi TEXT NOT NULL UNIQUE,
            SifreHash TEXT NOT NULL,
            Rol TEXT NOT NULL,
            AktifMi INTEGER NOT NULL DEFAULT 1,
            SonGirisTarihi TEXT,
            OlusturmaTarihi TEXT NOT NULL,
            GuncellemeTarihi TEXT
        );

        CREATE TABLE IF NOT EXISTS IsletmeBilgileri (
            Id INTEGER PRIMARY KEY CHECK (Id = 1),
            IsletmeAdi TEXT NOT NULL,
            YetkiliAdSoyadi TEXT,
            Telefon TEXT,
            Eposta TEXT,
            Adres TEXT,
            Notlar TEXT,
            OlusturmaTarihi TEXT NOT NULL,
            GuncellemeTarihi TEXT
        );

        CREATE TABLE IF NOT EXISTS YedeklemeAyarlari (
            Id INTEGER PRIMARY KEY CHECK (Id = 1),
            KlasorYolu TEXT,
            OtomatikYedeklemeAktifMi INTEGER NOT NULL DEFAULT 0,
            AcilistaYedekAl INTEGER NOT NULL DEFAULT 0,
            KapanistaYedekAl INTEGER NOT NULL DEFAULT 0,
            MaksimumYedekSayisi INTEGER NOT NULL DEFAULT 20,
            SonBasariliYedeklemeTarihi TEXT,
            SonYedekDosyasi TEXT,
            SonDurum TEXT,
            GuncellemeTarihi TEXT
        );

        CREATE TABLE IF NOT EXISTS YedeklemeLoglari (
            Id INTEGER PRIMARY KEY AUTOINCREMENT,
            IslemTuru TEXT NOT NULL,
            DosyaYolu TEXT,
            Durum TEXT NOT NULL,
            Mesaj TEXT,
            KullaniciId INTEGER,
            KullaniciAdi TEXT,
            IslemTarihi TEXT NOT NULL,
            FOREIGN KEY (KullaniciId) REFERENCES Kullanicilar(Id)
        );

        CREATE TABLE IF NOT EXISTS Depolar (
            Id INTEGER PRIMARY KEY AUTOINCREMENT,
            Ad TEXT NOT NULL,
            Tur TEXT NOT NULL,
            Sicaklik REAL,
            Nem REAL,
            Konum TEXT,
            BolumKodu TEXT,
            Kapasite REAL,
            KapasiteBirim TEXT,
            AktifMi INTEGER NOT NULL DEFAULT 1,
            Notlar TEXT,
            OlusturmaTarihi TEXT NOT NULL
        );

        CREATE TABLE IF NOT EXISTS UretimPartileri (
            Id INTEGER PRIMARY KEY AUTOINCREMENT,
            PartiNo TEXT NOT NULL UNIQUE,
            BaslangicTarihi TEXT NOT NULL,
            UrunAdi TEXT NOT NULL,
            CesitAdi TEXT,
            KaynakTuru TEXT NOT NULL,
            AlanId INTEGER,
            Durum TEXT NOT NULL,
            BaslangicMiktari REAL,
            Birim TEXT,
            Notlar TEXT,
            OlusturmaTarihi TEXT NOT NULL,
            FOREIGN KEY (AlanId) REFERENCES Alanlar(Id)
        );

        CREATE TABLE IF NOT EXISTS TohumAlimlari (
            Id INTEGER PRIMARY KEY AUTOINCREMENT,
            TedarikciId INTEGER NOT NULL,
            PartiId INTEGER NOT NULL,
            Miktar REAL NOT NULL,
            Birim TEXT NOT NULL,
            OdenenTutar REAL,
            FaturaNo TEXT,
            Tarih TEXT NOT NULL,
            Notlar TEXT,
            FOREIGN KEY (TedarikciId) REFERENCES Tedarikciler(Id),
            FOREIGN KEY (PartiId) REFERENCES UretimPartileri(Id)
        );

        CREATE TABLE IF NOT EXISTS HazirFideAlimlari (
            Id INTEGER PRIMARY KEY AUTOINCREMENT,
            TedarikciId INTEGER NOT NULL,
            PartiId INTEGER NOT NULL,
            Miktar REAL NOT NULL,
            Birim TEXT NOT NULL,
            OdenenTutar REAL,
            FaturaNo TEXT,
            Tarih TEXT NOT NULL,
            Notlar TEXT,
            FOREIGN KEY (TedarikciId) REFERENCES Tedarikciler(Id),
            FOREIGN KEY (PartiId) REFERENCES UretimPartileri(Id)
        );

        CREATE TABLE IF NOT EXISTS UretimOlaylari (
            Id INTEGER PRIMARY KEY AUTOINCREMENT,
            PartiId INTEGER NOT NULL,
            OlayTuru TEXT NOT NULL,
            Tarih TEXT NOT NULL,
            Saat TEXT,
            Aciklama TEXT,
            SorumluKisi TEXT,
            AlanId INTEGER,
            Durum TEXT NOT NULL DEFAULT 'Kesin',
            Oncelik TEXT NOT NULL DEFAULT 'Normal',
            Miktar REAL,
            Birim TEXT,
            Maliyet REAL,
            ParaBirimi TEXT,
            KonumAciklamasi TEXT,
            KayitTarihi TEXT NOT NULL,
            GuncellemeTarihi TEXT,
            AktifMi INTEGER NOT NULL DEFAULT 1,
            OlusturmaTarihi TEXT,
            FOREIGN KEY (PartiId) REFERENCES UretimPartileri(Id),
            FOREIGN KEY (AlanId) REFERENCES Alanlar(Id)
        );

        CREATE TABLE IF NOT EXISTS OlayDetaylari (
            Id INTEGER PRIMARY KEY AUTOINCREMENT,
            OlayId INTEGER NOT NULL,
            Anahtar TEXT NOT NULL,
            Deger TEXT,
            Birim TEXT,
            SiraNo INTEGER,
            FOREIGN KEY (OlayId) REFERENCES UretimOlaylari(Id)
        );

        CREATE TABLE IF NOT EXISTS DepoHareketleri (
            Id INTEGER PRIMARY KEY AUTOINCREMENT,
            PartiId INTEGER,
            DepoId INTEGER NOT NULL,
            HareketTuru TEXT NOT NULL DEFAULT 'DepoyaGiris',
            Tarih TEXT NOT NULL DEFAULT '',
            Saat TEXT,
            Miktar REAL NOT NULL,
            Birim TEXT NOT NULL,
            KaynakDepoId INTEGER,
            HedefDepoId INTEGER,
            StockItemId INTEGER,
            StockLotId INTEGER,
            KaynakModul TEXT,
            KaynakKayitId INTEGER,
            KaynakTip TEXT,
            OtomatikOlustu INTEGER NOT NULL DEFAULT 0,
            IptalEdildi INTEGER NOT NULL DEFAULT 0,
            SorumluKisi TEXT,
            BelgeNo TEXT,
            Aciklama TEXT,
            Durum TEXT NOT NULL DEFAULT 'Kesin',
            KayitTarihi TEXT NOT NULL DEFAULT '',
            GuncellemeTarihi TEXT,
            AktifMi INTEGER NOT NULL DEFAULT 1,
            GirisTarihi TEXT,
            CikisTarihi TEXT,
            Notlar TEXT,
            FOREIGN KEY (PartiId) REFERENCES UretimPartileri(Id),
            FOREIGN KEY (DepoId) REFERENCES Depolar(Id),
            FOREIGN KEY (KaynakDepoId) REFERENCES Depolar(Id),
            FOREIGN KEY (HedefDepoId) REFERENCES Depolar(Id),
            FOREIGN KEY (StockItemId) REFERENCES StockItems(Id),
            FOREIGN KEY (StockLotId) REFERENCES StockLots(Id)
        );

        CREATE TABLE IF NOT EXISTS Satislar (
            Id INTEGER PRIMARY KEY AUTOINCREMENT,
            PartiId INTEGER NOT NULL,
            MusteriId INTEGER NOT NULL,
            DepoId INTEGER,
            SatisNo TEXT,
            Tarih TEXT,
            SevkTarihi TEXT,
            Miktar REAL NOT NULL,
            Birim TEXT NOT NULL,
            BirimFiyat REAL,
            ToplamTutar REAL,
            ParaBirimi TEXT,
            OdemeDurumu TEXT,
            SatisDurumu TEXT,
            FaturaNo TEXT,
            IrsaliyeNo TEXT,
            SorumluKisi TEXT,
            Aciklama TEXT,
            KayitTarihi TEXT,
            GuncellemeTarihi TEXT,
            AktifMi INTEGER NOT NULL DEFAULT 1,
            DepoHareketiId INTEGER,
            Notlar TEXT,
            FOREIGN KEY (PartiId) REFERENCES UretimPartileri(Id),
            FOREIGN KEY (MusteriId) REFERENCES Musteriler(Id),
            FOREIGN KEY (DepoId) REFERENCES Depolar(Id),
            FOREIGN KEY (DepoHareketiId) REFERENCES DepoHareketleri(Id)
        );
        """;
        // Runs before any helper so that later calls find the base tables. On an already built
        // file every statement in the batch is a no-op.
        cmd.ExecuteNonQuery();

        // Stock tables come before the depot movement rebuild because the rebuilt DepoHareketleri
        // declares references to StockItems and StockLots.
        EnsureStockInventoryTables(con);

        // Legacy DepoHareketleri tablolarında PartiId NOT NULL olabiliyor; FK uyumu için yeniden kur.
        RebuildDepotMovementsTableIfNeeded(con);
        // From here on, columns are added to tables that may predate them. Every NOT NULL
        // definition also gives a DEFAULT, because SQLite refuses ADD COLUMN for a NOT NULL column
        // without a non-null default. Existing rows receive that default. Example: an older
        // Musteriler table gains AktifMi, and every existing customer row then reads 1.
        EnsureColumn(con, "Depolar", "BolumKodu", "TEXT");
        EnsureColumn(con, "Depolar", "Kapasite", "REAL");
        EnsureColumn(con, "Depolar", "KapasiteBirim", "TEXT");
        EnsureColumn(con, "Depolar", "AktifMi", "INTEGER NOT NULL DEFAULT 1");
        EnsureColumn(con, "Tedarikciler", "FavoriMi", "INTEGER NOT NULL DEFAULT 0");
        EnsureColumn(con, "Musteriler", "Telefon2", "TEXT");
        EnsureColumn(con, "Musteriler", "Il", "TEXT");
        EnsureColumn(con, "Musteriler", "Ilce", "TEXT");
        EnsureColumn(con, "Musteriler", "VergiNo", "TEXT");
        EnsureColumn(con, "Musteriler", "VergiDairesi", "TEXT");
        EnsureColumn(con, "Musteriler", "AktifMi", "INTEGER NOT NULL DEFAULT 1");
        EnsureColumn(con, "Musteriler", "GuncellemeTarihi", "TEXT");
        // Rows from an older Kullanicilar table get '' in the required text columns and 'Yonetici'
        // as Rol. SQLite's ADD COLUMN cannot carry a UNIQUE constraint, so these definitions hold
        // only the type, NOT NULL and the default.
        EnsureColumn(con, "Kullanicilar", "AdSoyad", "TEXT NOT NULL DEFAULT ''");
        EnsureColumn(con, "Kullanicilar", "KullaniciAdi", "TEXT NOT NULL DEFAULT ''");
        EnsureColumn(con, "Kullanicilar", "SifreHash", "TEXT NOT NULL DEFAULT ''");
        EnsureColumn(con, "Kullanicilar", "Rol", "TEXT NOT NULL DEFAULT 'Yonetici'");
        EnsureColumn(con, "Kullanicilar", "AktifMi", "INTEGER NOT NULL DEFAULT 1");
        EnsureColumn(con, "Kullanicilar", "SonGirisTarihi", "TEXT");
        EnsureColumn(con, "Kullanicilar", "OlusturmaTarihi", "TEXT NOT NULL DEFAULT ''");
        EnsureColumn(con, "Kullanicilar", "GuncellemeTarihi", "TEXT");
        EnsureColumn(con, "IsletmeBilgileri", "IsletmeAdi", "TEXT NOT NULL DEFAULT ''");
        EnsureColumn(con, "IsletmeBilgileri", "YetkiliAdSoyadi", "TEXT");
        EnsureColumn(con, "IsletmeBilgileri", "Telefon", "TEXT");
        EnsureColumn(con, "IsletmeBilgileri", "Eposta", "TEXT");
        EnsureColumn(con, "IsletmeBilgileri", "Adres", "TEXT");
        EnsureColumn(con, "IsletmeBilgileri", "Notlar", "TEXT");
        EnsureColumn(con, "IsletmeBilgileri", "OlusturmaTarihi", "TEXT NOT NULL DEFAULT ''");
        EnsureColumn(con, "IsletmeBilgileri", "GuncellemeTarihi", "TEXT");
        // MaksimumYedekSayisi defaults to 20 here, as it does in the CREATE above. Old and new
        // databases therefore start from the same limit.
        EnsureColumn(con, "YedeklemeAyarlari", "KlasorYolu", "TEXT");
        EnsureColumn(con, "YedeklemeAyarlari", "OtomatikYedeklemeAktifMi", "INTEGER NOT NULL DEFAULT 0");
        EnsureColumn(con, "YedeklemeAyarlari", "AcilistaYedekAl", "INTEGER NOT NULL DEFAULT 0");
        EnsureColumn(con, "YedeklemeAyarlari", "KapanistaYedekAl", "INTEGER NOT NULL DEFAULT 0");
        EnsureColumn(con, "YedeklemeAyarlari", "MaksimumYedekSayisi", "INTEGER NOT NULL DEFAULT 20");
        EnsureColumn(con, "YedeklemeAyarlari", "SonBasariliYedeklemeTarihi", "TEXT");
        EnsureColumn(con, "YedeklemeAyarlari", "SonYedekDosyasi", "TEXT");
        EnsureColumn(con, "YedeklemeAyarlari", "SonDurum", "TEXT");
        EnsureColumn(con, "YedeklemeAyarlari", "GuncellemeTarihi", "TEXT");
        EnsureColumn(con, "YedeklemeLoglari", "DosyaYolu", "TEXT");
        EnsureColumn(con, "YedeklemeLoglari", "Mesaj", "TEXT");
        EnsureColumn(con, "YedeklemeLoglari", "KullaniciId", "INTEGER");
        EnsureColumn(con, "YedeklemeLoglari", "KullaniciAdi", "TEXT");
        EnsureColumn(con, "YedeklemeLoglari", "IslemTarihi", "TEXT NOT NULL DEFAULT ''");
        // KayitTarihi is added with '' rather than NULL so that it can be NOT NULL.
        // BackfillEventDates later replaces those empty values with dates taken from other
        // columns.
        EnsureColumn(con, "UretimOlaylari", "Saat", "TEXT");
        EnsureColumn(con, "UretimOlaylari", "AlanId", "INTEGER");
        EnsureColumn(con, "UretimOlaylari", "Durum", "TEXT NOT NULL DEFAULT 'Kesin'");
        EnsureColumn(con, "UretimOlaylari", "Oncelik", "TEXT NOT NULL DEFAULT 'Normal'");
        EnsureColumn(con, "UretimOlaylari", "Miktar", "REAL");
        EnsureColumn(con, "UretimOlaylari", "Birim", "TEXT");
        EnsureColumn(con, "UretimOlaylari", "Maliyet", "REAL");
        EnsureColumn(con, "UretimOlaylari", "ParaBirimi", "TEXT");
        EnsureColumn(con, "UretimOlaylari", "KayitTarihi", "TEXT NOT NULL DEFAULT ''");
        EnsureColumn(con, "UretimOlaylari", "GuncellemeTarihi", "TEXT");
        EnsureColumn(con, "UretimOlaylari", "AktifMi", "INTEGER NOT NULL DEFAULT 1");
        EnsureColumn(con, "UretimOlaylari", "OlusturmaTarihi", "TEXT");
        EnsureColumn(con, "OlayDetaylari", "Birim", "TEXT");
        EnsureColumn(con, "OlayDetaylari", "SiraNo", "INTEGER");

        // These calls matter when the rebuild was skipped because PartiId was already nullable but
        // the table still lacks newer columns. After a rebuild, every one of these columns already
        // exists and each call returns without altering anything.
        EnsureColumn(con, "DepoHareketleri", "HareketTuru", "TEXT NOT NULL DEFAULT 'DepoyaGiris'");
        EnsureColumn(con, "DepoHareketleri", "Tarih", "TEXT NOT NULL DEFAULT ''");
        EnsureColumn(con, "DepoHareketleri", "Saat", "TEXT");
        EnsureColumn(con, "DepoHareketleri", "KaynakDepoId", "INTEGER");
        EnsureColumn(con, "DepoHareketleri", "HedefDepoId", "INTEGER");
        EnsureColumn(con, "DepoHareketleri", "SorumluKisi", "TEXT");
        EnsureColumn(con, "DepoHareketleri", "BelgeNo", "TEXT");
        EnsureColumn(con, "DepoHareketleri", "Aciklama", "TEXT");
        EnsureColumn(con, "DepoHareketleri", "Durum", "TEXT NOT NULL DEFAULT 'Kesin'");
        EnsureColumn(con, "DepoHareketleri", "KayitTarihi", "TEXT NOT NULL DEFAULT ''");
        EnsureColumn(con, "DepoHareketleri", "GuncellemeTarihi", "TEXT");
        EnsureColumn(con, "DepoHareketleri", "AktifMi", "INTEGER NOT NULL DEFAULT 1");
        EnsureColumn(con, "DepoHareketleri", "StockItemId", "INTEGER");
        EnsureColumn(con, "DepoHareketleri", "StockLotId", "INTEGER");
        EnsureColumn(con, "DepoHareketleri", "KaynakModul", "TEXT");
        EnsureColumn(con, "DepoHareketleri", "KaynakKayitId", "INTEGER");
        EnsureColumn(con, "DepoHareketleri", "KaynakTip", "TEXT");
        EnsureColumn(con, "DepoHareketleri", "OtomatikOlustu", "INTEGER NOT NULL DEFAULT 0");
        EnsureColumn(con, "DepoHareketleri", "IptalEdildi", "INTEGER NOT NULL DEFAULT 0");
        // DepoId and DepoHareketiId are added as plain INTEGER with no REFERENCES clause. The
        // foreign keys in the CREATE above exist only on Satislar tables that the CREATE itself
        // made.
        EnsureColumn(con, "Satislar", "DepoId", "INTEGER");
        EnsureColumn(con, "Satislar", "SatisNo", "TEXT");
        EnsureColumn(con, "Satislar", "Tarih", "TEXT");
        EnsureColumn(con, "Satislar", "ParaBirimi", "TEXT");
        EnsureColumn(con, "Satislar", "OdemeDurumu", "TEXT");
        EnsureColumn(con, "Satislar", "SatisDurumu", "TEXT");
        EnsureColumn(con, "Satislar", "IrsaliyeNo", "TEXT");
        EnsureColumn(con, "Satislar", "SorumluKisi", "TEXT");
        EnsureColumn(con, "Satislar", "Aciklama", "TEXT");
        EnsureColumn(con, "Satislar", "KayitTarihi", "TEXT");
        EnsureColumn(con, "Satislar", "GuncellemeTarihi", "TEXT");
        EnsureColumn(con, "Satislar", "AktifMi", "INTEGER NOT NULL DEFAULT 1");
        EnsureColumn(con, "Satislar", "DepoHareketiId", "INTEGER");

        // The biological agent, production planning and admin recovery helpers create their tables
        // and then add missing columns. The plant health helper only creates its tables.
        EnsurePlantHealthTables(con);
        EnsureBiologicalAgentTables(con);
        EnsureProductionPlanningTables(con);
        EnsureAdminRecoveryTables(con);
        // This call must follow EnsurePlantHealthTables because EnsureColumn needs
        // BitkiKorumaUygulamalari to exist. That table's CREATE does not list this column, so new
        // and old databases both gain it here.
        EnsureColumn(con, "BitkiKorumaUygulamalari", "KaynakUretimOlayiId", "INTEGER");

        // Backfills run last so that every date column they read or write exists by now on old and
        // new files alike.
        BackfillEventDates(con);
        BackfillDepotMovementDates(con);
        BackfillSalesDates(con);
    }

    private static void EnsureColumn(SqliteConnection con, string tableName, string columnName, string definition)
    {
        using var info = con.CreateCommand();
        info.CommandText = $"PRAGMA table_info({tableName});";
        using var reader = info.ExecuteReader();
        while (reader.Read())
        {
            // Returning on a match keeps the call repeatable: a second call with the same
            // arguments finds the column and changes nothing.
            if (string.Equals(reader.GetString(1), columnName, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
        }

        using var alter = con.CreateCommand();
        // Reached only after every existing column has been read without a match.
        alter.CommandText = $"ALTER TABLE {tableName} ADD COLUMN {columnName} {definition};";
        alter.ExecuteNonQuery();
    }

    /// <summary>
    /// Fills empty KayitTarihi and then empty OlusturmaTarihi on production events, using other
    /// date columns. Inside the WHERE, the current value is NULL or '', so NULLIF yields NULL and
    /// COALESCE falls through to the fallbacks. Example: KayitTarihi '', GuncellemeTarihi NULL and
    /// Tarih set gives KayitTarihi the value of Tarih.
    /// </summary>
    private static void BackfillEventDates(SqliteConnection con)
    {
        using var cmd = con.CreateCommand();
        cmd.CommandText = """
        UPDATE UretimOlaylari
        SET KayitTarihi = COALESCE(NULLIF(KayitTarihi, ''), COALESCE(GuncellemeTarihi, Tarih))
        WHERE KayitTarihi IS NULL OR KayitTarihi = '';
        """;
        cmd.ExecuteNonQuery();

        // Must run after the first update. If it ran first, a KayitTarihi of '' is not NULL, so
        // COALESCE would pick it and OlusturmaTarihi would stay ''. Run in this order,
        // OlusturmaTarihi takes the KayitTarihi filled just before.
        cmd.CommandText = """
        UPDATE UretimOlaylari
        SET OlusturmaTarihi = COALESCE(NULLIF(OlusturmaTarihi, ''), KayitTarihi, Tarih)
        WHERE OlusturmaTarihi IS NULL OR OlusturmaTarihi = '';
        """;
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Fallbacks are tried left to right, and only NULL ones are skipped; a fallback that holds ''
    /// is taken as it is. Example: Tarih '', GirisTarihi NULL and CikisTarihi set gives Tarih the
    /// value of CikisTarihi.
    /// </summary>
    private static void BackfillDepotMovementDates(SqliteConnection con)
    {
        using var cmd = con.CreateCommand();
        cmd.CommandText = """
        UPDATE DepoHareketleri
        SET Tarih = COALESCE(NULLIF(Tarih, ''), GirisTarihi, CikisTarihi, KayitTarihi)
        WHERE Tarih IS NULL OR Tarih = '';
        """;
        cmd.ExecuteNonQuery();

        // KayitTarihi then copies the Tarih just filled. A row whose only date was GirisTarihi
        // ends up with that date in Tarih and KayitTarihi both.
        cmd.CommandText = """
        UPDATE DepoHareketleri
        SET KayitTarihi = COALESCE(NULLIF(KayitTarihi, ''), Tarih)
        WHERE KayitTarihi IS NULL OR KayitTarihi = '';
        """;
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Fills Satislar dates in two steps, then copies notes. Tarih comes from SevkTarihi or
    /// KayitTarihi. KayitTarihi then comes from Tarih or SevkTarihi. Each step sees the result of
    /// the one before.
    /// </summary>
    private static void BackfillSalesDates(SqliteConnection con)
    {
        using var cmd = con.CreateCommand();
        cmd.CommandText = """
        UPDATE Satislar
        SET Tarih = COALESCE(NULLIF(Tarih, ''), SevkTarihi, KayitTarihi)
        WHERE Tarih IS NULL OR Tarih = '';
        """;
        cmd.ExecuteNonQuery();

        // Example: a sale with empty Tarih, NULL SevkTarihi and a set KayitTarihi gets Tarih from
        // KayitTarihi in the first update. That row's KayitTarihi is already non-empty, so this
        // update leaves it out.
        cmd.CommandText = """
        UPDATE Satislar
        SET KayitTarihi = COALESCE(NULLIF(KayitTarihi, ''), Tarih, SevkTarihi)
        WHERE KayitTarihi IS NULL OR KayitTarihi = '';
        """;
        cmd.ExecuteNonQuery();

        // Copies Notlar into an empty Aciklama only when Notlar has text. Without the Notlar
        // filter, an Aciklama of '' beside a NULL Notlar would be rewritten to NULL.
        cmd.CommandText = """
        UPDATE Satislar
        SET Aciklama = COALESCE(NULLIF(Aciklama, ''), Notlar)
        WHERE (Aciklama IS NULL OR Aciklama = '') AND Notlar IS NOT NULL AND Notlar <> '';
        """;
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Creates seven plant-protection record tables. They share one core set of columns for the
    /// production batch, area, product, application date, dose, applying user and quarantine
    /// fields. Most of them add one field of their own, such as KarantinaDurumu or DenetimSonucu.
    /// No columns are added afterwards, so an existing table of any of these names keeps its old
    /// shape.
    /// </summary>
    private static void EnsurePlantHealthTables(SqliteConnection con)
    {
        CreateTableIfMissing(con, "BitkiKorumaUygulamalari", """
        Id INTEGER PRIMARY KEY AUTOINCREMENT,
        UretimPartisiId INTEGER NOT NULL,
        AlanId INTEGER,
        UrunAdi TEXT NOT NULL,
        ZararliVeyaHastalikAdi TEXT,
        KullanilanUrunAdi TEXT NOT NULL,
        EtkenMadde TEXT,
        UygulamaTarihi TEXT NOT NULL,
        Doz TEXT,
        KullanilanMiktar REAL,
        Birim TEXT,
        UygulamayiYapanKullaniciId INTEGER NOT NULL,
        SorumluMuhendisAdi TEXT,
        KarantinaSuresiGun INTEGER,
        GuvenliHasatTarihi TEXT,
        Notlar TEXT,
        OlusturmaTarihi TEXT NOT NULL,
        GuncellemeTarihi TEXT,
        AktifMi INTEGER NOT NULL DEFAULT 1,
        FOREIGN KEY (UretimPartisiId) REFERENCES UretimPartileri(Id),
        FOREIGN KEY (AlanId) REFERENCES Alanlar(Id),
        FOREIGN KEY (UygulamayiYapanKullaniciId) REFERENCES Kullanicilar(Id)
        """);

        // This table and KarantinaKayitlari can point back to a BitkiKorumaUygulamalari row
        // through the nullable KaynakUygulamaId, so a record may exist with or without a source
        // application. Unlike in BitkiKorumaUygulamalari, KullanilanUrunAdi is optional here.
        CreateTableIfMissing(con, "PestisitKullanimKayitlari", """
        Id INTEGER PRIMARY KEY AUTOINCREMENT,
        KaynakUygulamaId INTEGER,
        UretimPartisiId INTEGER NOT NULL,
        AlanId INTEGER,
        UrunAdi TEXT NOT NULL,
        ZararliVeyaHastalikAdi TEXT,
        KullanilanUrunAdi TEXT,
        EtkenMadde TEXT,
        UygulamaTarihi TEXT NOT NULL,
        Doz TEXT,
        KullanilanMiktar REAL,
        Birim TEXT,
        UygulamayiYapanKullaniciId INTEGER NOT NULL,
        SorumluMuhendisAdi TEXT,
        KarantinaSuresiGun INTEGER,
        GuvenliHasatTarihi TEXT,
        Notlar TEXT,
        OlusturmaTarihi TEXT NOT NULL,
        GuncellemeTarihi TEXT,
        AktifMi INTEGER NOT NULL DEFAULT 1,
        FOREIGN KEY (KaynakUygulamaId) REFERENCES BitkiKorumaUygulamalari(Id),
        FOREIGN KEY (UretimPartisiId) REFERENCES UretimPartileri(Id),
        FOREIGN KEY (AlanId) REFERENCES Alanlar(Id),
        FOREIGN KEY (UygulamayiYapanKullaniciId) REFERENCES Kullanicilar(Id)
        """);

        CreateTableIfMissing(con, "KarantinaKayitlari", """
        Id INTEGER PRIMARY KEY AUTOINCREMENT,
        KaynakUygulamaId INTEGER,
        UretimPartisiId INTEGER NOT NULL,
        AlanId INTEGER,
        UrunAdi TEXT NOT NULL,
        ZararliVeyaHastalikAdi TEXT,
        KullanilanUrunAdi TEXT,
        EtkenMadde TEXT,
        UygulamaTarihi TEXT NOT NULL,
        Doz TEXT,
        KullanilanMiktar REAL,
        Birim TEXT,
        UygulamayiYapanKullaniciId INTEGER NOT NULL,
        SorumluMuhendisAdi TEXT,
        KarantinaSuresiGun INTEGER,
        GuvenliHasatTarihi TEXT,
        Notlar TEXT,
        OlusturmaTarihi TEXT NOT NULL,
        GuncellemeTarihi TEXT,
        AktifMi INTEGER NOT NULL DEFAULT 1,
        KarantinaDurumu TEXT,
        FOREIGN KEY (KaynakUygulamaId) REFERENCES BitkiKorumaUygulamalari(Id),
        FOREIGN KEY (UretimPartisiId) REFERENCES UretimPartileri(Id),
        FOREIGN KEY (AlanId) REFERENCES Alanlar(Id),
        FOREIGN KEY (UygulamayiYapanKullaniciId) REFERENCES Kullanicilar(Id)
        """);

        CreateTableIfMissing(con, "HasatOncesiDenetimKayitlari", """
        Id INTEGER PRIMARY KEY AUTOINCREMENT,
        UretimPartisiId INTEGER NOT NULL,
        AlanId INTEGER,
        UrunAdi TEXT NOT NULL,
        ZararliVeyaHastalikAdi TEXT,
        KullanilanUrunAdi TEXT,
        EtkenMadde TEXT,
        UygulamaTarihi TEXT NOT NULL,
        Doz TEXT,
        KullanilanMiktar REAL,
        Birim TEXT,
        UygulamayiYapanKullaniciId INTEGER NOT NULL,
        SorumluMuhendisAdi TEXT,
        KarantinaSuresiGun INTEGER,
        GuvenliHasatTarihi TEXT,
        Notlar TEXT,
        OlusturmaTarihi TEXT NOT NULL,
        GuncellemeTarihi TEXT,
        AktifMi INTEGER NOT NULL DEFAULT 1,
        DenetimSonucu TEXT,
        FOREIGN KEY (UretimPartisiId) REFERENCES UretimPartileri(Id),
        FOREIGN KEY (AlanId) REFERENCES Alanlar(Id),
        FOREIGN KEY (UygulamayiYapanKullaniciId) REFERENCES Kullanicilar(Id)
        """);

        CreateTableIfMissing(con, "BitkiPasaportuKayitlari", """
        Id INTEGER PRIMARY KEY AUTOINCREMENT,
        UretimPartisiId INTEGER NOT NULL,
        AlanId INTEGER,
        UrunAdi TEXT NOT NULL,
        ZararliVeyaHastalikAdi TEXT,
        KullanilanUrunAdi TEXT,
        EtkenMadde TEXT,
        UygulamaTarihi TEXT NOT NULL,
        Doz TEXT,
        KullanilanMiktar REAL,
        Birim TEXT,
        UygulamayiYapanKullaniciId INTEGER NOT NULL,
        SorumluMuhendisAdi TEXT,
        KarantinaSuresiGun INTEGER,
        GuvenliHasatTarihi TEXT,
        Notlar TEXT,
        OlusturmaTarihi TEXT NOT NULL,
        GuncellemeTarihi TEXT,
        AktifMi INTEGER NOT NULL DEFAULT 1,
        BitkiPasaportNo TEXT,
        FOREIGN KEY (UretimPartisiId) REFERENCES UretimPartileri(Id),
        FOREIGN KEY (AlanId) REFERENCES Alanlar(Id),
        FOREIGN KEY (UygulamayiYapanKullaniciId) REFERENCES Kullanicilar(Id)
        """);

        // Here ZararliVeyaHastalikAdi is NOT NULL, unlike in the sibling tables, while
        // KullanilanUrunAdi is optional.
        CreateTableIfMissing(con, "ZararliGozlemKayitlari", """
        Id INTEGER PRIMARY KEY AUTOINCREMENT,
        UretimPartisiId INTEGER NOT NULL,
        AlanId INTEGER,
        UrunAdi TEXT NOT NULL,
        ZararliVeyaHastalikAdi TEXT NOT NULL,
        KullanilanUrunAdi TEXT,
        EtkenMadde TEXT,
        UygulamaTarihi TEXT NOT NULL,
        Doz TEXT,
        KullanilanMiktar REAL,
        Birim TEXT,
        UygulamayiYapanKullaniciId INTEGER NOT NULL,
        SorumluMuhendisAdi TEXT,
        KarantinaSuresiGun INTEGER,
        GuvenliHasatTarihi TEXT,
        Notlar TEXT,
        OlusturmaTarihi TEXT NOT NULL,
        GuncellemeTarihi TEXT,
        AktifMi INTEGER NOT NULL DEFAULT 1,
        GozlemSeviyesi TEXT,
        FOREIGN KEY (UretimPartisiId) REFERENCES UretimPartileri(Id),
        FOREIGN KEY (AlanId) REFERENCES Alanlar(Id),
        FOREIGN KEY (UygulamayiYapanKullaniciId) REFERENCES Kullanicilar(Id)
        """);

        CreateTableIfMissing(con, "EntegreMucadeleKayitlari", """
        Id INTEGER PRIMARY KEY AUTOINCREMENT,
        UretimPartisiId INTEGER NOT NULL,
        AlanId INTEGER,
        UrunAdi TEXT NOT NULL,
        ZararliVeyaHastalikAdi TEXT,
        KullanilanUrunAdi TEXT,
        EtkenMadde TEXT,
        UygulamaTarihi TEXT NOT NULL,
        Doz TEXT,
        KullanilanMiktar REAL,
        Birim TEXT,
        UygulamayiYapanKullaniciId INTEGER NOT NULL,
        SorumluMuhendisAdi TEXT,
        KarantinaSuresiGun INTEGER,
        GuvenliHasatTarihi TEXT,
        Notlar TEXT,
        OlusturmaTarihi TEXT NOT NULL,
        GuncellemeTarihi TEXT,
        AktifMi INTEGER NOT NULL DEFAULT 1,
        MucadeleYontemi TEXT,
        FOREIGN KEY (UretimPartisiId) REFERENCES UretimPartileri(Id),
        FOREIGN KEY (AlanId) REFERENCES Alanlar(Id),
        FOREIGN KEY (UygulamayiYapanKullaniciId) REFERENCES Kullanicilar(Id)
        """);
    }

    /// <summary>
    /// Builds a chain from product to lot to usage. BiyolojikAjanPartileri references a product.
    /// BiyolojikAjanKullanimlari references a product and a lot, plus the production batch, and
    /// optionally an event and an area. Tables are created in that order, and columns are added
    /// afterwards for older copies.
    /// </summary>
    private static void EnsureBiologicalAgentTables(SqliteConnection con)
    {
        CreateTableIfMissing(con, "BiyolojikAjanUrunleri", """
        Id INTEGER PRIMARY KEY AUTOINCREMENT,
        UrunAdi TEXT NOT NULL,
        OrganizmaAdi TEXT,
        TurKategorisi TEXT NOT NULL,
        HedefZararli TEXT,
        Form TEXT NOT NULL,
        SaklamaSicakligiMin REAL,
        SaklamaSicakligiMax REAL,
        TavsiyeRafOmruGun INTEGER,
        TedarikciId INTEGER,
        Notlar TEXT,
        AktifMi INTEGER NOT NULL DEFAULT 1,
        OlusturmaTarihi TEXT NOT NULL,
        GuncellemeTarihi TEXT,
        FOREIGN KEY (TedarikciId) REFERENCES Tedarikciler(Id)
        """);

        CreateTableIfMissing(con, "BiyolojikAjanPartileri", """
        Id INTEGER PRIMARY KEY AUTOINCREMENT,
        UrunId INTEGER NOT NULL,
        PartiNo TEXT NOT NULL,
        GirisTarihi TEXT NOT NULL,
        SonKullanmaTarihi TEXT NOT NULL,
        Miktar REAL NOT NULL,
        Birim TEXT NOT NULL,
        DepoKonumu TEXT,
        SaklamaDurumu TEXT,
        Notlar TEXT,
        AktifMi INTEGER NOT NULL DEFAULT 1,
        OlusturmaTarihi TEXT NOT NULL,
        GuncellemeTarihi TEXT,
        FOREIGN KEY (UrunId) REFERENCES BiyolojikAjanUrunleri(Id)
        """);

        CreateTableIfMissing(con, "BiyolojikAjanKullanimlari", """
        Id INTEGER PRIMARY KEY AUTOINCREMENT,
        UretimOlayiId INTEGER,
        UretimPartisiId INTEGER NOT NULL,
        AlanId INTEGER,
        BiyolojikAjanUrunId INTEGER NOT NULL,
        BiyolojikAjanPartiId INTEGER NOT NULL,
        HedefZararli TEXT,
        KullanilanMiktar REAL NOT NULL,
        Birim TEXT NOT NULL,
        UygulamaTarihi TEXT NOT NULL,
        KontrolPeriyodu TEXT,
        Aciklama TEXT,
        AktifMi INTEGER NOT NULL DEFAULT 1,
        OlusturmaTarihi TEXT NOT NULL,
        GuncellemeTarihi TEXT,
        FOREIGN KEY (UretimOlayiId) REFERENCES UretimOlaylari(Id),
        FOREIGN KEY (UretimPartisiId) REFERENCES UretimPartileri(Id),
        FOREIGN KEY (AlanId) REFERENCES Alanlar(Id),
        FOREIGN KEY (BiyolojikAjanUrunId) REFERENCES BiyolojikAjanUrunleri(Id),
        FOREIGN KEY (BiyolojikAjanPartiId) REFERENCES BiyolojikAjanPartileri(Id)
        """);

        // Rows from older product tables read 'Diğer' for TurKategorisi and Form once these
        // columns are added.
        EnsureColumn(con, "BiyolojikAjanUrunleri", "OrganizmaAdi", "TEXT");
        EnsureColumn(con, "BiyolojikAjanUrunleri", "TurKategorisi", "TEXT NOT NULL DEFAULT 'Diğer'");
        EnsureColumn(con, "BiyolojikAjanUrunleri", "HedefZararli", "TEXT");
        EnsureColumn(con, "BiyolojikAjanUrunleri", "Form", "TEXT NOT NULL DEFAULT 'Diğer'");
        EnsureColumn(con, "BiyolojikAjanUrunleri", "SaklamaSicakligiMin", "REAL");
        EnsureColumn(con, "BiyolojikAjanUrunleri", "SaklamaSicakligiMax", "REAL");
        EnsureColumn(con, "BiyolojikAjanUrunleri", "TavsiyeRafOmruGun", "INTEGER");
        EnsureColumn(con, "BiyolojikAjanUrunleri", "TedarikciId", "INTEGER");
        EnsureColumn(con, "BiyolojikAjanUrunleri", "Notlar", "TEXT");
        EnsureColumn(con, "BiyolojikAjanUrunleri", "AktifMi", "INTEGER NOT NULL DEFAULT 1");
        EnsureColumn(con, "BiyolojikAjanUrunleri", "OlusturmaTarihi", "TEXT NOT NULL DEFAULT ''");
        EnsureColumn(con, "BiyolojikAjanUrunleri", "GuncellemeTarihi", "TEXT");

        // Existing lot rows get '' in the required text and date columns and 0 as Miktar.
        EnsureColumn(con, "BiyolojikAjanPartileri", "PartiNo", "TEXT NOT NULL DEFAULT ''");
        EnsureColumn(con, "BiyolojikAjanPartileri", "GirisTarihi", "TEXT NOT NULL DEFAULT ''");
        EnsureColumn(con, "BiyolojikAjanPartileri", "SonKullanmaTarihi", "TEXT NOT NULL DEFAULT ''");
        EnsureColumn(con, "BiyolojikAjanPartileri", "Miktar", "REAL NOT NULL DEFAULT 0");
        EnsureColumn(con, "BiyolojikAjanPartileri", "Birim", "TEXT NOT NULL DEFAULT ''");
        EnsureColumn(con, "BiyolojikAjanPartileri", "DepoKonumu", "TEXT");
        EnsureColumn(con, "BiyolojikAjanPartileri", "SaklamaDurumu", "TEXT");
        EnsureColumn(con, "BiyolojikAjanPartileri", "Notlar", "TEXT");
        EnsureColumn(con, "BiyolojikAjanPartileri", "AktifMi", "INTEGER NOT NULL DEFAULT 1");
        EnsureColumn(con, "BiyolojikAjanPartileri", "OlusturmaTarihi", "TEXT NOT NULL DEFAULT ''");
        EnsureColumn(con, "BiyolojikAjanPartileri", "GuncellemeTarihi", "TEXT");

        EnsureColumn(con, "BiyolojikAjanKullanimlari", "UretimOlayiId", "INTEGER");
        // The required id columns default to 0 because NOT NULL needs a default. Existing usage
        // rows therefore hold 0 in them until they are updated.
        EnsureColumn(con, "BiyolojikAjanKullanimlari", "UretimPartisiId", "INTEGER NOT NULL DEFAULT 0");
        EnsureColumn(con, "BiyolojikAjanKullanimlari", "AlanId", "INTEGER");
        EnsureColumn(con, "BiyolojikAjanKullanimlari", "BiyolojikAjanUrunId", "INTEGER NOT NULL DEFAULT 0");
        EnsureColumn(con, "BiyolojikAjanKullanimlari", "BiyolojikAjanPartiId", "INTEGER NOT NULL DEFAULT 0");
        EnsureColumn(con, "BiyolojikAjanKullanimlari", "HedefZararli", "TEXT");
        EnsureColumn(con, "BiyolojikAjanKullanimlari", "KullanilanMiktar", "REAL NOT NULL DEFAULT 0");
        EnsureColumn(con, "BiyolojikAjanKullanimlari", "Birim", "TEXT NOT NULL DEFAULT ''");
        EnsureColumn(con, "BiyolojikAjanKullanimlari", "UygulamaTarihi", "TEXT NOT NULL DEFAULT ''");
        EnsureColumn(con, "BiyolojikAjanKullanimlari", "KontrolPeriyodu", "TEXT");
        EnsureColumn(con, "BiyolojikAjanKullanimlari", "Aciklama", "TEXT");
        EnsureColumn(con, "BiyolojikAjanKullanimlari", "AktifMi", "INTEGER NOT NULL DEFAULT 1");
        EnsureColumn(con, "BiyolojikAjanKullanimlari", "OlusturmaTarihi", "TEXT NOT NULL DEFAULT ''");
        EnsureColumn(con, "BiyolojikAjanKullanimlari", "GuncellemeTarihi", "TEXT");
    }

    /// <summary>
    /// StockItems holds items, optionally tied to a supplier. StockLots holds per-lot quantities
    /// that reference an item and optionally a depot. Initialize calls this before the depot
    /// movement rebuild, whose new table refers to both.
    /// </summary>
    private static void EnsureStockInventoryTables(SqliteConnection con)
    {
        CreateTableIfMissing(con, "StockItems", """
        Id INTEGER PRIMARY KEY AUTOINCREMENT,
        Name TEXT NOT NULL,
        Category TEXT NOT NULL,
        Unit TEXT NOT NULL,
        SupplierId INTEGER,
        Active INTEGER NOT NULL DEFAULT 1,
        Notes TEXT,
        CreatedAtUtc TEXT NOT NULL,
        UpdatedAtUtc TEXT,
        FOREIGN KEY (SupplierId) REFERENCES Tedarikciler(Id)
        """);

        CreateTableIfMissing(con, "StockLots", """
        Id INTEGER PRIMARY KEY AUTOINCREMENT,
        StockItemId INTEGER NOT NULL,
        LotNo TEXT,
        DepotId INTEGER,
        CurrentQuantity REAL NOT NULL DEFAULT 0,
        Unit TEXT NOT NULL,
        ExpireDate TEXT,
        Active INTEGER NOT NULL DEFAULT 1,
        Notes TEXT,
        CreatedAtUtc TEXT NOT NULL,
        UpdatedAtUtc TEXT,
        FOREIGN KEY (StockItemId) REFERENCES StockItems(Id),
        FOREIGN KEY (DepotId) REFERENCES Depolar(Id)
        """);

        // Existing item rows get 'Diger' as Category when that column is added. This literal is
        // spelled without the ğ used by the biological agent defaults, so queries comparing
        // categories across tables see two different strings.
        EnsureColumn(con, "StockItems", "Name", "TEXT NOT NULL DEFAULT ''");
        EnsureColumn(con, "StockItems", "Category", "TEXT NOT NULL DEFAULT 'Diger'");
        EnsureColumn(con, "StockItems", "Unit", "TEXT NOT NULL DEFAULT ''");
        EnsureColumn(con, "StockItems", "SupplierId", "INTEGER");
        EnsureColumn(con, "StockItems", "Active", "INTEGER NOT NULL DEFAULT 1");
        EnsureColumn(con, "StockItems", "Notes", "TEXT");
        EnsureColumn(con, "StockItems", "CreatedAtUtc", "TEXT NOT NULL DEFAULT ''");
        EnsureColumn(con, "StockItems", "UpdatedAtUtc", "TEXT");

        // Existing lot rows get StockItemId 0 and CurrentQuantity 0 when these columns are first
        // added.
        EnsureColumn(con, "StockLots", "StockItemId", "INTEGER NOT NULL DEFAULT 0");
        EnsureColumn(con, "StockLots", "LotNo", "TEXT");
        EnsureColumn(con, "StockLots", "DepotId", "INTEGER");
        EnsureColumn(con, "StockLots", "CurrentQuantity", "REAL NOT NULL DEFAULT 0");
        EnsureColumn(con, "StockLots", "Unit", "TEXT NOT NULL DEFAULT ''");
        EnsureColumn(con, "StockLots", "ExpireDate", "TEXT");
        EnsureColumn(con, "StockLots", "Active", "INTEGER NOT NULL DEFAULT 1");
        EnsureColumn(con, "StockLots", "Notes", "TEXT");
        EnsureColumn(con, "StockLots", "CreatedAtUtc", "TEXT NOT NULL DEFAULT ''");
        EnsureColumn(con, "StockLots", "UpdatedAtUtc", "TEXT");
    }

    /// <summary>
    /// Plans own items, and items own plan events. Both links use ON DELETE CASCADE, so deleting a
    /// plan removes its items and their events, but only on connections where foreign_keys is ON.
    /// Capacity snapshots belong to an area and a date and are not tied to a plan. Plan events may
    /// point to a production event through RelatedOperationId.
    /// </summary>
    private static void EnsureProductionPlanningTables(SqliteConnection con)
    {
        CreateTableIfMissing(con, "ProductionPlans", """
        Id INTEGER PRIMARY KEY AUTOINCREMENT,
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
        FOREIGN KEY (CustomerId) REFERENCES Musteriler(Id)
        """);

        CreateTableIfMissing(con, "ProductionPlanItems", """
        Id INTEGER PRIMARY KEY AUTOINCREMENT,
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
        FOREIGN KEY (AreaId) REFERENCES Alanlar(Id)
        """);

        CreateTableIfMissing(con, "ProductionCapacitySnapshots", """
        Id INTEGER PRIMARY KEY AUTOINCREMENT,
        AreaId INTEGER NOT NULL,
        Date TEXT NOT NULL,
        CapacityM2 REAL,
        UsedM2 REAL,
        AvailableM2 REAL,
        PlannedUnits REAL,
        Notes TEXT,
        FOREIGN KEY (AreaId) REFERENCES Alanlar(Id)
        """);

        CreateTableIfMissing(con, "ProductionPlanEvents", """
        Id INTEGER PRIMARY KEY AUTOINCREMENT,
        PlanItemId INTEGER NOT NULL,
        EventType TEXT NOT NULL,
        EventDate TEXT NOT NULL,
        RelatedOperationId INTEGER,
        Notes TEXT,
        CreatedAtUtc TEXT NOT NULL,
        FOREIGN KEY (PlanItemId) REFERENCES ProductionPlanItems(Id) ON DELETE CASCADE,
        FOREIGN KEY (RelatedOperationId) REFERENCES UretimOlaylari(Id)
        """);

        // Older plan tables gain only the optional columns and the creation stamp. Existing plans
        // read '' as CreatedAtUtc.
        EnsureColumn(con, "ProductionPlans", "Season", "TEXT");
        EnsureColumn(con, "ProductionPlans", "CustomerId", "INTEGER");
        EnsureColumn(con, "ProductionPlans", "EndDate", "TEXT");
        EnsureColumn(con, "ProductionPlans", "Notes", "TEXT");
        EnsureColumn(con, "ProductionPlans", "CreatedAtUtc", "TEXT NOT NULL DEFAULT ''");
        EnsureColumn(con, "ProductionPlans", "UpdatedAtUtc", "TEXT");

        // Item rows that predate these columns receive PlannedQuantity 0, Unit '', Status
        // 'Planned' and Priority 'Normal'.
        EnsureColumn(con, "ProductionPlanItems", "VarietyName", "TEXT");
        EnsureColumn(con, "ProductionPlanItems", "AreaId", "INTEGER");
        EnsureColumn(con, "ProductionPlanItems", "PlannedQuantity", "REAL NOT NULL DEFAULT 0");
        EnsureColumn(con, "ProductionPlanItems", "Unit", "TEXT NOT NULL DEFAULT ''");
        EnsureColumn(con, "ProductionPlanItems", "PlannedSowingDate", "TEXT");
        EnsureColumn(con, "ProductionPlanItems", "PlannedGerminationDate", "TEXT");
        EnsureColumn(con, "ProductionPlanItems", "PlannedTransplantDate", "TEXT");
        EnsureColumn(con, "ProductionPlanItems", "PlannedHarvestDate", "TEXT");
        EnsureColumn(con, "ProductionPlanItems", "PlannedShipmentDate", "TEXT");
        EnsureColumn(con, "ProductionPlanItems", "ActualQuantity", "REAL");
        EnsureColumn(con, "ProductionPlanItems", "WasteQuantity", "REAL");
        EnsureColumn(con, "ProductionPlanItems", "Status", "TEXT NOT NULL DEFAULT 'Planned'");
        EnsureColumn(con, "ProductionPlanItems", "Priority", "TEXT NOT NULL DEFAULT 'Normal'");
        EnsureColumn(con, "ProductionPlanItems", "Notes", "TEXT");
        EnsureColumn(con, "ProductionPlanItems", "CreatedAtUtc", "TEXT NOT NULL DEFAULT ''");
        EnsureColumn(con, "ProductionPlanItems", "UpdatedAtUtc", "TEXT");

        EnsureColumn(con, "ProductionCapacitySnapshots", "CapacityM2", "REAL");
        EnsureColumn(con, "ProductionCapacitySnapshots", "UsedM2", "REAL");
        EnsureColumn(con, "ProductionCapacitySnapshots", "AvailableM2", "REAL");
        EnsureColumn(con, "ProductionCapacitySnapshots", "PlannedUnits", "REAL");
        EnsureColumn(con, "ProductionCapacitySnapshots", "Notes", "TEXT");

        EnsureColumn(con, "ProductionPlanEvents", "RelatedOperationId", "INTEGER");
        EnsureColumn(con, "ProductionPlanEvents", "Notes", "TEXT");
        EnsureColumn(con, "ProductionPlanEvents", "CreatedAtUtc", "TEXT NOT NULL DEFAULT ''");
    }

    /// <summary>
    /// Creates the recovery usage log and a unique index on the pair RequestHash and Nonce. Once a
    /// pair is stored, inserting the same pair again fails with a constraint error, so each pair
    /// can be recorded at most once.
    /// </summary>
    private static void EnsureAdminRecoveryTables(SqliteConnection con)
    {
        CreateTableIfMissing(con, "AdminRecoveryUsages", """
        Id INTEGER PRIMARY KEY AUTOINCREMENT,
        RequestHash TEXT NOT NULL,
        Nonce TEXT NOT NULL,
        MachineId TEXT NOT NULL,
        LicenseKey TEXT,
        UsedAtUtc TEXT NOT NULL,
        Action TEXT NOT NULL,
        Notes TEXT
        """);

        // Older copies of the table get '' in the required text columns and 'ResetAdminPassword'
        // as Action for existing rows.
        EnsureColumn(con, "AdminRecoveryUsages", "RequestHash", "TEXT NOT NULL DEFAULT ''");
        EnsureColumn(con, "AdminRecoveryUsages", "Nonce", "TEXT NOT NULL DEFAULT ''");
        EnsureColumn(con, "AdminRecoveryUsages", "MachineId", "TEXT NOT NULL DEFAULT ''");
        EnsureColumn(con, "AdminRecoveryUsages", "LicenseKey", "TEXT");
        EnsureColumn(con, "AdminRecoveryUsages", "UsedAtUtc", "TEXT NOT NULL DEFAULT ''");
        EnsureColumn(con, "AdminRecoveryUsages", "Action", "TEXT NOT NULL DEFAULT 'ResetAdminPassword'");
        EnsureColumn(con, "AdminRecoveryUsages", "Notes", "TEXT");

        using var cmd = con.CreateCommand();
        // The index is created after the columns are ensured because it names RequestHash and
        // Nonce, which an older table may gain only through the calls above.
        cmd.CommandText = """
        CREATE UNIQUE INDEX IF NOT EXISTS IX_AdminRecoveryUsages_RequestNonce
        ON AdminRecoveryUsages (RequestHash, Nonce);
        """;
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Wraps the column list in CREATE TABLE IF NOT EXISTS. An existing table of that name is left
    /// exactly as it is, whatever its columns, so callers follow with EnsureColumn where upgrades
    /// matter.
    /// </summary>
    private static void CreateTableIfMissing(SqliteConnection con, string tableName, string schema)
    {
        using var cmd = con.CreateCommand();
        cmd.CommandText = $"CREATE TABLE IF NOT EXISTS {tableName} ({schema});";
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// SQLite cannot drop a NOT NULL constraint in place. The table is therefore renamed, recreated
    /// with a nullable PartiId, refilled, and the old copy dropped. This happens only when
    /// DepoHareketleri exists and its PartiId column is NOT NULL. A table made by the CREATE in
    /// Initialize already has a nullable PartiId and is skipped.
    /// </summary>
    private static void RebuildDepotMovementsTableIfNeeded(SqliteConnection con)
    {
        if (!TableExists(con, "DepoHareketleri"))
        {
            return;
        }

        // Maps column names to their NOT NULL flags, read before the rename. The same map later
        // decides which legacy columns the copy can select.
        var columns = GetTableColumns(con, "DepoHareketleri");
        // Stops when PartiId is absent (TryGetValue fails) or already nullable (flag false). Only
        // a present, NOT NULL PartiId continues.
        if (!columns.TryGetValue("PartiId", out var partiNotNull) || !partiNotNull)
        {
            return;
        }

        using (var disableForeignKeys = con.CreateCommand())
        {
            disableForeignKeys.CommandText = "PRAGMA foreign_keys = OFF; PRAGMA legacy_alter_table = ON;";
            disableForeignKeys.ExecuteNonQuery();
        }

        // Rename, create, copy and drop run as one transaction. A failure before Commit rolls back
        // when the transaction is disposed, leaving the original table in place. Each command sets
        // Transaction because Microsoft.Data.Sqlite will not execute a command that is not
        // enlisted in the connection's open transaction.
        using var transaction = con.BeginTransaction();

        using (var rename = con.CreateCommand())
        {
            rename.Transaction = transaction;
            rename.CommandText = "ALTER TABLE DepoHareketleri RENAME TO DepoHareketleri_Legacy;";
            rename.ExecuteNonQuery();
        }

        using (var create = con.CreateCommand())
        {
            create.Transaction = transaction;
            // Uses the same column list as the CREATE in Initialize, including the nullable
            // PartiId, so rebuilt and freshly created databases end up with the same table.
            create.CommandText = """
            CREATE TABLE DepoHareketleri (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                PartiId INTEGER,
                DepoId INTEGER NOT NULL,
                HareketTuru TEXT NOT NULL DEFAULT 'DepoyaGiris',
                Tarih TEXT NOT NULL DEFAULT '',
                Saat TEXT,
                Miktar REAL NOT NULL,
                Birim TEXT NOT NULL,
                KaynakDepoId INTEGER,
                HedefDepoId INTEGER,
                StockItemId INTEGER,
                StockLotId INTEGER,
                KaynakModul TEXT,
                KaynakKayitId INTEGER,
                KaynakTip TEXT,
                OtomatikOlustu INTEGER NOT NULL DEFAULT 0,
                IptalEdildi INTEGER NOT NULL DEFAULT 0,
                SorumluKisi TEXT,
                BelgeNo TEXT,
                Aciklama TEXT,
                Durum TEXT NOT NULL DEFAULT 'Kesin',
                KayitTarihi TEXT NOT NULL DEFAULT '',
                GuncellemeTarihi TEXT,
                AktifMi INTEGER NOT NULL DEFAULT 1,
                GirisTarihi TEXT,
                CikisTarihi TEXT,
                Notlar TEXT,
                FOREIGN KEY (PartiId) REFERENCES UretimPartileri(Id),
                FOREIGN KEY (DepoId) REFERENCES Depolar(Id),
                FOREIGN KEY (KaynakDepoId) REFERENCES Depolar(Id),
                FOREIGN KEY (HedefDepoId) REFERENCES Depolar(Id),
                FOREIGN KEY (StockItemId) REFERENCES StockItems(Id),
                FOREIGN KEY (StockLotId) REFERENCES StockLots(Id)
            );
            """;
            create.ExecuteNonQuery();
        }

        using (var copy = con.CreateCommand())
        {
            copy.Transaction = transaction;
            // Id is copied as it is, so rows keep their identifiers and Satislar.DepoHareketiId
            // values still match. For every other column, ColumnOrDefault selects the legacy
            // column when the old table had it, and otherwise a SQL literal. Example: a legacy
            // table without HareketTuru or Durum yields 'DepoyaGiris' and 'Kesin' for every row. A
            // legacy table without Tarih yields '', which BackfillDepotMovementDates fills later.
            copy.CommandText = $"""
            INSERT INTO DepoHareketleri
            (
                Id, PartiId, DepoId, HareketTuru, Tarih, Saat, Miktar, Birim,
                KaynakDepoId, HedefDepoId, StockItemId, StockLotId, KaynakModul, KaynakKayitId, KaynakTip,
                OtomatikOlustu, IptalEdildi, SorumluKisi, BelgeNo, Aciklama, Durum, KayitTarihi,
                GuncellemeTarihi, AktifMi, GirisTarihi, CikisTarihi, Notlar
            )
            SELECT
                Id,
                {ColumnOrDefault(columns, "PartiId", "NULL")},
                {ColumnOrDefault(columns, "DepoId", "0")},
                {ColumnOrDefault(columns, "HareketTuru", "'DepoyaGiris'")},
                {ColumnOrDefault(columns, "Tarih", "''")},
                {ColumnOrDefault(columns, "Saat", "NULL")},
                {ColumnOrDefault(columns, "Miktar", "0")},
                {ColumnOrDefault(columns, "Birim", "''")},
                {ColumnOrDefault(columns, "KaynakDepoId", "NULL")},
                {ColumnOrDefault(columns, "HedefDepoId", "NULL")},
                {ColumnOrDefault(columns, "StockItemId", "NULL")},
                {ColumnOrDefault(columns, "StockLotId", "NULL")},
                {ColumnOrDefault(columns, "KaynakModul", "NULL")},
                {ColumnOrDefault(columns, "KaynakKayitId", "NULL")},
                {ColumnOrDefault(columns, "KaynakTip", "NULL")},
                {ColumnOrDefault(columns, "OtomatikOlustu", "0")},
                {ColumnOrDefault(columns, "IptalEdildi", "0")},
                {ColumnOrDefault(columns, "SorumluKisi", "NULL")},
                {ColumnOrDefault(columns, "BelgeNo", "NULL")},
                {ColumnOrDefault(columns, "Aciklama", "NULL")},
                {ColumnOrDefault(columns, "Durum", "'Kesin'")},
                {ColumnOrDefault(columns, "KayitTarihi", "''")},
                {ColumnOrDefault(columns, "GuncellemeTarihi", "NULL")},
                {ColumnOrDefault(columns, "AktifMi", "1")},
                {ColumnOrDefault(columns, "GirisTarihi", "NULL")},
                {ColumnOrDefault(columns, "CikisTarihi", "NULL")},
                {ColumnOrDefault(columns, "Notlar", "NULL")}
            FROM DepoHareketleri_Legacy;
            """;
            copy.ExecuteNonQuery();
        }

        using (var drop = con.CreateCommand())
        {
            drop.Transaction = transaction;
            // Dropping the renamed copy is the last step inside the transaction. With foreign keys
            // off, no check runs for rows that pointed at it.
            drop.CommandText = "DROP TABLE DepoHareketleri_Legacy;";
            drop.ExecuteNonQuery();
        }

        // Commit makes the rename, the new table, the copied rows and the drop visible together.
        transaction.Commit();

        using (var enableForeignKeys = con.CreateCommand())
        {
            enableForeignKeys.CommandText = "PRAGMA legacy_alter_table = OFF; PRAGMA foreign_keys = ON;";
            enableForeignKeys.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Counts sqlite_master rows of type 'table' with the given name, which is passed as a
    /// parameter. A view or index of that name does not count. ExecuteScalar returns the count as
    /// an object, so it is converted before the comparison.
    /// </summary>
    private static bool TableExists(SqliteConnection con, string tableName)
    {
        using var cmd = con.CreateCommand();
        cmd.CommandText = """
        SELECT COUNT(*)
        FROM sqlite_master
        WHERE type = 'table' AND name = @TableName;
        """;
        cmd.Parameters.AddWithValue("@TableName", tableName);
        var result = Convert.ToInt64(cmd.ExecuteScalar());
        return result > 0;
    }

    private static Dictionary<string, bool> GetTableColumns(SqliteConnection con, string tableName)
    {
        using var cmd = con.CreateCommand();
        cmd.CommandText = $"PRAGMA table_info({tableName});";
        using var reader = cmd.ExecuteReader();
        var columns = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        while (reader.Read())
        {
            var columnName = reader.GetString(1);
            var notNull = reader.GetInt64(3) == 1;
            // Indexer assignment instead of Add, so a repeated name would overwrite its entry
            // rather than throw.
            columns[columnName] = notNull;
        }

        return columns;
    }

    /// <summary>
    /// Returns the column name itself when the legacy table has that column, otherwise the given
    /// SQL literal, to serve as one SELECT expression. Only presence matters; the NOT NULL flag in
    /// the map is not read. Example: a map without Saat turns the call for Saat into NULL.
    /// </summary>
    private static string ColumnOrDefault(IReadOnlyDictionary<string, bool> columns, string columnName, string defaultSql)
    {
        return columns.ContainsKey(columnName) ? columnName : defaultSql;
    }
}
