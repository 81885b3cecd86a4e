using System;

namespace Plugin.Platform.Logger.Services;

/// <summary>System 日志行解析结果。</summary>
public sealed record ParsedSystemLogLine(
    DateTime Timestamp,
    string Level,
    string Logger,
    string Message,
    string? Exception,
    string? EventCode);
