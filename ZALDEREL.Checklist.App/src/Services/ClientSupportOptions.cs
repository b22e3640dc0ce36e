namespace ZALDEREL.Checklist.App.Services;

/// <summary>
/// The public bot address configured for this product, used when the backend names none.
/// </summary>
public sealed record ClientSupportOptions(string? PublicBotUrl);
