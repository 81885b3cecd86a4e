// The short WPF host that loads the Logger module the way the SDM platform does: the host's services
// (the stand-ins in stubs/) over a data folder, the module's RegisterTypes and OnInitialized, the
// runtime participants started and stopped on exit, and one button per workspace task that shows the
// view registered under its ViewId, navigated with the task's default intent.
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;
using Prism.Events;
using Prism.Ioc;
using Prism.Navigation.Regions;
using SDM.Core.Abstractions;
using SDM.Core.Cfg;
using SDM.Host;
using SDM.Plugin.SDK;
using SDM.Plugin.SDK.Navigation;
using SDM.Process.Abstractions;
using SDM.UI.Foundation.Localization;
using SDM.UI.Foundation.Mvvm;
using SDM.Variable.Abstractions;

namespace Plugin.Platform.Logger.Example;

internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        // The data root is the first command-line argument, or a "data" folder beside the
        // executable; every file-based service below is built over this same folder.
        var root = args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "data");
        var events = new EventAggregator();
        var paths = new StoragePathService(root);
        var log = new FileLogService(paths);
        var localization = new LocalizationService();
        // Loc is static and is set before the module is created; while Loc.Service is null, Loc.T
        // returns only the fallback text.
        Loc.Service = localization;
        AsyncUi.Log = log;

        // These registrations are copied into the container by Populate. That must happen before
        // the first Resolve, because the container throws on any registration once its provider is
        // built.
        var services = new ServiceCollection();
        services.AddSingleton<IEventAggregator>(events);
        services.AddSingleton<ILogService>(log);
        services.AddSingleton<IStoragePathService>(paths);
        services.AddSingleton<ICfgFile>(new JsonCfgFile(root));
        services.AddSingleton<ILocalizationService>(localization);
        services.AddSingleton<IStorageHealthService>(new StorageHealthService(events));
        services.AddSingleton<IVariableService>(new VariableService());
        services.AddSingleton<IProcessSystem>(new ProcessSystem());

        // Disposing the container, after app.Run returns, disposes the service provider that the
        // first Resolve built.
        using var container = new ContainerExtension();
        container.Populate(services);
        var module = new LoggerModule();
        // RegisterTypes comes before anything is resolved, since later registrations throw.
        // OnInitialized then receives the same container.
        module.RegisterTypes(container);
        module.OnInitialized(container);

        // The list is built once, so the same participant objects go through every phase and are
        // the ones stopped on exit. Resolving again could give new instances.
        var participants = container.Resolve<IEnumerable<ISdmRuntimeParticipant>>().ToList();
        // Each phase finishes for all participants before the next phase starts. The waits block
        // the main thread, and an exception ends startup before any window exists.
        participants.ForEach(p => p.InitializeAsync(default).GetAwaiter().GetResult());
        participants.ForEach(p => p.StartAsync(default).GetAwaiter().GetResult());
        participants.ForEach(p => p.OnApplicationReadyAsync(default).GetAwaiter().GetResult());

        var workspace = new ContentControl();
        var taskBar = new StackPanel { Orientation = Orientation.Horizontal };
        // Every registered task gets a button, sorted by ascending Order. OrderBy is stable, so
        // tasks with equal Order keep their registration order.
        foreach (var task in container.Resolve<IEnumerable<WorkspaceTaskDefinition>>().OrderBy(t => t.Order))
        {
            // If no resource provider has the TextKey, the key itself is shown, followed by the
            // workspace id in parentheses.
            var button = new Button { Content = $"{localization.GetText(task.TextKey, task.TextKey)} ({task.WorkspaceId})", Margin = new Thickness(4) };
            // Each click builds a new view and replaces the workspace content. The foreach
            // variable is fresh on each pass, so each handler keeps its own task.
            button.Click += (_, _) => workspace.Content = Navigate(container, task);
            taskBar.Children.Add(button);
        }
        // The task bar docks at the top, and the workspace, as the DockPanel's last child, fills
        // the remaining space.
        DockPanel.SetDock(taskBar, Dock.Top);

        var app = new Application();
        // Participants are stopped synchronously, in the same order they were started, when the
        // application exits.
        app.Exit += (_, _) => participants.ForEach(p => p.StopAsync(default).GetAwaiter().GetResult());
        app.Run(new Window { Title = "SDM", Width = 1280, Height = 800, Content = new DockPanel { Children = { taskBar, workspace } } });
    }

    private static FrameworkElement Navigate(ContainerExtension container, WorkspaceTaskDefinition task)
    {
        // The indexer throws KeyNotFoundException when no view was registered for navigation under
        // this ViewId.
        var (viewType, viewModelType) = container.Navigation[task.ViewId];
        // RegisterForNavigation adds views as transient, so each navigation resolves a new view.
        var view = (FrameworkElement)container.Resolve(viewType);
        // A DataContext that the view sets itself is kept; otherwise the view model type is
        // resolved, and it must be registered or GetRequiredService throws.
        view.DataContext ??= container.Resolve(viewModelType);
        if (view.DataContext is INavigationAware target)
        {
            target.OnNavigatedTo(new NavigationContext(new NavigationParameters { { "intent", task.DefaultIntent } }));
        }
        return view;
    }
}
