using System.Globalization;
using ZALDEREL.Checklist.Domain;

namespace ZALDEREL.Checklist.Application.Models;

/// <summary>
/// The number and text metric rules shared by the task editor, bootstrap and answers. Each check
/// returns the message to show, or null when the value passes.
/// </summary>
public static class MetricTaskValidation
{
    public const int MaximumUnitLength = 32;
    public const int MaximumTextLength = 4000;

    public static string? ValidateConfiguration(string? unit, decimal? minimum, decimal? maximum, int textMaxLength)
    {
        if (unit?.Trim().Length > MaximumUnitLength)
            return "Единица измерения должна содержать не более 32 символов.";
        if (minimum > maximum)
            return "Минимум не может быть больше максимума.";
        return textMaxLength is < 1 or > MaximumTextLength
            ? "Максимальная длина текста — от 1 до 4000 символов."
            : null;
    }

    public static string? ValidateNumber(decimal value, bool allowsFraction, decimal? minimum, decimal? maximum, string? unit)
    {
        if (!MetricNumberPolicy.AllowsFraction(unit, allowsFraction) && decimal.Truncate(value) != value)
            return "Введите целое число.";
        if (value < minimum)
            return $"Значение не может быть меньше {minimum.Value.ToString(CultureInfo.GetCultureInfo("ru-RU"))}.";
        return value > maximum
            ? $"Значение не может быть больше {maximum.Value.ToString(CultureInfo.GetCultureInfo("ru-RU"))}."
            : null;
    }
}
