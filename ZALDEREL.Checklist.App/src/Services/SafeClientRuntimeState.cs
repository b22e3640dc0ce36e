namespace ZALDEREL.Checklist.App.Services;

/// <summary>
/// The connection status, the session's principal type and whether the owner PIN is unlocked, as
/// written into each diagnostic entry.
/// </summary>
public sealed record SafeClientRuntimeState(
    string ConnectionStatus,
    string SessionPrincipal,
    bool AdministrativeSessionUnlocked);
