/*
 * Result statuses for creating and archiving a store location, creating a store device activation
 * code, and managing store devices.
 */
using ZALDEREL.Checklist.Domain.Entities;

namespace ZALDEREL.Checklist.Application.Models;

/// <summary>
/// Creation alone distinguishes an invalid name from a duplicate name.
/// </summary>
public enum StoreLocationCreationStatus
{
    Success,
    Unauthorized,
    Forbidden,
    InvalidName,
    DuplicateName,
    LicenseLimitReached,
    ServerUnavailable,
    MalformedResponse,
    NetworkError,
    BusinessRejected
}

public enum StoreLocationArchiveStatus
{
    Success,
    Unauthorized,
    Forbidden,
    InvalidStoreLocation,
    LicenseLimitReached,
    ServerUnavailable,
    MalformedResponse,
    NetworkError,
    BusinessRejected
}

/// <summary>
/// This enum and the next both add NoStoreLocationSelected and StoreLocationChanged, which the
/// location creation and archive results lack.
/// </summary>
public enum StoreDeviceActivationCodeCreationStatus
{
    Success,
    Unauthorized,
    Forbidden,
    NoStoreLocationSelected,
    StoreLocationChanged,
    ServerUnavailable,
    MalformedResponse
}

public enum StoreDeviceManagementStatus
{
    Success,
    Unauthorized,
    Forbidden,
    NoStoreLocationSelected,
    StoreLocationChanged,
    NotFound,
    ServerUnavailable,
    MalformedResponse
}
