/*
 * Immutable records for platform refunds: a creation request, a stored row with state and provider
 * details, and a recovery request.
 */
using System;
using System.Text.Json;

namespace ZALDEREL.Checklist.Contracts.Billing;
public sealed record PlatformRefundCreateRequest(
    Guid Id,
    Guid PaymentId,
    long AmountMinor,
    string Kind,
    string Reason,
    bool Confirmed,
    bool IsTest);
/// <summary>
/// Provider, failure, access, receipt and observation fields are nullable, so a row can be built
/// without them.
/// </summary>
public sealed record PlatformRefundRow(
    Guid Id,
    Guid PaymentId,
    long AmountMinor,
    string Kind,
    string State,
    Guid? ProviderRequestId,
    string? FailureCode,
    string? AccessDecision,
    string? ReceiptState,
    DateTime CreatedAtUtc,
    DateTime? ObservedAtUtc);
public sealed record PlatformRefundRecoveryRequest(
    Guid ProviderRequestId,
    string EvidenceReference,
    bool Verified);
