/*
 * Builds a throwaway host for the logger tests: a fresh temporary root, the host's file-backed
 * services over it, a Prism container holding them, and the logger module registered and
 * initialized on top. Each host reassigns the static Loc.Service and AsyncUi.Log, so the assembly
 * runs tests one at a time.
 */
using Microsoft.Extensions.DependencyInjection;
using Prism.Events;
using Prism.Ioc;
using SDM.Core.Abstractions;
using SDM.Core.Cfg;
using SDM.Host;
using SDM.Process.Abstractions;
using SDM.UI.Foundation.Localization;
using SDM.UI.Foundation.Mvvm;
using SDM.Variable.Abstractions;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Plugin.Platform.Logger.Tests;

/// <summary>
/// Builds the container the way the host does: the host's services over a fresh root folder, then
/// the module's own RegisterTypes and OnInitialized.
/// </summary>
public sealed class TestHost : IDisposable
{
    public TestHost()
    {
        // Property initializers such as Events have already run, so Health can take the aggregator
        // here.
        Root = Directory.CreateTempSubdirectory("logger-tests-").FullName;
        Paths = new StoragePathService(Root);
        Log = new FileLogService(Paths);
        Cfg = new JsonCfgFile(Root);
        Health = new StorageHealthService(Events);
        Loc.Service = Localization;
        AsyncUi.Log = Log;

        var services = new ServiceCollection();
        services.AddSingleton<IEventAggregator>(Events);
        services.AddSingleton<ILogService>(Log);
        services.AddSingleton<IStoragePathService>(Paths);
        services.AddSingleton<ICfgFile>(Cfg);
        services.AddSingleton<ILocalizationService>(Localization);
        services.AddSingleton<IStorageHealthService>(Health);
        services.AddSingleton<IVariableService>(Variables);
        services.AddSingleton<IProcessSystem>(Processes);
        // The host's services are copied into the Prism container before the module's
        // RegisterTypes runs.
        Container.Populate(services);

        var module = new LoggerModule();
        try
        {
            module.RegisterTypes(Container);
        }
        catch (FileNotFoundException ex) when (!OperatingSystem.IsWindows() && ex.Message.Contains("PresentationFramework"))
        {
            // WPF does not load off Windows: only the view registration, which runs last, fails.
        }
        // Initialization still runs after the view registration failure tolerated off Windows.
        module.OnInitialized(Container);
        Localization.RegisterResourceProviders("Tests", typeof(TestHost).Assembly);
    }

    public string Root { get; }
    public ContainerExtension Container { get; } = new();
    public EventAggregator Events { get; } = new();
    public StoragePathService Paths { get; }
    public FileLogService Log { get; }
    public JsonCfgFile Cfg { get; }
    public LocalizationService Localization { get; } = new();
    public StorageHealthService Health { get; }
    public VariableService Variables { get; } = new();
    public ProcessSystem Processes { get; } = new();

    public T Get<T>() where T : notnull => Container.Resolve<T>();

    public string SystemLogText()
    {
        var directory = Paths.GetLogsPath("System");
        // Joins every sdm_*.log file in the System folder with newlines, in the order
        // Directory.GetFiles returns them.
        return string.Join("\n", Directory.GetFiles(directory, "sdm_*.log").Select(File.ReadAllText));
    }

    /// <summary>Waits for work the view models start without awaiting it.</summary>
    public static void Eventually(Func<bool> condition)
    {
        // Polls every 20 ms and fails the test once ten seconds pass without the condition
        // holding.
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "condition not met in time");
            Thread.Sleep(20);
        }
    }

    public void Dispose()
    {
        Container.Dispose();
        // Pooled SQLite connections can keep database files open, so they are cleared after the
        // container is disposed and before the folder is deleted. An IOException from a file that
        // is still locked is ignored so cleanup can't fail a test.
        System.Data.SQLite.SQLiteConnection.ClearAllPools();
        try
        {
            Directory.Delete(Root, recursive: true);
        }
        catch (IOException)
        {
        }
    }
}
