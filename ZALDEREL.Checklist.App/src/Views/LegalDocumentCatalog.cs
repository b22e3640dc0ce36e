using ZALDEREL.Checklist.Domain;

namespace ZALDEREL.Checklist.App.Views;

public static class LegalDocumentCatalog
{
    /// <summary>
    /// Maps a document kind to its display title and current revision, and returns the text stored
    /// for that revision. Any kind other than the consent and the terms falls to the default arm,
    /// the privacy policy.
    /// </summary>
    public static (string Title, string Revision, string Text) Load(LegalDocumentKind kind)
    {
        var (title, revision) = kind switch
        {
            LegalDocumentKind.PersonalDataConsent => ("Согласие на обработку персональных данных",
                "pd-consent-2026-10-07-r1"),
            LegalDocumentKind.Terms => ("Публичная оферта", "terms-2026-10-11-v4"),
            _ => ("Политика обработки персональных данных", "pd-policy-2026-10-11-v4")
        };
        // The revision string selects which stored text MirinorLegalDocuments returns.
        var document = MirinorLegalDocuments.Load(revision);
        return (title, revision, document.Text);
    }
}
