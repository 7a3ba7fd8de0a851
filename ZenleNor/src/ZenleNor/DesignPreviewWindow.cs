/*
 * Shows one person's profile in a WinUI window, bound to a DesignPreviewViewModel, with a theme
 * picker, a name filter and an in-page editor overlay. The constructor sets the backdrop and size,
 * then sets _ready so handlers raised earlier do nothing. Opening the editor copies the person's
 * fields into the controls; saving validates them, writes them back, refreshes the model and
 * marker, and closes the overlay. Escape closes the overlay first and otherwise the window unless
 * a dialog is open. _dialogOpen stops a second dialog, and stops the editor from opening while a
 * dialog is shown.
 */
using System.Runtime.CompilerServices;
using Microsoft.UI.Composition.SystemBackdrops;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using System;
using System.Linq;
using System.IO;
using System.Numerics;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.System;
using ZenleNor.Core;

namespace ZenleNor
{
    public sealed partial class DesignPreviewWindow : Window
    {
        private readonly DesignPreviewViewModel _model = new();
        private bool _ready;
        private bool _dialogOpen;
        /// <summary>
        /// Control that opened the editor, so focus can return to it on close; null when the sender
        /// was not a Control.
        /// </summary>
        private Control? _editorOpener;

        public DesignPreviewWindow()
        {
            InitializeComponent();
            Root.DataContext = _model;
            EditorCard.Shadow = new ThemeShadow();
            EditorCard.Translation = new Vector3(0, 0, 32);
            // Mica is preferred, desktop acrylic is the fallback, and when neither is supported no
            // backdrop is set.
            if (MicaController.IsSupported()) SystemBackdrop = new MicaBackdrop();
            else if (DesktopAcrylicController.IsSupported()) SystemBackdrop = new DesktopAcrylicBackdrop();
            var area = DisplayArea.GetFromWindowId(AppWindow.Id, DisplayAreaFallback.Nearest).WorkArea;
            // Each side is capped separately by the nearest display's work area; a 1366×728 work
            // area gives 1280×728.
            AppWindow.Resize(new(Math.Min(1280, area.Width), Math.Min(960, area.Height)));
            Root.SizeChanged += (_, _) => AdaptLayout();
            Root.KeyDown += (_, e) =>
            {
                if (e.Key != VirtualKey.Escape) return;
                if (EditorOverlay.Visibility == Visibility.Visible) { e.Handled = true; CloseEditor(); }
                else if (!_dialogOpen) { e.Handled = true; Close(); }
            };
            // Set last, so handlers that fire while the constructor runs see false and return.
            _ready = true;
        }

        private void AdaptLayout()
        {
            // Keeps the card 40 px shorter than the root, never below 200: a height of 600 gives
            // 560, and 180 gives 200.
            EditorCard.MaxHeight = Math.Max(200, Root.ActualHeight - 40);
            // Below 960 px the sidebar column shrinks to zero width, the sidebar moves to column
            // 1, row 1, and side padding drops from 32 to 16.
            var compact = Root.ActualWidth < 960;
            SidebarColumn.Width = compact ? new(0) : new(1, GridUnitType.Star);
            Grid.SetColumn(Sidebar, compact ? 1 : 0);
            Grid.SetRow(Sidebar, compact ? 1 : 0);
            Page.Padding = new(compact ? 16 : 32, 24, compact ? 16 : 32, 24);
        }

        private void Theme_Changed(object sender, SelectionChangedEventArgs e)
        {
            // Index 1 is Light, 2 is Dark, and any other index follows the system theme.
            if (_ready) Root.RequestedTheme = ThemePicker.SelectedIndex == 1 ? ElementTheme.Light :
                ThemePicker.SelectedIndex == 2 ? ElementTheme.Dark : ElementTheme.Default;
        }

        private void Selection_Changed(object sender, RoutedEventArgs e)
        {
            if (_ready) _model.IsSelected = PersonCheck.IsChecked == true;
        }

        private void Search_Changed(object sender, TextChangedEventArgs e)
        {
            // A blank or all-space search trims to "", which every name contains, so the row is
            // shown.
            if (_ready) PersonRow.Visibility = _model.FullName.Contains(Search.Text.Trim(), StringComparison.CurrentCultureIgnoreCase)
                ? Visibility.Visible : Visibility.Collapsed;
        }

        private void Profile_Click(object sender, RoutedEventArgs e)
        {
            if (_dialogOpen) return;
            _editorOpener = sender as Control;
            var person = _model.Person;
            EditName.Text = person.FullName;
            EditPosition.Text = person.Position;
            EditDepartment.Text = _model.Department;
            EditMobile.Text = person.MobilePhone;
            EditInternal.Text = person.InternalPhone;
            EditHire.Date = person.HireDate is { } hire ? new DateTimeOffset(hire.ToDateTime(TimeOnly.MinValue)) : null;
            // Combo index 0 means no role, and enum value n sits at index n + 1.
            EditRole.SelectedIndex = person.ManagementRole is { } role ? (int)role + 1 : 0;
            EditAnnual.Value = person.AnnualLeaveDays;
            EditAdditional.Value = person.AdditionalLeaveDays;
            EditColor.Text = person.Color;
            EditPhoto.Text = person.Photo ?? "";
            EditNotes.Text = person.Notes;
            EditorError.IsOpen = false;
            // Disabling the main scroller keeps the page behind the overlay from taking input
            // while editing.
            MainScroll.IsEnabled = false;
            EditorOverlay.Visibility = Visibility.Visible;
            // Recomputed here because AdaptLayout runs only when the size changes.
            EditorCard.MaxHeight = Math.Max(200, Root.ActualHeight - 40);
            EditName.Focus(FocusState.Programmatic);
        }

        private void EditorCancel_Click(object sender, RoutedEventArgs e) => CloseEditor();

        private void CloseEditor()
        {
            EditorOverlay.Visibility = Visibility.Collapsed;
            MainScroll.IsEnabled = true;
            _editorOpener?.Focus(FocusState.Programmatic);
        }

        private void EditorSave_Click(object sender, RoutedEventArgs e)
        {
            var photo = EditPhoto.Text.Trim();
            DateOnly? hire = EditHire.Date is { } date ? DateOnly.FromDateTime(date.DateTime) : null;
            // Any failed check shows one message and leaves the person unchanged. A photo path
            // must be relative, with no colon and no empty, "." or ".." segment: "photos/a.png"
            // passes, while "../a.png", "/a.png" and "photos//a.png" fail.
            if (string.IsNullOrWhiteSpace(EditName.Text) || string.IsNullOrWhiteSpace(EditDepartment.Text) || !PlannerValidation.IsColor(EditColor.Text.Trim()) ||
                !ValidDays(EditAnnual.Value) || !ValidDays(EditAdditional.Value) ||
                hire is { } hiredOn && hiredOn > DateOnly.FromDateTime(DateTime.Today) ||
                photo.Length > 0 && (Path.IsPathRooted(photo) || photo.Contains(':') || photo.Split('/', '\\').Any(p => p is ".." or "." or ""))) { EditorError.Message = "Укажите ФИО и подразделение, цвет в формате #RRGGBB, целое количество дней от 0 до 365. Дата приёма не должна быть в будущем, путь к фото — выходить за папку приложения."; EditorError.IsOpen = true; return; }
            var person = _model.Person;
            person.FullName = EditName.Text.Trim(); person.Position = EditPosition.Text.Trim();
            person.MobilePhone = EditMobile.Text.Trim(); person.InternalPhone = EditInternal.Text.Trim();
            person.HireDate = hire; person.ManagementRole = EditRole.SelectedIndex <= 0 ? null : (EmployeeRole)(EditRole.SelectedIndex - 1);
            // Validation has already made both values whole numbers from 0 to 365, so the cast
            // drops nothing.
            person.AnnualLeaveDays = (int)EditAnnual.Value; person.AdditionalLeaveDays = (int)EditAdditional.Value;
            person.Color = EditColor.Text.Trim(); person.Photo = photo.Length == 0 ? null : photo; person.Notes = EditNotes.Text.Trim();
            _model.Department = EditDepartment.Text.Trim();
            _model.RefreshProfile();
            PersonMarker.Background = MainWindow.BrushFor(person.Color);
            // Reapplies the filter because the name may have changed; the handler never reads its
            // event argument.
            Search_Changed(Search, null!);
            CloseEditor();
        }

        /// <summary>
        /// Accepts only finite whole numbers from 0 to 365: 14 passes, while 14.5, 366 and NaN
        /// fail.
        /// </summary>
        internal static bool ValidDays(double days) =>
            double.IsFinite(days) && days is >= 0 and <= 365 && days == Math.Truncate(days);

        private async void Vacation_Click(object sender, RoutedEventArgs e) => await ShowDialogAsync("Период отпуска", new TextBlock
        {
            Text = "12 — 25 июля 2027 · 14 календарных дней\n\nОбразец диалога. Изменения в рабочие данные не вносятся.",
            TextWrapping = TextWrapping.Wrap
        });

        private async Task ShowDialogAsync(string title, UIElement content)
        {
            // Only one dialog at a time; finally clears the flag even if ShowAsync throws.
            if (_dialogOpen) return; _dialogOpen = true;
            try
            {
                // The dialog takes the root's XamlRoot and requested theme, so it follows the
                // theme picker.
                var dialog = new ContentDialog { Title = title, Content = content, CloseButtonText = "Закрыть", XamlRoot = Root.XamlRoot, RequestedTheme = Root.RequestedTheme, CornerRadius = new(20) };
                await dialog.ShowAsync();
            }
            finally { _dialogOpen = false; }
        }

        private void Close_Click(object sender, RoutedEventArgs e) => Close();
    }
}
