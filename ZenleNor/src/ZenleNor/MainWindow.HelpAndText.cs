/*
 * Help and About menu handlers each show a fixed informational message through AlertAsync, and the
 * About text also reports the assembly's informational version. Small static helpers for HTML
 * escaping, placeholder display of empty values and a cached Russian culture sit alongside a row
 * wrapper and element factory that build each team row on demand.
 */
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using System.Globalization;
using Microsoft.UI;
using Microsoft.UI.Xaml.Input;
using ZenleNor.Core;
using Windows.System;
namespace ZenleNor;

public sealed partial class MainWindow
{
    /// <summary>
    /// As an async void event handler, any exception thrown by AlertAsync goes straight to the
    /// dispatcher, because no caller can observe it.
    /// </summary>
    private async void Help_Click(object sender, RoutedEventArgs e) => await AlertAsync(
        "Как пользоваться Dortanex",
        "Слева находятся подразделения и сотрудники. Галочка автоматически показывает в календаре отпуска выбранных людей; снятие последней галочки возвращает все отпуска. Режим календаря можно изменить вручную; имя и цвет открывают карточку, сохраняя выбор. Подразделение фильтруется нажатием на заголовок; стрелка сворачивает ветвь.\n\n" +
        "В карточке пять вкладок: основные сведения, отпуска, баланс, больничные и история. Сохранить сведения применяет поля; Закрыть или Escape отменяют черновик. Отпуска и больничные сохраняются отдельными действиями. Факт использования отмечается вручную.\n\n" +
        "Выбор диапазона в календаре создаёт отпуск. Правый щелчок по дню позволяет добавить больничный. Разделение отпуска и удаление дня доступны в карточке. Квадратный маркер обозначает больничный.\n\n" +
        "Баланс ведётся по рабочим годам от даты приёма. Основные и дополнительные дни учитываются отдельно. Остатки сохраняются; план не считается фактом. Проверьте даты приёма, исключаемые периоды и начальные остатки. Изменения рабочих лет и корректировки требуют причины.\n\n" +
        "Один выбранный сотрудник сравнивается со всеми, два — друг с другом, несколько — одновременно. Для отображения используйте режимы календаря. Панели сворачиваются и меняют ширину разделителями.\n\n" +
        "Файл → Загрузить: замена или объединение с предпросмотром. Сохранить как / экспорт JSON создаёт копию, рабочий файл остаётся vacations.json. Последняя и ежедневные копии доступны в меню восстановления. Переносите всю portable-папку вместе с фотографиями.\n\n" +
        "Действия → Excel / Печать: график, сотрудники, больничные и баланс. Период отчёта — выбранный год. Пользователь Dortanex — контекст истории, не авторизация. Закрытие окна завершает приложение.");

    /// <summary>
    /// The version trims build metadata after a plus sign, so "2.1.0+abc123" becomes "2.1.0"; if
    /// the attribute is absent, "1.0" is shown.
    /// </summary>
    private async void About_Click(object sender, RoutedEventArgs e) => await AlertAsync("О программе",
        App.OrganizationName + " · Планировщик отпусков\nВерсия " +
        (typeof(App).Assembly.GetCustomAttributes(
            typeof(System.Reflection.AssemblyInformationalVersionAttribute), false)
         .OfType<System.Reflection.AssemblyInformationalVersionAttribute>()
         .FirstOrDefault()?.InformationalVersion.Split('+')[0] ?? "1.0") +
        " · Windows 10/11 · .NET 8 и WinUI 3\n" +
        "Данные хранятся локально в JSON. Выбор пользователя не является авторизацией.");

    /// <summary>
    /// Escapes characters such as &lt;, &gt;, &amp; and quotes so arbitrary text can be placed
    /// inside HTML markup without being read as tags.
    /// </summary>
    internal static string HtmlEncode(string value) => System.Net.WebUtility.HtmlEncode(value);
    /// <summary>
    /// Holds a delegate instead of a built element, so each row's UI is created only when the list
    /// asks for it.
    /// </summary>
    private sealed record TeamRow(Func<UIElement> Create);
    private sealed class TeamRowFactory : IElementFactory
    {
        /// <summary>
        /// The item data must be a TeamRow; any other type makes this cast throw.
        /// </summary>
        public UIElement GetElement(ElementFactoryGetArgs args) => ((TeamRow)args.Data).Create();
        /// <summary>
        /// Recycled elements are discarded, so each realization builds a fresh element through
        /// Create.
        /// </summary>
        public void RecycleElement(ElementFactoryRecycleArgs args) { }
    }
    /// <summary>
    /// Null, empty and whitespace-only strings all map to the same placeholder text.
    /// </summary>
    internal static string DisplayValue(string value) => string.IsNullOrWhiteSpace(value) ? "не указан" : value;
    private static readonly CultureInfo Russian = CultureInfo.GetCultureInfo("ru-RU");
}
