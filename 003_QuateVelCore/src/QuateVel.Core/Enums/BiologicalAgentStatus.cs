/*
 * Four states, implicitly numbered 0 (Active) to 3 (Passive) in declared order.
 */
namespace QuateVel.Core.Enums;

public enum BiologicalAgentStatus
{
    Active,
    LowStock,
    Check,
    Passive
}
