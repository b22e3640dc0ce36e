namespace ZALDEREL.Checklist.Contracts.Sync;

/// <summary>
/// Sync-only answer payload. It is intentionally decoupled from the public
/// save-answer API request so the mobile sync protocol can evolve independently.
/// </summary>
public sealed record MetricAnswerMutationDto(
    Guid TaskExecutionId,
    Guid TaskDefinitionId,
    DateOnly WorkDate,
    decimal? NumberAnswer,
    string? TextAnswer,
    DateTime CompletedAtUtc,
    DateTime CreatedAtUtc,
    DateTime UpdatedAtUtc,
    short? CompletedAtUtcOffsetMinutes = null,
    string? DefinitionFingerprint = null);
