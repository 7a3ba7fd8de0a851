/*
 * Main window of a vacation planner: it rebuilds every panel from App.Data, filtered by what the
 * current viewer may see, and persists the panel sizes, theme and state. Three grips resize the
 * left column, right column and overlap row, sharing the _resize flags and the start/size fields
 * from press through move to FinishResize. A minute timer reloads the data file when it is changed
 * outside the app and refreshes at day change. Closing is cancelled until data is flushed, and
 * CloseForExit sets _exit so the second Closing goes through. Refresh does nothing until the
 * constructor sets _initialized.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Composition.SystemBackdrops;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using ZenleNor.Core;
using Windows.Graphics;
using Windows.System;
using WinRT.Interop;
namespace ZenleNor;
public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Ctrl with this key opens the settings in Hotkeys.
    /// </summary>
    private const VirtualKey CommaKey=(VirtualKey)188;
    /// <summary>
    /// Stores the start X in Workspace coordinates and the current width, then captures the pointer
    /// so moves and the release still arrive after the pointer leaves the thin grip.
    /// </summary>
    private void RightGrip_PointerPressed(object sender, PointerRoutedEventArgs e){
        _resizeRight=true;
        _resizeStart=e.GetCurrentPoint(Workspace).Position.X;
        _resizeWidth=RightColumn.Width.Value;
        RightResizeGrip.CapturePointer(e.Pointer);
        e.Handled=true;
    }
    /// <summary>
    /// Reuses _resizeStart and _resizeWidth, which hold the Y position and the row height for this
    /// grip.
    /// </summary>
    private void OverlapGrip_PointerPressed(object sender, PointerRoutedEventArgs e){
        _resizeOverlap=true;
        _resizeStart=e.GetCurrentPoint(Workspace).Position.Y;
        _resizeWidth=OverlapRow.Height.Value;
        OverlapResizeGrip.CapturePointer(e.Pointer);
        e.Handled=true;
    }
    /// <summary>
    /// SetResizePointer runs before the flag check, so hovering sets the cursor even when no drag
    /// is active. The cap is the workspace width minus the right column minus 370, at most 420 and
    /// never below 200. For example, width 1000 and right column 300 give a cap of 330, while width
    /// 700 gives -70, which is raised to 200, so the column is pinned at 200.
    /// </summary>
    private void LeftGrip_PointerMoved(object sender, PointerRoutedEventArgs e){
        SetResizePointer(sender);
        if(!_resizeLeft)return;
        var delta=e.GetCurrentPoint(Workspace).Position.X-_resizeStart;
        var maximum=Math.Max(200,Math.Min(420,Workspace.ActualWidth-RightColumn.ActualWidth-370));
        LeftColumn.Width=new GridLength(Math.Clamp(_resizeWidth+delta,200,maximum));
    }
    private void RightGrip_PointerMoved(object sender, PointerRoutedEventArgs e){
        SetResizePointer(sender);
        if(!_resizeRight)return;
        // The delta is reversed because this grip sits on the column's left edge, so dragging left
        // widens the column.
        var delta=_resizeStart-e.GetCurrentPoint(Workspace).Position.X;
        var maximum=Math.Max(210,Math.Min(440,Workspace.ActualWidth-LeftColumn.ActualWidth-370));
        RightColumn.Width=new GridLength(Math.Clamp(_resizeWidth+delta,210,maximum));
    }
    private void OverlapGrip_PointerMoved(object sender, PointerRoutedEventArgs e){
        SetResizePointer(sender);
        if(!_resizeOverlap)return;
        // Dragging up gives a positive delta and grows the row. A workspace height of 600 caps the
        // row at 320, between 130 and 380.
        var delta=_resizeStart-e.GetCurrentPoint(Workspace).Position.Y;
        var maximum=Math.Max(130,Math.Min(380,Workspace.ActualHeight-280));
        OverlapRow.Height=new GridLength(Math.Clamp(_resizeWidth+delta,130,maximum));
    }
    private void ResizeGrip_PointerReleased(object sender, PointerRoutedEventArgs e){
        if(sender is UIElement element)element.ReleasePointerCapture(e.Pointer);
        FinishResize();
    }
    /// <summary>
    /// A lost capture also ends the drag and saves the size, so an interrupted drag keeps its last
    /// width.
    /// </summary>
    private void ResizeGrip_PointerCaptureLost(object sender, PointerRoutedEventArgs e)=>FinishResize();
    /// <summary>
    /// The early return makes a second notification for the same drag, or a release with no drag,
    /// do nothing. Only the dragged dimension is written to settings. A save failure is only
    /// logged, and the new size stays in memory.
    /// </summary>
    private void FinishResize(){
        if(!_resizeLeft&&!_resizeRight&&!_resizeOverlap)return;
        if(_resizeLeft)App.Settings.LeftPanelWidth=LeftColumn.Width.Value;
        if(_resizeRight)App.Settings.RightPanelWidth=RightColumn.Width.Value;
        if(_resizeOverlap)App.Settings.OverlapPanelHeight=OverlapRow.Height.Value;
        _resizeLeft=_resizeRight=_resizeOverlap=false;ResetGrip(LeftResizeGrip);ResetGrip(RightResizeGrip);ResetGrip(OverlapResizeGrip);SetCursor(LoadCursor(IntPtr.Zero,32512));
        try{App.SaveSettings();}catch(Exception e){App.Store.Log(e);}
    }
    public void InitializeSystemIntegration()
    {
        // The final true routes KeyDown here even after a focused control has handled it, so the
        // shortcuts work in text boxes.
        Root.AddHandler(UIElement.KeyDownEvent,new KeyEventHandler(Hotkeys),true);
    }
    private void Hotkeys(object sender, KeyRoutedEventArgs e){
        // While the employee card is open, only Escape is consumed (it closes the card) and other
        // keys pass through.
        if(_cardOpen&&e.Key==VirtualKey.Escape){_closeEmployeeCard?.Invoke();e.Handled=true;return;}
        if(_cardOpen)return;
        // The modifiers are read with GetKeyState, whose high bit is set while the key is down.
        if((GetKeyState((int)VirtualKey.Control)&0x8000)==0)return;
        bool shift=(GetKeyState((int)VirtualKey.Shift)&0x8000)!=0;
        // The shifted S case must stay before plain S, which catches every other Ctrl+S. Unmatched
        // keys return without marking the event handled.
        switch(e.Key){case VirtualKey.N when !shift:NewFileAsync();break;case VirtualKey.O when !shift:ImportAsync();break;case VirtualKey.S when shift:SaveBackupCopyAsync();break;case VirtualKey.S:SaveFile_Click(sender,new RoutedEventArgs());break;case CommaKey:OpenSettings();break;default:return;}e.Handled=true;
    }
    /// <summary>
    /// Jumps to the year the vacation starts in and highlights its From–To range.
    /// </summary>
    public void ShowVacation(Vacation vacation){_year=vacation.From.Year;_highlightFrom=vacation.From;_highlightTo=vacation.To;ShowMain();Refresh();}
    public void ShowMain()
    {
        AppWindow.Show();
        Activate();
    }
    private void Window_Closing(AppWindow sender, AppWindowClosingEventArgs args)
    {
        if (_exit) return;
        // The close is cancelled so the async flush can finish. ExitApplicationAsync reaches Close
        // through CloseForExit.
        args.Cancel = true;
        ExitApplicationAsync();
    }
    private async void Exit_Click(object sender, RoutedEventArgs e) => await ExitApplicationAsync();
    private async Task ExitApplicationAsync()
    {
        // If the flush fails, the window stays open after the alert so unsaved data is not lost.
        // Read-only mode skips the flush.
        if (!_readOnly) try { await App.Store.FlushAsync(App.Data); } catch (Exception error) { App.Store.Log(error); await AlertAsync("Не удалось сохранить данные", error.Message); return; }
        CloseForExit();
    }
    /// <summary>
    /// _exit is set before Close so Window_Closing lets the close through instead of cancelling it
    /// again.
    /// </summary>
    public void CloseForExit(){_exit=true;App.CloseDesignPreview();_dayTimer.Stop();_searchDelay.Stop();try{App.SaveSettings();}catch(Exception error){App.Store?.Log(error);}Close();}
    private void DesignPreview_Click(object sender, RoutedEventArgs e)=>App.ShowDesignPreview();
    /// <summary>
    /// Null when no employee has the stored id. Callers then treat every department as visible.
    /// </summary>
    private Employee? Viewer=>App.Data.Employees.FirstOrDefault(e=>e.Id==App.Settings.CurrentEmployeeId);
    private readonly Dictionary<Guid,int> _employeeTabs=[];
    private readonly Dictionary<int,(string Key,Border View)> _monthViews=[];
    private readonly DispatcherTimer _searchDelay=new(){Interval=TimeSpan.FromMilliseconds(180)};
    /// <summary>
    /// Rendering is measured only when the marker file is next to the executable.
    /// </summary>
    private readonly bool _measureRendering=File.Exists(Path.Combine(AppContext.BaseDirectory,"performance-test.marker"));
    private readonly HashSet<Guid> _selected=[];
    private readonly HashSet<Guid> _collapsedDepartments=[];
    /// <summary>
    /// Starts at this year if any vacation begins in it, otherwise at the earliest later year with
    /// a vacation, otherwise this year. With vacations starting only in past years and in Y+2 and
    /// Y+3, it opens at Y+2.
    /// </summary>
    private int _year=App.Data.Vacations.Any(v=>v.From.Year==DateTime.Today.Year)?DateTime.Today.Year:App.Data.Vacations.Where(v=>v.From.Year>=DateTime.Today.Year).Select(v=>v.From.Year).DefaultIfEmpty(DateTime.Today.Year).Min();
    private readonly DispatcherTimer _dayTimer=new(){Interval=TimeSpan.FromMinutes(1)};
    /// <summary>
    /// Compared on each timer tick to detect that the day has changed.
    /// </summary>
    private DateOnly _today=DateOnly.FromDateTime(DateTime.Today);
    public MainWindow()
    {
        InitializeComponent();
        DepartmentTree.ItemTemplate=new TeamRowFactory();
        // The profile summary appears at heights of 650 and up, and the metrics at 760 and up.
        Root.SizeChanged+=(_,_)=>{ProfileSummary.Visibility=Root.ActualHeight>=650?Visibility.Visible:Visibility.Collapsed;ProfileMetrics.Visibility=Root.ActualHeight>=760?Visibility.Visible:Visibility.Collapsed;};
        LeftResizeGrip.SetResizeCursor(InputSystemCursorShape.SizeWestEast);RightResizeGrip.SetResizeCursor(InputSystemCursorShape.SizeWestEast);OverlapResizeGrip.SetResizeCursor(InputSystemCursorShape.SizeNorthSouth);
        Root.PointerReleased+=(_,_)=>_dragTo=_dragFrom=null;
        Root.Loaded+=async(_,_)=>
        {
            // Repairs run once after load and are written only if something changed. On a write
            // failure, only the leader repair is rolled back, using its backup.
            var repair=App.Data.ConsolidateDepartmentLeaders();
            // Shared colours are resolved too; they are not undone when the write fails.
            var recolored=EmployeeColors.ResolveCollisions(App.Data);
            if(repair.Changed||recolored)
            {
                try{await App.Store.WriteAsync(App.Data);}
                catch(Exception exception){App.Store.Log(exception);if(repair.Changed)App.Data.RestorePersonnelChange(repair.Backup!);}
            }
            await App.EnsureOrganizationNameLoadedAsync();Refresh();
        };
        // The mode is clamped to the range 0–6. Refresh ignores calls until _initialized is set
        // here.
        ModeBox.SelectedIndex=Math.Clamp(App.Settings.CalendarMode,0,6);_initialized=true;
        // The window is sized to at most 1400×880 within the display's work area. Saved panel
        // sizes are clamped to the same floors and ceilings the grips use.
        var area=DisplayArea.GetFromWindowId(AppWindow.Id,DisplayAreaFallback.Primary).WorkArea;AppWindow.Resize(new SizeInt32(Math.Min(1400,area.Width),Math.Min(880,area.Height)));LeftColumn.Width=new GridLength(Math.Clamp(App.Settings.LeftPanelWidth,200,420));RightColumn.Width=new GridLength(Math.Clamp(App.Settings.RightPanelWidth,210,440));OverlapRow.Height=new GridLength(Math.Clamp(App.Settings.OverlapPanelHeight,130,380));AppWindow.Closing+=Window_Closing;
        _dayTimer.Tick+=async(_,_)=>
        {
            var today=DateOnly.FromDateTime(DateTime.Today);
            if(today!=_today){_today=today;Refresh();}
            // A reload is skipped while a card is open, a file operation or save is in progress,
            // or the file is missing.
            if(_cardOpen||_fileOperation||App.Store.IsSavePending||!File.Exists(App.Store.FilePath))return;
            try
            {
                var writeTime=File.GetLastWriteTimeUtc(App.Store.FilePath);
                // The file is reloaded only when its write time is later than both the last reload
                // and the app's own last save, so the app's own writes are not read back. App.Data
                // is replaced as a whole.
                if(writeTime<=_lastExternalWrite||writeTime<=App.Store.LastSavedWriteTimeUtc)return;
                App.Data=await DataStore.ReadAsync(App.Store.FilePath,default);
                _lastExternalWrite=writeTime;
                Refresh();
            }
            catch(Exception exception){App.Store.Log(exception);}
        };
        // Sets the baseline so the first tick does not treat the existing file as an external
        // change.
        if(App.Store!=null&&File.Exists(App.Store.FilePath))_lastExternalWrite=File.GetLastWriteTimeUtc(App.Store.FilePath);
        _dayTimer.Start();
        Refresh();
    }
    public void ApplyTheme()
    {
        // Mica is preferred and Desktop Acrylic is the fallback. There is no backdrop when the
        // setting is off or neither is supported.
        SystemBackdrop=App.Settings.UseSystemBackdrop&&MicaController.IsSupported()?new MicaBackdrop():(App.Settings.UseSystemBackdrop&&DesktopAcrylicController.IsSupported()?new DesktopAcrylicBackdrop():null);
        Root.RequestedTheme=App.Settings.Theme switch{"Light"=>ElementTheme.Light,"Dark"=>ElementTheme.Dark,_=>ElementTheme.Default};
        // The shared brush is recoloured in place, so everything bound to BrandBrush updates.
        if(Application.Current.Resources["BrandBrush"] is SolidColorBrush brush)brush.Color=BrushFor(App.Settings.AccentColor).Color;
    }
    public void SetReadOnlyError(string message)
    {
        // Refresh keeps showing this message because _startupError takes priority in the status
        // text.
        _readOnly=true;_startupError=message;StatusText.Text=message;Refresh();
    }
    public void NotifySaveError(Exception exception)
    {
        // Only reports the error. Unlike SetReadOnlyError, it does not switch to read-only.
        StatusText.Text="Не удалось автоматически сохранить данные: "+exception.Message;SaveErrorBar.Title="Ошибка сохранения";SaveErrorBar.Severity=InfoBarSeverity.Error;SaveErrorBar.Message="Данные не записаны: "+exception.Message;SaveErrorBar.IsOpen=true;
    }
    public void Refresh()
    {
        if(!_initialized || Root is null || App.Data is null)return;
        // _rendering stays true for the whole rebuild and is cleared in finally even if a step
        // throws.
        _rendering=true;
        try
        {
        YearText.Text=_year.ToString(Russian);
        Title="Отпуска · "+App.OrganizationName;
        OrganizationNameText.Text=App.OrganizationName;
        ToolTipService.SetToolTip(OrganizationNameText,App.OrganizationName);
        var viewer=Viewer;
        CurrentUserButton.Content=viewer is null?"Выбрать пользователя":ShortName(viewer.FullName);
        ToolTipService.SetToolTip(CurrentUserButton,viewer is null?"Выбрать сотрудника":viewer.FullName+"\n"+viewer.Position);
        AddDepartmentButton.Visibility=Viewer is null||AccessPolicy.CanManageDepartments(Viewer)?Visibility.Visible:Visibility.Collapsed;
        AddDepartmentButton.IsEnabled=!_readOnly;
        // Hidden only when a viewer exists and has no role. With no viewer, the button is shown.
        AddEmployeeButton.Visibility=Viewer is not null&&AccessPolicy.RoleOf(Viewer)is null?Visibility.Collapsed:Visibility.Visible;
        AddEmployeeButton.IsEnabled=!_readOnly&&App.Data.Departments.Count>0;
        ToolTipService.SetToolTip(AddEmployeeButton,App.Data.Departments.Count==0?"Сначала добавьте подразделение":"Добавить сотрудника");
        StatusText.Text=_startupError??$"{App.Store?.FilePath??"vacations.json"}    •    {App.Data.Employees.Count} сотрудников";
        PopulateDepartments();
        PopulateSelection();
        RenderCalendar();
        PopulateOverlaps();
        PopulateInsights();
        RefreshOverview();
        }
        finally
        {
            _rendering=false;
        }
    }
    private List<Employee> VisibleEmployees()
    {
        var viewer=Viewer;
        // Same access rule as PopulateDepartments: with no viewer, all departments are visible.
        var departments=viewer is null?App.Data.Departments.Select(d=>d.Id).ToHashSet():AccessPolicy.VisibleDepartmentIds(App.Data,viewer);
        IEnumerable<Employee> result=App.Data.Employees.Where(e=>departments.Contains(e.DepartmentId));
        if(_departmentFilter is Guid id)
        {
            // The filter covers the chosen department and its whole subtree.
            var ids=Descendants(id);
            result=result.Where(e=>ids.Contains(e.DepartmentId));
        }
        // Mode 4 with no explicit filter narrows the list to the viewer's own department.
        if(ModeBox?.SelectedIndex==4&&_departmentFilter is null&&viewer is not null)result=result.Where(e=>e.DepartmentId==viewer.DepartmentId);
        if(GlobalSearch?.Text is {}query&&!string.IsNullOrWhiteSpace(query))result=result.Where(e=>e.FullName.Contains(query,StringComparison.CurrentCultureIgnoreCase));
        return result.OrderBy(e=>e.FullName).ToList();
    }
    private HashSet<Guid> Descendants(Guid id)
    {
        // Breadth-first walk over ParentId. result.Add inside the predicate skips departments
        // already seen, so a parent cycle cannot loop forever. The start id is included.
        var result=new HashSet<Guid>{id};var queue=new Queue<Guid>();queue.Enqueue(id);
        while(queue.Count>0)
        {
            var parent=queue.Dequeue();
            foreach(var child in App.Data.Departments.Where(d=>d.ParentId==parent&&result.Add(d.Id)))queue.Enqueue(child.Id);
        }
        return result;
    }
    public void SelectUser(Guid id)
    {
        // A settings save failure is not caught here. The department filter and the selection are
        // cleared because they may not apply to the new viewer.
        App.Settings.CurrentEmployeeId=id;App.SaveSettings();_departmentFilter=null;_selected.Clear();Refresh();
    }
    /// <summary>
    /// Keeps the first word and adds initials of the next two. "A Bb Cc Dd" becomes "A B.C.", and a
    /// single word is returned unchanged.
    /// </summary>
    public static string ShortName(string fullName){var parts=fullName.Split(' ',StringSplitOptions.RemoveEmptyEntries);return parts.Length<2?fullName:parts[0]+" "+string.Join("",parts.Skip(1).Take(2).Select(p=>p[0]+"."));}
    private void PopulateDepartments()
    {
        var rows=new List<TeamRow>();
        var viewer=Viewer;var visible=viewer is null?App.Data.Departments.Select(d=>d.Id).ToHashSet():AccessPolicy.VisibleDepartmentIds(App.Data,viewer);
        // A root is a visible department whose parent is missing or hidden, so a visible subtree
        // under a hidden parent is shown at the top level, ordered by Order and then Name.
        var roots=App.Data.Departments.Where(d=>visible.Contains(d.Id)&&(d.ParentId is null||!visible.Contains(d.ParentId.Value))).OrderBy(d=>d.Order).ThenBy(d=>d.Name);
        if(_departmentFilter is not null)rows.Add(new TeamRow(()=>ActionButton("Показать все подразделения",()=>{_departmentFilter=null;_selected.Clear();Refresh();})));
        // added records whether any root produced rows. If none did, the "not found" placeholder
        // is shown.
        var added=false;foreach(var d in roots)added|=AddDepartmentNode(rows,d,visible,0);
        if(!added)rows.Add(new TeamRow(()=>new TextBlock{Text="Подразделения не найдены",Opacity=.7}));
        DepartmentTree.ItemsSource=rows;
    }
}
