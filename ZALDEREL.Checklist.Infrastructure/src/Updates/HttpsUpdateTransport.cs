/*
 * Downloads update data over HTTPS through one HttpClient: GetAsync reads the manifest from the
 * gate's address into memory, capped at 128 KiB, and WriteAsync streams any download into a
 * caller's stream through a byte bound. When a TLS root is given, the handler replaces normal
 * certificate trust with a chain check against that root alone.
 */
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using ZALDEREL.Checklist.Application.Updates;

namespace ZALDEREL.Checklist.Infrastructure.Updates;

/// <summary>
/// Fetches the signed manifest and the installer, over HTTPS only. With a TLS root, the server
/// certificate must chain to that root alone.
/// </summary>
public sealed class HttpsUpdateTransport : IUpdateManifestSource, IUpdateDownload, IDisposable
{
    /// <summary>
    /// 131,072 bytes is 128 KiB, the largest manifest envelope accepted.
    /// </summary>
    private const long MaximumManifestBytes = 131_072;
    private readonly UpdateReleaseGate _gate;
    private readonly HttpClient _client;

    public HttpsUpdateTransport(UpdateReleaseGate gate, X509Certificate2? tlsRoot)
        : this(gate, CreateHandler(tlsRoot))
    {
    }

    internal HttpsUpdateTransport(UpdateReleaseGate gate, HttpMessageHandler handler)
    {
        _gate = gate;
        // The coordinator bounds every request with its own token.
        _client = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
    }

    public async Task<byte[]> GetAsync(CancellationToken cancellationToken)
    {
        using var envelope = new MemoryStream();
        // A gate without a manifest address throws here, before any request is sent.
        await WriteAsync(_gate.ManifestUri ?? throw new InvalidOperationException("update_manifest_address_missing"),
            envelope, MaximumManifestBytes, cancellationToken);
        return envelope.ToArray();
    }

    public async Task WriteAsync(Uri source, Stream destination, long byteLimit, CancellationToken cancellationToken)
    {
        // Any address that is not HTTPS is refused before a request is made.
        if (source.Scheme != Uri.UriSchemeHttps)
            throw new InvalidDataException("update_transport_not_https");
        using var response = await _client.GetAsync(source, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        response.EnsureSuccessStatusCode();
        // A declared length over the limit fails before the body is read; with no declared length
        // the comparison with null is false, so the bounded stream below is what enforces the
        // limit.
        if (response.Content.Headers.ContentLength > byteLimit)
            throw new InvalidDataException("update_download_oversize");
        await using var body = await response.Content.ReadAsStreamAsync(cancellationToken);
        await using var bounded = new BoundedUpdateStream(destination, byteLimit, cancellationToken);
        await body.CopyToAsync(bounded, cancellationToken);
    }

    public void Dispose() => _client.Dispose();

    private static SocketsHttpHandler CreateHandler(X509Certificate2? tlsRoot)
    {
        var handler = new SocketsHttpHandler();
        if (tlsRoot is not null)
        {
            handler.SslOptions.RemoteCertificateValidationCallback = (_, certificate, _, errors) =>
            {
                // Any error besides chain errors, such as a name mismatch or no certificate,
                // rejects the server; chain errors are set aside because the chain is rebuilt
                // below against the custom root.
                if (certificate is not X509Certificate2 server || (errors & ~SslPolicyErrors.RemoteCertificateChainErrors) != 0)
                    return false;
                using var chain = new X509Chain();
                chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
                chain.ChainPolicy.CustomTrustStore.Add(tlsRoot);
                return chain.Build(server);
            };
        }

        return handler;
    }
}
