/*
 * Immutable usage sync request; only AreaId is nullable, and the application date stays an
 * unparsed string.
 */
namespace QuateVel.Data;

public sealed record BiologicalAgentUsageSyncRequest(
    long ProductionEventId,
    long ProductionBatchId,
    long? AreaId,
    long ProductId,
    long LotId,
    string TargetPest,
    double UsedAmount,
    string Unit,
    string ApplicationDate,
    string ControlPeriod,
    string Notes);
