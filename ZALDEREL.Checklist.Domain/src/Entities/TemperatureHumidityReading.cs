namespace ZALDEREL.Checklist.Domain.Entities;

public sealed class TemperatureHumidityReading
{
    public Guid Id { get; set; }

    public Guid TaskDefinitionId { get; set; }

    public DateOnly WorkDate { get; set; }

    public decimal TemperatureC { get; set; }

    public decimal HumidityPercent { get; set; }

    /// <summary>
    /// Local time is RecordedAtUtc plus the offset, e.g. 09:00 UTC with 180 gives 12:00.
    /// </summary>
    public DateTime RecordedAtUtc { get; set; }

    // Смещение локального времени относительно UTC в целых минутах; NULL, если часовой пояс неизвестен.
    public short? RecordedAtUtcOffsetMinutes { get; set; }

    public DateTime CreatedAtUtc { get; set; }

    public DateTime UpdatedAtUtc { get; set; }
}
