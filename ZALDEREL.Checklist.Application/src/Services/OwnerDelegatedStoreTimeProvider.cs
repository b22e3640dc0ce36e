/*
 * Wraps another TimeProvider and passes clock, timestamp and timer calls straight to it, changing
 * only the local time zone: while delegated mode is active, the store's zone is used, or the inner
 * zone if none is set.
 */
using System;
using System.Threading;
using ZALDEREL.Checklist.Application.Abstractions;

namespace ZALDEREL.Checklist.Application.Services;

/// <summary>
/// Uses the target store's time zone while delegated owner/employee mode is active.
/// </summary>
public sealed class OwnerDelegatedStoreTimeProvider : TimeProvider
{
    private readonly TimeProvider _inner;
    private readonly IOwnerDelegatedEmployeeModeContext _delegatedMode;

    public OwnerDelegatedStoreTimeProvider(TimeProvider inner, IOwnerDelegatedEmployeeModeContext delegatedMode)
    {
        _inner = inner;
        _delegatedMode = delegatedMode;
    }

    public override DateTimeOffset GetUtcNow() => _inner.GetUtcNow();

    /// <summary>
    /// Read on each access, so the zone follows mode changes without rebuilding the provider;
    /// active mode with a null store zone still yields the inner zone.
    /// </summary>
    public override TimeZoneInfo LocalTimeZone => _delegatedMode.IsActive ? _delegatedMode.StoreTimeZone ?? _inner.LocalTimeZone : _inner.LocalTimeZone;

    public override long TimestampFrequency => _inner.TimestampFrequency;

    public override long GetTimestamp() => _inner.GetTimestamp();

    public override ITimer CreateTimer(TimerCallback callback, object? state, TimeSpan dueTime, TimeSpan period) =>
        _inner.CreateTimer(callback, state, dueTime, period);
}
