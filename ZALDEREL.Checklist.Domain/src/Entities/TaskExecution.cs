/*
 * Records, for one task definition and one work date, whether it was completed, by whom and when.
 * The completion time is kept in UTC with an offset in minutes, and the record can hold a number
 * or text answer.
 */
namespace ZALDEREL.Checklist.Domain.Entities;

public sealed class TaskExecution
{
    public Guid Id { get; set; }
    public Guid TaskDefinitionId { get; set; }
    public Guid? CompletedByEmployeeId { get; set; }
    public DateOnly WorkDate { get; set; }
    public bool Completed { get; set; }
    public DateTime? CompletedAtUtc { get; set; }
    public short? CompletedAtUtcOffsetMinutes { get; set; }
    public decimal? NumberAnswer { get; set; }
    public string? TextAnswer { get; set; }
    public DateTime CreatedAtUtc { get; set; }
    public DateTime UpdatedAtUtc { get; set; }
}
