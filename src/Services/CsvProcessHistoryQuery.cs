/*
 * Reads process-curve CSV logs from the directory resolved for LogStorageKind.ProcessCurve and
 * turns them into run summaries and plottable series. GetRuns first filters candidate files by the
 * yyyyMMdd date in the file name. It then filters them by the StartTime read from each file's
 * #Meta lines and returns the summaries newest first. QueryRun finds one file by execution id,
 * first through the file name and then through its #Meta:ExecutionId line, and ParseCurveData
 * groups that file's data rows into SV and PV series per target. Query chains the two by taking
 * the newest run in the range.
 */
using System.Globalization;
using System.IO;
using System.Text;
using SDM.Core.Abstractions;
using SDM.Plugin.SDK.Registration;

namespace Plugin.Platform.Logger.Services
{
    /// <summary>
    /// 从 CSV/CurveCsv 日志文件查询工艺历史数据。
    /// CSV 格式：包含元数据头 + CurveCsv 中的点数据。
    /// </summary>
    [Singleton]
    public sealed class CsvProcessHistoryQuery
    {
        private readonly ILogService _logger;
        /// <summary>
        /// Resolved once in the constructor, so this singleton does not see a later change to the
        /// process-curve directory setting.
        /// </summary>
        private readonly string _logDirectory;
        /// <summary>
        /// Used both in the process_*.csv search pattern and to find the eight date characters
        /// right after it in ExtractDateFromFileName.
        /// </summary>
        private const string FilePrefix = "process_";

        public CsvProcessHistoryQuery(ILogService logger, LogStoragePathResolver logStoragePathResolver)
        {
            _logger = logger;
            _logDirectory = logStoragePathResolver.ResolveDirectory(LogStorageKind.ProcessCurve);
        }

        /// <summary>
        /// 按时间范围查询工艺历史运行概要
        /// </summary>
        public IReadOnlyList<ProcessRunSummary> GetRuns(DateTime from, DateTime to)
        {
            if (!Directory.Exists(_logDirectory))
                return Array.Empty<ProcessRunSummary>();

            var results = new List<ProcessRunSummary>();
            // Searches all subdirectories on every call, and each file whose name date passes the
            // filter below is read in full by ParseRunSummary.
            var files = Directory.GetFiles(_logDirectory, $"{FilePrefix}*.csv", SearchOption.AllDirectories);

            foreach (var file in files)
            {
                // 从文件名提取日期：process_yyyyMMdd_BatchId_RecipeName.csv
                var fileDate = ExtractDateFromFileName(file);
                // A file whose name has no valid yyyyMMdd after the prefix is skipped without
                // being opened.
                if (fileDate == DateTime.MinValue)
                    continue;
                // The name date is only a pre-filter. Files dated from the day of from through the
                // day after to's date are kept, and the StartTime check below makes the final
                // decision.
                if (fileDate.Date < from.Date || fileDate.Date > to.Date.AddDays(1))
                    continue;

                try
                {
                    var summary = ParseRunSummary(file);
                    // The upper bound is midnight at the end of to's day, not to itself. If to is
                    // 14:00, a run that starts at 18:00 on the same day still matches. A null
                    // summary means the file had no #Meta line.
                    if (summary is not null && summary.StartTime >= from && summary.StartTime <= to.Date.AddDays(1))
                        results.Add(summary);
                }
                catch (Exception ex)
                {
                    // A parse or I/O failure drops only this file, and the scan continues with the
                    // rest.
                    _logger.Warn($"解析工艺历史文件失败 [{Path.GetFileName(file)}]: {ex.Message}");
                }
            }

            // Sorted newest first, which Query relies on to pick the most recent run.
            return results.OrderByDescending(r => r.StartTime).ToList();
        }

        /// <summary>
        /// 按 ExecutionId 查询指定运行的历史曲线数据
        /// </summary>
        public IReadOnlyList<ProcessHistorySeries> QueryRun(string executionId)
        {
            // A null or empty id returns no series and skips the directory search.
            if (!Directory.Exists(_logDirectory) || string.IsNullOrEmpty(executionId))
                return Array.Empty<ProcessHistorySeries>();

            // 按文件名快速匹配 ExecutionId 的前 8 位
            string? filePath = FindFileByExecutionId(executionId);
            if (filePath == null)
                return Array.Empty<ProcessHistorySeries>();

            // Read errors from ParseCurveData are not caught here, so they reach the caller.
            return ParseCurveData(filePath);
        }

        /// <summary>
        /// 按时间范围查询工艺历史数据（兼容旧接口，返回第一个匹配的运行）
        /// </summary>
        public IReadOnlyList<ProcessHistorySeries> Query(DateTime from, DateTime to)
        {
            var runs = GetRuns(from, to);
            if (runs.Count == 0)
                return Array.Empty<ProcessHistorySeries>();

            // GetRuns sorts by StartTime descending, so this is the latest run in the range, not
            // the earliest.
            var firstRun = runs.First();
            return QueryRun(firstRun.ExecutionId);
        }

        // ═══════════════════════════════════════════════════════
        // 解析引擎
        // ═══════════════════════════════════════════════════════

        private static ProcessRunSummary? ParseRunSummary(string filePath)
        {
            // The whole file is read in one pass because #Meta, #End and data lines are recognised
            // wherever they occur. sampleCount stays -1 until an #End:SampleCount line parses.
            var summary = new ProcessRunSummary { FilePath = filePath };
            bool hasMeta = false;
            int sampleCount = -1;
            bool hasCurveHint = false;

            using var reader = new StreamReader(filePath, Encoding.UTF8);
            string? line;
            while ((line = reader.ReadLine()) is not null)
            {
                // 解析元数据行
                if (line.StartsWith("#Meta:", StringComparison.Ordinal))
                {
                    hasMeta = true;
                    ParseMetaLine(line, summary);
                    continue;
                }

                // 解析结束行（包含样本数量和统计信息）
                if (line.StartsWith("#End:", StringComparison.Ordinal))
                {
                    // 提取样本数量用于判断是否有曲线数据
                    if (line.StartsWith("#End:SampleCount=", StringComparison.Ordinal))
                    {
                        // SampleCount is handled here and never reaches ParseEndLine. A
                        // non-numeric value leaves sampleCount at -1.
                        if (int.TryParse(line["#End:SampleCount=".Length..], out var count))
                            sampleCount = count;
                        continue;
                    }
                    ParseEndLine(line, summary);
                    continue;
                }

                // 如果数据区域有有效数值（跳过标题行），说明可能有曲线
                if (hasMeta && !line.StartsWith("#") && !line.StartsWith("Timestamp"))
                {
                    // Data rows are inspected only after the first #Meta line, and checking stops
                    // once one numeric row is found. The Timestamp header row is excluded by its
                    // prefix.
                    if (!hasCurveHint)
                    {
                        hasCurveHint = HasNumericValue(line);
                    }
                }
            }

            // A file without any #Meta line is not treated as a run. An explicit SampleCount of 0
            // makes HasCurves false even when numeric rows exist; only a missing or negative count
            // falls back to the data-row hint.
            if (!hasMeta) return null;
            // 如果 SampleCount > 0 或者找到了数值数据，都认为有曲线
            summary.HasCurves = sampleCount > 0 || (sampleCount < 0 && hasCurveHint);

            // A nonzero TotalDurationSec is kept. EndTime minus StartTime is used only when that
            // line was missing or gave zero, so a start at 10:00 and an end at 10:45 give 45
            // minutes.
            if (summary.EndTime.HasValue && summary.Duration == TimeSpan.Zero)
                summary.Duration = summary.EndTime.Value - summary.StartTime;

            // 如果没有批次号，用启动时间代替
            if (string.IsNullOrEmpty(summary.BatchId))
                summary.BatchId = summary.StartTime.ToString("yyyyMMdd");

            return summary;
        }

        /// <summary>
        /// 判断数据行是否有数值（SV 或 PV 至少一个有值）
        /// </summary>
        private static bool HasNumericValue(string dataLine)
        {
            // Columns are zero-based: index 3 is SV and index 4 is PV, so rows with fewer than
            // five fields never count. For "t,x,T1,,25.3" the empty SV fails but the PV parses, so
            // the result is true.
            var parts = dataLine.Split(',');
            if (parts.Length < 5) return false;
            
            // 检查 SV (第3列) 或 PV (第4列) 是否有有效数值
            bool hasSv = !string.IsNullOrEmpty(parts[3]) && 
                         double.TryParse(parts[3], NumberStyles.Float, CultureInfo.InvariantCulture, out _);
            bool hasPv = !string.IsNullOrEmpty(parts[4]) && 
                         double.TryParse(parts[4], NumberStyles.Float, CultureInfo.InvariantCulture, out _);
            
            return hasSv || hasPv;
        }

        private static void ParseMetaLine(string line, ProcessRunSummary summary)
        {
            // Splits on the first '=' only, so a value may itself contain '='. Unknown keys are
            // ignored, and a repeated key overwrites the earlier value.
            var content = line[6..]; // strip "#Meta:"
            var separator = content.IndexOf('=');
            if (separator < 0) return;
            var key = content[..separator];
            var value = content[(separator + 1)..];

            switch (key)
            {
                case "ExecutionId": summary.ExecutionId = value; break;
                case "BatchId": summary.BatchId = value; break;
                case "RunNumber": if (int.TryParse(value, out var rn)) summary.RunNumber = rn; break;
                case "RecipeName": summary.RecipeName = value; break;
                case "DriverName": summary.DriverName = value; break;
                // With RoundtripKind a trailing Z or an offset is honoured. ToLocalTime then
                // converts UTC and Unspecified values to local time and leaves Local values as
                // they are. An unparseable value leaves StartTime unchanged.
                case "StartTime": if (DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var st)) summary.StartTime = st.ToLocalTime(); break;
            }
        }

        private static void ParseEndLine(string line, ProcessRunSummary summary)
        {
            // Uses the same first-'=' split as ParseMetaLine, after removing the five-character
            // #End: prefix.
            var content = line[5..];
            var separator = content.IndexOf('=');
            if (separator < 0) return;
            var key = content[..separator];
            var value = content[(separator + 1)..];

            switch (key)
            {
                case "EndTime": if (DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var et)) summary.EndTime = et.ToLocalTime(); break;
                // Only "True" in any letter case counts as success; any other text, including 1,
                // sets it to false.
                case "Success": summary.Success = string.Equals(value, "True", StringComparison.OrdinalIgnoreCase); break;
                // A number too large for TimeSpan makes FromSeconds throw. GetRuns catches that,
                // logs it and skips the file.
                case "TotalDurationSec": if (double.TryParse(value, CultureInfo.InvariantCulture, out var d)) summary.Duration = TimeSpan.FromSeconds(d); break;
                case "ErrorMessage": summary.ErrorMessage = value; break;
            }
        }

        /// <summary>
        /// 从 CurveCsv 格式解析数据（跳过 # 前缀的元数据行）
        /// </summary>
        private IReadOnlyList<ProcessHistorySeries> ParseCurveData(string filePath)
        {
            // Points are grouped by the target in column index 2, using case-sensitive keys, and
            // each list keeps the rows' file order.
            var svPoints = new Dictionary<string, List<ProcessHistoryPoint>>();
            var pvPoints = new Dictionary<string, List<ProcessHistoryPoint>>();

            using var reader = new StreamReader(filePath, Encoding.UTF8);
            string? line;
            while ((line = reader.ReadLine()) is not null)
            {
                if (line.StartsWith("#") || line.StartsWith("Timestamp"))
                    continue;

                var parts = line.Split(',');
                if (parts.Length < 5) continue;

                // A row whose first column is not a timestamp is skipped completely. Here
                // timestamps are parsed without any kind conversion, unlike StartTime.
                if (!DateTime.TryParse(parts[0], CultureInfo.InvariantCulture, DateTimeStyles.None, out var ts))
                    continue;

                var target = parts[2];

                // SV
                if (double.TryParse(parts[3], CultureInfo.InvariantCulture, out var sv))
                {
                    if (!svPoints.TryGetValue(target, out var svList))
                    {
                        svList = new List<ProcessHistoryPoint>();
                        svPoints[target] = svList;
                    }
                    // An empty or non-numeric SV adds no point, but the same row's PV is still
                    // read, so a target can end up with only one of its two series.
                    svList.Add(new ProcessHistoryPoint { Timestamp = ts, Value = sv });
                }

                // PV
                if (!string.IsNullOrEmpty(parts[4]) && double.TryParse(parts[4], CultureInfo.InvariantCulture, out var pv))
                {
                    if (!pvPoints.TryGetValue(target, out var pvList))
                    {
                        pvList = new List<ProcessHistoryPoint>();
                        pvPoints[target] = pvList;
                    }
                    pvList.Add(new ProcessHistoryPoint { Timestamp = ts, Value = pv });
                }
            }

            var series = new List<ProcessHistorySeries>();
            // Each target yields "<target> SV" and/or "<target> PV", with SV first. The row
            // "ts,a,T1,100,98.5" adds one point each to "T1 SV" and "T1 PV".
            var allTargets = svPoints.Keys.Union(pvPoints.Keys).ToList();
            foreach (var target in allTargets)
            {
                if (svPoints.TryGetValue(target, out var svList))
                {
                    series.Add(new ProcessHistorySeries
                    {
                        Name = $"{target} SV",
                        Points = svList
                    });
                }
                if (pvPoints.TryGetValue(target, out var pvList))
                {
                    series.Add(new ProcessHistorySeries
                    {
                        Name = $"{target} PV",
                        Points = pvList
                    });
                }
            }

            return series;
        }

        /// <summary>
        /// Makes two passes over the same file list. The first matches a short form of the id
        /// against file names without opening any file; the second opens files only if no name
        /// matched.
        /// </summary>
        private string? FindFileByExecutionId(string executionId)
        {
            // Ids of eight or more characters lose their hyphens and keep their first eight
            // characters, so 1a2b3c4d-5e6f-… becomes 1a2b3c4d; shorter ids are used whole. The
            // first file name containing it, ignoring case, is returned.
            var files = Directory.GetFiles(_logDirectory, $"{FilePrefix}*.csv", SearchOption.AllDirectories);
            
            // 尝试文件名匹配（文件名格式：process_yyyyMMdd_BatchId_RecipeName.csv）
            var shortId = executionId.Length >= 8 ? executionId.Replace("-", "")[..8] : executionId;
            foreach (var file in files)
            {
                var name = Path.GetFileNameWithoutExtension(file);
                // 参考指令写入的文件名通常包含 executionId 的某种形式
                if (name.Contains(shortId, StringComparison.OrdinalIgnoreCase))
                    return file;
            }

            // 回退：在全部文件中搜索前 10 行包含匹配 ExecutionId 的文件
            foreach (var file in files)
            {
                try
                {
                    using var reader = new StreamReader(file, Encoding.UTF8);
                    // Only the first ten lines are read. The full id is matched as a
                    // case-insensitive substring of the #Meta:ExecutionId line.
                    for (int i = 0; i < 10; i++)
                    {
                        var line = reader.ReadLine();
                        if (line == null) break;
                        if (line.StartsWith("#Meta:ExecutionId=") && line.Contains(executionId, StringComparison.OrdinalIgnoreCase))
                            return file;
                    }
                }
                catch { /* skip */ }
            }

            // Null means neither pass matched, and QueryRun then returns no series.
            return null;
        }

        private static DateTime ExtractDateFromFileName(string filePath)
        {
            // Takes the eight characters after the prefix. A name that is too short, or whose
            // slice is not exactly yyyyMMdd, returns DateTime.MinValue, which GetRuns skips.
            var name = Path.GetFileNameWithoutExtension(filePath);
            // process_yyyyMMdd_...
            if (name.Length >= FilePrefix.Length + 8)
            {
                var datePart = name[FilePrefix.Length..(FilePrefix.Length + 8)];
                if (DateTime.TryParseExact(datePart, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
                    return date;
            }
            return DateTime.MinValue;
        }
    }
}
