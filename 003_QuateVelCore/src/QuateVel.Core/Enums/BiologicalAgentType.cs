/*
 * Six kinds, implicitly numbered 0 (Predator) to 5 (Other) in declared order.
 */
namespace QuateVel.Core.Enums;

public enum BiologicalAgentType
{
    Predator,
    Parasitoid,
    BiologicalAgent,
    Biostimulant,
    Fertilizer,
    Other
}
