/*
 * Queries process runs in a date range, groups them into batch nodes for a tree and plots the
 * curves of the selected run in one shared OxyPlot model. Refresh rebuilds the batch list and then
 * assigns SelectedRun, whose setter loads that run's series into the chart and writes a status,
 * which Refresh then overwrites with its own totals. Theme colours, legend and axis texts are read
 * once in the constructor. A language change reruns the query once any query has run; before that
 * it only resets the ready prompt.
 */
using CommunityToolkit.Mvvm.Input;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Legends;
using OxyPlot.Series;
using Prism.Events;
using SDM.Core.Abstractions;
using SDM.UI.Foundation.Localization;
using SDM.UI.Foundation.Mvvm;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using Plugin.Platform.Logger.Services;

namespace Plugin.Platform.Logger.Wpf.ViewModels;

/// <summary>
/// 工艺运行历史 ViewModel
/// </summary>
public sealed partial class ProcessLogHistoryViewModel : ObservableObject, IDisposable
{
    private readonly CsvProcessHistoryQuery _queryService;
    private readonly ILogService _logger;
    private readonly ILocalizationService? _localizationService;
    private readonly IDisposable? _languageSubscription;
    /// <summary>
    /// Indexed by seriesIndex / 2, so each pair of neighbouring series shares one colour, and the
    /// index wraps with modulo when there are more pairs than colours.
    /// </summary>
    private readonly OxyColor[] _seriesColors;
    private string _statusText;
    /// <summary>
    /// Set by the first Refresh. It decides whether a language change requeries, and it stops
    /// LoadInitial from querying a second time.
    /// </summary>
    private bool _hasRefreshedOnce;

    public ProcessLogHistoryViewModel(CsvProcessHistoryQuery queryService, ILogService logger, ILocalizationService? localizationService = null, IEventAggregator? eventAggregator = null)
    {
        _queryService = queryService;
        _logger = logger;
        _localizationService = localizationService;

        _seriesColors = CreateSeriesColors();
        _statusText = GetText("LogCenter.ProcessReady", "请选择日期范围并点击刷新查询工艺运行记录。");
        PlotModel = CreatePlotModel();
        // The token is kept so Dispose can detach the handler. Without an event aggregator it
        // stays null and language changes are ignored.
        _languageSubscription = eventAggregator?.GetEvent<PubSubEvent<Language>>().Subscribe(language => OnLanguageChanged(null, language));
    }

    private void OnLanguageChanged(object? sender, Language language)
    {
        // Requerying rebuilds the batch headers and status from the localized formats in the new
        // language.
        if (_hasRefreshedOnce)
        {
            Refresh();
            return;
        }

        StatusText = GetText("LogCenter.ProcessReady", "请选择日期范围并点击刷新查询工艺运行记录。");
    }

    public void Dispose()
    {
        _languageSubscription?.Dispose();
    }

    /// <summary>
    /// 批次树节点列表
    /// </summary>
    public ObservableCollection<ProcessBatchNode> BatchNodes { get; } = new();

    /// <summary>
    /// OxyPlot 图表模型
    /// </summary>
    public PlotModel PlotModel { get; }

    private bool _isChartEmpty = true;
    /// <summary>
    /// 曲线是否为空（用于显示空白占位）
    /// </summary>
    public bool IsChartEmpty
    {
        get => _isChartEmpty;
        private set => SetProperty(ref _isChartEmpty, value);
    }

    private ProcessRunSummary? _selectedRun;
    /// <summary>
    /// 当前选中的运行记录
    /// </summary>
    public ProcessRunSummary? SelectedRun
    {
        get => _selectedRun;
        set
        {
            // Uses a reference comparison, so assigning the same run object again does not reload
            // its curves.
            if (!ReferenceEquals(_selectedRun, value))
            {
                _selectedRun = value;
                OnPropertyChanged();
                LoadSelectedRunCurves();
            }
        }
    }

    /// <summary>
    /// The default range runs from seven days before today's midnight up to the moment the view
    /// model is built.
    /// </summary>
    private DateTime _fromDate = DateTime.Today.AddDays(-7);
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
            }
        }
    }

    /// <summary>
    /// 状态文本
    /// </summary>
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

    /// <summary>
    /// 应用外部传入的日期范围并刷新
    /// </summary>
    public void ApplyDateRange(DateTime? from, DateTime? to)
    {
        // Writes the backing fields directly so only notifications fire. Refresh then runs exactly
        // once, even when both arguments are null or unchanged.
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

        Refresh();
    }

    /// <summary>
    /// 首次进入时加载
    /// </summary>
    public void LoadInitial()
    {
        // Later calls do nothing, so returning to the view keeps the current results.
        if (!_hasRefreshedOnce)
        {
            Refresh();
        }
    }

    /// <summary>
    /// 刷新命令
    /// </summary>
    [RelayCommand]
    private void Refresh()
    {
        // Clears the old results first. The selection is reset through the field, not the setter,
        // so no curve load runs for a stale run, while the notification still lets bound views
        // drop it.
        _hasRefreshedOnce = true;
        BatchNodes.Clear();
        PlotModel.Series.Clear();
        PlotModel.InvalidatePlot(true);
        IsChartEmpty = true;
        _selectedRun = null;
        OnPropertyChanged(nameof(SelectedRun));

        IReadOnlyList<ProcessRunSummary> runs = _queryService.GetRuns(FromDate, ToDate);

        // 按 BatchId 分组
        var grouped = runs
            .GroupBy(r => string.IsNullOrEmpty(r.BatchId) ? r.StartTime.ToString("yyyyMMdd") : r.BatchId)
            .OrderByDescending(g => g.Key);

        // Groups come ordered by key descending as plain strings. A run without a BatchId falls
        // into a group keyed by its start day as yyyyMMdd. firstRun becomes the newest run of the
        // first group in that order.
        ProcessRunSummary? firstRun = null;
        foreach (var group in grouped)
        {
            // Runs are newest first inside a group. The node's Date comes from the newest run, so
            // a batch spanning midnight shows the later day.
            var sortedRuns = group.OrderByDescending(r => r.StartTime).ToList();
            var node = new ProcessBatchNode
            {
                BatchId = group.Key,
                Date = sortedRuns.First().StartTime.Date,
                IsExpanded = true
            };

            foreach (var run in sortedRuns)
            {
                node.Runs.Add(run);
            }

            // The localized format replaces the default one in RefreshHeader, so translations must
            // keep the {0} date, {1} count and {2} success placeholders.
            node.RefreshHeader(GetText("LogCenter.BatchHeaderFormat", "{0:yyyy-MM-dd}   ({1} 次, {2} 成功)"));
            BatchNodes.Add(node);

            if (firstRun == null)
            {
                firstRun = sortedRuns.FirstOrDefault();
            }
        }

        // 自动选中第一条运行
        SelectedRun = firstRun;

        // This comes after the selection because the curve load triggered by SelectedRun writes
        // its own status, and this overwrites it with the overall totals.
        if (runs.Count == 0)
        {
            StatusText = GetText("LogCenter.ProcessNoData", "所选时间范围内无工艺运行记录。");
        }
        else
        {
            // For example, 12 runs across 3 groups give "共加载 12 条运行记录，分布在 3 个批次。".
            StatusText = string.Format(
                GetText("LogCenter.ProcessRunsLoadedFormat", "共加载 {0} 条运行记录，分布在 {1} 个批次。"),
                runs.Count,
                BatchNodes.Count);
        }

        _logger.Debug($"工艺历史查询完成，运行记录数={runs.Count}，批次={BatchNodes.Count}");
    }

    /// <summary>
    /// 加载当前选中运行的曲线数据
    /// </summary>
    private void LoadSelectedRunCurves()
    {
        // Old series are removed first, so every path below leaves only the current run's curves.
        PlotModel.Series.Clear();

        // No selection happens after an empty query or when the tree selection is cleared. The
        // message separates these two cases by whether any batch exists.
        if (SelectedRun == null)
        {
            PlotModel.InvalidatePlot(true);
            IsChartEmpty = true;
            StatusText = BatchNodes.Count == 0
                ? GetText("LogCenter.ProcessNoData", "所选时间范围内无工艺运行记录。")
                : GetText("LogCenter.ProcessSelectRun", "请选择一条运行记录。");
            return;
        }

        // Looks up the curves by ExecutionId, so each call reads fresh data for the run.
        IReadOnlyList<ProcessHistorySeries> seriesList = _queryService.QueryRun(SelectedRun.ExecutionId);

        for (var seriesIndex = 0; seriesIndex < seriesList.Count; seriesIndex++)
        {
            ProcessHistorySeries series = seriesList[seriesIndex];
            bool isSv = series.Name.EndsWith(" SV");
            // Pairs share a colour: indices 0 and 1 use colour 0, 2 and 3 use colour 1, and so on.
            // Names ending in " SV" are dashed and the rest solid. With five colours, series 10
            // and 11 wrap back to colour 0.
            int colorIndex = seriesIndex / 2;

            var lineSeries = new LineSeries
            {
                Title = series.Name,
                Color = _seriesColors[colorIndex % _seriesColors.Length],
                StrokeThickness = 2,
                LineStyle = isSv ? LineStyle.Dash : LineStyle.Solid,
                RenderInLegend = true,
                TrackerFormatString = "{0}\n{1}: {2:HH:mm:ss}\n{3}: {4:F2}"
            };

            foreach (ProcessHistoryPoint point in series.Points)
            {
                // CreateDataPoint turns the timestamp into the double value that the bottom
                // DateTimeAxis expects.
                lineSeries.Points.Add(DateTimeAxis.CreateDataPoint(point.Timestamp, point.Value));
            }

            PlotModel.Series.Add(lineSeries);
        }

        PlotModel.InvalidatePlot(true);
        // A series with no points still counts here, so the placeholder hides whenever the query
        // returns any series.
        IsChartEmpty = PlotModel.Series.Count == 0;

        if (seriesList.Count == 0)
        {
            // A RunNumber above zero is shown zero-padded to three digits (7 becomes "007").
            // Otherwise the run's ShortId is shown.
            StatusText = string.Format(
                GetText("LogCenter.ProcessCurveEmptyFormat", "记录 #{0} ({1}) 无曲线数据"),
                SelectedRun.RunNumber > 0 ? SelectedRun.RunNumber.ToString("D3") : SelectedRun.ShortId,
                SelectedRun.RecipeName);
        }
        else
        {
            StatusText = string.Format(
                GetText("LogCenter.ProcessCurveLoadedFormat", "已加载 {0} 条曲线 | {1} | {2}"),
                seriesList.Count,
                SelectedRun.RecipeName,
                SelectedRun.StartTime.ToString("yyyy-MM-dd HH:mm:ss"));
        }
    }

    /// <summary>
    /// 从主题中解析 OxyPlot 颜色
    /// </summary>
    private static OxyColor GetThemeOxyColor(string resourceKey, OxyColor fallback)
    {
        // If there is no running WPF application, the key is missing, or the resource is not a
        // SolidColorBrush, the fallback colour is used.
        if (Application.Current?.TryFindResource(resourceKey) is System.Windows.Media.SolidColorBrush brush)
        {
            // Copies the brush colour channel by channel, so theme transparency is kept.
            return OxyColor.FromArgb(brush.Color.A, brush.Color.R, brush.Color.G, brush.Color.B);
        }

        return fallback;
    }

    /// <summary>
    /// 创建 OxyPlot 图表模型
    /// </summary>
    private PlotModel CreatePlotModel()
    {
        // These colours are resolved only when the model is built, so a later theme change does
        // not recolour this chart.
        var borderColor = GetThemeOxyColor("Brush.Border.Normal", OxyColor.FromRgb(80, 80, 80));
        var textColor = GetThemeOxyColor("Brush.Text.Primary", OxyColor.FromRgb(208, 214, 222));
        var secondaryTextColor = GetThemeOxyColor("Brush.Text.Secondary", OxyColor.FromRgb(180, 180, 180));
        var gridColor = GetThemeOxyColor("Brush.Chart.Grid", OxyColor.FromRgb(64, 70, 84));

        return new PlotModel
        {
            Background = OxyColors.Transparent,
            PlotAreaBorderColor = borderColor,
            TextColor = textColor,
            TitleColor = textColor,
            Legends =
            {
                new Legend
                {
                    // The legend and axis titles are localized only here. A requery after a
                    // language change does not rebuild them.
                    LegendTitle = GetText("LogCenter.LegendTitle", "参数"),
                    LegendTitleColor = textColor,
                    LegendPosition = LegendPosition.RightTop,
                    LegendPlacement = LegendPlacement.Outside,
                    LegendOrientation = LegendOrientation.Vertical,
                    LegendBackground = OxyColor.FromAColor(220, OxyColor.FromRgb(40, 44, 56)),
                    LegendBorder = borderColor,
                    LegendBorderThickness = 1,
                    LegendTextColor = textColor,
                    LegendPadding = 8,
                    LegendItemSpacing = 6,
                    LegendLineSpacing = 4,
                    LegendSymbolMargin = 6,
                    LegendFontSize = 11
                }
            },
            Axes =
            {
                new DateTimeAxis
                {
                    Position = AxisPosition.Bottom,
                    StringFormat = "HH:mm:ss",
                    Title = GetText("LogCenter.AxisTime", "时间"),
                    TitleColor = secondaryTextColor,
                    AxislineColor = borderColor,
                    TicklineColor = borderColor,
                    TextColor = secondaryTextColor,
                    MajorGridlineStyle = LineStyle.Solid,
                    MajorGridlineColor = gridColor
                },
                new LinearAxis
                {
                    Position = AxisPosition.Left,
                    Title = GetText("LogCenter.AxisValue", "工艺值"),
                    TitleColor = secondaryTextColor,
                    AxislineColor = borderColor,
                    TicklineColor = borderColor,
                    TextColor = secondaryTextColor,
                    MajorGridlineStyle = LineStyle.Solid,
                    MajorGridlineColor = gridColor
                }
            }
        };
    }

    /// <summary>
    /// 创建曲线颜色数组
    /// </summary>
    private static OxyColor[] CreateSeriesColors()
    {
        // Five colours in total, so from the sixth pair of series on, the colours repeat.
        return new OxyColor[]
        {
            GetThemeOxyColor("Brush.Accent", OxyColor.FromRgb(75, 141, 248)),
            GetThemeOxyColor("Brush.State.Success", OxyColor.FromRgb(103, 194, 58)),
            GetThemeOxyColor("Brush.State.Warning", OxyColor.FromRgb(230, 162, 60)),
            GetThemeOxyColor("Brush.State.Danger", OxyColor.FromRgb(245, 108, 108)),
            GetThemeOxyColor("Brush.Text.Secondary", OxyColor.FromRgb(208, 214, 222))
        };
    }

    /// <summary>
    /// The built-in default is used when there is no localization service or when it returns null.
    /// </summary>
    private string GetText(string key, string defaultValue) => _localizationService?.GetText(key, defaultValue) ?? defaultValue;
}
