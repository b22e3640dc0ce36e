/*
 * Immutable positional record carrying one daily rule's id, display order, title, body, active,
 * deleted and archived state, revision number and UTC timestamps, each under a fixed camelCase
 * JSON name.
 */
using System.Text.Json.Serialization;

namespace ZALDEREL.Checklist.Contracts.Bootstrap;

/// <summary>
/// The property: target puts each JsonPropertyName on the generated property, not the constructor
/// parameter, so System.Text.Json writes these exact names; ArchivedAtUtc is the only nullable
/// field and can be null.
/// </summary>
public sealed record DailyRuleBootstrapDto(
    [property: JsonPropertyName("id")]
    Guid Id,

    [property: JsonPropertyName("displayOrder")]
    int DisplayOrder,

    [property: JsonPropertyName("title")]
    string Title,

    [property: JsonPropertyName("body")]
    string Body,

    [property: JsonPropertyName("isActive")]
    bool IsActive,

    [property: JsonPropertyName("isDeleted")]
    bool IsDeleted,

    [property: JsonPropertyName("archivedAtUtc")]
    DateTime? ArchivedAtUtc,

    [property: JsonPropertyName("revision")]
    long Revision,

    [property: JsonPropertyName("createdAtUtc")]
    DateTime CreatedAtUtc,

    [property: JsonPropertyName("updatedAtUtc")]
    DateTime UpdatedAtUtc);
