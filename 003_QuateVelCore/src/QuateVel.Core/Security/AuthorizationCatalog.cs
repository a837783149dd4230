/*
 * Maps each UserRole to a fixed list of module keys and answers whether a role may open a module.
 * GetAllowedModules returns the full list for Yonetici, a hard-coded subset for three other roles,
 * and only "about" for anything else. CanAccessModule checks membership in that list, ignoring
 * case.
 */
namespace QuateVel.Core.Security;

public static class AuthorizationCatalog
{
    private static readonly string[] AllModules =
    [
        "control-panel",
        "areas",
        "suppliers",
        "seed-purchases",
        "ready-seedlings",
        "production-batches",
        "production-planning",
        "production-events",
        "plant-health-compliance",
        "depots",
        "stock-items",
        "biological-agents",
        "depot-movements",
        "customers",
        "sales",
        "users",
        "license-info",
        "backup-settings",
        "about",
    ];

    public static IReadOnlyCollection<string> GetAllowedModules(UserRole role)
    {
        switch (role)
        {
            case UserRole.Yonetici:
                return AllModules;
            case UserRole.Muhendis:
                // Each subset array is rebuilt on every call, and every key in these subsets also
                // appears in AllModules.
                return new[] { "areas", "suppliers", "seed-purchases", "ready-seedlings", "production-batches", "production-planning", "production-events", "plant-health-compliance", "biological-agents", "stock-items", "about" };
            case UserRole.DepoSevkiyat:
                return new[] { "depots", "stock-items", "biological-agents", "depot-movements", "sales", "customers", "production-batches", "about" };
            case UserRole.Muhasebe:
                return new[] { "sales", "customers", "about" };
            // Any unlisted value, including an integer cast to UserRole with no matching member,
            // gets "about" alone.
            default:
                return new[] { "about" };
        }
    }

    /// <summary>
    /// Example: CanAccessModule(UserRole.Muhasebe, "Sales") is true because the comparison is
    /// OrdinalIgnoreCase.
    /// </summary>
    public static bool CanAccessModule(UserRole role, string moduleKey)
        => GetAllowedModules(role).Contains(moduleKey, StringComparer.OrdinalIgnoreCase);
}
