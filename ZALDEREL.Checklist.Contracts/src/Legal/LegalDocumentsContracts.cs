namespace ZALDEREL.Checklist.Contracts.Legal;

/// <summary>
/// Public metadata for a legal document without exposing its body.
/// </summary>
public sealed record LegalDocumentDescriptor(
    string Kind,
    string Title,
    string Version,
    string Status,
    bool RequiresAcceptance);

/// <summary>
/// Response with legal documents and whether a final legal review is required.
/// </summary>
public sealed record LegalDocumentsResponse(
    IReadOnlyList<LegalDocumentDescriptor> Documents,
    bool FinalLegalReviewRequired);
