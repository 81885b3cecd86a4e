/*
 * Reads system log lines from sdm_*.log files in the system log directory, keeps those within a
 * date range, and optionally keeps only diagnostic entries, up to 5000 entries. Changing either
 * date, applying a range, or changing language after a first load starts RefreshAsync without
 * awaiting it. The _isLoading flag makes a refresh that arrives during a load return at once, so
 * that request is dropped rather than queued. File reading and parsing run inside Task.Run, and
 * the collection, empty flag and status are replaced once that work finishes.
 */
using CommunityToolkit.Mvvm.Input;
using SDM.Plugin.SDK.Registration;
using SDM.Plugin.SDK.Logging;
using Prism.Events;
using SDM.UI.Foundation.Localization;
using SDM.UI.Foundation.Mvvm;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Plugin.Platform.Logger.Services;

namespace Plugin.Platform.Logger.Wpf.ViewModels;

/// <summary>
/// 系统日志查看 ViewModel
/// </summary>
[Transient]
public sealed partial class SystemLogViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// 系统日志列表
    /// </summary>
    public ObservableCollection<SystemLogEntry> Entries
    {
        get => _entries;
        private set => SetProperty(ref _entries, value);
    }

    private readonly ILocalizationService? _localizationService;
    private string _statusText;
    private bool _hasRefreshedOnce;

    public SystemLogViewModel(ILocalizationService? localizationService = null, LogStoragePathResolver? logStoragePathResolver = null, IEventAggregator? eventAggregator = null)
    {
        _localizationService = localizationService;
        _logStoragePathResolver = logStoragePathResolver;

        // This prompt stays until the first refresh, and a language change before that only
        // retranslates it.
        _statusText = GetText("LogCenter.SystemClickRefresh", "点击\"刷新\"按钮加载系统日志。");
        _languageSubscription = eventAggregator?.GetEvent<PubSubEvent<Language>>().Subscribe(language => OnLanguageChanged(null, language));
    }

    private void OnLanguageChanged(object? sender, Language language)
    {
        if (_hasRefreshedOnce)
        {
            AsyncUi.FireAndForget(RefreshAsync, "SystemLog.Refresh");
            return;
        }

        StatusText = GetText("LogCenter.SystemClickRefresh", "点击\"刷新\"按钮加载系统日志。");
    }

    public void Dispose()
    {
        _languageSubscription?.Dispose();
    }

    /// <summary>
    /// When there is no resolver, the "Logs" folder under the application base directory is read.
    /// </summary>
    private LogStoragePathResolver? _logStoragePathResolver;
    private IDisposable? _languageSubscription;

    /// <summary>
    /// The default range runs from today's midnight to the moment the view model is built, which
    /// covers today because the upper bound is widened to the next midnight.
    /// </summary>
    private DateTime _fromDate = DateTime.Today;
    /// <summary>
    /// 查询起始日期
    /// </summary>
    public DateTime FromDate
    {
        get => _fromDate;
        set
        {
            if (_fromDate != value)
            {
                _fromDate = value;
                OnPropertyChanged();
                // Every date change starts a refresh. Setting both dates in a row can have the
                // second refresh return early while the first is still loading.
                AsyncUi.FireAndForget(RefreshAsync, "SystemLog.Refresh");
            }
        }
    }

    private DateTime _toDate = DateTime.Now;
    /// <summary>
    /// 查询结束日期
    /// </summary>
    public DateTime ToDate
    {
        get => _toDate;
        set
        {
            if (_toDate != value)
            {
                _toDate = value;
                OnPropertyChanged();
                AsyncUi.FireAndForget(RefreshAsync, "SystemLog.Refresh");
            }
        }
    }

    public string StatusText
    {
        get => _statusText;
        private set
        {
            if (_statusText != value)
            {
                _statusText = value;
                OnPropertyChanged();
            }
        }
    }
    private bool _isLoading;
    private bool _isEmpty;

    public bool IsEmpty
    {
        get => _isEmpty;
        private set => SetProperty(ref _isEmpty, value);
    }

    private ObservableCollection<SystemLogEntry> _entries = new();

    public void ApplyDateRange(DateTime? from, DateTime? to, bool diagnosticOnly)
    {
        // Assigns the fields directly so the property setters do not each start a refresh. A
        // single refresh runs at the end.
        if (from.HasValue && _fromDate != from.Value)
        {
            _fromDate = from.Value;
            OnPropertyChanged(nameof(FromDate));
        }

        if (to.HasValue && _toDate != to.Value)
        {
            _toDate = to.Value;
            OnPropertyChanged(nameof(ToDate));
        }

        // Only this method changes the diagnostic filter. Date setters and language refreshes
        // reuse the last value.
        _diagnosticOnly = diagnosticOnly;
        AsyncUi.FireAndForget(RefreshAsync, "SystemLog.Refresh");
    }

    private bool _diagnosticOnly;

    private string GetText(string key, string defaultValue) => _localizationService?.GetText(key, defaultValue) ?? defaultValue;

    /// <summary>
    /// 刷新命令
    /// </summary>
    [RelayCommand]
    private async Task RefreshAsync()
    {
        // A call made while a load is in progress is dropped, not deferred.
        if (_isLoading)
        {
            return;
        }

        _isLoading = true;
        _hasRefreshedOnce = true;
        StatusText = GetText("LogCenter.SystemLoading", "正在加载系统日志...");

        try
        {
            string logDirectory = _logStoragePathResolver?.ResolveDirectory(LogStorageKind.System)
                ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs");

            // A missing directory replaces the list with an empty one, so old entries do not stay
            // on screen.
            if (!Directory.Exists(logDirectory))
            {
                Entries = new ObservableCollection<SystemLogEntry>();
                StatusText = GetText("LogCenter.SystemNoDirectory", "未找到系统日志目录。");
                IsEmpty = true;
                return;
            }

            // The range is [FromDate midnight, day after ToDate midnight). For example, a ToDate
            // of 14:30 still includes that whole day.
            DateTime from = FromDate.Date;
            DateTime to = ToDate.Date.AddDays(1);
            // The filter is copied into a local so the worker thread uses the value taken at the
            // start of this load.
            bool diagnosticOnly = _diagnosticOnly;

            List<SystemLogEntry> items = await Task.Run(() =>
            {
                var list = new List<SystemLogEntry>();
                // Files are read in reverse name order, ignoring case. Lines inside each file keep
                // their written order.
                foreach (string filePath in Directory.GetFiles(logDirectory, "sdm_*.log")
                    .OrderByDescending(path => path, StringComparer.OrdinalIgnoreCase))
                {
                    foreach (string line in File.ReadLines(filePath))
                    {
                        var entry = ParseLogLine(line);
                        if (entry == null || entry.Timestamp < from || entry.Timestamp >= to)
                        {
                            continue;
                        }

                        if (diagnosticOnly && !IsDiagnosticEntry(entry))
                        {
                            continue;
                        }

                        list.Add(entry);
                        // The cap applies across all files, so later files are not opened once
                        // 5000 entries are collected.
                        if (list.Count >= MAX_DISPLAY_COUNT)
                        {
                            return list;
                        }
                    }
                }

                return list;
            });

            Entries = new ObservableCollection<SystemLogEntry>(items);
            IsEmpty = items.Count == 0;
            // In diagnostic mode the message is always the plain count, even at the cap or at
            // zero. Otherwise the cap message comes first, then the empty message, then the count.
            StatusText = diagnosticOnly
                ? string.Format(GetText("LogCenter.DiagnosticLoadedFormat", "已加载 {0} 条诊断日志（仅警告、错误、致命和异常项）。"), items.Count)
                : items.Count >= MAX_DISPLAY_COUNT
                    ? string.Format(GetText("LogCenter.SystemLoadedLimitedFormat", "显示前 {0} 条系统日志（已达上限）。"), MAX_DISPLAY_COUNT)
                    : items.Count == 0
                        ? GetText("LogCenter.SystemEmpty", "当前时间范围内没有系统日志。")
                        : string.Format(GetText("LogCenter.SystemLoadedFormat", "已加载 {0} 条系统日志。"), items.Count);
        }
        finally
        {
            // The flag is cleared even when reading throws, so later refreshes are not blocked.
            // The exception still leaves this method.
            _isLoading = false;
        }
    }

    /// <summary>
    /// Returns null for lines the parser rejects, such as continuation lines, so RefreshAsync skips
    /// them. DisplayMessage is formatted once here, not when it is shown.
    /// </summary>
    internal static SystemLogEntry? ParseLogLine(string line)
    {
        ParsedSystemLogLine? parsed = SystemLogLineParser.Parse(line);
        if (parsed == null)
        {
            return null;
        }

        return new SystemLogEntry
        {
            Timestamp = parsed.Timestamp,
            Level = parsed.Level,
            Logger = parsed.Logger,
            Message = parsed.Message,
            DisplayMessage = LogEventDisplay.FormatSystemMessage(parsed.Message),
            EventCode = parsed.EventCode,
            Exception = parsed.Exception
        };
    }

    /// <summary>
    /// This limit stops the search and sets the "limit reached" status text.
    /// </summary>
    private const int MAX_DISPLAY_COUNT = 5000;

    /// <summary>
    /// An entry counts when it has non-blank exception text, whatever its level, or when its level
    /// is Warn, Warning, Error or Fatal in any letter case. So an "INFO" line with an exception is
    /// kept.
    /// </summary>
    private static bool IsDiagnosticEntry(SystemLogEntry entry)
    {
        return !string.IsNullOrWhiteSpace(entry.Exception) ||
               entry.Level.Equals("Warn", StringComparison.OrdinalIgnoreCase) ||
               entry.Level.Equals("Warning", StringComparison.OrdinalIgnoreCase) ||
               entry.Level.Equals("Error", StringComparison.OrdinalIgnoreCase) ||
               entry.Level.Equals("Fatal", StringComparison.OrdinalIgnoreCase);
    }
}

/// <summary>
/// 系统日志条目
/// </summary>
public sealed class SystemLogEntry
{
    public DateTime Timestamp { get; set; }
    public string Level { get; set; } = string.Empty;
    public string Logger { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public string DisplayMessage { get; set; } = string.Empty;
    public string? EventCode { get; set; }
    public string Exception { get; set; } = string.Empty;
    /// <summary>
    /// Recomputed on every read from the level and the message joined to the exception text with a
    /// space.
    /// </summary>
    public LogVisualTone VisualTone => LogVisualToneResolver.Resolve(Level, Message + " " + Exception);
}
