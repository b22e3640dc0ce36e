using System;

namespace ZALDEREL.Checklist.Contracts.Support;

/// <summary>Строка сводки обращения (data-passport, Вся платформа).</summary>
public sealed record PlatformSupportCaseRow(
    Guid Id,
    string PublicCaseCode,
    string? OrganizationName,
    string? ProductId,
    string? AppVersion,
    string? InstallationType,
    string Status,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset? LastMessageAtUtc,
    string? LastMessagePreview,
    string Priority = "Normal");
