/*
 * Immutable sync outcome: lot status text, remaining amount and a zero-stock flag.
 */
namespace QuateVel.Data;

public sealed record BiologicalAgentUsageSyncResult(
    string LotStatus,
    double RemainingAmount,
    bool IsZeroStock);
