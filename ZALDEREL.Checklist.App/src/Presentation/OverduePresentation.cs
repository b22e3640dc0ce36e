namespace ZALDEREL.Checklist.App.Presentation;

public static class OverduePresentation
{
    /// <summary>
    /// For example, 5 gives "Просрочено на 5 мин" and 80 gives "Просрочено на 1 ч 20 мин".
    /// </summary>
    public static string Format(int minutesOverdue)
    {
        var minutes = Math.Max(1, minutesOverdue);
        return minutes < 60
            ? $"Просрочено на {minutes} мин"
            : minutes % 60 == 0
                ? $"Просрочено на {minutes / 60} ч"
                : $"Просрочено на {minutes / 60} ч {minutes % 60} мин";
    }
}
