/*
 * Bundles an optional notification, an optional task id and a work-date flag.
 */
namespace ZALDEREL.Checklist.Application.Models;

public sealed record TaskReminderEvaluation(
    TaskReminderNotification? Notification,
    Guid? TaskToClose,
    bool WorkDateChanged);
