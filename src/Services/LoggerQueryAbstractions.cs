/*
 * Exposes the log directory settings through ILogDirectoryOptions by forwarding every property
 * read and write to the Settings object of the injected DefaultLogSettingsService. Save is
 * delegated to that same service. Also declares the contracts for resolving storage directories
 * and for querying process history.
 */
using System;
using System.Collections.Generic;
using SDM.Plugin.SDK.Logging;
using SDM.Plugin.SDK.Registration;

namespace Plugin.Platform.Logger.Services;

[Singleton<ILogDirectoryOptions>]
internal sealed class LogDirectoryOptionsAdapter : ILogDirectoryOptions
{
    private readonly DefaultLogSettingsService _settingsService;

    public LogDirectoryOptionsAdapter(DefaultLogSettingsService settingsService)
    {
        _settingsService = settingsService;
    }

    /// <summary>
    /// Each access goes through the service's Settings, so the adapter keeps no copy of any
    /// directory value.
    /// </summary>
    public string LogRootDirectory
    {
        get => _settingsService.Settings.LogRootDirectory;
        set => _settingsService.Settings.LogRootDirectory = value;
    }

    public string SystemDirectory
    {
        get => _settingsService.Settings.SystemDirectory;
        set => _settingsService.Settings.SystemDirectory = value;
    }

    public string OperationDirectory
    {
        get => _settingsService.Settings.OperationDirectory;
        set => _settingsService.Settings.OperationDirectory = value;
    }

    public string ProcessCurveDirectory
    {
        get => _settingsService.Settings.ProcessCurveDirectory;
        set => _settingsService.Settings.ProcessCurveDirectory = value;
    }

    /// <summary>
    /// The property setters only change Settings; this call hands persisting them to the service.
    /// </summary>
    public void Save()
    {
        _settingsService.Save();
    }
}

public interface ILogStoragePathResolver
{
    string ResolveRootDirectory();
    string ResolveDirectory(LogStorageKind kind);
}

public interface IProcessHistoryQueryService
{
    IReadOnlyList<ProcessHistorySeries> Query(DateTime from, DateTime to);
    IReadOnlyList<ProcessRunSummary> GetRuns(DateTime from, DateTime to);
    /// <summary>
    /// Selects one run by its execution id, whereas Query and GetRuns take a time window.
    /// </summary>
    IReadOnlyList<ProcessHistorySeries> QueryRun(string executionId);
}
