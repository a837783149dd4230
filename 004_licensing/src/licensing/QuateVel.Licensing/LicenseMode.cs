/*
 * Six states, implicitly numbered 0 (Blocked) to 5 (Licensed) in declared order.
 */
namespace QuateVel.Licensing;

public enum LicenseMode
{
    Blocked,
    IntegrityWarning,
    Invalid,
    Expired,
    Demo,
    Licensed
}
