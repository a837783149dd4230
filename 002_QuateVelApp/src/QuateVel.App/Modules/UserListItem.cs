/*
 * Builds a display-ready list entry from a UserRow, computing every value once in the constructor
 * and keeping raw fields alongside preformatted text.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using QuateVel.App.Services;
using QuateVel.Core.Security;
using QuateVel.Data;

namespace QuateVel.App.Modules
{
    public sealed class UserListItem
    {
        public UserListItem(UserRow row)
        {
            Id                 = row.Id;
            AdSoyad            = row.AdSoyad;
            KullaniciAdi       = row.KullaniciAdi;
            Role               = row.GetRoleOrDefault();
            RolGorunen         = Role.ToDisplayName();
            // Only exactly 1 counts as active; 0 or any other number gives false and "Hayır".
            AktifMi            = row.AktifMi == 1;
            AktifDurum         = AktifMi ? "Evet" : "Hayır";
            // A null or blank last-login value shows "-" instead of being formatted, while the
            // creation date below is formatted without this check.
            SonGirisGorunen    = string.IsNullOrWhiteSpace(row.SonGirisTarihi) ? "-" : DisplayFormatter.DateTimeText(row.SonGirisTarihi);
            OlusturmaGorunen   = DisplayFormatter.DateTimeText(row.OlusturmaTarihi);
        }

        public long     Id               { get; }
        public string   AdSoyad          { get; }
        public string   KullaniciAdi     { get; }
        public UserRole Role             { get; }
        public bool     AktifMi          { get; }
        public string   RolGorunen       { get; }
        public string   AktifDurum       { get; }
        public string   SonGirisGorunen  { get; }
        public string   OlusturmaGorunen { get; }
    }
}
