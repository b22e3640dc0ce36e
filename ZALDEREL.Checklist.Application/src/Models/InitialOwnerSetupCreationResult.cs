/*
 * Wraps a single status value as the outcome of creating initial setup.
 */
namespace ZALDEREL.Checklist.Application.Models;

public sealed record InitialOwnerSetupCreationResult(InitialOwnerSetupCreationStatus Status);
