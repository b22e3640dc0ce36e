/*
 * Manages the binding between this device and a store location and keeps a device session and a
 * short-lived access token for it. The binding is a device id, a location id and a secret kept in
 * a secure store. Restore and activate both read that store, then either open an online session
 * through the gateway or fall back to a locally cached identity with an offline grant. Restore,
 * activate and token refresh all run under one semaphore, and they share the cached binding, the
 * cached token and the process-wide session context. When the server rejects the device, the
 * binding is marked revoked, its workspace is archived and it is deleted.
 */
namespace ZALDEREL.Checklist.Application.Services;

using ProductTerms = ZALDEREL.Checklist.Domain.ProductTerminology;
using ZALDEREL.Checklist.Application.Abstractions;
using ZALDEREL.Checklist.Application.Models;
using ZALDEREL.Checklist.Domain.Enums;

public sealed class StoreDeviceAuthenticationService : IStoreDeviceAuthenticationService, IAccessTokenProvider
{
    /// <summary>
    /// A token counts as usable only while more than this margin remains before it expires. For
    /// example, a token that expires in 90 seconds is returned as is, while one that expires in 45
    /// seconds triggers a new session.
    /// </summary>
    private static readonly TimeSpan RefreshMargin = TimeSpan.FromMinutes(1);
    private readonly IBackendAvailabilityService _backendAvailability;
    private readonly IStoreDeviceGateway _gateway;
    private readonly ISecureStoreDeviceBindingStore _bindingStore;
    private readonly ILocalStoreDeviceIdentityProvider _localIdentityProvider;
    private readonly IOnlineSessionContext _sessionContext;
    private readonly IRevokedStoreDeviceWorkspace? _revokedWorkspace;
    private readonly TimeProvider _timeProvider;
    /// <summary>
    /// Serializes restore, activation and token refresh. SemaphoreSlim is not reentrant, so code
    /// that already holds the gate calls the Core methods and never the public ones, which would
    /// wait forever.
    /// </summary>
    private readonly SemaphoreSlim _sessionGate = new(1, 1);
    /// <summary>
    /// In-memory copy of the stored binding. GetAccessTokenAsync uses it before falling back to a
    /// store read.
    /// </summary>
    private StoreDeviceBinding? _binding;
    private StoreDeviceAccessToken? _accessToken;

    public StoreDeviceAuthenticationService(
        IBackendAvailabilityService backendAvailability,
        IStoreDeviceGateway gateway,
        ISecureStoreDeviceBindingStore bindingStore,
        ILocalStoreDeviceIdentityProvider localIdentityProvider,
        IOnlineSessionContext sessionContext,
        TimeProvider? timeProvider = null,
        IRevokedStoreDeviceWorkspace? revokedWorkspace = null)
    {
        _backendAvailability = backendAvailability;
        _gateway = gateway;
        _bindingStore = bindingStore;
        _localIdentityProvider = localIdentityProvider;
        _sessionContext = sessionContext;
        _revokedWorkspace = revokedWorkspace;
        // With no clock supplied, the system clock is used for both the refresh margin and offline
        // grant validation.
        _timeProvider = timeProvider ?? TimeProvider.System;
    }

    public async Task<StoreDeviceResult> RestoreAsync(CancellationToken cancellationToken = default)
    {
        await _sessionGate.WaitAsync(cancellationToken);
        try
        {
            return await RestoreCoreAsync(cancellationToken);
        }
        finally
        {
            _sessionGate.Release();
        }
    }

    /// <summary>
    /// The order of checks matters. A missing binding never reaches the network session code. A
    /// corrupt or revoked one is cleared or retired first. Certificate and protocol failures are
    /// returned as errors, and only plain unavailability, or a ServerUnavailable result from the
    /// online attempt, falls back to local restore.
    /// </summary>
    private async Task<StoreDeviceResult> RestoreCoreAsync(CancellationToken cancellationToken)
    {
        var stored = await _bindingStore.ReadAsync(cancellationToken);
        if (stored.Status == SecureStoreDeviceBindingReadStatus.NotFound)
        {
            // With no binding stored, the availability check only decides which status to report,
            // so first-time setup can say that internet is needed.
            return await IsBackendAvailableAsync(cancellationToken)
                ? new StoreDeviceResult(StoreDeviceStatus.NoBinding)
                : new StoreDeviceResult(StoreDeviceStatus.FirstConnectionRequiresInternet, Message: "Для первого подключения требуется интернет.");
        }

        if (stored.Status == SecureStoreDeviceBindingReadStatus.Corrupt || stored.Binding is null)
        {
            ClearMemory();
            return new StoreDeviceResult(StoreDeviceStatus.InvalidBinding, Message: ProductTerms.Current("Сохранённая привязка магазина повреждена.", "Сохранённая привязка точки повреждена."));
        }

        if (stored.Binding.IsRevoked)
        {
            return await RetireRevokedBindingAsync(stored.Binding);
        }

        // The binding is cached before any network call, so a later token refresh can reuse it
        // without reading the store again.
        _binding = stored.Binding;
        var availability = await _backendAvailability.CheckAsync(cancellationToken);
        if (availability.Status == BackendAvailabilityStatus.CertificateFailure)
        {
            return new StoreDeviceResult(StoreDeviceStatus.CertificateFailure, Message: "Не удалось подтвердить защищённое соединение с сервером.");
        }
        if (availability.Status is BackendAvailabilityStatus.IncompatibleProtocol or BackendAvailabilityStatus.MalformedResponse)
        {
            return new StoreDeviceResult(StoreDeviceStatus.MalformedResponse, Message: availability.ErrorMessage ?? "Сервер вернул несовместимый ответ.");
        }

        if (!availability.IsAvailable)
        {
            return await RestoreLocalAsync(stored.Binding, cancellationToken);
        }

        var online = await EstablishSessionAsync(stored.Binding, true, cancellationToken);
        return online.Status == StoreDeviceStatus.ServerUnavailable
            ? await RestoreLocalAsync(stored.Binding, cancellationToken)
            : online;
    }

    private async Task<StoreDeviceResult> RestoreLocalAsync(StoreDeviceBinding binding, CancellationToken cancellationToken)
    {
        // Offline mode has no server token, so any earlier token is dropped and callers of
        // GetAccessTokenAsync must obtain a fresh one.
        _accessToken = null;
        var snapshot = await _localIdentityProvider.GetAsync(binding.StoreDeviceId, binding.StoreLocationId, cancellationToken);
        // The cached identity must match both ids of the binding and be active. Otherwise the
        // device cannot work offline and needs a connection to restore.
        if (snapshot is null || snapshot.StoreDeviceId != binding.StoreDeviceId || snapshot.StoreLocationId != binding.StoreLocationId || !snapshot.IsActive)
        {
            return new StoreDeviceResult(StoreDeviceStatus.LocalWorkspaceUnavailable, Message: ProductTerms.Current(
                "Локальные данные подключённого магазина не найдены. Для восстановления требуется интернет.",
                "Локальные данные подключённой точки не найдены. Для восстановления требуется интернет."));
        }

        // A grant that fails validation still opens the workspace. The entitlement is forced to
        // Suspended on both statuses, with no mutation allowed, so data changes are blocked.
        if (!OfflineEntitlementGrantVerifier.TryValidate(binding.OfflineGrant, snapshot.OrganizationId, snapshot.StoreDeviceId, _timeProvider.GetUtcNow(), out var entitlement))
        {
            var restricted = snapshot with { Entitlement = new OrganizationEntitlement(OrganizationEntitlementStatus.Suspended, OrganizationEntitlementStatus.Suspended, null, null, null, false, false) };
            SetDeviceSession(restricted);
            return new StoreDeviceResult(StoreDeviceStatus.RestrictedOffline, restricted, "Не удалось обновить право доступа. Изменение данных временно недоступно.");
        }

        // With a valid grant, the entitlement comes from the grant rather than the cached
        // snapshot. Its mutation flag alone then decides between full and restricted offline
        // status.
        var authenticated = snapshot with { Entitlement = entitlement! };
        SetDeviceSession(authenticated);
        return entitlement!.StoreDeviceMutationAllowed
            ? new StoreDeviceResult(StoreDeviceStatus.AuthenticatedOffline, authenticated)
            : new StoreDeviceResult(StoreDeviceStatus.RestrictedOffline, authenticated, "Доступ к изменению данных приостановлен.");
    }

    public async Task<StoreDeviceResult> ActivateAsync(string activationCode, CancellationToken cancellationToken = default)
    {
        await _sessionGate.WaitAsync(cancellationToken);
        try
        {
            return await ActivateCoreAsync(activationCode, cancellationToken);
        }
        finally
        {
            _sessionGate.Release();
        }
    }

    private async Task<StoreDeviceResult> ActivateCoreAsync(string activationCode, CancellationToken cancellationToken)
    {
        var existing = await _bindingStore.ReadAsync(cancellationToken);
        // Any stored entry other than NotFound, including a corrupt one, sends activation down the
        // restore path and ignores the supplied code.
        if (existing.Status != SecureStoreDeviceBindingReadStatus.NotFound)
        {
            return await RestoreCoreAsync(cancellationToken);
        }

        if (!await IsBackendAvailableAsync(cancellationToken))
        {
            return new StoreDeviceResult(StoreDeviceStatus.ServerUnavailable, Message: "Сервер временно недоступен");
        }

        var activation = await _gateway.ActivateAsync(activationCode, cancellationToken);
        if (activation.Status != StoreDeviceGatewayStatus.Success || activation.Value is null)
        {
            return MapFailure(activation.Status, activation: true);
        }

        var binding = new StoreDeviceBinding(
            activation.Value.StoreDeviceId,
            activation.Value.StoreLocationId,
            activation.Value.DeviceSecret);
        try
        {
            // CancellationToken.None keeps a secret the server has already issued from being lost
            // to a cancellation halfway through the save.
            await _bindingStore.SaveAsync(binding, CancellationToken.None);
        }
        catch
        {
            // Any save failure leaves nothing cached, so the service behaves as if no activation
            // happened.
            ClearMemory();
            return new StoreDeviceResult(StoreDeviceStatus.SecureStorageFailure, Message: ProductTerms.Current("Не удалось безопасно сохранить привязку магазина.", "Не удалось безопасно сохранить привязку точки."));
        }

        // The binding is cached only after it has been persisted. From here on, a failed session
        // still leaves a saved binding, and the returned message says a retry needs no new code.
        _binding = binding;
        try
        {
            var online = await EstablishSessionAsync(binding, true, cancellationToken);
            return online.IsAuthenticated
                ? online
                : online with { Message = "Подключение сохранено. Не удалось загрузить рабочую сессию. Повторите подключение — новый код не нужен." };
        }
        catch (OperationCanceledException)
        {
            // A cancellation while opening the session is reported as unavailability. The binding
            // stays saved, so the next restore can finish the connection.
            return new StoreDeviceResult(StoreDeviceStatus.ServerUnavailable, Message: "Подключение сохранено. Не удалось загрузить рабочую сессию. Повторите подключение — новый код не нужен.");
        }
    }

    public async Task<string?> GetAccessTokenAsync(CancellationToken cancellationToken = default)
    {
        var token = _accessToken;
        // The first check runs without the gate, so callers holding a fresh token don't queue
        // behind a restore or activation.
        if (token is not null && token.ExpiresAtUtc - _timeProvider.GetUtcNow() > RefreshMargin)
        {
            return token.Token;
        }

        await _sessionGate.WaitAsync(cancellationToken);
        try
        {
            // Checked again under the gate, because another caller may have refreshed the token
            // while this one was waiting.
            token = _accessToken;
            if (token is not null && token.ExpiresAtUtc - _timeProvider.GetUtcNow() > RefreshMargin)
            {
                return token.Token;
            }

            // Falls back to the store only when the read succeeds. A missing or corrupt entry
            // yields no binding and so no token.
            var binding = _binding
                ?? (await _bindingStore.ReadAsync(cancellationToken) is { Status: SecureStoreDeviceBindingReadStatus.Success } stored ? stored.Binding : null);
            if (binding is null || binding.IsRevoked || !await IsBackendAvailableAsync(cancellationToken))
            {
                return null;
            }

            var session = await _gateway.CreateSessionAsync(binding.StoreDeviceId, binding.DeviceSecret, cancellationToken);
            // Unlike EstablishSessionAsync, a failure here only drops the token. An InvalidDevice
            // result does not retire the binding.
            if (session.Status != StoreDeviceGatewayStatus.Success || session.Value is null)
            {
                _accessToken = null;
                return null;
            }

            _binding = binding;
            _accessToken = session.Value;
            // A newly issued offline grant is persisted, so a later offline restore can validate
            // against it.
            if (session.Value.OfflineGrant is not null)
            {
                binding = binding with { OfflineGrant = session.Value.OfflineGrant };
                await _bindingStore.SaveAsync(binding, cancellationToken);
                _binding = binding;
            }
            // The session is updated only when it already belongs to this device and location, and
            // then only its entitlement is replaced with the one from the new token.
            if (_sessionContext.Session is { PrincipalType: RuntimePrincipalType.StoreDevice } current
                && current.StoreDeviceId == binding.StoreDeviceId
                && current.SelectedStoreLocationId == binding.StoreLocationId)
            {
                _sessionContext.SetSession(current with { Entitlement = session.Value.Entitlement });
            }
            return session.Value.Token;
        }
        finally
        {
            _sessionGate.Release();
        }
    }

    /// <summary>
    /// Runs without taking the gate. If the delete throws, ClearMemory is skipped and the cached
    /// binding and token remain.
    /// </summary>
    public async Task ClearBindingAsync(CancellationToken cancellationToken = default)
    {
        await _bindingStore.DeleteAsync(cancellationToken);
        ClearMemory();
    }

    /// <summary>
    /// Passing false makes the method check the backend itself before contacting the gateway.
    /// </summary>
    private async Task<StoreDeviceResult> EstablishSessionAsync(
        StoreDeviceBinding binding,
        bool backendAvailabilityConfirmed,
        CancellationToken cancellationToken)
    {
        if (!backendAvailabilityConfirmed && !await IsBackendAvailableAsync(cancellationToken))
        {
            return new StoreDeviceResult(StoreDeviceStatus.ServerUnavailable, Message: "Сервер временно недоступен");
        }

        // Opening a session takes two calls. The first exchanges the device id and secret for a
        // token. The second fetches the device identity using that token.
        var tokenResult = await _gateway.CreateSessionAsync(binding.StoreDeviceId, binding.DeviceSecret, cancellationToken);
        if (tokenResult.Status != StoreDeviceGatewayStatus.Success || tokenResult.Value is null)
        {
            _accessToken = null;
            if (tokenResult.Status == StoreDeviceGatewayStatus.InvalidDevice)
            {
                return await RetireRevokedBindingAsync(binding);
            }
            return MapFailure(tokenResult.Status, activation: false);
        }

        _accessToken = tokenResult.Value;
        var deviceResult = await _gateway.GetCurrentAsync(tokenResult.Value.Token, cancellationToken);
        // Only this status is mapped to ServerUnavailable, which RestoreCoreAsync treats as a
        // reason to fall back to local restore.
        if (deviceResult.Status == StoreDeviceGatewayStatus.ServerUnavailable)
        {
            _accessToken = null;
            return new StoreDeviceResult(StoreDeviceStatus.ServerUnavailable);
        }
        // The server's identity must match the binding's device and location and be active. A
        // valid reply for another device or location is rejected as malformed.
        if (deviceResult.Status != StoreDeviceGatewayStatus.Success || deviceResult.Value is null
            || deviceResult.Value.StoreDeviceId != binding.StoreDeviceId
            || deviceResult.Value.StoreLocationId != binding.StoreLocationId
            || !deviceResult.Value.IsActive)
        {
            _accessToken = null;
            if (deviceResult.Status == StoreDeviceGatewayStatus.InvalidDevice)
            {
                return await RetireRevokedBindingAsync(binding);
            }
            return deviceResult.Status == StoreDeviceGatewayStatus.InvalidDevice
                ? new StoreDeviceResult(StoreDeviceStatus.InvalidBinding, Message: ProductTerms.Current("Привязка этого магазина недействительна. Обратитесь к владельцу.", "Привязка этой точки недействительна. Обратитесь к владельцу."))
                : new StoreDeviceResult(StoreDeviceStatus.MalformedResponse, Message: ProductTerms.Current("Сервер вернул некорректные данные привязки магазина.", "Сервер вернул некорректные данные привязки точки."));
        }

        // The entitlement attached to the token replaces the one in the device reply, so the
        // session reflects the entitlement issued with the token.
        var device = deviceResult.Value with { Entitlement = tokenResult.Value.Entitlement };
        if (tokenResult.Value.OfflineGrant is not null)
        {
            binding = binding with { OfflineGrant = tokenResult.Value.OfflineGrant };
            await _bindingStore.SaveAsync(binding, cancellationToken);
            _binding = binding;
        }
        SetDeviceSession(device);
        return new StoreDeviceResult(StoreDeviceStatus.Authenticated, device);
    }

    /// <summary>
    /// The binding is first saved as revoked, with its grant removed, and only then archived and
    /// deleted. If archiving or deletion fails, the stored entry stays revoked, so the next restore
    /// reaches this method again instead of opening a session. Every step uses
    /// CancellationToken.None so the sequence is not cut short, and any exception becomes
    /// SecureStorageFailure.
    /// </summary>
    private async Task<StoreDeviceResult> RetireRevokedBindingAsync(StoreDeviceBinding binding)
    {
        // Memory is cleared before any storage step, so even a failed retirement leaves no usable
        // token or device session.
        ClearMemory();
        try
        {
            var revoked = binding with { IsRevoked = true, OfflineGrant = null };
            await _bindingStore.SaveAsync(revoked, CancellationToken.None);
            if (_revokedWorkspace is not null)
            {
                await _revokedWorkspace.RetireAsync(revoked, CancellationToken.None);
            }
            await _bindingStore.DeleteAsync(CancellationToken.None);
            return new StoreDeviceResult(
                StoreDeviceStatus.InvalidBinding,
                Message: "Владелец отключил устройство. Получите новый код подключения. Несинхронизированные данные сохранены в локальном архиве.");
        }
        catch
        {
            return new StoreDeviceResult(StoreDeviceStatus.SecureStorageFailure, Message: "Устройство отключено. Не удалось завершить сохранение локального архива. Повторите подключение.");
        }
    }

    private void SetDeviceSession(StoreDeviceIdentity device)
    {
        var existing = _sessionContext.Session;
        // Returns early when every compared field matches, so an unchanged identity does not
        // replace the current session.
        if (existing?.PrincipalType == RuntimePrincipalType.StoreDevice
            && existing.StoreDeviceId == device.StoreDeviceId
            && existing.SelectedStoreLocationId == device.StoreLocationId
            && existing.OrganizationId == device.OrganizationId
            && string.Equals(existing.DisplayName, device.StoreLocationName, StringComparison.Ordinal)
            && string.Equals(existing.OrganizationName, device.OrganizationName, StringComparison.Ordinal)
            && existing.Entitlement == device.Entitlement)
        {
            return;
        }
        // A device session has no user fields and PlatformRole.None. Its only location, which is
        // also the selected one, is the device's own.
        _sessionContext.SetSession(new OnlineSession(
            null, null, device.StoreDeviceId, RuntimePrincipalType.StoreDevice, device.StoreLocationName,
            device.OrganizationId, device.OrganizationName, null, PlatformRole.None, [new OnlineStoreLocation(device.StoreLocationId, device.StoreLocationName)],
            device.StoreLocationId, Entitlement: device.Entitlement));
    }

    private async Task<bool> IsBackendAvailableAsync(CancellationToken cancellationToken)
    {
        var result = await _backendAvailability.CheckAsync(cancellationToken);
        // Only Available counts. Certificate and protocol failures are treated here the same as
        // being offline.
        return result.Status == BackendAvailabilityStatus.Available;
    }

    private void ClearMemory()
    {
        _binding = null;
        _accessToken = null;
        // Only a store-device session is cleared, so a session held by another principal type
        // survives the loss of the binding.
        if (_sessionContext.Session?.PrincipalType == RuntimePrincipalType.StoreDevice)
        {
            _sessionContext.Clear();
        }
    }

    private static StoreDeviceResult MapFailure(StoreDeviceGatewayStatus status, bool activation)
    {
        // The activation flag changes only the fallback message. Every named status maps the same
        // way for activation and session checks.
        return status switch
        {
            StoreDeviceGatewayStatus.InvalidCode => new StoreDeviceResult(StoreDeviceStatus.InvalidActivationCode, Message: "Код подключения недействителен или истёк."),
            StoreDeviceGatewayStatus.InvalidDevice => new StoreDeviceResult(StoreDeviceStatus.InvalidBinding, Message: ProductTerms.Current("Привязка этого магазина недействительна. Обратитесь к владельцу.", "Привязка этой точки недействительна. Обратитесь к владельцу.")),
            StoreDeviceGatewayStatus.ServerUnavailable => new StoreDeviceResult(StoreDeviceStatus.ServerUnavailable, Message: "Сервер временно недоступен"),
            StoreDeviceGatewayStatus.CertificateFailure => new StoreDeviceResult(StoreDeviceStatus.CertificateFailure, Message: "Не удалось подтвердить защищённое соединение с сервером."),
            _ => new StoreDeviceResult(StoreDeviceStatus.MalformedResponse, Message: activation ? ProductTerms.Current("Не удалось активировать магазин.", "Не удалось активировать точку.") : ProductTerms.Current("Не удалось проверить привязку магазина.", "Не удалось проверить привязку точки.")),
        };
    }
}
