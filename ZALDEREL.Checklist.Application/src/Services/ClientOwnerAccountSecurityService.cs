/*
 * Checks client-owner account security requests locally and passes valid ones to a gateway. After
 * a confirmed email verification it updates the verification time in the online session. Cheap
 * checks (blank code, implausible email, password mismatch or bad length) return a failure result
 * without calling the gateway. Otherwise the trimmed email and the untouched code and passwords go
 * to the gateway. Only ConfirmEmailVerificationAsync reads or writes the session context.
 */
using ZALDEREL.Checklist.Application.Abstractions;
using ZALDEREL.Checklist.Application.Models;

namespace ZALDEREL.Checklist.Application.Services;

public sealed class ClientOwnerAccountSecurityService : IClientOwnerAccountSecurityService
{
    private readonly IClientOwnerAccountSecurityGateway _gateway;
    private readonly IOnlineSessionContext _sessionContext;

    public ClientOwnerAccountSecurityService(
        IClientOwnerAccountSecurityGateway gateway,
        IOnlineSessionContext sessionContext)
    {
        _gateway = gateway;
        _sessionContext = sessionContext;
    }

    public Task<ClientEmailVerificationRequestResult> RequestEmailVerificationAsync(
        CancellationToken cancellationToken = default)
        => _gateway.RequestEmailVerificationAsync(cancellationToken);

    public async Task<ClientEmailVerificationResult> ConfirmEmailVerificationAsync(
        string code,
        CancellationToken cancellationToken = default)
    {
        // A blank or whitespace code returns InvalidCode with a null timestamp and never reaches
        // the gateway.
        if (string.IsNullOrWhiteSpace(code))
        {
            return new ClientEmailVerificationResult(ClientEmailVerificationStatus.InvalidCode, null);
        }

        var result = await _gateway.ConfirmEmailVerificationAsync(code, cancellationToken);
        // Both Verified and AlreadyVerified refresh the session. If the gateway sends no
        // timestamp, the current UTC time is used. With no session, nothing is stored but the
        // result is still returned.
        if (result.Status is ClientEmailVerificationStatus.Verified or ClientEmailVerificationStatus.AlreadyVerified)
        {
            var current = _sessionContext.Session;
            if (current is not null)
            {
                // The session is replaced by a record copy made with `with`, not changed in place,
                // so only EmailVerifiedAtUtc differs from the previous session.
                _sessionContext.SetSession(current with
                {
                    EmailVerifiedAtUtc = result.EmailVerifiedAtUtc ?? DateTimeOffset.UtcNow
                });
            }
        }

        return result;
    }

    public Task<ClientPasswordRecoveryRequestResult> RequestPasswordRecoveryAsync(
        string email,
        CancellationToken cancellationToken = default)
    {
        if (!IsPlausibleEmail(email))
        {
            return Task.FromResult(new ClientPasswordRecoveryRequestResult(
                ClientPasswordRecoveryRequestStatus.InvalidEmail));
        }

        return _gateway.RequestPasswordRecoveryAsync(email.Trim(), cancellationToken);
    }

    public Task<ClientPasswordResetResult> ResetPasswordAsync(
        string email,
        string code,
        string newPassword,
        string passwordConfirmation,
        CancellationToken cancellationToken = default)
    {
        // Checks run in a fixed order: email, then password match, then length, then code. Only
        // the first failure is reported, so a bad email hides a mismatched password.
        if (!IsPlausibleEmail(email))
        {
            return Task.FromResult(new ClientPasswordResetResult(ClientPasswordResetStatus.InvalidEmail));
        }

        // The comparison is ordinal, so passwords that differ only in letter case count as a
        // mismatch.
        if (!string.Equals(newPassword, passwordConfirmation, StringComparison.Ordinal))
        {
            return Task.FromResult(new ClientPasswordResetResult(ClientPasswordResetStatus.PasswordMismatch));
        }

        // Accepted lengths are 12 to 128 inclusive. For example, 11 characters gives
        // InvalidPassword and 12 passes.
        if (newPassword.Length is < 12 or > 128)
        {
            return Task.FromResult(new ClientPasswordResetResult(ClientPasswordResetStatus.InvalidPassword));
        }

        if (string.IsNullOrWhiteSpace(code))
        {
            return Task.FromResult(new ClientPasswordResetResult(ClientPasswordResetStatus.InvalidOrExpiredCode));
        }

        return _gateway.ResetPasswordAsync(
            email.Trim(),
            code,
            newPassword,
            passwordConfirmation,
            cancellationToken);
    }

    private static bool IsPlausibleEmail(string? value)
    {
        var email = value?.Trim() ?? string.Empty;
        var at = email.IndexOf('@');
        return at > 0
            && at == email.LastIndexOf('@')
            && at < email.Length - 1
            && email.All(ch => !char.IsWhiteSpace(ch));
    }
}
