/*
 * Reports whether a metric answer is valid; ErrorMessage is null unless a caller supplies one.
 */
using ZALDEREL.Checklist.Domain.Enums;

namespace ZALDEREL.Checklist.Application.Models;

public sealed record MetricAnswerSaveResult(bool IsValid, string? ErrorMessage = null);
