/*
 * Gives tests an in-memory backend and in-memory secure stores. FakeBackend is an
 * HttpMessageHandler: it looks up each request by "METHOD /path", records it and answers with the
 * registered reply. Each memory store keeps the last saved value in a property that the test can
 * inspect.
 */
using System.Net;
using System.Net.Http.Json;
using ZALDEREL.Checklist.Application.Abstractions;
using ZALDEREL.Checklist.Application.Models;
using ZALDEREL.Checklist.Infrastructure.Networking;

namespace ZALDEREL.Checklist.Tests;

/// <summary>
/// The backend a test talks to: each route answers as the test says, and every request is kept
/// with its body and bearer token. A route nobody set answers 404.
/// </summary>
internal sealed class FakeBackend : HttpMessageHandler
{
    public static readonly Uri Address = new("https://backend.test/");
    /// <summary>
    /// Keys are "METHOD /path" compared case-insensitively; the path is AbsolutePath, so a query
    /// string plays no part in matching.
    /// </summary>
    private readonly Dictionary<string, Func<HttpRequestMessage, HttpResponseMessage>> _routes = new(StringComparer.OrdinalIgnoreCase);

    public List<(string Route, string? Body, string? Token)> Requests { get; } = [];
    public BackendClientOptions Options { get; } = new(Address);
    /// <summary>
    /// Each read builds a new HttpClient; disposeHandler false keeps disposing one client from
    /// disposing this shared handler, which later clients still use.
    /// </summary>
    public HttpClient Client => new(this, disposeHandler: false) { BaseAddress = Address };

    public FakeBackend On(string method, string path, Func<HttpRequestMessage, HttpResponseMessage> reply)
    {
        // Registering the same route again replaces its earlier reply.
        _routes[method + " " + path] = reply;
        return this;
    }

    /// <summary>
    /// A null body gives a response with no content; otherwise the body is serialized as JSON by
    /// its runtime type, so members of a derived type are kept.
    /// </summary>
    public FakeBackend Json(string method, string path, object? body, HttpStatusCode status = HttpStatusCode.OK) =>
        On(method, path, _ => new HttpResponseMessage(status) { Content = body is null ? null : JsonContent.Create(body, body.GetType()) });

    public IEnumerable<string?> BodiesOf(string route) => Requests.Where(r => r.Route == route).Select(r => r.Body);

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var route = request.Method.Method + " " + request.RequestUri!.AbsolutePath;
        // The body is read before the reply runs, and Token holds the Authorization header's
        // parameter whatever its scheme, or null when the header is absent.
        Requests.Add((route, request.Content is null ? null : await request.Content.ReadAsStringAsync(cancellationToken), request.Headers.Authorization?.Parameter));
        return _routes.TryGetValue(route, out var reply) ? reply(request) : new HttpResponseMessage(HttpStatusCode.NotFound);
    }
}

internal sealed class MemorySessionStore : ISecureRefreshSessionStore
{
    public StoredRefreshSession? Stored { get; private set; }

    /// <summary>
    /// A null Stored reads as NotFound; anything saved reads back as Success with that same value.
    /// </summary>
    public Task<SecureSessionReadResult> ReadAsync(CancellationToken cancellationToken = default) =>
        Task.FromResult(Stored is null ? new SecureSessionReadResult(SecureSessionReadStatus.NotFound) : new SecureSessionReadResult(SecureSessionReadStatus.Success, Stored));

    /// <summary>
    /// Stored is assigned inside FromResult, so the save has happened by the time the completed
    /// task is returned.
    /// </summary>
    public Task SaveAsync(StoredRefreshSession session, CancellationToken cancellationToken = default) => Task.FromResult(Stored = session);

    public Task DeleteAsync(CancellationToken cancellationToken = default) => Task.FromResult(Stored = null);
}

internal sealed class MemoryBindingStore : ISecureStoreDeviceBindingStore
{
    public StoreDeviceBinding? Stored { get; private set; }

    public Task<SecureStoreDeviceBindingReadResult> ReadAsync(CancellationToken cancellationToken = default) =>
        Task.FromResult(Stored is null ? SecureStoreDeviceBindingReadResult.Missing : new SecureStoreDeviceBindingReadResult(SecureStoreDeviceBindingReadStatus.Success, Stored));

    public Task SaveAsync(StoreDeviceBinding binding, CancellationToken cancellationToken = default) => Task.FromResult(Stored = binding);

    public Task DeleteAsync(CancellationToken cancellationToken = default) => Task.FromResult(Stored = null);
}

internal sealed class MemoryVerifierStore : ISecureOrganizationOwnerPinVerifierStore
{
    public OrganizationOwnerPinVerifier? Stored { get; private set; }

    /// <summary>
    /// True as soon as any verifier has been saved.
    /// </summary>
    public Task<bool> HasStoredVerifierAsync(CancellationToken cancellationToken = default) => Task.FromResult(Stored is not null);

    public Task<OrganizationOwnerPinVerifier?> ReadAsync(CancellationToken cancellationToken = default) => Task.FromResult(Stored);

    public Task SaveAsync(OrganizationOwnerPinVerifier verifier, CancellationToken cancellationToken = default) => Task.FromResult(Stored = verifier);
}
