/*
 * Turns structured log event codes and their key=value arguments into display text by looking up
 * the resource key LogEvt.<normalized code> and rendering its template with those arguments.
 */
using SDM.Plugin.SDK.Logging;
using SDM.UI.Foundation.Localization;

namespace Plugin.Platform.Logger.Services;

/// <summary>
/// 日志结构化代码 → 显示文本。
/// 解析 <c>code{key=value;...}</c> 载荷，用当前语言资源模板渲染，
/// 显示文本在渲染时生成（语言切换后重渲染即可），不产生批量 UI 副本。
/// </summary>
public static class LogEventDisplay
{
    public static string ResourceKey(string code)
        => "LogEvt." + LogEvent.NormalizeCode(code);

    /// <summary>渲染一条 <c>@@LE:</c> 系统日志消息；非载荷文本原样返回。</summary>
    public static string FormatSystemMessage(string? rawMessage)
    {
        // A null message becomes an empty string; any other text that is not an event payload is
        // returned as it is.
        if (!LogEvent.TryParse(rawMessage, out var code, out var args))
            return rawMessage ?? string.Empty;
        return FormatCode(code, args);
    }

    public static string FormatCode(string code, IReadOnlyDictionary<string, string>? args)
    {
        var key = ResourceKey(code);
        var template = Loc.T(key, code);
        return LogEvent.RenderTemplate(template, args);
    }

    /// <summary>操作日志 Action 列为载荷目录码，detail 为载荷。</summary>
    public static string FormatOperationAction(string action, string? detail)
    {
        // A blank action yields empty text and no resource lookup.
        if (string.IsNullOrWhiteSpace(action))
            return string.Empty;
        return FormatCode(action, LogEvent.ParseDetail(detail));
    }
}
