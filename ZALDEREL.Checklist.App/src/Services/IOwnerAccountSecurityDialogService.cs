/*
 * Two async owner dialogs: email verification and password recovery.
 */
namespace ZALDEREL.Checklist.App.Services;

public interface IOwnerAccountSecurityDialogService
{
    Task ShowEmailVerificationAsync();

    Task ShowPasswordRecoveryAsync();
}
