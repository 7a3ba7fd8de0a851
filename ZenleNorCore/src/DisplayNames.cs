namespace ZenleNor.Core;

/// <summary>
/// Russian names shown to the user for enum values and positions.
/// </summary>
public static class DisplayNames
{
    public static string For(this LeaveType type) => type switch
    {
        LeaveType.Annual => "Основной",
        LeaveType.Additional => "Дополнительный",
        LeaveType.Unpaid => "Без сохранения оплаты",
        LeaveType.Study => "Учебный",
        LeaveType.Parental => "По уходу за ребёнком",
        _ => "Другой"
    };

    /// <summary>
    /// Any status other than Used reads as "Запланирован".
    /// </summary>
    public static string For(this LeaveStatus status) => status == LeaveStatus.Used ? "Использован" : "Запланирован";

    /// <summary>
    /// Null, empty or blank gives the placeholder; otherwise surrounding spaces are trimmed.
    /// </summary>
    public static string Position(string? position) => string.IsNullOrWhiteSpace(position) ? "Должность не указана" : position.Trim();
}
