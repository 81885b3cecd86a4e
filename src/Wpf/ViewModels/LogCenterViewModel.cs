/*
 * Hosts a three-tab log center: process history at index 0, operation audit at 1 and system logs
 * at 2. Navigation picks the tab from an "intent" parameter and stores an optional date range,
 * then creates the selected tab's view model if needed and pushes the range into it. Only the
 * process tab exists from construction; the other two are built on first selection and reused
 * afterwards.
 */
using Prism.Events;
using Prism.Navigation.Regions;
using SDM.Plugin.SDK.Registration;
using SDM.UI.Foundation.Mvvm;
using System.Globalization;

namespace Plugin.Platform.Logger.Wpf.ViewModels;

internal static class NavigationDateRange
{
    /// <summary>
    /// Each bound is looked up on its own, "From" before "FromDate" and "To" before "ToDate", so
    /// one bound can be null while the other is set.
    /// </summary>
    public static (DateTime? From, DateTime? To) Read(IEnumerable<KeyValuePair<string, object?>> parameters)
    {
        var from = TryRead(parameters, "From") ?? TryRead(parameters, "FromDate");
        var to = TryRead(parameters, "To") ?? TryRead(parameters, "ToDate");
        return (from, to);
    }

    private static DateTime? TryRead(IEnumerable<KeyValuePair<string, object?>> parameters, string key)
    {
        // A missing key gives a default pair with a null Value, so parsing fails and null is
        // returned. Values are read with the invariant culture, whitespace anywhere is tolerated,
        // and a value without zone information is taken as local time.
        var raw = parameters.FirstOrDefault(pair => string.Equals(pair.Key, key, StringComparison.OrdinalIgnoreCase)).Value?.ToString();
        return DateTime.TryParse(raw, CultureInfo.InvariantCulture, DateTimeStyles.AllowLeadingWhite | DateTimeStyles.AllowTrailingWhite | DateTimeStyles.AllowInnerWhite | DateTimeStyles.AssumeLocal, out var parsed) ? parsed : null;
    }
}

[Transient]
public sealed class LogCenterViewModel : ObservableObject, INavigationAware, IRegionAware
{
    private readonly Func<OperationLogViewModel> _operationLogFactory;
    private readonly Func<SystemLogViewModel> _systemLogFactory;
    private int _selectedTabIndex;
    private DateTime? _from;
    private DateTime? _to;
    private bool _diagnosticOnly;
    private OperationLogViewModel? _operationLog;
    private SystemLogViewModel? _systemLog;

    public LogCenterViewModel(Func<ProcessLogHistoryViewModel> processLogFactory, Func<OperationLogViewModel> operationLogFactory, Func<SystemLogViewModel> systemLogFactory)
    {
        ProcessLog = processLogFactory();
        _operationLogFactory = operationLogFactory;
        _systemLogFactory = systemLogFactory;
    }

    public ProcessLogHistoryViewModel ProcessLog { get; }
    public OperationLogViewModel? OperationLog { get => _operationLog; private set => SetProperty(ref _operationLog, value); }
    public SystemLogViewModel? SystemLog { get => _systemLog; private set => SetProperty(ref _systemLog, value); }
    /// <summary>
    /// Only a real change creates the newly selected tab if needed and re-applies the stored range
    /// to it.
    /// </summary>
    public int SelectedTabIndex { get => _selectedTabIndex; set { if (SetProperty(ref _selectedTabIndex, value)) { EnsureSelectedTabLoaded(); ApplyCurrentRange(); } } }

    public void OnNavigatedTo(NavigationContext navigationContext)
    {
        navigationContext.Parameters.TryGetValue("intent", out string? intent);
        // Any other intent, including none and "DiagnosticLogs", selects the system tab.
        _selectedTabIndex = IsIntent(intent, "ProcessLogs") ? 0 : (IsIntent(intent, "OperationAudit") ? 1 : 2);
        // The field is written directly, so the setter's load-and-apply cannot run before _from,
        // _to and _diagnosticOnly hold the new navigation values.
        OnPropertyChanged(nameof(SelectedTabIndex));
        var range = NavigationDateRange.Read(navigationContext.Parameters);
        _from = range.From;
        _to = range.To;
        _diagnosticOnly = IsIntent(intent, "DiagnosticLogs");
        EnsureSelectedTabLoaded();
        ApplyCurrentRange();
    }

    public bool IsNavigationTarget(NavigationContext navigationContext) => true;
    public void OnNavigatedFrom(NavigationContext navigationContext) { }

    private void EnsureSelectedTabLoaded()
    {
        switch (_selectedTabIndex)
        {
            // Index 0 has no case because ProcessLog is built in the constructor.
            case 1: if (OperationLog != null) return; OperationLog = _operationLogFactory(); break;
            case 2: if (SystemLog != null) return; SystemLog = _systemLogFactory(); break;
        }
    }


    private void ApplyCurrentRange()
    {
        switch (_selectedTabIndex)
        {
            case 0: ProcessLog.ApplyDateRange(_from, _to); break;
            // The null checks cover a tab that has not been created, and only the system tab
            // receives the diagnostic flag.
            case 1: OperationLog?.ApplyDateRange(_from, _to); break;
            case 2: SystemLog?.ApplyDateRange(_from, _to, _diagnosticOnly); break;
        }
    }

    private static bool IsIntent(string? currentIntent, string intent) => string.Equals(currentIntent, intent, StringComparison.OrdinalIgnoreCase);
}
