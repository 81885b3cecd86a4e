using System;

namespace Plugin.Platform.Logger.Services;

/// <summary>工艺执行摘要，对应一份 CSV 文件。</summary>
public sealed class ProcessRunSummary
{
    public int RunNumber { get; set; }
    public string ExecutionId { get; set; } = string.Empty;

    public string ShortId
    {
        get
        {
            // Dashes are removed before cutting, so a standard Guid string gives the same 8 hex
            // digits as the file name. Ids with fewer than 8 characters once dashes are removed
            // are returned unchanged.
            var compact = ExecutionId.Replace("-", "");
            if (compact.Length >= 8)
                return compact[..8];
            return ExecutionId;
        }
    }

    public string BatchId { get; set; } = string.Empty;
    public string RecipeName { get; set; } = string.Empty;
    public string DriverName { get; set; } = string.Empty;
    public DateTime StartTime { get; set; }
    public DateTime? EndTime { get; set; }
    public bool Success { get; set; }
    public TimeSpan Duration { get; set; }
    public bool HasCurves { get; set; }
    public string FilePath { get; set; } = string.Empty;
    public string? ErrorMessage { get; set; }

    /// <summary>
    /// Run numbers are padded to three digits, and a value of 0 or below shows "---". Example: run
    /// 7, 83.6 s gives "#007 … 84s".
    /// </summary>
    public string DisplayText
        => $"#{(RunNumber > 0 ? RunNumber.ToString("D3") : "---")}  " +
           $"{StartTime:HH:mm:ss}  " +
           $"{RecipeName}  " +
           $"{(Success ? "✓" : "✗")}  " +
           $"{Duration.TotalSeconds:F0}s";
}
