/*
 * Declares four user roles numbered 0 to 3 by declaration order, so reordering members changes
 * their values.
 */
namespace QuateVel.Core.Security;

public enum UserRole
{
    /// <summary>
    /// As value 0, this is what an unassigned UserRole holds.
    /// </summary>
    Yonetici,
    Muhendis,
    DepoSevkiyat,
    Muhasebe
}
