/*
 * Immutable record carrying a payload string with its signature, algorithm, key id and envelope
 * version.
 */
namespace ZALDEREL.Checklist.Contracts.Updates;

public sealed record SignedUpdateManifest(
    int EnvelopeVersion,
    string Algorithm,
    string SignatureKeyId,
    string Payload,
    string Signature);
