/*
 * Gives each UserRole a Turkish display label, using the enum's own text for unlisted values, and
 * parses stored role text case-insensitively.
 */
namespace QuateVel.Core.Security;

public static class UserRoleExtensions
{
    public static string ToDisplayName(this UserRole role) => role switch
    {
        UserRole.Yonetici => "Yönetici",
        UserRole.Muhendis => "Mühendis",
        UserRole.DepoSevkiyat => "Depo / Sevkiyat",
        UserRole.Muhasebe => "Muhasebe",
        _ => role.ToString(),
    };

    public static bool TryParseStored(string value, out UserRole role)
        => Enum.TryParse(value, ignoreCase: true, out role);
}
