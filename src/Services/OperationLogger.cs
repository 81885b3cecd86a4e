/*
 * Stores operation log entries in a SQLite table and returns them filtered, exports them as CSV,
 * or prunes them. The constructor resolves the database path, builds the connection string,
 * creates the table and indexes, and then imports older tab-separated text log files into the same
 * table. Each database access opens a fresh connection while holding one lock object, so writes,
 * queries, deletes and the import are serialized within an instance. Timestamps are stored as
 * fixed-width invariant-culture text, so SQL range filters and ordering work as plain string
 * comparisons. SQLite errors are logged rather than thrown, except during schema creation.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SQLite;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using SDM.Core.Abstractions;
using SDM.Core.Storage;
using SDM.Plugin.SDK.Logging;
using SDM.Plugin.SDK.Registration;

namespace Plugin.Platform.Logger.Services
{
    /// <summary>
    /// 操作日志服务
    /// </summary>
    [Singleton<IOperationLogger>]
    public class OperationLogger : IOperationLogger
    {
        /// <summary>
        /// Zero-padded and fixed-width, so lexical order of the TEXT column matches chronological
        /// order. ReadEntry parses stored values with exactly this pattern.
        /// </summary>
        private const string TimeFormat = "yyyy-MM-dd HH:mm:ss.fff";

        private readonly ILogService? _logger;
        private readonly DefaultLogSettingsService _settingsService;
        private readonly string _connectionString;
        /// <summary>
        /// Held around every connection use, including the constructor's schema creation and
        /// import.
        /// </summary>
        private readonly object _gate = new();

        /// <summary>
        /// 构造函数
        /// </summary>
        public OperationLogger(
            DefaultLogSettingsService settingsService,
            IStoragePathService storagePathService,
            LogStoragePathResolver logStoragePathResolver,
            ILogService? logger = null)
        {
            _settingsService = settingsService;
            _logger = logger;

            string dbPath = storagePathService.GetHistoryPath("history.db");
            // The parent directory is ensured before any connection touches the database file.
            SqliteStore.EnsureParentDirectory(dbPath);
            _connectionString = SqliteStore.ConnectionString(dbPath);

            // The table must exist before ImportLegacyFiles inserts into it, so these two calls
            // cannot be swapped.
            EnsureSchema();
            ImportLegacyFiles(logStoragePathResolver.ResolveDirectory(LogStorageKind.Operation));
        }

        /// <inheritdoc/>
        /// <remarks>兼容保留：SQLite 适配器启动即加载，无内存缓冲。</remarks>
        public void EnsureHistoryLoaded()
        {
        }

        /// <inheritdoc/>
        public void Log(OperationLogEntry entry)
        {
            // The lock covers only the insert. A SQLite failure is logged and swallowed, so
            // callers never see it.
            lock (_gate)
            {
                try
                {
                    using var conn = Open();
                    InsertLocked(conn, entry);
                }
                catch (SQLiteException ex)
                {
                    _logger?.Error("[OperationLogger] 写入失败: " + ex.Message);
                }
            }

            // Runs after the lock is released and even when the insert failed, so this debug line
            // does not prove the row was stored.
            _logger?.Debug($"[操作] {entry.Category} - {entry.Action}: {entry.Detail}");
        }

        /// <inheritdoc/>
        public void Log(string category, string action, string? detail = null, string? user = null)
        {
            // Timestamp, ControlName and ControlType are not set here, so they keep whatever
            // OperationLogEntry initializes them to.
            Log(new OperationLogEntry
            {
                Category = category,
                Action = action,
                Detail = detail,
                User = user
            });
        }

        /// <inheritdoc/>
        public IReadOnlyList<OperationLogEntry> GetLogs(
            DateTime? from = null, DateTime? to = null, string? category = null)
        {
            var result = new List<OperationLogEntry>();
            lock (_gate)
            {
                try
                {
                    using var conn = Open();
                    using var cmd = conn.CreateCommand();
                    // WHERE 1=1 lets each optional filter below be appended uniformly with AND.
                    var sql = new StringBuilder(
                        "SELECT timestamp, category, action, detail, user, control_name, control_type " +
                        "FROM operations WHERE 1=1");
                    // Both bounds are inclusive and are formatted like stored values, so the
                    // string comparison in SQL matches time order.
                    if (from.HasValue)
                    {
                        sql.Append(" AND timestamp >= @from");
                        cmd.Parameters.AddWithValue("@from", Format(from.Value));
                    }
                    if (to.HasValue)
                    {
                        sql.Append(" AND timestamp <= @to");
                        cmd.Parameters.AddWithValue("@to", Format(to.Value));
                    }
                    // A null or empty category means no category filter.
                    if (!string.IsNullOrEmpty(category))
                    {
                        sql.Append(" AND category = @category");
                        cmd.Parameters.AddWithValue("@category", category);
                    }
                    // Newest first. Math.Max keeps the limit at least 1, so a MaxLogCount of 0 or
                    // less still returns one row rather than none.
                    sql.Append(" ORDER BY timestamp DESC LIMIT @limit");
                    cmd.Parameters.AddWithValue("@limit", Math.Max(1, _settingsService.Settings.MaxLogCount));
                    cmd.CommandText = sql.ToString();

                    using var reader = cmd.ExecuteReader();
                    while (reader.Read())
                    {
                        result.Add(ReadEntry(reader));
                    }
                }
                catch (SQLiteException ex)
                {
                    _logger?.Error("[OperationLogger] 查询失败: " + ex.Message);
                }
            }

            // On a SQLite error this returns whatever rows were read before the failure, possibly
            // none.
            return result;
        }

        /// <inheritdoc/>
        public void Clear(DateTime? before = null)
        {
            lock (_gate)
            {
                try
                {
                    using var conn = Open();
                    using var cmd = conn.CreateCommand();
                    // This cutoff is inclusive (<=), unlike CleanupExpired, which keeps rows equal
                    // to its cutoff.
                    if (before.HasValue)
                    {
                        cmd.CommandText = "DELETE FROM operations WHERE timestamp <= @before";
                        cmd.Parameters.AddWithValue("@before", Format(before.Value));
                    }
                    else
                    {
                        cmd.CommandText = "DELETE FROM operations";
                    }

                    int deleted = cmd.ExecuteNonQuery();
                    _logger?.Info($"[OperationLogger] 已清除 {deleted} 条操作日志（before={before?.ToString(TimeFormat) ?? "全部"}）");
                }
                catch (SQLiteException ex)
                {
                    _logger?.Error("[OperationLogger] 清除失败: " + ex.Message);
                }
            }
        }

        /// <inheritdoc/>
        public async Task ExportAsync(string filePath, DateTime? from = null, DateTime? to = null)
        {
            // Goes through GetLogs, so the export is capped by MaxLogCount, ordered newest first,
            // and ignores category.
            var logs = GetLogs(from, to);

            var sb = new StringBuilder();
            sb.AppendLine("时间,分类,操作,详情,用户,控件名,控件类型");
            foreach (var log in logs)
            {
                // Only the text fields pass through Escape. The timestamp format contains no
                // commas or quotes.
                sb.AppendLine($"{log.Timestamp.ToString(TimeFormat)},{Escape(log.Category)}," +
                             $"{Escape(log.Action)},{Escape(log.Detail)},{Escape(log.User)}," +
                             $"{Escape(log.ControlName)},{Escape(log.ControlType)}");
            }

            // The CSV text is built synchronously and only the file write runs on the thread pool.
            // With Encoding.UTF8 the file starts with a byte order mark.
            await Task.Run(() => File.WriteAllText(filePath, sb.ToString(), Encoding.UTF8));
        }

        /// <inheritdoc/>
        public void CleanupExpired()
        {
            var settings = _settingsService.Settings;
            // Does nothing when automatic cleanup is off or the retention is zero or negative.
            if (!settings.AutoCleanupEnabled || settings.RetentionDays <= 0)
            {
                return;
            }

            lock (_gate)
            {
                try
                {
                    using var conn = Open();
                    using var cmd = conn.CreateCommand();
                    cmd.CommandText = "DELETE FROM operations WHERE timestamp < @cutoff";
                    // The cutoff is midnight today minus RetentionDays, and the comparison is
                    // strict. With RetentionDays 7, rows from the day exactly seven days back are
                    // kept and anything earlier is deleted.
                    cmd.Parameters.AddWithValue("@cutoff", Format(DateTime.Today.AddDays(-settings.RetentionDays)));
                    int deleted = cmd.ExecuteNonQuery();
                    if (deleted > 0)
                    {
                        _logger?.Info($"[OperationLogger] 已清理 {deleted} 条过期操作日志（保留 {settings.RetentionDays} 天）");
                    }
                }
                catch (SQLiteException ex)
                {
                    // Logged as a warning because a failed cleanup only leaves extra rows behind.
                    _logger?.Warn("[OperationLogger] 过期清理失败（已忽略）: " + ex.Message);
                }
            }
        }

        #region SQLite 存储

        /// <summary>
        /// This method has no catch, so a failure here propagates out of the constructor.
        /// </summary>
        private void EnsureSchema()
        {
            lock (_gate)
            {
                using var conn = Open();
                using var cmd = conn.CreateCommand();
                // The timestamp and category indexes match the columns that GetLogs, Clear and
                // CleanupExpired filter and sort on.
                cmd.CommandText =
                    "CREATE TABLE IF NOT EXISTS operations(\n" +
                    "    seq          INTEGER PRIMARY KEY AUTOINCREMENT,\n" +
                    "    timestamp    TEXT NOT NULL,\n" +
                    "    category     TEXT NOT NULL,\n" +
                    "    action       TEXT NOT NULL,\n" +
                    "    detail       TEXT NULL,\n" +
                    "    user         TEXT NULL,\n" +
                    "    control_name TEXT NULL,\n" +
                    "    control_type TEXT NULL);\n" +
                    "CREATE INDEX IF NOT EXISTS ix_operations_timestamp ON operations(timestamp);\n" +
                    "CREATE INDEX IF NOT EXISTS ix_operations_category ON operations(category);";
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// The caller must already hold _gate and pass an open connection. During import that
        /// connection carries the open transaction.
        /// </summary>
        private void InsertLocked(SQLiteConnection conn, OperationLogEntry entry)
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText =
                "INSERT INTO operations(timestamp, category, action, detail, user, control_name, control_type)\n" +
                "VALUES(@timestamp, @category, @action, @detail, @user, @controlName, @controlType)";
            cmd.Parameters.AddWithValue("@timestamp", Format(entry.Timestamp));
            // Category and action go into NOT NULL columns, so null becomes an empty string. The
            // other fields store DBNull, which ReadEntry turns back into null.
            cmd.Parameters.AddWithValue("@category", entry.Category ?? string.Empty);
            cmd.Parameters.AddWithValue("@action", entry.Action ?? string.Empty);
            cmd.Parameters.AddWithValue("@detail", (object?)entry.Detail ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@user", (object?)entry.User ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@controlName", (object?)entry.ControlName ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@controlType", (object?)entry.ControlType ?? DBNull.Value);
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Each call returns a new connection that the caller disposes with using.
        /// </summary>
        private SQLiteConnection Open() => SqliteStore.Open(_connectionString);

        private static OperationLogEntry ReadEntry(SQLiteDataReader reader)
        {
            return new OperationLogEntry
            {
                Timestamp = DateTime.ParseExact(reader.GetString(0), TimeFormat, CultureInfo.InvariantCulture),
                Category = reader.GetString(1),
                Action = reader.GetString(2),
                Detail = reader.IsDBNull(3) ? null : reader.GetString(3),
                User = reader.IsDBNull(4) ? null : reader.GetString(4),
                ControlName = reader.IsDBNull(5) ? null : reader.GetString(5),
                ControlType = reader.IsDBNull(6) ? null : reader.GetString(6)
            };
        }

        private void ImportLegacyFiles(string legacyDirectory)
        {
            try
            {
                if (!Directory.Exists(legacyDirectory))
                {
                    return;
                }

                // Retention is floored at 1 day, so a RetentionDays of 0 still imports the files
                // dated yesterday and today.
                int retentionDays = Math.Max(1, _settingsService.Settings.RetentionDays);
                var cutoff = DateTime.Today.AddDays(-retentionDays);
                // A file whose name has no parseable date gets DateTime.MinValue and is filtered
                // out by the cutoff. The remaining files are processed oldest first.
                var files = Directory.GetFiles(legacyDirectory, "operation_*.log")
                    .Select(f => new { Path = f, Date = ExtractDateFromFileName(f) })
                    .Where(f => f.Date >= cutoff)
                    .OrderBy(f => f.Date)
                    .ToList();
                if (files.Count == 0)
                {
                    return;
                }

                int imported = 0;
                lock (_gate)
                {
                    using var conn = Open();
                    // One transaction covers all files. If any read or insert throws, the
                    // transaction is disposed uncommitted and no file is renamed, so the next
                    // start retries the whole set without partial rows.
                    using var tx = conn.BeginTransaction();
                    foreach (var file in files)
                    {
                        foreach (string line in File.ReadAllLines(file.Path, Encoding.UTF8))
                        {
                            OperationLogEntry? entry = ParseLogLine(line, file.Date);
                            if (entry is null)
                            {
                                continue;
                            }

                            InsertLocked(conn, entry);
                            imported++;
                        }
                    }
                    tx.Commit();
                }

                // Files are renamed only after the commit. With overwrite set, any existing
                // archive of the same name is replaced.
                foreach (var file in files)
                {
                    File.Move(file.Path, file.Path + ".imported", overwrite: true);
                }

                _logger?.Info($"[OperationLogger] 旧文本操作日志已导入 SQLite（{files.Count} 个文件 / {imported} 条）并归档");
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SQLiteException)
            {
                _logger?.Warn($"[OperationLogger] 旧操作日志导入失败（保留原文件，下次启动重试）: {ex.Message}");
            }
        }

        /// <summary>
        /// Expects the name to be "operation_" (10 characters) followed by eight yyyyMMdd digits,
        /// hence the 18-character minimum and Substring(10, 8). Anything else yields
        /// DateTime.MinValue.
        /// </summary>
        private static DateTime ExtractDateFromFileName(string filePath)
        {
            string fileName = Path.GetFileNameWithoutExtension(filePath);
            if (fileName.Length >= 18 && fileName.StartsWith("operation_"))
            {
                string datePart = fileName.Substring(10, 8);
                if (DateTime.TryParseExact(datePart, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
                {
                    return date;
                }
            }
            return DateTime.MinValue;
        }

        private static OperationLogEntry? ParseLogLine(string line, DateTime fileDate)
        {
            if (string.IsNullOrWhiteSpace(line))
            {
                return null;
            }

            // Fields are separated by tabs: time, category, action, then optional detail and user.
            // Lines with fewer than three fields are dropped.
            string[] parts = line.Split('\t');
            if (parts.Length < 3)
            {
                return null;
            }

            var timestamp = fileDate;
            // The time of day in hh:mm:ss.fff form is added to the date taken from the file name.
            // If the time cannot be parsed, the entry keeps midnight of that date.
            if (TimeSpan.TryParseExact(parts[0].Trim(), @"hh\:mm\:ss\.fff", CultureInfo.InvariantCulture, out var time))
            {
                timestamp = fileDate.Add(time);
            }

            return new OperationLogEntry
            {
                Timestamp = timestamp,
                Category = parts.Length > 1 ? parts[1] : string.Empty,
                Action = parts.Length > 2 ? parts[2] : string.Empty,
                Detail = parts.Length > 3 ? parts[3] : null,
                User = parts.Length > 4 ? parts[4] : null
            };
        }

        /// <summary>
        /// Invariant culture keeps separators and digits fixed regardless of the system culture,
        /// which the string comparisons in SQL need.
        /// </summary>
        private static string Format(DateTime time) => time.ToString(TimeFormat, CultureInfo.InvariantCulture);

        /// <summary>
        /// Applies CSV quoting: a field containing a comma, quote or newline is wrapped in quotes
        /// with inner quotes doubled, so a"b,c becomes "a""b,c". Null or empty becomes an empty
        /// field.
        /// </summary>
        private static string Escape(string? value)
        {
            if (string.IsNullOrEmpty(value)) return "";
            if (value.Contains(",") || value.Contains("\"") || value.Contains("\n"))
            {
                return "\"" + value.Replace("\"", "\"\"") + "\"";
            }
            return value;
        }

        #endregion
    }
}
