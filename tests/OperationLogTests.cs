/*
 * Tests the operation log store and its view model. Rows are written through IOperationLogger and
 * read back newest first from the history database. Reads are filtered by inclusive time bounds,
 * by category and by the MaxLogCount cap taken from the live settings. Other tests cover clearing,
 * CSV export, importing legacy daily text files on construction, retention cleanup, and the view
 * model's day ranges, display text, summary and clear command.
 */
using Plugin.Platform.Logger.Services;
using Plugin.Platform.Logger.Wpf.ViewModels;
using SDM.Plugin.SDK.Logging;

namespace Plugin.Platform.Logger.Tests;

public class OperationLogTests
{
    /// <summary>
    /// Midnight two days ago, well inside the retention window.
    /// </summary>
    private static readonly DateTime Day = DateTime.Today.AddDays(-2);

    /// <summary>
    /// Logs one row per tuple at Day plus the minute and names each action A followed by the
    /// minute, so (20, "X") becomes A20 at 00:20.
    /// </summary>
    private static IOperationLogger Seed(TestHost host, params (int Minute, string Category)[] rows)
    {
        var logger = host.Get<IOperationLogger>();
        foreach (var (minute, category) in rows)
        {
            logger.Log(new OperationLogEntry { Timestamp = Day.AddMinutes(minute), Category = category, Action = "A" + minute });
        }
        return logger;
    }

    [Fact]
    public void Log_ThenGetLogs_ReturnsTheRowsNewestFirst()
    {
        using var host = new TestHost();
        var logger = host.Get<IOperationLogger>();

        logger.Log(new OperationLogEntry
        {
            Timestamp = Day.AddHours(1), Category = "Recipe", Action = "Save", Detail = "d", User = "op", ControlName = "SaveButton", ControlType = "Button",
        });
        // The four-string overload stamps the current time, so this row sorts before the one from
        // two days ago.
        logger.Log("Login", "SignIn", "ok", "admin");

        var logs = logger.GetLogs();
        Assert.Equal(new[] { "SignIn", "Save" }, logs.Select(l => l.Action));
        Assert.Equal(("Login", "ok", "admin"), (logs[0].Category, logs[0].Detail, logs[0].User));
        var saved = logs[1];
        Assert.Equal((Day.AddHours(1), "Recipe", "d", "op", "SaveButton", "Button"),
            (saved.Timestamp, saved.Category, saved.Detail, saved.User, saved.ControlName, saved.ControlType));
        // Rows are stored in history.db under the history path.
        Assert.True(File.Exists(host.Paths.GetHistoryPath("history.db")));
    }

    [Fact]
    public void GetLogs_KeepsInclusiveBoundsTheCategoryAndTheMaxLogCountCap()
    {
        using var host = new TestHost();
        var logger = Seed(host, (0, "X"), (10, "Y"), (20, "X"), (30, "X"));

        // Both bounds are inclusive: minutes 10 and 20 come back, and minutes 0 and 30 do not.
        Assert.Equal(new[] { "A20", "A10" }, logger.GetLogs(Day.AddMinutes(10), Day.AddMinutes(20)).Select(l => l.Action));
        Assert.Equal(new[] { "A30", "A20", "A0" }, logger.GetLogs(category: "X").Select(l => l.Action));

        // The cap is read from the live settings at query time and keeps the newest rows.
        host.Get<DefaultLogSettingsService>().Settings.MaxLogCount = 2;
        Assert.Equal(new[] { "A30", "A20" }, logger.GetLogs().Select(l => l.Action));
    }

    [Fact]
    public void Clear_DeletesUpToAndIncludingBefore_OrEverything()
    {
        using var host = new TestHost();
        var logger = Seed(host, (0, "X"), (10, "X"), (20, "X"));

        // Rows at or before the given time go, here minutes 0 and 10; with no argument every row
        // goes.
        logger.Clear(Day.AddMinutes(10));
        Assert.Equal(new[] { "A20" }, logger.GetLogs().Select(l => l.Action));

        logger.Clear();
        Assert.Empty(logger.GetLogs());
    }

    [Fact]
    public async Task ExportAsync_WritesUtf8CsvWithQuoting()
    {
        using var host = new TestHost();
        var logger = host.Get<IOperationLogger>();
        logger.Log(new OperationLogEntry { Timestamp = Day, Category = "a,b", Action = "say \"hi\"", Detail = "line1\nline2", User = "u" });
        var path = Path.Combine(host.Root, "export.csv");

        await logger.ExportAsync(path);

        var bytes = File.ReadAllBytes(path);
        // The file must start with the UTF-8 byte order mark.
        Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, bytes[..3]);
        // Fields with a comma, quote or line break are quoted with inner quotes doubled, the
        // timestamp keeps milliseconds, and unset control fields give empty trailing columns.
        Assert.Equal(
            "时间,分类,操作,详情,用户,控件名,控件类型" + Environment.NewLine +
            $"{Day:yyyy-MM-dd HH:mm:ss.fff},\"a,b\",\"say \"\"hi\"\"\",\"line1\nline2\",u,," + Environment.NewLine,
            File.ReadAllText(path));
    }

    [Fact]
    public void Construction_ImportsLegacyFilesInsideTheRetentionWindowOnly()
    {
        using var host = new TestHost();
        var folder = host.Paths.GetLogsPath("Operation");
        Directory.CreateDirectory(folder);
        var recent = Path.Combine(folder, $"operation_{Day:yyyyMMdd}.log");
        var old = Path.Combine(folder, $"operation_{DateTime.Today.AddDays(-400):yyyyMMdd}.log");
        // Legacy rows are tab-separated time, category, action, detail and user. A line with one
        // field is skipped, and a line with an unreadable time still imports, stamped at the file
        // date's midnight with no detail or user.
        File.WriteAllLines(recent, new[] { "08:30:00.250\tRecipe\tLoad\tR1\top", "not a row", "bad-time\tAlarm\tReset" });
        File.WriteAllLines(old, new[] { "08:00:00.000\tOld\tGone" });

        // Resolving the logger runs the import, which takes only the file dated inside the
        // retention window.
        var logs = host.Get<IOperationLogger>().GetLogs();

        Assert.Equal(new[] { ("Recipe", "Load", "R1", "op", Day.AddHours(8.5).AddMilliseconds(250)), ("Alarm", "Reset", null, null, Day) },
            logs.Select(l => (l.Category, l.Action, l.Detail, l.User, l.Timestamp)));
        // An imported file is renamed with an .imported suffix, and the file 400 days old is left
        // untouched.
        Assert.False(File.Exists(recent));
        Assert.True(File.Exists(recent + ".imported"));
        Assert.True(File.Exists(old));
    }

    [Fact]
    public void CleanupExpired_DeletesRowsBeforeMidnightRetentionDaysAgo_UnlessSwitchedOff()
    {
        using var host = new TestHost();
        var settings = host.Get<DefaultLogSettingsService>().Settings;
        var logger = (OperationLogger)host.Get<IOperationLogger>();
        // The cutoff is midnight RetentionDays ago: a row exactly on it stays, and one a
        // millisecond earlier is deleted.
        var cutoff = DateTime.Today.AddDays(-settings.RetentionDays);
        logger.Log(new OperationLogEntry { Timestamp = cutoff, Action = "kept" });
        logger.Log(new OperationLogEntry { Timestamp = cutoff.AddMilliseconds(-1), Action = "expired" });

        // With automatic cleanup off, CleanupExpired deletes nothing.
        settings.AutoCleanupEnabled = false;
        logger.CleanupExpired();
        Assert.Equal(2, logger.GetLogs().Count);

        settings.AutoCleanupEnabled = true;
        logger.CleanupExpired();
        Assert.Equal(new[] { "kept" }, logger.GetLogs().Select(l => l.Action));
    }

    [Fact]
    public void ViewModel_LoadsWholeDaysSummarizesRendersActionsAndClears()
    {
        using var host = new TestHost();
        var logger = host.Get<IOperationLogger>();
        // Rows at 09:00, 10:00 and the last millisecond of Day, plus rows a day before and at the
        // next midnight, test the whole-day bounds.
        logger.Log(new OperationLogEntry { Timestamp = Day.AddHours(9), Category = "Recipe", Action = "Recipe.Saved", Detail = "name=R7;user=op" });
        logger.Log(new OperationLogEntry { Timestamp = Day.AddHours(10), Category = "Recipe", Action = "Door.Opened", Detail = "side=left" });
        logger.Log(new OperationLogEntry { Timestamp = Day.AddDays(1).AddMilliseconds(-1), Category = "Login", Action = "SignIn", Detail = "plain text" });
        logger.Log(new OperationLogEntry { Timestamp = Day.AddDays(-1), Category = "Early", Action = "Outside" });
        logger.Log(new OperationLogEntry { Timestamp = Day.AddDays(1), Category = "Late", Action = "NextMidnight" });
        var vm = host.Get<OperationLogViewModel>();
        // HasNoRecords is already false right after resolving, before any range is applied.
        Assert.False(vm.HasNoRecords);
        // A load counts as finished once the condition holds and RefreshCommand can execute again.
        void Loaded(Func<bool> condition) => TestHost.Eventually(() => condition() && vm.RefreshCommand.CanExecute(null));

        // The range is given end first and with times of day, yet it must cover all of Day: the
        // three rows on Day load, and the previous day and the next midnight do not.
        vm.ApplyDateRange(Day.AddHours(12), Day.AddHours(1));
        Loaded(() => vm.Logs.Count >= 3);
        Assert.DoesNotContain(vm.Logs, l => l.Action == "NextMidnight");

        // Rows show newest first: a Recipe.Saved row with key=value detail becomes a sentence
        // built from name and user, another key=value detail shows as empty, and plain text stays
        // as it is.
        Assert.Equal(new[] { ("SignIn", "plain text"), ("Door.Opened", ""), ("保存配方 R7（op）", "") },
            vm.Logs.Select(l => (l.DisplayAction, l.DisplayDetail)));
        // The summary gives the total, the count per category and the loaded date range.
        Assert.Equal($"共 3 条  |  Recipe 2  |  Login 1  |  {Day:yyyy-MM-dd} ~ {Day:yyyy-MM-dd}", vm.SummaryText);

        // Last 7 days runs from seven days ago to today, so the earlier and next-midnight rows
        // join, giving five.
        vm.SelectLast7DaysCommand.Execute(null);
        Assert.True(vm.IsLast7DaysRange);
        Assert.False(vm.IsTodayRange);
        Loaded(() => vm.Logs.Count == 5);

        // Clearing empties the store, and the summary then holds only the count and the range.
        vm.ClearCommand.Execute(null);
        Loaded(() => vm.HasNoRecords);
        Assert.Empty(logger.GetLogs());
        Assert.Equal($"共 0 条  |  {DateTime.Today.AddDays(-7):yyyy-MM-dd} ~ {DateTime.Today:yyyy-MM-dd}", vm.SummaryText);
    }
}
