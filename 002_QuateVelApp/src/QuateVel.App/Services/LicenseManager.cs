using System.Text.Json;
using QuateVel.Data.Database;
using QuateVel.Licensing;
using Microsoft.Data.Sqlite;
using LicensingEdition = QuateVel.Licensing.LicenseEdition;
using LicensingFeature = QuateVel.Licensing.LicenseFeature;

namespace QuateVel.App.Services;

public enum LicenseFeature
{
    UygulamaBaslatma,
    KayitOlusturma,
    KullaniciYonetimi,
    DisaAktarma,
    Yazdirma
}
