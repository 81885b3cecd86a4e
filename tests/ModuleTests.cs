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

        Assert.Same(host.Get<OperationLogger>(), host.Get<IOperationLogger>());
        var participant = host.Get<ISdmRuntimeParticipant>();
        Assert.Equal("LoggerRuntimeParticipant", participant.GetType().Name);
        Assert.Same(participant, host.Get<IStorageEmergencyCleanupHandler>());

        var tasks = host.Get<IEnumerable<WorkspaceTaskDefinition>>().OrderBy(t => t.Order).ToList();
        Assert.Equal(
            new[] { ("Records.Logs", "Workspace.Records", "OperationAudit", 30), ("Diagnose.Logs", "Workspace.Diagnose", "DiagnosticLogs", 40) },
            tasks.Select(t => (t.TaskId, t.WorkspaceId, t.DefaultIntent, t.Order)));
        Assert.All(tasks, t => Assert.Equal("Logger.LogCenter", t.ViewId));
    }
}
