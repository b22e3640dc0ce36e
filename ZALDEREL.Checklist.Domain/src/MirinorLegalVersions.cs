namespace ZALDEREL.Checklist.Domain;

/// <summary>Версии обязательных юридических документов и порядка обработки персональных данных.</summary>
public static class MirinorLegalVersions
{
    /// <summary>Версия пользовательского соглашения.</summary>
    public const string Terms = "terms-2026-10-11-v4";

    /// <summary>Версия политики обработки персональных данных.</summary>
    public const string Privacy = "pd-policy-2026-10-11-v4";

    /// <summary>Версия порядка получения и фиксации согласия на обработку персональных данных.</summary>
    public const string PersonalDataConsent = "pd-consent-2026-10-07-r1";
}
