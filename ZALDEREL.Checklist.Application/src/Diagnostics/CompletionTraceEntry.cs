/*
 * Pairs a completion trace snapshot with an optional exception, which defaults to null.
 */
namespace ZALDEREL.Checklist.Application.Diagnostics;

public sealed record CompletionTraceEntry(
    CompletionTraceSnapshot Context,
    Exception? Exception = null);
