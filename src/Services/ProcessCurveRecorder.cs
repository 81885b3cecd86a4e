using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using Prism.Events;
using SDM.Core.Abstractions;
using SDM.Core.Events;
using SDM.Core.Diagnostics;
using SDM.Plugin.SDK.Registration;
using SDM.Process.Abstractions;
using SDM.Process.Events;
using SDM.Process.Models;
using SDM.Variable.Abstractions;

namespace Plugin.Platform.Logger.Services;

[Singleton]
public sealed class ProcessCurveRecorder : IDisposable
{
    public int SamplingIntervalMs { get; set; } = DefaultSamplingIntervalMs;
    /// <summary>
    /// Integer division gives the number of ticks between flushes: at 100 ms that is 5000 / 100 =
    /// 50 ticks, and at 8000 ms it is 0, which Math.Max raises to 1. It is recomputed on every
    /// tick, while the header and the timer keep the interval that was set when the recording
    /// started.
    /// </summary>
    private int FlushEveryNSamples => Math.Max(1, FlushIntervalMs / SamplingIntervalMs);

    private readonly IVariableService? _variableService;
    private readonly ILogService _logger;
    private readonly DefaultLogSettingsService _settingsService;
    private readonly string _logDirectory;
    private readonly object _lock = new();
    /// <summary>
    /// Filled lazily by ResolveProcess; while the resolver returns null, each call tries the
    /// resolver again.
    /// </summary>
    private IProcessSystem? _processService;
    private Func<IProcessSystem?>? _processResolver;
    private readonly IEventAggregator? _eventBus;
    private IDisposable? _storageHealthSubscription;
    private readonly IStorageHealthService? _storageHealth;
    /// <summary>
    /// Limits repeated sampling-failure warnings and reports when writes succeed again.
    /// </summary>
    private readonly FailureLogGate _samplingLogGate = new();
    private readonly List<IDisposable> _processSubscriptions = [];
    private System.Threading.Timer? _samplingTimer;
    private StreamWriter? _writer;
    private string? _currentFilePath;
    /// <summary>
    /// The execution that has claimed the recorder. It can be set while no file is open, for
    /// example when storage was critical at start, and it is cleared only on completion, on a
    /// failed identity check or on Dispose.
    /// </summary>
    private Guid _selectedExecutionId = Guid.Empty;
    /// <summary>
    /// Stays -1 until the first step-started event, so rows written before then carry -1.
    /// </summary>
    private int _currentStepIndex = -1;
    private DateTime _startTime;
    private Guid _executionId;
    private int _runNumber;
    private int _sampleCount;
    private int _flushCounter;
    private List<RecordingParameter> _activeParams = new();
    /// <summary>
    /// Executions refused while another one held the selection. An id stays here until its
    /// completion event removes it.
    /// </summary>
    private readonly HashSet<Guid> _rejectedExecutionIds = [];
    private string _selectedChamberKey = string.Empty;
    private string _chamberKey = string.Empty;
    private string _recipeName = string.Empty;
    private string _providerName = string.Empty;
    private string _batchId = string.Empty;
    private bool _disposed;

    private const int DefaultSamplingIntervalMs = 100;
    private const int FlushIntervalMs = 5000;
    private const string FilePrefix = "process_";

    public ProcessCurveRecorder(
        ILogService logger,
        DefaultLogSettingsService settingsService,
        LogStoragePathResolver logStoragePathResolver,
        IVariableService? variableService = null,
        IStorageHealthService? storageHealth = null,
        IEventAggregator? eventBus = null)
    {
        _logger = logger;
        _settingsService = settingsService;
        _variableService = variableService;
        _storageHealth = storageHealth;
        _eventBus = eventBus;
        _logDirectory = logStoragePathResolver.ResolveDirectory(LogStorageKind.ProcessCurve);
    }
    public void Attach(Func<IProcessSystem?>? processResolver = null)
    {
        // Without an event bus nothing is subscribed, so no recording ever starts.
        _processResolver = processResolver;
        if (_eventBus is not null)
        {
            _processSubscriptions.Add(_eventBus.GetEvent<PubSubEvent<ProcessStatusChangedEvent>>().Subscribe(OnStatusChanged));
            _processSubscriptions.Add(_eventBus.GetEvent<PubSubEvent<ProcessStepStartedEvent>>().Subscribe(OnStepStarted));
            _processSubscriptions.Add(_eventBus.GetEvent<PubSubEvent<ProcessCompletedEvent>>().Subscribe(OnProcessCompleted));
            // This subscription is kept apart from the process subscriptions, and Dispose releases
            // both.
            _storageHealthSubscription = _eventBus.GetEvent<PubSubEvent<StorageHealthLevelChangedEvent>>()
                .Subscribe(e => OnStorageHealthLevelChanged(e.Level));
        }
    }
    private IProcessSystem? ResolveProcess() => _processService ??= _processResolver?.Invoke();
    private void OnStorageHealthLevelChanged(StorageHealthLevel level)
    {
        // Stops whatever is open without checking identity, and the footer records failure with
        // the given message.
        if (level >= StorageHealthLevel.Critical)
        {
            _logger.Warn("[ProcessCurve] 磁盘空间枯竭，停止当前曲线录制");
            StopRecording(success: false, errorMessage: "磁盘空间枯竭，曲线录制中止");
        }
    }
    private void OnStatusChanged(ProcessStatusChangedEvent statusChanged)
    {
        // Other statuses are ignored here, and normal completion arrives through
        // ProcessCompletedEvent.
        if (statusChanged.Status == ProcessStatus.Running)
            StartRecording(statusChanged.ChamberKey, statusChanged.ExecutionId);
        else if (statusChanged.Status == ProcessStatus.Aborted)
            StopRecording(statusChanged.ChamberKey, statusChanged.ExecutionId, success: false, errorMessage: "已中止");
    }

    private void OnStepStarted(ProcessStepStartedEvent stepStarted)
    {
        lock (_lock)
        {
            // Steps of another execution or chamber are ignored, as are steps that arrive when no
            // file is open.
            if (_writer is null || _executionId != stepStarted.ExecutionId ||
                !string.Equals(_chamberKey, stepStarted.ChamberKey, StringComparison.Ordinal))
            {
                return;
            }

            var currentStep = stepStarted.Step;
            // The index is updated before the null check, so a step without a recipe step keeps
            // the previous parameter list but its rows carry the new index.
            _currentStepIndex = currentStep.StepIndex;
            var recipeStep = currentStep.RecipeStep;
            if (recipeStep is null) return;
            _activeParams = ExtractParameters(recipeStep);
            // Writes a sample at once so each step's set points appear at its start, without
            // waiting for the next tick.
            SampleAndWrite();
        }
    }

    private void OnProcessCompleted(ProcessCompletedEvent completed)
    {
        lock (_lock)
        {
            // Removing the id ends its rejection. It can also be the selected id when the identity
            // check added it to this set while it still held the selection.
            if (_rejectedExecutionIds.Remove(completed.ExecutionId))
            {
                if (_selectedExecutionId == completed.ExecutionId &&
                    string.Equals(_selectedChamberKey, completed.ChamberKey, StringComparison.Ordinal))
                {
                    ClearSelectedExecution();
                }
                return;
            }
        }

        // Takes effect only when chamber and execution match the open file, so a completion for
        // another run leaves the recording running.
        StopRecording(
            completed.ChamberKey,
            completed.ExecutionId,
            completed.Result.Success,
            completed.Result.ErrorMessage);

        lock (_lock)
        {
            // The selection is released even if no file was ever opened, which lets the next
            // execution be recorded.
            if (_selectedExecutionId == completed.ExecutionId &&
                string.Equals(_selectedChamberKey, completed.ChamberKey, StringComparison.Ordinal))
            {
                ClearSelectedExecution();
            }
        }
    }

    private void StartRecording(string chamberKey, Guid executionId)
    {
        lock (_lock)
        {
            // 状态快照可能晚于后续步骤/完成事件到达（状态反向路径的异步投递乱序）。
            // 曾被拒录的执行绝不能再被纳入本轮，否则残留快照会重新触发录制。
            if (_rejectedExecutionIds.Contains(executionId))
            {
                return;
            }
            // 一旦出现并发拒录，全局 Recipe/* 变量身份为空/不唯一。必须从第一个
            // 被拒录的活动腔体起，持续拒绝到当前活动曲线稳定结束。
            if (_selectedExecutionId == Guid.Empty && _rejectedExecutionIds.Count > 0)
            {
                _rejectedExecutionIds.Add(executionId);
                _logger.Warn(
                    $"[ProcessCurve] 已有并发执行被拒录且尚未结束；全局 Recipe/* 变量身份仍不唯一，" +
                    $"继续拒绝录制: chamber={chamberKey}, execution={executionId}, " +
                    $"activeRejectedCount={_rejectedExecutionIds.Count - 1}");
                return;
            }
            // 全局 Recipe/* 变量路径不支持多腔身份隔离：第一个活动执行保持完整录制，
            // 后续执行直接拒录，直到当前活动执行结束。
            if (_selectedExecutionId != Guid.Empty && _selectedExecutionId != executionId)
            {
                _rejectedExecutionIds.Add(executionId);
                _logger.Warn(
                    $"[ProcessCurve] 全局 Recipe/* 变量路径不支持多腔并发采样；" +
                    $"拒绝录制第二个活动执行: chamber={chamberKey}, execution={executionId}, " +
                    $"activeChamber={_selectedChamberKey}, activeExecution={_selectedExecutionId}");
                return;
            }
            // The same execution id arriving from a different chamber than the one that claimed it
            // is ignored.
            if (_selectedExecutionId == executionId &&
                !string.Equals(_selectedChamberKey, chamberKey, StringComparison.Ordinal))
            {
                _logger.Warn(
                    $"[ProcessCurve] 忽略同一 ExecutionId 对应不同腔体的状态事件: " +
                    $"execution={executionId}, chamber={chamberKey}, expectedChamber={_selectedChamberKey}");
                return;
            }
            var selectedNow = _selectedExecutionId == Guid.Empty;
            if (selectedNow)
            {
                _selectedExecutionId = executionId;
                _selectedChamberKey = chamberKey;
            }
            // A repeated Running snapshot for the execution that is already being written changes
            // nothing.
            if (_writer is not null) return;
            // The selection stays claimed with no file, so later runs are still refused until this
            // execution completes.
            if (_storageHealth is not null && _storageHealth.Level >= StorageHealthLevel.Critical)
            {
                _logger.Warn("[ProcessCurve] 磁盘空间枯竭，本次工艺曲线不录制");
                return;
            }
            try
            {
                var executionInfo = ResolveProcess()?.GetExecution(chamberKey);
                // The process system's current execution for the chamber must match the event. A
                // stale snapshot is not recorded. If it has just taken the selection, for example a
                // late snapshot of a run whose completion was already handled, the selection is
                // released and the run is not kept as rejected, since no completion may clear it.
                if (executionInfo is null || executionInfo.ExecutionId != executionId)
                {
                    if (selectedNow) ClearSelectedExecution();
                    else _rejectedExecutionIds.Add(executionId);
                    _logger.Warn(
                        $"[ProcessCurve] 事件身份无法解析为精确制程执行，本次曲线拒录: " +
                        $"chamber={chamberKey}, execution={executionId}");
                    return;
                }

                _chamberKey = chamberKey;
                _executionId = executionId;
                _recipeName = executionInfo.RecipeName;
                // Falls back to the local clock when the process system gives no start time.
                _startTime = executionInfo.StartTime ?? DateTime.Now;
                _currentStepIndex = -1;
                _activeParams.Clear();
                _flushCounter = 0;
                _sampleCount = 0;

                // 月度子目录
                var monthDir = Path.Combine(_logDirectory, _startTime.ToString("yyyy-MM"));
                if (!Directory.Exists(monthDir)) Directory.CreateDirectory(monthDir);

                _batchId = _startTime.ToString("yyyyMMdd");
                // The count is taken before this run's file is created, so the file does not count
                // itself.
                _runNumber = ComputeRunNumber(monthDir, _batchId);

                // The first 8 hex digits of the Guid in "N" form, matching
                // ProcessRunSummary.ShortId.
                var execId = _executionId.ToString("N")[..8];
                var fileName = $"{FilePrefix}{_startTime:yyyyMMdd}_{_startTime:HHmmss}_{execId}.csv";
                _currentFilePath = Path.Combine(monthDir, fileName);

                // append: false replaces any existing file of the same name. With AutoFlush off,
                // data reaches disk on the tick-based flush or at stop.
                _writer = new StreamWriter(_currentFilePath, append: false, Encoding.UTF8)
                {
                    AutoFlush = false,
                };

                WriteMetaHeader();

                // The first tick fires one interval after start, and ticks keep running until
                // StopRecordingCore or Dispose disposes the timer.
                _samplingTimer = new System.Threading.Timer(
                    _ => OnSamplingTick(), null, SamplingIntervalMs, SamplingIntervalMs);

                _logger.Debug("曲线录制开始: " + _currentFilePath);
            }
            catch (Exception ex)
            {
                _logger.Error("启动曲线录制失败: " + ex.Message);
                // Clears writer state but keeps the selection, which the run's completion event
                // later releases.
                CloseWriter();
            }
        }
    }

    /// <summary>直接停止当前录制而不做执行身份过滤。</summary>
    private void StopRecording(bool success, string? errorMessage = null)
    {
        lock (_lock)
        {
            StopRecordingCore(success, errorMessage);
        }
    }

    private void StopRecording(string chamberKey, Guid executionId, bool success, string? errorMessage = null)
    {
        lock (_lock)
        {
            // 状态事件发布为异步快照，完成事件可能比状态事件更早到达；
            // 只停止身份完全匹配的当前录制。
            if (_writer is null || _executionId != executionId ||
                !string.Equals(_chamberKey, chamberKey, StringComparison.Ordinal))
            {
                return;
            }
            StopRecordingCore(success, errorMessage);
        }
    }

    private void StopRecordingCore(bool success, string? errorMessage)
    {
        if (_writer is null) return;
        try
        {
            // A tick already waiting on _lock runs after CloseWriter and returns at once, because
            // _writer is then null.
            _samplingTimer?.Dispose();
            _samplingTimer = null;
            WriteEndFooter(success, errorMessage);
            _writer.Flush();
            _logger.Debug("曲线录制完成: " + _currentFilePath);
        }
        catch (Exception ex)
        {
            _logger.Warn("完成曲线录制时出错: " + ex.Message);
        }
        finally
        {
            // Runs even if the footer or flush throws, so a failure never leaves a writer open.
            CloseWriter();
        }
    }

    private void OnSamplingTick()
    {
        lock (_lock)
        {
            // Ticks write nothing until a step has supplied at least one numeric parameter.
            if (_writer is null || _activeParams.Count == 0) return;
            try
            {
                SampleAndWrite();
                _flushCounter++;
                // Example: at 100 ms the writer is flushed on every 50th successful tick, and the
                // counter starts again from 0.
                if (_flushCounter >= FlushEveryNSamples)
                {
                    _writer.Flush();
                    _flushCounter = 0;
                }
                if (_samplingLogGate.Recovered(out var suppressed))
                    _logger.Info("曲线采样写入已恢复" + (suppressed > 0 ? $"（其间抑制 {suppressed} 条重复日志）" : ""));
            }
            catch (Exception ex)
            {
                if (_samplingLogGate.ShouldLog(ex.Message))
                    _logger.Warn("曲线采样写入失败: " + ex.Message);
            }
        }
    }

    private void SampleAndWrite()
    {
        if (_writer is null) return;
        // Local time with milliseconds in invariant format, shared by every row written in this
        // call.
        var now = DateTime.Now;
        var ts = now.ToString("yyyy-MM-ddTHH:mm:ss.fff", CultureInfo.InvariantCulture);

        foreach (var param in _activeParams)
        {
            var pv = ReadPv(param.VariablePath);
            var sv = param.Sv?.ToString(CultureInfo.InvariantCulture) ?? "";
            var pvStr = pv?.ToString(CultureInfo.InvariantCulture) ?? "";
            // Missing values leave empty fields, for example "…,2,Pressure,100,,". _sampleCount
            // counts rows, so 3 parameters over 10 ticks give 30.
            _writer.WriteLine($"{ts},{_currentStepIndex},{param.Key},{sv},{pvStr},{param.Unit}");
            _sampleCount++;
        }
    }

    private double? ReadPv(string variablePath)
    {
        // Returns null when there is no variable service, when the path is empty, when the quality
        // is Offline, when the value is null or when reading throws.
        if (_variableService is null || string.IsNullOrEmpty(variablePath)) return null;
        try
        {
            var snapshot = _variableService.Get(variablePath);
            if (snapshot.HasValue &&
                snapshot.Value.Quality != SDM.Variable.Models.VarQuality.Offline &&
                snapshot.Value.Value is not null)
            {
                return ConvertToDouble(snapshot.Value.Value);
            }
        }
        catch { }
        return null;
    }
    private void WriteMetaHeader()
    {
        if (_writer is null) return;
        _writer.WriteLine($"#Meta:ExecutionId={_executionId}");
        _writer.WriteLine($"#Meta:ChamberKey={_chamberKey}");
        _writer.WriteLine($"#Meta:BatchId={_batchId}");
        _writer.WriteLine($"#Meta:RunNumber={_runNumber}");
        _writer.WriteLine($"#Meta:RecipeName={_recipeName}");
        _writer.WriteLine($"#Meta:DriverName={_providerName}");
        // The "O" round-trip format keeps the full precision and offset information of the start
        // time.
        _writer.WriteLine($"#Meta:StartTime={_startTime:O}");
        _writer.WriteLine($"#Meta:SamplingIntervalMs={SamplingIntervalMs}");
        // The column header matches the row layout written by SampleAndWrite.
        _writer.WriteLine("Timestamp,StepIndex,Key,SV,PV,Unit");
    }

    /// <summary>扫描该月目录下的历史工艺曲线 CSV，返回与本次同批号的下一个递增序号。</summary>
    private static int ComputeRunNumber(string monthDirectory, string batchId)
    {
        try
        {
            if (!Directory.Exists(monthDirectory)) return 1;
            var prefix = FilePrefix + batchId + "_";
            var existing = Directory.GetFiles(monthDirectory, prefix + "*.csv");
            // Example: two existing files with the same date prefix give run number 3. Deleted
            // files lower the count, and any error gives 1.
            return existing.Length + 1;
        }
        catch
        {
            return 1;
        }
    }

    private void WriteEndFooter(bool success, string? errorMessage)
    {
        if (_writer is null) return;
        var endTime = DateTime.Now;
        // Measured from _startTime, which can come from the process system, so it can include time
        // before the file was opened.
        var duration = endTime - _startTime;
        _writer.WriteLine($"#End:EndTime={endTime:O}");
        _writer.WriteLine($"#End:Success={success}");
        _writer.WriteLine($"#End:TotalDurationSec={duration.TotalSeconds.ToString("F3", CultureInfo.InvariantCulture)}");
        _writer.WriteLine($"#End:SampleCount={_sampleCount}");
        if (!string.IsNullOrEmpty(errorMessage))
            _writer.WriteLine($"#End:ErrorMessage={errorMessage}");
    }

    private static List<RecordingParameter> ExtractParameters(RecipeStep step)
    {
        var list = new List<RecordingParameter>();
        // Sorted by key so rows keep a stable order within each tick. Values that do not convert
        // to a number are left out of sampling.
        foreach (var kv in step.StepParams.OrderBy(item => item.Key))
        {
            var sv = ConvertToDouble(kv.Value.Value);
            if (sv is null) continue;
            list.Add(new RecordingParameter
            {
                Key = kv.Key.Value,
                Sv = sv,
                Unit = string.Empty,
                VariablePath = $"Recipe/{kv.Key.Value}",
            });
        }
        return list;
    }

    private static double? ConvertToDouble(object? val)
    {
        if (val is null) return null;
        // Tries the types in order: a double as is, then IConvertible (a string "1.5" gives 1.5
        // and true gives 1), then parsing ToString(). A value that fails all three gives null.
        if (val is double d) return d;
        if (val is IConvertible c)
        {
            try { return c.ToDouble(CultureInfo.InvariantCulture); } catch { }
        }
        if (double.TryParse(val.ToString(), CultureInfo.InvariantCulture, out var parsed)) return parsed;
        return null;
    }

    private void CloseWriter()
    {
        // Leaves the selection and the rejected set untouched, since those follow the execution
        // lifecycle rather than the file.
        _writer?.Dispose();
        _writer = null;
        _currentFilePath = null;
        _activeParams.Clear();
        _chamberKey = string.Empty;
        _executionId = Guid.Empty;
    }

    private void ClearSelectedExecution()
    {
        _selectedExecutionId = Guid.Empty;
        _selectedChamberKey = string.Empty;
    }

    // ==================== 清理 ====================

    public void CleanupExpiredFiles()
    {
        var settings = _settingsService.Settings;
        // Retention of zero or less, or cleanup being disabled, also skips archiving and archive
        // deletion below.
        if (!settings.AutoCleanupEnabled || settings.RetentionDays <= 0) return;
        if (!Directory.Exists(_logDirectory)) return;

        // Example: with 30 days retention, files whose name date is before today minus 30 days are
        // deleted.
        var cutoff = DateTime.Today.AddDays(-settings.RetentionDays);
        var deleted = 0;

        // 扫描所有月度子目录下的 CSV
        var files = Directory.GetFiles(_logDirectory, $"{FilePrefix}*.csv", SearchOption.AllDirectories);
        foreach (var file in files)
        {
            var name = Path.GetFileNameWithoutExtension(file);
            // The date is read from the 8 characters after the prefix, which is the run's start
            // date. Files without a parseable date are kept, and failed deletes are skipped
            // silently.
            if (name.Length >= FilePrefix.Length + 8 &&
                DateTime.TryParseExact(name[FilePrefix.Length..(FilePrefix.Length + 8)], "yyyyMMdd",
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out var fileDate))
            {
                if (fileDate < cutoff)
                {
                    try { File.Delete(file); deleted++; } catch { }
                }
            }
        }

        if (deleted > 0)
            _logger.Info($"已清理 {deleted} 个过期工艺曲线文件（保留 {settings.RetentionDays} 天）");

        ArchivePastMonths();
        CleanupExpiredArchives(cutoff);
    }

    /// <summary>将上月之前的月度目录打包为 yyyy-MM.zip 归档。</summary>
    private void ArchivePastMonths()
    {
        var currentMonthStart = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        // The first day of the previous month: the current and the previous month stay as folders,
        // and older months are zipped.
        var archiveBefore = currentMonthStart.AddMonths(-1);

        foreach (var monthDir in Directory.GetDirectories(_logDirectory))
        {
            var name = Path.GetFileName(monthDir);
            if (!DateTime.TryParseExact(name, "yyyy-MM", CultureInfo.InvariantCulture, DateTimeStyles.None,
                    out var monthStart))
            {
                continue;
            }
            if (monthStart >= archiveBefore) continue; // 上月及本月保留目录形态

            var zipPath = monthDir + ".zip";
            try
            {
                // An existing zip is not rewritten, and the folder is deleted in either case.
                if (!File.Exists(zipPath))
                {
                    ZipFile.CreateFromDirectory(monthDir, zipPath);
                }
                Directory.Delete(monthDir, true);
                _logger.Info($"[ProcessCurve] 已归档月度曲线: {name} -> {Path.GetFileName(zipPath)}");
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // The folder is left in place, so the next cleanup tries it again.
                _logger.Warn($"[ProcessCurve] 月度归档失败（已忽略，下次重试）: {name}, {ex.Message}");
            }
        }
    }

    /// <summary>按保留窗口删除过期月度归档（zip）。</summary>
    private void CleanupExpiredArchives(DateTime cutoff)
    {
        foreach (var zip in Directory.GetFiles(_logDirectory, "*.zip"))
        {
            var name = Path.GetFileNameWithoutExtension(zip);
            if (DateTime.TryParseExact(name, "yyyy-MM", CultureInfo.InvariantCulture, DateTimeStyles.None,
                    out var monthStart) && monthStart.AddMonths(1).AddDays(-1) < cutoff)
            {
                try
                {
                    File.Delete(zip);
                    _logger.Info($"[ProcessCurve] 已删除过期月度归档: {Path.GetFileName(zip)}");
                }
                catch (IOException ex)
                {
                    _logger.Warn($"[ProcessCurve] 删除过期归档失败（已忽略）: {ex.Message}");
                }
            }
        }
    }

    // ==================== IDisposable ====================

    public void Dispose()
    {
        // A second call does nothing.
        if (_disposed) return;
        _disposed = true;
        // Subscriptions are released first so no further events reach the handlers.
        foreach (var subscription in _processSubscriptions)
        {
            subscription.Dispose();
        }
        _processSubscriptions.Clear();
        _storageHealthSubscription?.Dispose();
        _storageHealthSubscription = null;
        lock (_lock)
        {
            _samplingTimer?.Dispose();
            _samplingTimer = null;
            // Closes without a footer, so a file still open at this point has no #End lines.
            CloseWriter();
            _rejectedExecutionIds.Clear();
            ClearSelectedExecution();
        }
    }

    /// <summary>
    /// One sampled channel: the recipe key, its set point from the step, an empty unit and the
    /// variable path that supplies the measured value.
    /// </summary>
    private sealed class RecordingParameter
    {
        public string Key { get; init; } = "";
        public double? Sv { get; set; }
        public string Unit { get; init; } = "";
        public string VariablePath { get; init; } = "";
    }
}
