/*
 * Tests the process curve recorder and the CSV history query through Prism events published as the
 * process engine would. Helpers start the runtime participant, put an execution snapshot on the
 * fake process service before publishing Running, publish step and completion events, and find
 * curve files by the execution id in their names. The tests cover file layout and sampling, which
 * runs get recorded, offline values, storage health, aborts, and the archiving and deletion of old
 * files.
 */
using Plugin.Platform.Logger.Services;
using Prism.Events;
using SDM.Core.Abstractions;
using SDM.Plugin.SDK;
using SDM.Process.Abstractions;
using SDM.Process.Events;
using SDM.Process.Models;
using SDM.Variable.Models;

namespace Plugin.Platform.Logger.Tests;

public class ProcessCurveTests
{
    /// <summary>Starts the runtime participant as the host does.</summary>
    internal static void StartRuntime(TestHost host)
    {
        var participant = host.Get<ISdmRuntimeParticipant>();
        // The three phases run in this order, and each is blocked on until it finishes before the
        // next starts.
        participant.InitializeAsync(default).Wait();
        participant.StartAsync(default).Wait();
        participant.OnApplicationReadyAsync(default).Wait();
    }

    private static TestHost StartedHost()
    {
        var host = new TestHost();
        StartRuntime(host);
        return host;
    }

    /// <summary>
    /// Publishes on the host's event aggregator through the PubSubEvent of the payload type.
    /// </summary>
    private static void Publish<T>(TestHost host, T payload) => host.Events.GetEvent<PubSubEvent<T>>().Publish(payload);

    internal static Guid Start(TestHost host, string chamber, DateTime? startTime = null, bool confirmed = true)
    {
        var id = Guid.NewGuid();
        // An unconfirmed start stores a snapshot whose id differs from the published one, so the
        // snapshot does not confirm the event's execution.
        host.Processes.SetExecution(chamber, new ProcessExecutionInfo(confirmed ? id : Guid.NewGuid(), "Etch-" + chamber, startTime ?? DateTime.Now));
        Publish(host, new ProcessStatusChangedEvent(chamber, id, ProcessStatus.Running));
        return id;
    }

    private static void Step(TestHost host, string chamber, Guid id, int index, params (string Key, object Value)[] parameters)
    {
        var step = new RecipeStep();
        foreach (var (key, value) in parameters)
        {
            step.StepParams[new ParamKey(key)] = new ParamValue(value);
        }
        Publish(host, new ProcessStepStartedEvent(chamber, id, new ProcessStepInfo(index, step)));
    }

    internal static void Complete(TestHost host, string chamber, Guid id, bool success = true, string? error = null)
        => Publish(host, new ProcessCompletedEvent(chamber, id, new ProcessResult(success, error)));

    private static string CurveFolder(TestHost host) => host.Paths.GetHistoryPath("curves");

    internal static string[] CurveFiles(TestHost host)
        => Directory.Exists(CurveFolder(host)) ? Directory.GetFiles(CurveFolder(host), "process_*.csv", SearchOption.AllDirectories) : Array.Empty<string>();

    /// <summary>
    /// The file name ends with an underscore and the first eight hex digits of the id: the N form
    /// has 32 digits, and cutting "_" plus that form to 9 characters keeps the underscore and eight
    /// digits.
    /// </summary>
    private static string CurveOf(TestHost host, Guid id)
        => File.ReadAllText(Assert.Single(CurveFiles(host), f => f.EndsWith($"_{id:N}"[..9] + ".csv")));

    [Fact]
    public void ProcessEvents_WriteACurveFile_ThatTheHistoryQueryReadsBack()
    {
        using var host = StartedHost();
        var start = DateTime.Now.AddMinutes(-1);
        // The PV of the Pressure parameter is read from the variable under the Recipe/ prefix.
        host.Variables.Set("Recipe/Pressure", 1.5);

        var id = Start(host, "PM1", start);
        Step(host, "PM1", id, 0, ("Temp", "350"), ("Pressure", 2.0), ("Gas", "N2"));
        // Gives the sampling timer time to add rows after the step's first ones.
        Thread.Sleep(350);
        Complete(host, "PM1", id);

        var path = Assert.Single(CurveFiles(host));
        // The file goes into a yyyy-MM folder of the start time and is named by start time and the
        // first eight hex digits of the id.
        Assert.Equal(Path.Combine(CurveFolder(host), start.ToString("yyyy-MM"), $"process_{start:yyyyMMdd_HHmmss}_{id.ToString("N")[..8]}.csv"), path);
        var lines = File.ReadAllLines(path);
        Assert.Equal($"#Meta:ExecutionId={id}", lines[0]);
        Assert.Contains("#Meta:RecipeName=Etch-PM1", lines);
        // Eight header lines come before the column row; the first step rows hold Pressure with SV
        // 2 and PV 1.5, then Temp with SV 350 and no PV.
        Assert.Equal("Timestamp,StepIndex,Key,SV,PV,Unit", lines[8]);
        Assert.EndsWith(",0,Pressure,2,1.5,", lines[9]);
        Assert.EndsWith(",0,Temp,350,,", lines[10]);
        // Every data row of step 0 counts, including the first two, so four or more means the
        // timer sampled at least twice; the end meta must report the same count.
        var rows = lines.Count(l => !l.StartsWith('#') && l.Contains(",0,"));
        Assert.True(rows >= 4, $"the sampling timer wrote no rows after the step ({rows})");
        Assert.Contains("#End:Success=True", lines);
        Assert.Contains($"#End:SampleCount={rows}", lines);

        var query = host.Get<CsvProcessHistoryQuery>();
        // The single run is numbered 1, and its duration spans at least the minute since the
        // back-dated start.
        var run = Assert.Single(query.GetRuns(DateTime.Today.AddDays(-1), DateTime.Now));
        Assert.Equal((1, "Etch-PM1", start, true, true, null), (run.RunNumber, run.RecipeName, run.StartTime, run.Success, run.HasCurves, run.ErrorMessage));
        Assert.True(run.Duration >= TimeSpan.FromMinutes(1));
        var series = query.QueryRun(id.ToString());
        // Gas, whose value is text, gives no series; Temp has no PV series because no variable
        // backs it; and every PV point carries the 1.5 set above.
        Assert.Equal(new[] { "Pressure SV", "Pressure PV", "Temp SV" }, series.Select(s => s.Name));
        Assert.All(series[1].Points, p => Assert.Equal(1.5, p.Value));
        // The time-range query returns the same series as the query by id.
        Assert.Equal(series.Select(s => s.Name), query.Query(DateTime.Today.AddDays(-1), DateTime.Now).Select(s => s.Name));
    }

    [Fact]
    public void HistoryQuery_ListsNewestFirst_AndSkipsAMalformedFileWithAWarning()
    {
        using var host = StartedHost();
        var older = Start(host, "PM1", DateTime.Now.AddHours(-2));
        Complete(host, "PM1", older, success: false, error: "真空异常");
        var newer = Start(host, "PM1", DateTime.Now.AddHours(-1));
        Complete(host, "PM1", newer);
        var month = Path.Combine(CurveFolder(host), DateTime.Today.ToString("yyyy-MM"));
        // A hand-written file with an unreadable 1e300-second duration must be skipped and named
        // in the system log, while the valid runs are still listed.
        File.WriteAllLines(Path.Combine(month, $"process_{DateTime.Today:yyyyMMdd}_bad.csv"),
            new[] { "#Meta:RecipeName=Broken", $"#Meta:StartTime={DateTime.Now:O}", "#End:TotalDurationSec=1e300" });

        var runs = host.Get<CsvProcessHistoryQuery>().GetRuns(DateTime.Today.AddDays(-1), DateTime.Now);

        // Runs come newest first, and the failed one carries its error message.
        Assert.Equal(new[] { (newer.ToString(), true, (string?)null), (older.ToString(), false, "真空异常") },
            runs.Select(r => (r.ExecutionId, r.Success, r.ErrorMessage)));
        // The failed run had no steps and is expected to have no curves.
        Assert.False(runs[1].HasCurves);
        Assert.Contains($"解析工艺历史文件失败 [process_{DateTime.Today:yyyyMMdd}_bad.csv]", host.SystemLogText());
    }

    [Fact]
    public void ConcurrentAndUnconfirmedExecutions_AreNotRecorded()
    {
        using var host = StartedHost();
        var first = Start(host, "PM1");
        // PM2 starts while PM1 records, and PM3 starts while PM2's unrecorded run is still open;
        // neither is recorded, so only one file results.
        var second = Start(host, "PM2");
        Complete(host, "PM1", first);
        var third = Start(host, "PM3");
        Complete(host, "PM2", second);
        Complete(host, "PM3", third);
        Assert.Single(CurveFiles(host));

        // A start whose snapshot does not match the event's id opens no file.
        var unconfirmed = Start(host, "PM1", confirmed: false);
        Assert.Single(CurveFiles(host));
        Complete(host, "PM1", unconfirmed);

        var next = Start(host, "PM2");
        Complete(host, "PM2", next);
        Assert.Equal(2, CurveFiles(host).Length);
        // Run numbers count recorded runs only, so the next recorded run is number 2.
        Assert.Contains("#Meta:RunNumber=2", CurveOf(host, next));

        // A late Running event for an already completed run with no snapshot left must not block
        // the next start on PM1.
        host.Processes.SetExecution("PM2", null);
        Publish(host, new ProcessStatusChangedEvent("PM2", next, ProcessStatus.Running));
        var afterLateSnapshot = Start(host, "PM1");
        Complete(host, "PM1", afterLateSnapshot);
        Assert.Equal(3, CurveFiles(host).Length);
    }

    [Fact]
    public void OfflinePv_IsWrittenEmpty()
    {
        using var host = StartedHost();
        // An Offline variable gives an empty PV, while the step's SV is still written.
        host.Variables.Set("Recipe/Flow", 12.0, VarQuality.Offline);

        var id = Start(host, "PM1");
        Step(host, "PM1", id, 3, ("Flow", 10));
        Complete(host, "PM1", id);

        Assert.Contains(",3,Flow,10,,", CurveOf(host, id));
    }

    [Fact]
    public void CriticalStorage_PreventsAStart_AndStopsARunningCurve()
    {
        using var host = StartedHost();
        // At Critical level a start opens no file.
        host.Health.Level = StorageHealthLevel.Critical;
        var refused = Start(host, "PM1");
        Assert.Empty(CurveFiles(host));
        Complete(host, "PM1", refused);

        host.Health.Level = StorageHealthLevel.Normal;
        var id = Start(host, "PM1");
        // Switching to Exhausted while recording ends the open curve as failed, without any
        // completion event.
        host.Health.Level = StorageHealthLevel.Exhausted;

        var curve = CurveOf(host, id);
        Assert.Contains("#End:Success=False", curve);
        Assert.Contains("#End:ErrorMessage=磁盘空间枯竭，曲线录制中止", curve);
    }

    [Fact]
    public void AbortedStatus_EndsTheCurveAsFailed()
    {
        using var host = StartedHost();
        var id = Start(host, "PM1");

        // An Aborted status ends the curve as failed with its own message.
        Publish(host, new ProcessStatusChangedEvent("PM1", id, ProcessStatus.Aborted));

        var curve = CurveOf(host, id);
        Assert.Contains("#End:Success=False", curve);
        Assert.Contains("#End:ErrorMessage=已中止", curve);
    }

    [Fact]
    public void CleanupExpiredFiles_DeletesExpiredCsvs_ZipsPastMonths_AndDeletesExpiredZips()
    {
        // Cleanup is called directly on the recorder, with no runtime started.
        using var host = new TestHost();
        var folder = CurveFolder(host);
        var today = DateTime.Today;
        // Writes a curve file into the folder of one month but names it with another date, so the
        // assertions can tell folder date from file date.
        string Csv(DateTime folderMonth, DateTime fileDate)
        {
            var month = Directory.CreateDirectory(Path.Combine(folder, folderMonth.ToString("yyyy-MM"))).FullName;
            var path = Path.Combine(month, $"process_{fileDate:yyyyMMdd}_080000_00000000.csv");
            File.WriteAllText(path, "#Meta:RecipeName=R");
            return path;
        }
        // An expired file in the current month's folder goes by the date in its name, and today's
        // file stays.
        var expired = Csv(today, today.AddDays(-400));
        var current = Csv(today, today);
        var pastMonth = today.AddMonths(-3);
        // A month folder three months back is zipped into a yyyy-MM.zip beside it and then
        // removed.
        Csv(pastMonth, pastMonth);
        // Zips are judged by the month in their name: one 14 months old is expired, and one 6
        // months old is kept.
        var expiredZip = Path.Combine(folder, today.AddMonths(-14).ToString("yyyy-MM") + ".zip");
        var keptZip = Path.Combine(folder, today.AddMonths(-6).ToString("yyyy-MM") + ".zip");
        File.WriteAllText(expiredZip, "");
        File.WriteAllText(keptZip, "");

        host.Get<ProcessCurveRecorder>().CleanupExpiredFiles();

        Assert.False(File.Exists(expired));
        Assert.True(File.Exists(current));
        Assert.False(Directory.Exists(Path.Combine(folder, pastMonth.ToString("yyyy-MM"))));
        using (var zip = System.IO.Compression.ZipFile.OpenRead(Path.Combine(folder, pastMonth.ToString("yyyy-MM") + ".zip")))
        {
            Assert.Equal($"process_{pastMonth:yyyyMMdd}_080000_00000000.csv", Assert.Single(zip.Entries).Name);
        }
        Assert.False(File.Exists(expiredZip));
        Assert.True(File.Exists(keptZip));
    }
}
