/*
 * Holds the fixed option tables for the production events view: event types, priorities, statuses
 * and trap types, each entry pairing a stored key with a display label. It also holds a set of the
 * analysis event keys and two catch-all entries for batch and area choices. Every field is static
 * and readonly, so each array is built once and shared by all instances of the view; readonly
 * fixes only the reference, so the array contents can still be changed.
 */
using QuateVel.App.Services;
using QuateVel.Data;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using QuateVel.App.Controls;
using Avalonia.Platform.Storage;
using ClosedXML.Excel;
using ClosedXML.Excel.Drawings;
using Dapper;
using Microsoft.Data.Sqlite;

using System.Collections.Generic;
using System.Text.Json;

namespace QuateVel.App.Modules;

public partial class ProductionEventsModuleView : UserControl
{
    /// <summary>
    /// Each of these five keys also appears as a key in EventTypeOptions. The default string
    /// comparer is ordinal and case-sensitive, so a lookup only matches the exact spelling and
    /// letter case.
    /// </summary>
    private static readonly HashSet<string> AnalysisEventTypes = ["NumuneAlma", "LaboratuvarAnalizi", "KaliteAnalizi", "ToprakAnalizi", "SuAnalizi"];
    /// <summary>
    /// In each pair the first string is an ASCII-only key and the second is the label with Turkish
    /// characters. Keys in this table must keep matching the strings in AnalysisEventTypes for
    /// those five entries.
    /// </summary>
    private static readonly OptionItem[] EventTypeOptions =
    [
        new("Ekim", "Ekim"), new("Sasirtma", "Şaşırtma"), new("Dikim", "Dikim"), new("Sulama", "Sulama"),
        new("Sisleme", "Sisleme"), new("Gubreleme", "Gübreleme"), new("Ilaclama", "İlaçlama"),
        new("BiyolojikMucadele", "Biyolojik Mücadele"), new("BiyoteknikMucadele", "Biyoteknik Mücadele"),
        new("YapayAydinlatma", "Yapay Aydınlatma"), new("ZararliTespiti", "Zararlı Tespiti"),
        new("HastalikTespiti", "Hastalık Tespiti"), new("Karantina", "Karantina"), new("KarantinaKaldirma", "Karantina Kaldırma"), new("Izolasyon", "Izolasyon"), new("IzolasyonKaldirma", "İzolasyon Kaldırma"), new("Olcum", "Ölçüm"), new("Gozlem", "Gözlem"),
        new("KaliteKontrol", "Kalite Kontrol"), new("Hasat", "Hasat"), new("UrunToplama", "Ürün Toplama"),
        new("Paketleme", "Paketleme"), new("Siniflandirma", "Sınıflandırma"), new("Budama", "Budama"),
        new("YaprakAlma", "Yaprak Alma"), new("KoltukAlma", "Koltuk Alma"), new("Capalama", "Çapalama"), new("Baglama", "Bağlama"), new("AskiyaAlma", "Askıya Alma"), new("Havalandirma", "Havalandırma"), new("Nemlendirme", "Nemlendirme"), new("Solarizasyon", "Solarizasyon"), new("ToprakIsleme", "Toprak İşleme"), new("PulluklaSurum", "Pullukla Sürüm"), new("EcPhOlcumu", "EC/pH Ölçümü"), new("BesinCozeltisiHazirlama", "Besin Çözeltisi Hazırlama"), new("DrenajOlcumu", "Drenaj Ölçümü"), new("TankDolumu", "Tank Dolumu"), new("TankTemizligi", "Tank Temizliği"), new("SubstratDegisimi", "Substrat Değişimi"), new("NumuneAlma", "Numune Alma"),
        new("LaboratuvarAnalizi", "Laboratuvar Analizi"), new("KaliteAnalizi", "Kalite Analizi"), new("ToprakAnalizi", "Toprak Analizi"),
        new("SuAnalizi", "Su Analizi"), new("Asilama", "Aşılama"), new("FideSasirtmaKontrolu", "Fide Şaşırtma Kontrolü"),
        new("CimlenmeKontrolu", "Çimlenme Kontrolü"), new("DepoyaGiris", "Depoya Giriş"), new("DepodanCikis", "Depodan Çıkış"),
        new("Sevkiyat", "Sevkiyat"), new("Satis", "Satış"), new("Fire", "Fire"), new("Imha", "İmha"),
        new("TemizlikDezenfeksiyon", "Temizlik / Dezenfeksiyon"), new("Bakim", "Bakım"), new("Diger", "Diğer"),
    ];
    /// <summary>
    /// Keys follow the same ASCII-only pattern as the event types, with labels carrying the
    /// diacritics.
    /// </summary>
    private static readonly OptionItem[] PriorityOptions =
    [
        new("Dusuk", "Düşük"), new("Normal", "Normal"), new("Yuksek", "Yüksek"), new("Kritik", "Kritik")
    ];
    /// <summary>
    /// Unlike the other keys, the last key here contains the dotted capital İ, so any comparison
    /// against it must use that exact character.
    /// </summary>
    private static readonly OptionItem[] StatusOptions =
    [
        new("Taslak", "Taslak"), new("Kesin", "Kesin"), new("İptal", "İptal")
    ];
    /// <summary>
    /// The first entry has an empty key and acts as the placeholder prompt. The other keys here
    /// contain spaces, unlike the keys in the other tables.
    /// </summary>
    private static readonly OptionItem[] TrapTypeOptions =
    [
        new(string.Empty, "Tuzak türü seçin"),
        new("Feromon Tuzagi", "Feromon Tuzağı"),
        new("Sari Yapiskan Tuzak", "Sarı Yapışkan Tuzak"),
        new("Mavi Yapiskan Tuzak", "Mavi Yapışkan Tuzak"),
        new("Delta Tuzak", "Delta Tuzak"),
        new("Kitlesel Tuzaklama", "Kitlesel Tuzaklama")
    ];
    /// <summary>
    /// This option and the area option below both use id 0 and pass true as their last argument.
    /// This one also leaves its three text fields empty.
    /// </summary>
    private static readonly BatchOption AllBatchesOption = new(0, "Tüm Partiler", string.Empty, string.Empty, string.Empty, true);
    private static readonly AreaOption AllAreasOption = new(0, "Tüm Alanlar", true);
}
