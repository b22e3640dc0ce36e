/*
 * Legal document kinds, where PersonalDataConsent is the default value.
 */
using System.Windows;
using ZALDEREL.Checklist.App.Presentation;

namespace ZALDEREL.Checklist.App.Views;

public enum LegalDocumentKind
{
    PersonalDataConsent,
    Terms,
    PrivacyPolicy
}
