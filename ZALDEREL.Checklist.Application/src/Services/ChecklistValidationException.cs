namespace ZALDEREL.Checklist.Application.Services;

/// <summary>
/// Carries a message for the user. Services throw it when a rule refuses an input, and the
/// dispatcher for every unsent, conflicting or rejected push.
/// </summary>
public sealed class ChecklistValidationException : Exception
{
    public ChecklistValidationException(string message) : base(message)
    {
    }
}
