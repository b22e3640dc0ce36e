/*
 * Immutable settings for reaching the backend: base address, per-request timeout, expected API
 * protocol version and a configured flag. The constructor rejects bad values by throwing, so a
 * built instance holds an absolute address, an allowed scheme, a timeout in range and a version of
 * at least 1.
 */
using ZALDEREL.Checklist.Domain;

namespace ZALDEREL.Checklist.Infrastructure.Networking;

/// <summary>Настройки сетевого адреса backend. Секреты здесь не хранятся.</summary>
public sealed class BackendClientOptions
{
    public static readonly TimeSpan DefaultRequestTimeout = TimeSpan.FromSeconds(30);

    /// <summary>Переменная окружения выбранного продукта для backend-настойки.</summary>
    public static string BaseAddressEnvironmentVariable => ProductProfiles.Current.BackendAddressVariable;

    public BackendClientOptions(
        Uri baseAddress,
        TimeSpan? requestTimeout = null,
        int expectedProtocolVersion = 1,
        bool isConfigured = true)
    {
        if (!baseAddress.IsAbsoluteUri)
        {
            throw new ArgumentException("Адрес backend должен быть абсолютным.", nameof(baseAddress));
        }

        if (!string.Equals(baseAddress.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) &&
            (!string.Equals(baseAddress.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) ||
            !baseAddress.IsLoopback))
        {
            throw new ArgumentException("Для удалённого backend разрешён только HTTPS. HTTP допустим только для loopback-тестов.", nameof(baseAddress));
        }

        // A null timeout falls back to 30 seconds. The result must be above zero and at most one
        // minute, so zero or 90 seconds throws.
        var timeout = requestTimeout ?? DefaultRequestTimeout;
        if (timeout <= TimeSpan.Zero || timeout > TimeSpan.FromMinutes(1))
        {
            throw new ArgumentOutOfRangeException(nameof(requestTimeout));
        }

        // Zero or a negative version throws.
        if (expectedProtocolVersion < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(expectedProtocolVersion));
        }

        BaseAddress = baseAddress;
        RequestTimeout = timeout;
        ExpectedProtocolVersion = expectedProtocolVersion;
        // IsConfigured is stored as given and is not checked against the address.
        IsConfigured = isConfigured;
    }

    public Uri BaseAddress { get; }
    public TimeSpan RequestTimeout { get; }
    public int ExpectedProtocolVersion { get; }
    public bool IsConfigured { get; }
}
