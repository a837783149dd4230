/*
 * Immutable record of aggregate counts plus two display strings, all exposed as read-only
 * properties.
 */
namespace QuateVel.Data;

public sealed record BiologicalAgentSummary(
    int ToplamAktifUrun,
    int ToplamLotSayisi,
    int KritikLotSayisi,
    int SuresiGecmisLotSayisi,
    int YaklasanSonKullanmaSayisi,
    string EnCokKullanilanAjan,
    string EnCokHedeflenenZararli);
