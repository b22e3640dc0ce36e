/*
 * Keeps one organization's PIN as a hash, salt, algorithm name and iteration count. It has
 * separate failed-attempt counters and optional lock-until times for the PIN and for a service
 * PIN. Both byte arrays start empty.
 */
namespace ZALDEREL.Checklist.Domain.Entities;

public sealed class SecuritySettings
{
    public Guid Id { get; set; }
    public Guid OrganizationId { get; set; }
    public byte[] PinHash { get; set; } = Array.Empty<byte>();
    public byte[] PinSalt { get; set; } = Array.Empty<byte>();
    public string PinHashAlgorithm { get; set; } = string.Empty;
    public int PinIterations { get; set; }
    public int FailedPinAttempts { get; set; }
    public DateTime? LockedUntilUtc { get; set; }
    public int FailedServicePinAttempts { get; set; }
    public DateTime? ServicePinLockedUntilUtc { get; set; }
    public DateTime CreatedAtUtc { get; set; }
    public DateTime UpdatedAtUtc { get; set; }
}
