using System;

namespace Plugin.Platform.Logger.Services;

/// <summary>历史工艺曲线图表点。</summary>
public sealed class ProcessHistoryPoint
{
    /// <summary>采样时间。</summary>
    public DateTime Timestamp { get; set; }

    /// <summary>采样值。</summary>
    public double Value { get; set; }
}
