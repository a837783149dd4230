/*
 * Immutable record pairing a product Id with its display text, equal by value.
 */
namespace QuateVel.Data;

public sealed record BiologicalAgentProductLookupRow(
    long Id,
    string DisplayName);
