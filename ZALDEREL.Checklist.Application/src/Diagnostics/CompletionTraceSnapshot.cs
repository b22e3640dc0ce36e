/*
 * Records the operation, task reference, stage and step that a completion trace describes.
 */
namespace ZALDEREL.Checklist.Application.Diagnostics;

public sealed record CompletionTraceSnapshot(
    string Operation,
    string TaskReference,
    CompletionStage Stage,
    CompletionStep Step);
