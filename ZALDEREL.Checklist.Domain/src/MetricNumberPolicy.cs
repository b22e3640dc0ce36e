/*
 * Decides how numeric metric answers are entered and shown: units that count people force whole
 * numbers whatever the setting, and whole person counts print without decimals.
 */
using System;

namespace ZALDEREL.Checklist.Domain;

/// <summary>Countable people always use an integer grid; ordinary units follow the metric setting.</summary>
public static class MetricNumberPolicy
{
    /// <summary>
    /// The unit is trimmed and lowercased first, so " Чел. " matches; a null unit yields false.
    /// </summary>
    public static bool IsPersonUnit(string? unit)
        => unit?.Trim().ToLowerInvariant() is "чел" or "чел." or "люди" or "человек" or "человека" or "людей"
            or "посетитель" or "посетителя" or "посетители" or "посетителей";

    public static bool AllowsFraction(string? unit, bool configured) => configured && !IsPersonUnit(unit);

    /// <summary>
    /// Only integral person values get the "0" format, so 3.00 with "чел." prints "3"; other values
    /// keep the decimal's own scale.
    /// </summary>
    public static string FormatAnswer(decimal value, string? unit, IFormatProvider culture)
        => value.ToString(IsPersonUnit(unit) && decimal.Truncate(value) == value ? "0" : null, culture);
}
