/*
 * Immutable sealed record for one lot row, with dates kept as unparsed strings.
 */
namespace QuateVel.Data;

public sealed record BiologicalAgentLotLookupRow(
    long Id,
    long UrunId,
    string DisplayName,
    double Miktar,
    string Birim,
    string SonKullanmaTarihi,
    string SaklamaDurumu,
    int KalanGun);
