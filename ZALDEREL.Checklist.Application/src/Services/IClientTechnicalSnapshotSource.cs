using ZALDEREL.Checklist.Contracts.Telemetry;

namespace ZALDEREL.Checklist.Application.Services;

public interface IClientTechnicalSnapshotSource
{
    Task<ClientTechnicalSnapshot> BuildAsync(CancellationToken cancellationToken);

    void MarkApiContactSucceeded(DateTimeOffset atUtc);

    /// <summary>
    /// The coordinator passes the sent snapshot's ObservedAtUtc here, not the time of delivery.
    /// </summary>
    void MarkSnapshotDelivered(DateTimeOffset throughUtc);
}
