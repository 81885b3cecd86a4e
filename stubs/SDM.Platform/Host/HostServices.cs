// Stand-ins for the services the SDM host hands to its plug-ins (the host is not served here), over
// one root folder: system log files, storage paths, JSON configuration files, storage health, the
// variable table and the process system's current executions. The host (the example, the tests)
// sets their state.
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json;
using Prism.Events;
using SDM.Core.Abstractions;
using SDM.Core.Cfg;
using SDM.Core.Events;
using SDM.Process.Abstractions;
using SDM.Variable.Abstractions;
using SDM.Variable.Models;

namespace SDM.Host
{
    public sealed class StoragePathService : IStoragePathService
    {
        private readonly string _root;

        public StoragePathService(string root) => _root = Path.GetFullPath(root);

        public string GetLogsPath(string? subDirectory = null)
            => string.IsNullOrEmpty(subDirectory) ? Path.Combine(_root, "Logs") : Path.Combine(_root, "Logs", subDirectory);

        public string GetHistoryPath(string name) => Path.Combine(_root, "History", name);
    }

    /// <summary>Writes "time | LEVEL | logger | message[ | exception]" lines to sdm_yyyy-MM-dd.log in the System logs folder.</summary>
    public sealed class FileLogService : ILogService
    {
        private readonly IStoragePathService _paths;
        private readonly string _loggerName;
        private readonly object _gate = new();

        public FileLogService(IStoragePathService paths, string loggerName = "SDM")
        {
            _paths = paths;
            _loggerName = loggerName;
        }

        public Func<DateTime> Clock { get; set; } = () => DateTime.Now;

        public void Debug(string message) => Write("DEBUG", message, null);
        public void Info(string message) => Write("INFO", message, null);
        public void Warn(string message) => Write("WARN", message, null);
        public void Error(string message, Exception? exception = null) => Write("ERROR", message, exception);

        private void Write(string level, string message, Exception? exception)
        {
            var now = Clock();
            var line = $"{now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture)} | {level} | {_loggerName} | {message}"
                       + (exception is null ? string.Empty : " | " + exception);
            var directory = _paths.GetLogsPath("System");
            lock (_gate)
            {
                Directory.CreateDirectory(directory);
                File.AppendAllText(Path.Combine(directory, $"sdm_{now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)}.log"), line + Environment.NewLine);
            }
        }
    }

    /// <summary>JSON files under Config/&lt;scope&gt; of the root; a missing file loads as a new object.</summary>
    public sealed class JsonCfgFile : ICfgFile
    {
        private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };
        private readonly string _root;

        public JsonCfgFile(string root) => _root = Path.GetFullPath(root);

        public T Load<T>(string fileName, CfgScope scope) where T : new()
        {
            var path = PathOf(fileName, scope);
            return File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllText(path), Options) ?? new T() : new T();
        }

        public void Save<T>(string fileName, T value, CfgScope scope)
        {
            var path = PathOf(fileName, scope);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, JsonSerializer.Serialize(value, Options));
        }

        private string PathOf(string fileName, CfgScope scope) => Path.Combine(_root, "Config", scope.ToString(), fileName);
    }

    /// <summary>Holds the level the host sets and announces each change on the event aggregator.</summary>
    public sealed class StorageHealthService : IStorageHealthService
    {
        private readonly IEventAggregator _events;
        private StorageHealthLevel _level;

        public StorageHealthService(IEventAggregator events) => _events = events;

        public StorageHealthLevel Level
        {
            get => _level;
            set
            {
                if (_level == value)
                {
                    return;
                }
                _level = value;
                _events.GetEvent<PubSubEvent<StorageHealthLevelChangedEvent>>().Publish(new StorageHealthLevelChangedEvent(value));
            }
        }
    }

    public sealed class VariableService : IVariableService
    {
        private readonly ConcurrentDictionary<string, VarSnapshot> _values = new(StringComparer.Ordinal);

        public void Set(string path, object? value, VarQuality quality = VarQuality.Good) => _values[path] = new VarSnapshot(value, quality);

        public VarSnapshot? Get(string path) => _values.TryGetValue(path, out var snapshot) ? snapshot : null;
    }

    public sealed class ProcessSystem : IProcessSystem
    {
        private readonly ConcurrentDictionary<string, ProcessExecutionInfo> _executions = new(StringComparer.Ordinal);

        /// <summary>Sets the chamber's current execution; null clears it.</summary>
        public void SetExecution(string chamberKey, ProcessExecutionInfo? execution)
        {
            if (execution is null)
            {
                _executions.TryRemove(chamberKey, out _);
            }
            else
            {
                _executions[chamberKey] = execution;
            }
        }

        public ProcessExecutionInfo? GetExecution(string chamberKey) => _executions.TryGetValue(chamberKey, out var execution) ? execution : null;
    }
}
