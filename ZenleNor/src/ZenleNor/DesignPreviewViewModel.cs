/*
 * Builds a fixed sample employee and department for a design preview and exposes display strings
 * that are recomputed from that sample on every read. Only RefreshProfile and the IsSelected
 * setter raise PropertyChanged.
 */
using System;
using System.ComponentModel;
using System.Linq;
using ZenleNor.Core;

namespace ZenleNor;

public sealed class DesignPreviewViewModel : INotifyPropertyChanged
{
    public Employee Person { get; } = new()
    {
        FullName = "Анна Морозова",
        Position = "Инженер по качеству",
        Color = "#378D82",
        MobilePhone = "+7 (000) 000-00-00",
        InternalPhone = "204",
        HireDate = new DateOnly(2022, 3, 14)
    };

    public string FullName => Person.FullName;

    public string Department { get; set; } = "Отдел контроля";

    public string DepartmentHeading => "⌄  " + Department;

    /// <summary>
    /// Takes the first letter of each of the first two space-separated words, so the sample gives
    /// "АМ". Removing empty entries keeps repeated spaces from producing empty words, which would
    /// make p[0] throw.
    /// </summary>
    public string Initials => string.Concat(FullName.Split(' ', System.StringSplitOptions.RemoveEmptyEntries).Take(2).Select(p => p[0]));

    public string PositionAndDepartment =>
        (string.IsNullOrWhiteSpace(Person.Position) ? "Должность не указана" : Person.Position) +
        " · " + Department;

    public string ContactSummary =>
        $"Моб. {(string.IsNullOrWhiteSpace(Person.MobilePhone) ? "не указан" : Person.MobilePhone)}  ·  Внутр. {(string.IsNullOrWhiteSpace(Person.InternalPhone) ? "не указан" : Person.InternalPhone)}";

    /// <summary>
    /// HireDate is nullable. When it is set, it prints as dd.MM.yyyy, so the sample date shows as
    /// 14.03.2022.
    /// </summary>
    public string EmploymentSummary =>
        Person.HireDate is { } hireDate
            ? $"В команде с {hireDate:dd.MM.yyyy} · Основной отпуск: {Person.AnnualLeaveDays} дн. · Дополнительный: {Person.AdditionalLeaveDays} дн."
            : $"Дата приёма не указана · Основной отпуск: {Person.AnnualLeaveDays} дн. · Дополнительный: {Person.AdditionalLeaveDays} дн.";

    public string Identifier => $"ID сотрудника: {Person.Id} · присваивается автоматически";

    /// <summary>
    /// An empty property name is the INotifyPropertyChanged signal that every property may have
    /// changed, so bindings re-read them all.
    /// </summary>
    public void RefreshProfile() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));

    private bool _selected = true;

    public bool IsSelected
    {
        get => _selected;
        set
        {
            // Returning early on an unchanged value avoids raising the event needlessly.
            if (_selected == value) return;
            _selected = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SelectionText)));
        }
    }

    public string SelectionText => _selected ? "Выбран 1 сотрудник" : "Сотрудники не выбраны";

    public event PropertyChangedEventHandler? PropertyChanged;
}
