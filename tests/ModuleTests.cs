/*
 * Tests the logger module as the host wires it, and each test builds and disposes its own
 * TestHost. They check which services and workspace tasks the container gives, and that startup
 * registers texts and writes a first system log line. They also check that the runtime participant
 * hooks the curve recorder only between start and stop. The last tests check that emergency
 * cleanup removes expired operation rows, curve files and system logs, and keeps system logs when
 * automatic cleanup is off.
 */
using SDM.Core.Abstractions;
using SDM.Plugin.SDK;
using SDM.Plugin.SDK.Logging;
using SDM.Plugin.SDK.Navigation;
using Plugin.Platform.Logger.Services;

namespace Plugin.Platform.Logger.Tests;

public class ModuleTests
{
    [Fact]
    public void Container_GivesTheModulesServicesAndWorkspaceTasks()
    {
        using var host = new TestHost();

        // The concrete logger and its interface must resolve to one instance, so rows logged
        // through either are seen by both.
        Assert.Same(host.Get<OperationLogger>(), host.Get<IOperationLogger>());
        var participant = host.Get<ISdmRuntimeParticipant>();
        // The participant is matched by type name, and the same object must also serve as the
        // storage emergency cleanup handler.
        Assert.Equal("LoggerRuntimeParticipant", participant.GetType().Name);
        Assert.Same(participant, host.Get<IStorageEmergencyCleanupHandler>());

        // Sorting by Order keeps the tuple comparison independent of registration order; both
        // tasks open the same view with different default intents.
        var tasks = host.Get<IEnumerable<WorkspaceTaskDefinition>>().OrderBy(t => t.Order).ToList();
        Assert.Equal(
            new[] { ("Records.Logs", "Workspace.Records", "OperationAudit", 30), ("Diagnose.Logs", "Workspace.Diagnose", "DiagnosticLogs", 40) },
            tasks.Select(t => (t.TaskId, t.WorkspaceId, t.DefaultIntent, t.Order)));
        Assert.All(tasks, t => Assert.Equal("Logger.LogCenter", t.ViewId));
    }

    [Fact]
    public void OnInitialized_RegistersThePluginTextsAndLogsTheLoad()
    {
        using var host = new TestHost();

        // Each key must resolve to the module's own text; an unregistered key would return the
        // fallback and fail the comparison.
        Assert.Equal(
            new[] { "日志中心", "日志行为", "最大日志条数", "自动清理过期日志", "日志保留天数" },
            new[] { "LogCenter.Title", "Log.Group.Behavior", "Log.MaxLogCount", "Log.AutoCleanupEnabled", "Log.RetentionDays" }
                .Select(key => host.Localization.GetText(key, "missing")));
        // The first system log line must be the load message, stamped with millisecond time at
        // INFO level under the SDM source.
        Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\.\d{3} \| INFO \| SDM \| 日志中心模块加载完成$", host.SystemLogText().Split('\n')[0]);
    }

    [Fact]
    public async Task RuntimeParticipant_AttachesTheRecorderOnStart_AndDetachesOnStop()
    {
        using var host = new TestHost();
        // Run starts and completes one confirmed PM1 execution through the process-curve test
        // helpers.
        void Run() => ProcessCurveTests.Complete(host, "PM1", ProcessCurveTests.Start(host, "PM1"));

        Run();
        // Before the runtime is started the recorder does not react to process events, so no curve
        // file exists.
        Assert.Empty(ProcessCurveTests.CurveFiles(host));

        // Once the runtime has started, a run writes one file and the subscription is logged.
        ProcessCurveTests.StartRuntime(host);
        Run();
        Assert.Single(ProcessCurveTests.CurveFiles(host));
        Assert.Contains("工艺曲线录制器已订阅制程事件", host.SystemLogText());

        // After StopAsync a third run adds no file, so stopping detaches the recorder.
        await host.Get<ISdmRuntimeParticipant>().StopAsync(default);
        Run();
        Assert.Single(ProcessCurveTests.CurveFiles(host));
    }

    /// <summary>
    /// Creates the folder and two empty files and returns their paths for the cleanup assertions.
    /// </summary>
    private static (string Expired, string Current) SeedExpiredAndCurrent(string folder, string expiredName, string currentName)
    {
        Directory.CreateDirectory(folder);
        var expired = Path.Combine(folder, expiredName);
        var current = Path.Combine(folder, currentName);
        File.WriteAllText(expired, "");
        File.WriteAllText(current, "");
        return (expired, current);
    }

    [Fact]
    public void EmergencyCleanup_RemovesExpiredOperationRowsCurvesAndSystemLogs_KeepingCurrentOnes()
    {
        using var host = new TestHost();
        // Four hundred days back lies beyond the 365-day retention named in the message asserted
        // below.
        var old = DateTime.Today.AddDays(-400);
        var logger = host.Get<IOperationLogger>();
        logger.Log(new OperationLogEntry { Timestamp = old, Action = "expired" });
        logger.Log(new OperationLogEntry { Action = "current" });
        // The expired curve sits in the current month's folder, so its removal depends on the date
        // in its name and not on the folder.
        var curves = SeedExpiredAndCurrent(Path.Combine(host.Paths.GetHistoryPath("curves"), DateTime.Today.ToString("yyyy-MM")),
            $"process_{old:yyyyMMdd}_080000_00000000.csv", $"process_{DateTime.Today:yyyyMMdd}_080000_00000000.csv");
        var system = host.Paths.GetLogsPath("System");
        // Dated system logs are judged by the date in the name, and a suffixed part file from
        // yesterday must stay.
        var dated = SeedExpiredAndCurrent(system, $"sdm_{old:yyyy-MM-dd}.log", $"sdm_{DateTime.Today.AddDays(-1):yyyy-MM-dd}_1.log");
        // The same rule reaches the archive subfolder, where an undated recent file stays.
        var archived = SeedExpiredAndCurrent(Path.Combine(system, "archive"), $"sdm_{old:yyyy-MM-dd}_2.log", "sdm_recent.log");
        var undated = SeedExpiredAndCurrent(system, "sdm_old.log", "sdm_new.log");
        // Files with no date in the name are judged by last write time.
        File.SetLastWriteTime(undated.Expired, old);

        host.Get<IStorageEmergencyCleanupHandler>().Cleanup(StorageHealthLevel.Critical);

        Assert.Equal(new[] { "current" }, logger.GetLogs().Select(l => l.Action));
        foreach (var (expired, current) in new[] { curves, dated, archived, undated })
        {
            Assert.False(File.Exists(expired), expired);
            Assert.True(File.Exists(current), current);
        }
        // Three system logs go: the dated, archived and undated expired ones.
        Assert.Contains("已清理 3 个过期系统日志文件（保留 365 天）", host.SystemLogText());
    }

    [Fact]
    public void EmergencyCleanup_KeepsSystemLogsWhenCleanupIsOff()
    {
        using var host = new TestHost();
        // The switch is changed on the live settings object; even the Exhausted level then leaves
        // the expired system log in place.
        host.Get<DefaultLogSettingsService>().Settings.AutoCleanupEnabled = false;
        var system = SeedExpiredAndCurrent(host.Paths.GetLogsPath("System"), $"sdm_{DateTime.Today.AddDays(-400):yyyy-MM-dd}.log", "sdm_new.log");

        host.Get<IStorageEmergencyCleanupHandler>().Cleanup(StorageHealthLevel.Exhausted);

        Assert.True(File.Exists(system.Expired));
    }
}
