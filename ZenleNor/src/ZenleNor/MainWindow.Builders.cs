using System.Runtime.InteropServices;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using ZenleNor.Core;

namespace ZenleNor;

public sealed partial class MainWindow
{
    private bool _readOnly, _initialized, _rendering, _exit, _searchHandlerAttached, _cardOpen, _fileOperation;
    private bool _resizeLeft, _resizeRight, _resizeOverlap;
    private double _resizeStart, _resizeWidth;
    private string? _startupError;
    private Guid? _departmentFilter;
    private DateOnly? _highlightFrom, _highlightTo, _dragFrom, _dragTo;
    private Action? _closeEmployeeCard;
    private DateTime _lastExternalWrite;

    [DllImport("user32.dll")]
    private static extern IntPtr SetCursor(IntPtr cursor);
    [DllImport("user32.dll", EntryPoint = "LoadCursorW")]
    private static extern IntPtr LoadCursor(IntPtr instance, IntPtr cursorName);
    [DllImport("user32.dll")]
    private static extern short GetKeyState(int key);

    /// <summary>
    /// The primary button is the default one, so Enter chooses it. An empty secondary text leaves
    /// the dialog without a secondary button.
    /// </summary>
    private ContentDialog Dialog(string title, object content, string primary, string close = "Отмена", string? secondary = null) => new()
    {
        XamlRoot = Root.XamlRoot, Title = title, Content = content, PrimaryButtonText = primary,
        CloseButtonText = close, SecondaryButtonText = secondary ?? "", DefaultButton = ContentDialogButton.Primary
    };

    internal static TextBlock Label(string text) => new() { Text = text, TextWrapping = TextWrapping.Wrap };

    internal static Button ActionButton(string text, Action action)
    {
        var button = new Button { Content = text };
        button.Click += (_, _) => action();
        return button;
    }

    internal static Button SecondaryButton(string text, Action action)
    {
        var button = ActionButton(text, action);
        button.Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent);
        return button;
    }

    internal static CalendarDatePicker DateField(string header, DateOnly date)
    {
        var field = CardLayout.DateFieldAllowEmpty(date);
        field.Header = header;
        return field;
    }

    /// <summary>
    /// The picker must hold a date, because reading Value on an empty one throws. Callers check
    /// Date first.
    /// </summary>
    private static DateOnly Date(CalendarDatePicker picker) => DateOnly.FromDateTime(picker.Date!.Value.DateTime);

    /// <summary>
    /// Both fields hold a date and the first is not after the second.
    /// </summary>
    private static bool Dates(CalendarDatePicker from, CalendarDatePicker to, out DateOnly start, out DateOnly end)
    {
        // An empty field yields default here, which means nothing unless the method returns true.
        start = from.Date is null ? default : Date(from);
        end = to.Date is null ? default : Date(to);
        return from.Date is not null && to.Date is not null && start <= end;
    }

    /// <summary>
    /// "#RRGGBB", or "#AARRGGBB" with alpha.
    /// </summary>
    internal static SolidColorBrush BrushFor(string color)
    {
        // Throws on anything that is not hexadecimal after the '#'. "#1BAF7A" reads as 0x001BAF7A
        // and becomes opaque 0xFF1BAF7A, while "#801BAF7A" keeps its alpha of 0x80.
        var value = Convert.ToUInt32(color.TrimStart('#'), 16);
        // The length counts the '#', so seven characters or fewer mean no alpha was given.
        if (color.Length <= 7) value |= 0xFF000000;
        return new SolidColorBrush(Windows.UI.Color.FromArgb((byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value));
    }

    private static Border CreateColorMarker(Employee person) => new()
    {
        Background = BrushFor(person.Color), Width = 14, Height = 14, CornerRadius = new CornerRadius(7),
        BorderBrush = (Brush)Application.Current.Resources["TextFillColorPrimaryBrush"], VerticalAlignment = VerticalAlignment.Center
    };

    /// <summary>
    /// Null, and any role not listed, reads as "Нет".
    /// </summary>
    private static string RoleText(EmployeeRole? role) => role switch
    {
        EmployeeRole.Director => "Директор",
        EmployeeRole.DeputyDirector => "Заместитель директора",
        EmployeeRole.DepartmentManager => "Начальник отдела",
        EmployeeRole.BureauManager => "Начальник бюро",
        _ => "Нет"
    };

    /// <summary>
    /// "Нет" first, then the roles in their order, so that index n stands for role n - 1.
    /// </summary>
    private static string[] RoleNames() => Enum.GetValues<EmployeeRole>().Select(r => RoleText(r)).Prepend(RoleText(null)).ToArray();
}

/// <summary>
/// Builders of the employee card's forms. They are imported with "using static", so that Grid(...)
/// lays out a form while the Grid control keeps its own name everywhere else.
/// </summary>
internal static class CardLayout
{
    /// <summary>
    /// Items fill the rows left to right, one row per columns items. With 2 columns, item 5 lands
    /// in row 2, column 1, and 20 items make 10 rows. Each item must be a FrameworkElement or the
    /// cast throws.
    /// </summary>
    public static Grid Grid(int columns, params UIElement[] items)
    {
        var grid = new Grid { ColumnSpacing = 12, RowSpacing = 4 };
        for (var i = 0; i < columns; i++) grid.ColumnDefinitions.Add(new ColumnDefinition());
        for (var i = 0; i < items.Length; i++)
        {
            // A new auto-height row starts with every item whose index is a multiple of columns.
            if (i % columns == 0) grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Microsoft.UI.Xaml.Controls.Grid.SetRow((FrameworkElement)items[i], i / columns);
            Microsoft.UI.Xaml.Controls.Grid.SetColumn((FrameworkElement)items[i], i % columns);
            grid.Children.Add(items[i]);
        }
        return grid;
    }

    public static StackPanel Section(string title, string description = "", params UIElement[] content)
    {
        var panel = new StackPanel { Spacing = 8 };
        panel.Children.Add(new TextBlock { Text = title, Style = (Style)Application.Current.Resources["SubtitleTextBlockStyle"] });
        // An empty description adds no line at all.
        if (description.Length > 0) panel.Children.Add(new TextBlock { Text = description, Opacity = .7, TextWrapping = TextWrapping.Wrap });
        foreach (var item in content) panel.Children.Add(item);
        return panel;
    }

    public static TextBox Txt(string? text) => new() { Text = text ?? "", HorizontalAlignment = HorizontalAlignment.Stretch };

    public static TextBlock Read(string label, string? value) => MainWindow.Label($"{label}: {MainWindow.DisplayValue(value ?? "")}");

    public static TextBlock Err() => new() { Foreground = (Brush)Application.Current.Resources["Dortanex.Danger"], TextWrapping = TextWrapping.Wrap };

    /// <summary>
    /// configure runs after the items and the selection are set. With no matching item, nothing is
    /// selected.
    /// </summary>
    public static ComboBox BoundBox<T>(IReadOnlyList<T> items, string member, Func<T, bool> selected, Action<ComboBox> configure)
    {
        var box = new ComboBox { ItemsSource = items, DisplayMemberPath = member, SelectedItem = items.FirstOrDefault(selected), HorizontalAlignment = HorizontalAlignment.Stretch };
        configure(box);
        return box;
    }

    /// <summary>
    /// A date becomes midnight at the local offset, and null leaves the picker empty.
    /// </summary>
    public static CalendarDatePicker DateFieldAllowEmpty(DateOnly? date) => new()
    {
        Date = date is { } day ? new DateTimeOffset(day.ToDateTime(TimeOnly.MinValue)) : null,
        HorizontalAlignment = HorizontalAlignment.Stretch
    };
}
