namespace ZALDEREL.Checklist.Application.Services;

/// <summary>
/// Thrown by the dispatcher for every unsent, conflicting or rejected push.
/// </summary>
public sealed class ChecklistValidationException : Exception
{
    public ChecklistValidationException(string message) : base(message)
    {
    }
}
