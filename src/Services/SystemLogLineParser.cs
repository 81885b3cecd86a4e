using System;
using System.Globalization;
using System.Linq;

namespace Plugin.Platform.Logger.Services;

/// <summary>
/// 解析系统日志行。
///
/// 6 段及以上：时间戳 | 级别 | 类别 | … | … | 来源 | 消息；
/// 5 段：时间戳 | 级别 | 类别 | 来源 | 消息；4 段：时间戳 | 级别 | 类别 | 来源（无消息）。
/// </summary>
public static class SystemLogLineParser
{
    /// <summary>解析系统日志行，无法解析时返回 null。</summary>
    public static ParsedSystemLogLine? Parse(string line)
    {
        if (string.IsNullOrWhiteSpace(line)) return null;

        // The separator includes the spaces, so a bare '|' in a field does not split it.
        var parts = line.Split(" | ");
        if (parts.Length < 4) return null;

        if (!DateTime.TryParse(parts[0], CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var timestamp))
            return null;

        string level;
        string module;
        string source;
        string message;
        // With six or more parts, fields 3 and 4 are skipped, and everything after field 5 is
        // joined back as the message. A " | " inside the message therefore survives.
        if (parts.Length >= 6)
        {
            level = parts[1].Trim();
            module = parts[2].Trim();
            source = parts[5].Trim();
            message = parts.Length > 6 ? string.Join(" | ", parts.Skip(6)).Trim() : string.Empty;
        }
        else if (parts.Length == 5)
        {
            level = parts[1].Trim();
            module = parts[2].Trim();
            source = parts[3].Trim();
            message = parts[4].Trim();
        }
        else
        {
            level = parts[1].Trim();
            module = parts[2].Trim();
            source = parts[3].Trim();
            message = string.Empty;
        }

        // 来源字段若为结构化事件，取出其解析结果。
        string? eventCode = null;
        // When the source holds a structured event, its code goes into EventCode and Message keeps
        // the raw text.
        if (SDM.Plugin.SDK.Logging.LogEvent.TryParse(source, out var code, out _))
            eventCode = code;

        // Positionally: source becomes the record's Message, and the text after it its Exception.
        return new ParsedSystemLogLine(timestamp, level, module, source, message, eventCode);
    }
}
