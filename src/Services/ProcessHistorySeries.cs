using System;
using System.Collections.Generic;

namespace Plugin.Platform.Logger.Services;

/// <summary>历史工艺曲线图表数据集。</summary>
public sealed class ProcessHistorySeries
{
    /// <summary>数据集名称。</summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>数据点。</summary>
    public IReadOnlyList<ProcessHistoryPoint> Points { get; set; } = Array.Empty<ProcessHistoryPoint>();
}
