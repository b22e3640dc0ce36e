using ZALDEREL.Checklist.Contracts;
using ZALDEREL.Checklist.Domain;

namespace ZALDEREL.Checklist.Application.Models;

public sealed record StoreBootstrapResult(
    StoreBootstrapStatus Status,
    string? Message = null)
{
    /// <summary>
    /// A load that kept protected local changes also counts as success; every other status is a
    /// failure.
    /// </summary>
    public bool Succeeded => Status is StoreBootstrapStatus.Success or StoreBootstrapStatus.SuccessWithProtectedLocalChanges;
}

public sealed record StoreBootstrapGatewayResult(
    StoreBootstrapGatewayStatus Status,
    StoreBootstrapData? Data = null,
    int? HttpStatusCode = null,
    TimeSpan? RetryAfter = null,
    string? RequestId = null,
    string? ExceptionCategory = null);

public sealed record LocalStoreBootstrapResult(
    LocalStoreBootstrapStatus Status,
    int ProtectedLocalChanges = 0);
