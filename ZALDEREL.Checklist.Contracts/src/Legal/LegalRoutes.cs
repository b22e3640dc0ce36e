/*
 * Defines the endpoint paths for legal documents and their acceptance status.
 */
namespace ZALDEREL.Checklist.Contracts.Legal;

public static class LegalRoutes
{
    public const string Documents = "/api/legal/documents";
    public const string AcceptanceStatus = "/api/legal/acceptance";
}
