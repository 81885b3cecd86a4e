/*
 * Backs the operation-audit table by querying the operation logger for a day-granular date range.
 * It keeps the newest entries with display text filled in, and exposes summary text, an
 * empty-state flag and preset-range flags to the view. Range changes, clearing and language
 * changes all end in RefreshDataAsync, which runs the query on a worker task and replaces Logs
 * wholesale. Nothing is queried until a refresh is first requested, and a language change before
 * then is ignored.
 */
using SDM.Core.Abstractions;
using SDM.Plugin.SDK.Logging;
using Plugin.Platform.Logger.Services;
using Prism.Events;
using SDM.UI.Foundation.Localization;
using SDM.UI.Foundation.Mvvm;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;
namespace Plugin.Platform.Logger.Wpf.ViewModels;

public sealed class OperationLogViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Rows are capped after sorting newest first, so older matches beyond this count are dropped.
    /// </summary>
    private const int MAX_DISPLAY_COUNT = 5000;

    private readonly IOperationLogger      _operationLogger;
    private readonly ILogService           _logService;
    private readonly IDisposable?          _languageSubscription;

    /// <summary>
    /// Set when the first refresh starts, and checked by HasNoRecords, LoadInitial and
    /// language-triggered reloads.
    /// </summary>
    private bool _hasRefreshedOnce;
    /// <summary>
    /// Blocks overlapping refreshes and feeds RefreshCommand's CanExecute.
    /// </summary>
    private bool _isLoading;

    private DateTime _fromDate = DateTime.Today.AddDays(-7);
    private DateTime _toDate   = DateTime.Now;

    private ObservableCollection<OperationLogEntry> _logs = [];

    public OperationLogViewModel(
        IOperationLogger operationLogger,
        ILogService      logService,
        IEventAggregator? eventAggregator = null)
    {
        _operationLogger = operationLogger;
        _logService      = logService;

        RefreshCommand = new RelayCommand(
            _ => AsyncUi.FireAndForget(RefreshDataAsync, "OperationLog.Refresh"),
            _ => !_isLoading);

        ClearCommand = new RelayCommand(
            _ => ClearLogs(),
            _ => Logs.Count > 0);

        SelectTodayCommand = new RelayCommand(_ =>
            ApplyDateRange(DateTime.Today, DateTime.Now));

        SelectLast7DaysCommand = new RelayCommand(_ =>
            ApplyDateRange(DateTime.Today.AddDays(-7), DateTime.Now));

        SelectLast30DaysCommand = new RelayCommand(_ =>
            ApplyDateRange(DateTime.Today.AddDays(-30), DateTime.Now));

        // Without an event aggregator, no subscription is made and the field stays null.
        _languageSubscription = eventAggregator
            ?.GetEvent<PubSubEvent<Language>>()
            .Subscribe(language => OnLanguageChanged(null, language));
    }

    public ObservableCollection<OperationLogEntry> Logs
    {
        get => _logs;
        private set
        {
            // SummaryText and HasNoRecords read the collection, so swapping it raises both.
            if (SetProperty(ref _logs, value))
            {
                OnPropertyChanged(nameof(SummaryText));
                OnPropertyChanged(nameof(HasNoRecords));
            }
        }
    }

    public ICommand RefreshCommand         { get; }
    public ICommand ClearCommand           { get; }
    public ICommand SelectTodayCommand     { get; }
    public ICommand SelectLast7DaysCommand { get; }
    public ICommand SelectLast30DaysCommand{ get; }

    public string SummaryText
    {
        get
        {
            var total     = $"{Loc.T("OpLog.Summary.Total","共")} {Logs.Count} {Loc.T("OpLog.Summary.Unit","条")}";
            var period    = $"{FromDate:yyyy-MM-dd} ~ {ToDate:yyyy-MM-dd}";
            // Blank categories are grouped under "—", and the three largest groups sit between the
            // total and the period. For example, 12 rows split 7/4/1 show the total 12, then the
            // groups with 7, 4 and 1, then the period.
            var topGroups = Logs.GroupBy(entry => string.IsNullOrWhiteSpace(entry.Category) ? "—" : entry.Category)
                                .OrderByDescending(group => group.Count())
                                .Take(3)
                                .Select(group => $"{group.Key} {group.Count()}")
                                .ToList();
            // With no rows, only the total and the period are shown.
            return topGroups.Count == 0 ? total + "  |  " + period : $"{total}  |  {string.Join("  |  ", topGroups)}  |  {period}";
        }
    }

    /// <summary>
    /// Stays false before the first refresh, so the empty state does not appear before any query
    /// has run.
    /// </summary>
    public bool HasNoRecords => _hasRefreshedOnce && Logs.Count == 0;
    public bool IsTodayRange => IsRange(0);
    public bool IsLast7DaysRange => IsRange(7);
    public bool IsLast30DaysRange => IsRange(30);
    /// <summary>
    /// Compares dates only: the range matches the N-day preset when From falls N days before today
    /// and To falls on today, whatever the times of day.
    /// </summary>
    private bool IsRange(int days) => FromDate.Date == DateTime.Today.AddDays(-days) && ToDate.Date == DateTime.Today;

    public DateTime FromDate
    {
        get => _fromDate;
        set
        {
            if (SetProperty(ref _fromDate, value))
            {
                NotifyRangePresentation();
                AsyncUi.FireAndForget(RefreshDataAsync, "OperationLog.Refresh");
            }
        }
    }

    public DateTime ToDate
    {
        get => _toDate;
        set
        {
            if (SetProperty(ref _toDate, value))
            {
                NotifyRangePresentation();
                AsyncUi.FireAndForget(RefreshDataAsync, "OperationLog.Refresh");
            }
        }
    }

    public void ApplyDateRange(DateTime? from, DateTime? to)
    {
        // The fields are written directly so the setters' own refreshes don't fire. A null bound
        // keeps its current value, and exactly one refresh runs afterwards even if nothing
        // changed.
        if (from != null && _fromDate != from.Value) { _fromDate = from.Value; OnPropertyChanged(nameof(FromDate)); }
        if (to != null && _toDate != to.Value) { _toDate = to.Value; OnPropertyChanged(nameof(ToDate)); }
        NotifyRangePresentation();
        AsyncUi.FireAndForget(RefreshDataAsync, "OperationLog.Refresh");
    }

    private void NotifyRangePresentation()
    {
        OnPropertyChanged(nameof(SummaryText));
        OnPropertyChanged(nameof(IsTodayRange));
        OnPropertyChanged(nameof(IsLast7DaysRange));
        OnPropertyChanged(nameof(IsLast30DaysRange));
    }


    /// <summary>只补齐未加载状态。</summary>
    public void LoadInitial()
    {
        if (!_hasRefreshedOnce) AsyncUi.FireAndForget(RefreshDataAsync, "OperationLog.Refresh");
    }

    private async Task RefreshDataAsync()
    {
        // A request made while a load is running returns at once and is not queued.
        if (_isLoading) return;
        _isLoading = true;
        // This is set before the query runs, so later LoadInitial calls and language changes see
        // it as true even if this load throws.
        _hasRefreshedOnce = true;
        ((RelayCommand)RefreshCommand).RaiseCanExecuteChanged();
        try
        {
            // The start is truncated to midnight so the whole first day is included.
            var from = FromDate.Date;
            // GetLogs' upper bound is inclusive and times are stored to the millisecond, so the last
            // millisecond of ToDate includes the whole end day and nothing of the next;
            // e.g. To=2024-01-05 15:00 queries up to 2024-01-05 23:59:59.999.
            var to   = ToDate.Date.AddDays(1).AddMilliseconds(-1);

            // The query runs on the thread pool, and a null result from GetLogs is treated as
            // empty.
            var items = await Task.Run(() =>
            {
                _operationLogger.EnsureHistoryLoaded();
                var source = _operationLogger.GetLogs(from, to) ?? Array.Empty<OperationLogEntry>();
                return source
                    .OrderByDescending(x => x.Timestamp)
                    .Take(MAX_DISPLAY_COUNT)
                    .Select(ApplyDisplay)
                    .ToList();
            });

            // ClearCommand is re-evaluated because its CanExecute depends on Logs.Count.
            Logs = new ObservableCollection<OperationLogEntry>(items);
            ((RelayCommand)ClearCommand).RaiseCanExecuteChanged();
            _logService.Debug($"操作日志视图刷新完成，数量={items.Count}");
        }
        finally
        {
            // Resetting in finally keeps a failed query from leaving RefreshCommand disabled.
            _isLoading = false;
            ((RelayCommand)RefreshCommand).RaiseCanExecuteChanged();
        }
    }

    private void ClearLogs()
    {
        // After the logger's store is cleared, the table reloads and shows whatever GetLogs
        // returns afterwards.
        _operationLogger.Clear();
        AsyncUi.FireAndForget(RefreshDataAsync, "OperationLog.Refresh");
    }

    /// <summary>语言订阅在构造期建立，但正式表格通常在用户切入日志中心后首次加载。
    /// 已加载时刷新，未加载时保持懒装载，避免日志中心构图触发枚举/查询。</summary>
    private void OnLanguageChanged(object? sender, Language language)
    {
        if (_hasRefreshedOnce) AsyncUi.FireAndForget(RefreshDataAsync, "OperationLog.Refresh");
    }

    public void Dispose()
    {
        _languageSubscription?.Dispose();
    }

    private static OperationLogEntry ApplyDisplay(OperationLogEntry entry)
    {
        // The display fields are set on the entry object itself, and the same instance is
        // returned.
        entry.DisplayAction = LogEventDisplay.FormatOperationAction(entry.Action, entry.Detail);
        // Structured detail is blanked because FormatOperationAction already received it. Free
        // text is shown as it is, and null becomes empty.
        entry.DisplayDetail = LooksLikeStructuredDetail(entry.Detail) ? string.Empty : entry.Detail ?? string.Empty;
        return entry;
    }

    private static bool LooksLikeStructuredDetail(string? detail)
    {
        if (string.IsNullOrWhiteSpace(detail)) return false;
        var parsed = LogEvent.ParseDetail(detail);
        // Detail counts as structured only when ParseDetail finds at least one item and the text
        // contains '='.
        return parsed.Count > 0 && detail.Contains('=');
    }
}
