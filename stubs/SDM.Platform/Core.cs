// Stand-in for the SDM platform SDK's core contracts (the SDK is not served here): logging, storage
// paths and health, configuration files, the SQLite store helper and the failure log gate.
using System.Data.SQLite;

namespace SDM.Core.Abstractions
{
    public interface ILogService
    {
        void Debug(string message);
        void Info(string message);
        void Warn(string message);
        void Error(string message, Exception? exception = null);
    }

    public interface IStoragePathService
    {
        string GetLogsPath(string? subDirectory = null);
        string GetHistoryPath(string name);
    }

    public enum StorageHealthLevel
    {
        Normal,
        Warning,
        Critical,
        Exhausted,
    }

    public interface IStorageHealthService
    {
        StorageHealthLevel Level { get; }
    }

    public interface IStorageEmergencyCleanupHandler
    {
        void Cleanup(StorageHealthLevel level);
    }
}

namespace SDM.Core.Events
{
    public sealed record StorageHealthLevelChangedEvent(SDM.Core.Abstractions.StorageHealthLevel Level);
}

namespace SDM.Core.Diagnostics
{
    /// <summary>Lets the first of a run of equal failures through and counts the ones it holds back.</summary>
    public sealed class FailureLogGate
    {
        private readonly object _gate = new();
        private string? _lastMessage;
        private bool _failing;
        private int _suppressed;

        public bool ShouldLog(string message)
        {
            lock (_gate)
            {
                if (_failing && _lastMessage == message)
                {
                    _suppressed++;
                    return false;
                }
                _failing = true;
                _lastMessage = message;
                return true;
            }
        }

        /// <summary>True once after a run of failures, with the number of failures held back.</summary>
        public bool Recovered(out int suppressed)
        {
            lock (_gate)
            {
                suppressed = _suppressed;
                if (!_failing)
                {
                    return false;
                }
                _failing = false;
                _lastMessage = null;
                _suppressed = 0;
                return true;
            }
        }
    }
}

namespace SDM.Core.Cfg
{
    public enum CfgScope
    {
        System,
    }

    public interface ICfgFile
    {
        T Load<T>(string fileName, CfgScope scope) where T : new();
        void Save<T>(string fileName, T value, CfgScope scope);
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class CfgPathAttribute : Attribute
    {
        public CfgPathAttribute(string path) => Path = path;

        public string Path { get; }
    }
}

namespace SDM.Core.Storage
{
    public static class SqliteStore
    {
        public static void EnsureParentDirectory(string databasePath)
        {
            var directory = Path.GetDirectoryName(Path.GetFullPath(databasePath));
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }
        }

        public static string ConnectionString(string databasePath)
            => new SQLiteConnectionStringBuilder { DataSource = databasePath }.ConnectionString;

        public static SQLiteConnection Open(string connectionString)
        {
            var connection = new SQLiteConnection(connectionString);
            connection.Open();
            return connection;
        }
    }
}
