/*
 * One support delivery row, with its state, attempt count and failure code; the delivered time
 * stays null until set.
 */
namespace ZALDEREL.Checklist.Contracts.Support;

public sealed record SupportDeliveryRow(Guid Id, string ProductId, string State, int Attempts, string FailureCode, DateTime CreatedAtUtc, DateTime? DeliveredAtUtc);
