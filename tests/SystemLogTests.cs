/*
 * Tests the system log view model and its line parser against day files written by the host's own
 * FileLogService in a temporary TestHost. Each load test pins the log clock to fixed past times,
 * asks the view model for a date range, then waits on the status text for the background load to
 * finish.
 */
using Plugin.Platform.Logger.Services;
using Plugin.Platform.Logger.Wpf.ViewModels;
using SDM.UI.Foundation.Mvvm;

namespace Plugin.Platform.Logger.Tests;

public class SystemLogTests
{
    private static readonly DateTime Day1 = DateTime.Today.AddDays(-10);
    private static readonly DateTime Day2 = DateTime.Today.AddDays(-9);

    /// <summary>
    /// Fixes the clock for a single write, so the entry lands in that day's file with that
    /// timestamp, then returns the clock to real time for later writes.
    /// </summary>
    private static void WriteAt(TestHost host, DateTime time, Action<SDM.Host.FileLogService> write)
    {
        host.Log.Clock = () => time;
        write(host.Log);
        host.Log.Clock = () => DateTime.Now;
    }

    /// <summary>
    /// ApplyDateRange starts the load without awaiting it, so this waits until the status text
    /// differs from both its previous value and the loading message.
    /// </summary>
    private static SystemLogViewModel Load(TestHost host, DateTime from, DateTime to, bool diagnosticOnly = false)
    {
        var vm = host.Get<SystemLogViewModel>();
        var before = vm.StatusText;
        vm.ApplyDateRange(from, to, diagnosticOnly);
        TestHost.Eventually(() => vm.StatusText != before && vm.StatusText != "正在加载系统日志...");
        return vm;
    }

    [Fact]
    public void Load_ReadsWhatTheHostLoggedOnTwoDays()
    {
        using var host = new TestHost();
        WriteAt(host, Day1.AddHours(9), log => log.Info("started"));
        WriteAt(host, Day1.AddHours(10), log => log.Warn("disk low"));
        WriteAt(host, Day2.AddHours(8), log => log.Error("failed", new InvalidOperationException("boom")));

        // An end time of 01:00 on Day2 still admits the 08:00 entry. The expected order puts
        // Day2's entry before Day1's, while Day1's two keep their written order. The exception
        // shows as type and message.
        var vm = Load(host, Day1, Day2.AddHours(1));

        Assert.Equal(
            new[]
            {
                (Day2.AddHours(8), "ERROR", "SDM", "failed", "System.InvalidOperationException: boom", LogVisualTone.Error),
                (Day1.AddHours(9), "INFO", "SDM", "started", "", LogVisualTone.Normal),
                (Day1.AddHours(10), "WARN", "SDM", "disk low", "", LogVisualTone.Warning),
            },
            vm.Entries.Select(e => (e.Timestamp, e.Level, e.Logger, e.DisplayMessage, e.Exception, e.VisualTone)));
        Assert.Equal("已加载 3 条系统日志。", vm.StatusText);
        Assert.False(vm.IsEmpty);
    }

    [Fact]
    public void Parser_ReadsFourFiveAndSixPartLines_AndSkipsOthers()
    {
        // A four-field line is timestamp with milliseconds, level, logger and message; a fifth
        // field becomes the exception.
        var four = SystemLogLineParser.Parse("2026-01-05 08:00:00.125 | INFO | Host | plain message")!;
        Assert.Equal((new DateTime(2026, 1, 5, 8, 0, 0, 125), "INFO", "Host", "plain message", ""),
            (four.Timestamp, four.Level, four.Logger, four.Message, four.Exception));

        var five = SystemLogLineParser.Parse("2026-01-05 08:00:00.000 | ERROR | Host | failed | System.Exception: x")!;
        Assert.Equal(("failed", "System.Exception: x"), (five.Message, five.Exception));

        // In the longer layout the two fields after the logger are passed over, the sixth is the
        // message, and everything after it, pipes included, is rejoined as the exception.
        var seven = SystemLogLineParser.Parse("2026-01-05 08:00:00.000 | FATAL | Host | t1 | 42 | crashed | Outer | inner")!;
        Assert.Equal(("FATAL", "Host", "crashed", "Outer | inner"), (seven.Level, seven.Logger, seven.Message, seven.Exception));

        // Fewer than four fields, an unparsable timestamp or a blank line each yield null.
        Assert.Null(SystemLogLineParser.Parse("2026-01-05 08:00:00.000 | INFO | Host"));
        Assert.Null(SystemLogLineParser.Parse("not a time | INFO | Host | message"));
        Assert.Null(SystemLogLineParser.Parse("   "));
    }

    [Fact]
    public void Load_KeepsWholeDaysFromFromDateToToDate()
    {
        using var host = new TestHost();
        WriteAt(host, Day1.AddMilliseconds(-1), log => log.Info("before"));
        WriteAt(host, Day1, log => log.Info("first"));
        WriteAt(host, Day2.AddDays(1).AddMilliseconds(-1), log => log.Info("last"));
        WriteAt(host, Day2.AddDays(1), log => log.Info("after"));

        // The range widens to whole days: 12:00 on Day1 still keeps the midnight entry, and 01:00
        // on Day2 keeps 23:59:59.999. The millisecond before Day1 and the midnight after Day2 fall
        // outside.
        var vm = Load(host, Day1.AddHours(12), Day2.AddHours(1));
        Assert.Equal(new[] { "last", "first" }, vm.Entries.Select(e => e.Message));

        var empty = Load(host, Day1.AddDays(-30), Day1.AddDays(-20));
        Assert.True(empty.IsEmpty);
        Assert.Equal("当前时间范围内没有系统日志。", empty.StatusText);
    }

    [Fact]
    public void DiagnosticOnly_KeepsWarningsErrorsFatalsAndExceptions()
    {
        using var host = new TestHost();
        WriteAt(host, Day1.AddHours(1), log =>
        {
            log.Debug("noise");
            log.Info("info");
            log.Warn("warn");
            log.Error("error");
        });
        var directory = host.Paths.GetLogsPath("System");
        // These lines go straight into the day file, using the spellings Warning and Fatal, plus
        // an INFO line with an exception field that diagnostic mode must also keep.
        File.AppendAllLines(Path.Combine(directory, $"sdm_{Day1:yyyy-MM-dd}.log"), new[]
        {
            $"{Day1:yyyy-MM-dd} 02:00:00.000 | Warning | Host | warning",
            $"{Day1:yyyy-MM-dd} 02:00:00.000 | Fatal | Host | fatal",
            $"{Day1:yyyy-MM-dd} 02:00:00.000 | INFO | Host | info with exception | System.Exception: x",
        });

        var vm = Load(host, Day1, Day1, diagnosticOnly: true);

        // Debug and info entries are dropped, and the rest follow file order.
        Assert.Equal(new[] { "warn", "error", "warning", "fatal", "info with exception" }, vm.Entries.Select(e => e.Message));
        Assert.Equal("已加载 5 条诊断日志（仅警告、错误、致命和异常项）。", vm.StatusText);
    }

    [Fact]
    public void StructuredMessages_RenderTheirTemplate_OrShowTheCode()
    {
        using var host = new TestHost();
        WriteAt(host, Day1.AddHours(1), log =>
        {
            // A structured message carries an event code and key=value pairs in braces.
            // Recipe.Saved renders a template filled with name and user, while Door.Opened falls
            // back to showing its code.
            log.Info("@@LE:Recipe.Saved{name=R7;user=op}");
            log.Info("@@LE:Door.Opened{side=left}");
        });

        var vm = Load(host, Day1, Day1);

        Assert.Equal(new[] { ("Recipe.Saved", "保存配方 R7（op）"), ("Door.Opened", "Door.Opened") },
            vm.Entries.Select(e => (e.EventCode!, e.DisplayMessage)));
    }

    [Fact]
    public void Load_ReportsAMissingFolder()
    {
        using var host = new TestHost();
        // Pointing the system directory at a folder that doesn't exist makes the load report the
        // missing folder, not an empty range.
        host.Get<DefaultLogSettingsService>().Settings.SystemDirectory = Path.Combine(host.Root, "nowhere");

        var vm = Load(host, Day1, Day2);

        Assert.Equal("未找到系统日志目录。", vm.StatusText);
        Assert.True(vm.IsEmpty);
        Assert.Empty(vm.Entries);
    }
}
