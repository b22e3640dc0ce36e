using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Authentication;
using System.Text.Json;
using ZALDEREL.Checklist.Application.Abstractions;
using ZALDEREL.Checklist.Application.Models;
using ZALDEREL.Checklist.Contracts.Bootstrap;
using ZALDEREL.Checklist.Contracts.System;
using ZALDEREL.Checklist.Domain.Enums;

namespace ZALDEREL.Checklist.Infrastructure.Networking;

/// <summary>
/// Downloads one store's data. Every outcome becomes a status for the bootstrap service's retry
/// loop; the caller's token, which also carries the attempt timeout, is the only one used.
/// </summary>
public sealed class HttpStoreBootstrapGateway(HttpClient httpClient, IAccessTokenProvider accessTokenProvider) : IStoreBootstrapGateway
{
    public async Task<StoreBootstrapGatewayResult> FetchAsync(Guid storeLocationId, CancellationToken cancellationToken = default)
    {
        var token = await accessTokenProvider.GetAccessTokenAsync(cancellationToken);
        if (string.IsNullOrWhiteSpace(token))
            return new StoreBootstrapGatewayResult(StoreBootstrapGatewayStatus.Unauthorized);

        using var request = new HttpRequestMessage(HttpMethod.Get, ApiRoutes.StoreBootstrap(storeLocationId));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        try
        {
            using var response = await httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            var code = (int)response.StatusCode;
            var requestId = response.Headers.TryGetValues("X-Request-Id", out var values) ? values.FirstOrDefault() : null;
            var status = response.StatusCode switch
            {
                _ when response.IsSuccessStatusCode => StoreBootstrapGatewayStatus.Success,
                HttpStatusCode.Unauthorized => StoreBootstrapGatewayStatus.Unauthorized,
                HttpStatusCode.Forbidden => StoreBootstrapGatewayStatus.Forbidden,
                HttpStatusCode.TooManyRequests => StoreBootstrapGatewayStatus.RateLimited,
                HttpStatusCode.RequestTimeout or >= HttpStatusCode.InternalServerError => StoreBootstrapGatewayStatus.TransientFailure,
                _ => StoreBootstrapGatewayStatus.Rejected
            };
            if (status != StoreBootstrapGatewayStatus.Success)
            {
                // Retry-After comes as seconds or as a date; either becomes a delay from now.
                var retryAfter = response.Headers.RetryAfter?.Delta
                    ?? (response.Headers.RetryAfter?.Date is { } date ? date - DateTimeOffset.UtcNow : null);
                return new StoreBootstrapGatewayResult(status, null, code, status == StoreBootstrapGatewayStatus.RateLimited ? retryAfter : null, requestId);
            }

            var body = await response.Content.ReadFromJsonAsync<StoreBootstrapResponse>(cancellationToken);
            return body is null
                ? new StoreBootstrapGatewayResult(StoreBootstrapGatewayStatus.MalformedResponse, null, code, null, requestId)
                : new StoreBootstrapGatewayResult(StoreBootstrapGatewayStatus.Success, Map(body), code, null, requestId);
        }
        catch (HttpRequestException exception) when (
            exception.HttpRequestError == HttpRequestError.SecureConnectionError || exception.InnerException is AuthenticationException)
        {
            return new StoreBootstrapGatewayResult(StoreBootstrapGatewayStatus.CertificateFailure, ExceptionCategory: NetworkRequestDiagnostic.Category(exception));
        }
        catch (HttpRequestException exception)
        {
            return new StoreBootstrapGatewayResult(StoreBootstrapGatewayStatus.TransientFailure, ExceptionCategory: NetworkRequestDiagnostic.Category(exception));
        }
        catch (JsonException)
        {
            return new StoreBootstrapGatewayResult(StoreBootstrapGatewayStatus.MalformedResponse, ExceptionCategory: nameof(JsonException));
        }
    }

    private static StoreBootstrapData Map(StoreBootstrapResponse x) => new(
        x.OrganizationId,
        x.OrganizationName,
        x.OrganizationRevision,
        new BootstrapLocation(x.Location.Id, x.Location.Name, x.Location.IsActive, x.Location.DisplayOrder, x.Location.Revision,
            x.Location.CreatedAtUtc, x.Location.UpdatedAtUtc, x.Location.UtcOffsetMinutes),
        x.HistoryFromDate,
        x.GeneratedAtUtc,
        x.Employees.Select(e => new BootstrapEmployee(e.Id, e.DisplayName, (EmployeeRole)e.Role, e.IsActive, e.Revision, e.CreatedAtUtc, e.UpdatedAtUtc)).ToList(),
        x.EmployeeLocations.Select(e => new BootstrapEmployeeLocation(e.Id, e.EmployeeId, e.IsActive, e.Revision, e.CreatedAtUtc, e.UpdatedAtUtc)).ToList(),
        x.TaskDefinitions.Select(t => new BootstrapTaskDefinition(t.Id, t.AssignedEmployeeId, t.Name, t.Description, t.IsActive, t.DisplayOrder,
            (TaskDayBlock)t.DayBlock, (TaskExecutionType)t.ExecutionType, (TaskScheduleType)t.ScheduleType, t.ScheduledTime,
            (DayOfWeek?)t.ScheduledDayOfWeek, t.ScheduledDayOfMonth, t.OneTimeDate, t.IsDeleted, t.ArchivedAtUtc, t.Revision,
            t.CreatedAtUtc, t.UpdatedAtUtc, t.MonthlyWindowDays, t.MetricUnit, t.NumberAllowsFraction, t.NumberMinimum,
            t.NumberMaximum, t.AnswerRequired, t.TextMaxLength)).ToList(),
        x.DailyRules.Select(r => new BootstrapDailyRule(r.Id, r.DisplayOrder, r.Title, r.Body, r.IsActive, r.IsDeleted, r.ArchivedAtUtc,
            r.Revision, r.CreatedAtUtc, r.UpdatedAtUtc)).ToList(),
        new BootstrapStoreSettings(x.StoreSettings.StoreLocationId, x.StoreSettings.AutostartEnabled, x.StoreSettings.TrayEnabled,
            x.StoreSettings.ForbidPreviousDayCompletion, x.StoreSettings.DailyTasksModuleEnabled, x.StoreSettings.ClimateModuleEnabled,
            x.StoreSettings.InternalTasksModuleEnabled, x.StoreSettings.Revision, x.StoreSettings.CreatedAtUtc, x.StoreSettings.UpdatedAtUtc),
        x.TaskExecutions.Select(e => new BootstrapTaskExecution(e.Id, e.TaskDefinitionId, e.CompletedByEmployeeId, e.WorkDate, e.Completed,
            e.CompletedAtUtc, e.Revision, e.CreatedAtUtc, e.UpdatedAtUtc, e.CompletedAtUtcOffsetMinutes, e.NumberAnswer, e.TextAnswer)).ToList(),
        x.TemperatureHumidityReadings.Select(r => new BootstrapTemperatureHumidityReading(r.Id, r.TaskDefinitionId, r.WorkDate, r.TemperatureC,
            r.HumidityPercent, r.RecordedAtUtc, r.Revision, r.CreatedAtUtc, r.UpdatedAtUtc, r.RecordedAtUtcOffsetMinutes)).ToList(),
        x.TaskHistorySnapshots.Select(s => new BootstrapTaskHistorySnapshot(s.Id, s.TaskDefinitionId, s.AssignedEmployeeId,
            s.AssignedEmployeeNameSnapshot, s.CompletedByEmployeeId, s.CompletedByEmployeeNameSnapshot, s.WorkDate, s.Name, s.Description,
            s.DisplayOrder, (TaskDayBlock)s.DayBlock, (TaskExecutionType)s.ExecutionType, (TaskScheduleType)s.ScheduleType, s.ScheduledTime,
            (DayOfWeek?)s.ScheduledDayOfWeek, s.ScheduledDayOfMonth, s.OneTimeDate, s.CreatedAtUtc, s.UpdatedAtUtc, s.MonthlyWindowDays,
            s.MetricUnit, s.NumberAllowsFraction, s.NumberMinimum, s.NumberMaximum, s.AnswerRequired, s.TextMaxLength)).ToList(),
        x.Brand);
}
