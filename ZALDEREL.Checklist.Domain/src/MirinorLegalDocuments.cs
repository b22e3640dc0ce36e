/*
 * Loads legal document revisions embedded as assembly resources, accepting only the listed version
 * identifiers. Each load reads the raw bytes, decodes them as strict UTF-8, takes the title from
 * the version prefix and the revision date from its date token, and records a SHA-256 hex digest
 * of the stored bytes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace ZALDEREL.Checklist.Domain;

/// <summary>Immutable Чекнул revisions.</summary>
public sealed record MirinorLegalDocument(string Version, string Title, string RevisionDate, string Text, string Sha256);

public static class MirinorLegalDocuments
{
    public static readonly IReadOnlyList<string> Versions = Array.AsReadOnly(new[]
    {
        "terms-2026-10-11-v4", "pd-policy-2026-10-11-v4", "terms-2026-10-11-v3", "pd-policy-2026-10-11-v3", "terms-2026-10-07-r2", "pd-policy-2026-10-07-r1", "pd-consent-2026-10-07-r1"
    });
    public static MirinorLegalDocument Load(string version)
    {
        // The ordinal match rejects unknown or differently cased identifiers before any resource
        // lookup.
        if (!Versions.Contains(version, StringComparer.Ordinal)) throw new ArgumentException("Unknown legal document revision.", nameof(version));
        using var stream = typeof(MirinorLegalDocuments).Assembly.GetManifestResourceStream("Mirinor.Legal." + version + ".txt")
            ?? throw new InvalidOperationException("Missing immutable legal document: " + version);
        // A single byte array feeds both decoding and hashing, so the digest covers the resource
        // exactly as embedded, including any BOM.
        using var buffer = new MemoryStream(); stream.CopyTo(buffer);
        var bytes = buffer.ToArray();
        // Versions starting with neither "terms-" nor "pd-policy-", such as the consent revision,
        // get the consent title.
        var title = version.StartsWith("terms-", StringComparison.Ordinal) ? "Публичная оферта" : version.StartsWith("pd-policy-", StringComparison.Ordinal) ? "Политика обработки персональных данных" : "Согласие на обработку персональных данных";
        var date = version.Contains("2026-10-11", StringComparison.Ordinal) ? "11.10.2026" : "07.10.2026";
        // The throwing decoder fails on invalid UTF-8, and the BOM is removed from the text only,
        // not from the hashed bytes.
        return new(version, title, date, new UTF8Encoding(false, true).GetString(bytes).TrimStart('\uFEFF'), Convert.ToHexString(SHA256.HashData(bytes)));
    }
}
