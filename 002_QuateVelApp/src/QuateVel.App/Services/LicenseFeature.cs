/*
 * Names five feature values, with UygulamaBaslatma as the default zero value.
 */
using System.Text.Json;
using QuateVel.Licensing;
using Microsoft.Data.Sqlite;

namespace QuateVel.App.Services;

public enum LicenseFeature
{
    UygulamaBaslatma,
    KayitOlusturma,
    KullaniciYonetimi,
    DisaAktarma,
    Yazdirma
}
