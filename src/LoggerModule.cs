/*
 * Registers the logger plugin's services, view models, workspace tasks and settings page into a
 * ServiceCollection, copies them into the Prism container, and registers the log center view for
 * navigation. RegisterTypes builds the collection and ConfigureManual adds the factory-built view
 * models, the runtime participant and the settings save logic. Only after that is the collection
 * populated into Prism, so every registration must be added before that call. At runtime
 * LoggerRuntimeParticipant starts a retention timer and attaches the process curve recorder. The
 * timer and storage emergency cleanup share one maintenance routine that purges expired operation
 * logs, curve files and dated system log files.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Prism.Events;
using Prism.Ioc;
using Prism.Modularity;
using Microsoft.Extensions.DependencyInjection;
using SDM.Plugin.SDK;
using SDM.Plugin.SDK.Logging;
using SDM.Plugin.SDK.Navigation;
using SDM.Plugin.SDK.Registration;
using SDM.Core.Abstractions;
using SDM.UI.Foundation.Settings;
using SDM.Process.Abstractions;
using Plugin.Platform.Logger.Services;

namespace Plugin.Platform.Logger
{
    /// <summary>
    /// 日志记录器插件模块
    /// 注册日志服务、运行日志查看器、流程日志查看器等
    /// </summary>
    [AutoRegister]
    public class LoggerModule : IModule
    {
        /// <summary>
        /// Runs after all modules have registered types, so the localization and log services can
        /// be resolved here; it registers this assembly's resources under the "Logger" key and
        /// writes a load message.
        /// </summary>
        public void OnInitialized(IContainerProvider containerProvider)
        {
            var localization = containerProvider.Resolve<SDM.UI.Foundation.Localization.ILocalizationService>();
            localization.RegisterResourceProviders("Logger", typeof(LoggerModule).Assembly);

            var log = containerProvider.Resolve<ILogService>();
            log.Info("日志中心模块加载完成");
        }

        private static readonly Type[] __SdmRequiredServiceTypes =
        {
            typeof(Plugin.Platform.Logger.Services.CsvProcessHistoryQuery),
            typeof(Plugin.Platform.Logger.Services.DefaultLogSettingsService),
            typeof(SDM.Core.Abstractions.ILogService),
            typeof(SDM.Plugin.SDK.Logging.IOperationLogger),
        };

        /// <summary>
        /// Adds one task entry for a workspace. Both shown callers open the same "Logger.LogCenter"
        /// view and differ only in workspace, default intent and order.
        /// </summary>
        private static void AddWorkspaceTask(IServiceCollection services, string taskId, string workspaceId, string defaultIntent, int order)
        {
            // Each call registers another WorkspaceTaskDefinition instance rather than replacing
            // the previous one, so both tasks are kept side by side.
            services.AddSingleton(new WorkspaceTaskDefinition
            {
                TaskId = taskId,
                WorkspaceId = workspaceId,
                ViewId = "Logger.LogCenter",
                TextKey = "LogCenter.Title",
                Icon = "Document",
                Order = order,
                DefaultIntent = defaultIntent,
                ShowInWorkspaceTaskBar = true,
            });
        }

        public void RegisterTypes(IContainerRegistry containerRegistry)
        {
            // Registrations go into a plain ServiceCollection first and reach Prism only through
            // the Populate call below.
            var services = new ServiceCollection();
            // 服务层（Microsoft.Extensions.DependencyInjection 注册）
            services.AddSingleton<Plugin.Platform.Logger.Services.CsvProcessHistoryQuery>();
            services.AddSingleton<Plugin.Platform.Logger.Services.DefaultLogSettingsService>();
            // Also exposes the settings service as ILogDirectoryOptions.
            services.AddSingletonAlias<SDM.Plugin.SDK.Logging.ILogDirectoryOptions, Plugin.Platform.Logger.Services.DefaultLogSettingsService>();
            services.AddSingleton<Plugin.Platform.Logger.Services.LogStoragePathResolver>();
            services.AddSingleton<Plugin.Platform.Logger.Services.OperationLogger>();
            services.AddSingletonAlias<SDM.Plugin.SDK.Logging.IOperationLogger, Plugin.Platform.Logger.Services.OperationLogger>();
            services.AddSingleton<Plugin.Platform.Logger.Services.ProcessCurveRecorder>();

            services.AddTransient<Plugin.Platform.Logger.Wpf.ViewModels.LogCenterViewModel>();
            services.AddTransient<Plugin.Platform.Logger.Wpf.ViewModels.SystemLogViewModel>();

            // Must run before Populate; anything added to the collection afterwards would not be
            // copied into the Prism container.
            ConfigureManual(services);

            ((IContainerExtension)containerRegistry).Populate(services);

            // Prism 导航注册
            ConfigurePrism(containerRegistry);
        }

        /// <summary>
        /// 需要手动构造的服务。
        /// </summary>
        private void ConfigureManual(IServiceCollection services)
        {
            // Built by a factory. GetRequiredService throws if the operation logger or log service
            // is missing, while GetService passes null for an absent event aggregator.
            services.AddTransient<Plugin.Platform.Logger.Wpf.ViewModels.OperationLogViewModel>(ctx =>
                new Plugin.Platform.Logger.Wpf.ViewModels.OperationLogViewModel(
                    ctx.GetRequiredService<SDM.Plugin.SDK.Logging.IOperationLogger>(),
                    ctx.GetRequiredService<ILogService>(),
                    ctx.GetService<IEventAggregator>()));
            // The localization service and event aggregator are optional here and reach the view
            // model as null when they are not registered.
            services.AddTransient<Plugin.Platform.Logger.Wpf.ViewModels.ProcessLogHistoryViewModel>(ctx =>
                new Plugin.Platform.Logger.Wpf.ViewModels.ProcessLogHistoryViewModel(
                    ctx.GetRequiredService<Plugin.Platform.Logger.Services.CsvProcessHistoryQuery>(),
                    ctx.GetRequiredService<ILogService>(),
                    ctx.GetService<SDM.UI.Foundation.Localization.ILocalizationService>(),
                    ctx.GetService<IEventAggregator>()));

            // One singleton serves as the runtime participant and as the storage emergency cleanup
            // handler.
            services.AddSingleton<LoggerRuntimeParticipant>();
            services.AddSingletonAlias<SDM.Plugin.SDK.ISdmRuntimeParticipant, LoggerRuntimeParticipant>();
            services.AddSingletonAlias<SDM.Core.Abstractions.IStorageEmergencyCleanupHandler, LoggerRuntimeParticipant>();

            // The order values 40 and 30 rank the tasks within their workspace task bars. The
            // intent string tells the shared log center which page to open.
            AddWorkspaceTask(services, "Diagnose.Logs", "Workspace.Diagnose", "DiagnosticLogs", 40);
            AddWorkspaceTask(services, "Records.Logs", "Workspace.Records", "OperationAudit", 30);
            services.RegisterCompositeAppMember<Plugin.Platform.Logger.Services.LogSettings>(
                "Composite.System.General",
                "Log.Settings",
                AutoSettings.Order(70),
                AutoSettings.Normalize((LogSettings options) => options.Normalize()),
                AutoSettings.Save((System.IServiceProvider ctx, LogSettings options) =>
                {
                    // Saving does not replace the live settings object. It copies the normalized
                    // values onto the instance held by DefaultLogSettingsService and then persists
                    // it.
                    var settingsService = ctx.GetRequiredService<Plugin.Platform.Logger.Services.DefaultLogSettingsService>();
                    var target = settingsService.Settings;
                    // Only these three fields are carried over from the edited options.
                    target.MaxLogCount = options.MaxLogCount;
                    target.RetentionDays = options.RetentionDays;
                    target.AutoCleanupEnabled = options.AutoCleanupEnabled;
                    settingsService.Save();
                    return Task.CompletedTask;
                }));
        }

        /// <summary>
        /// 配置 Prism 导航。
        /// </summary>
        private void ConfigurePrism(IContainerRegistry containerRegistry)
        {
            // 日志中心视图注册
            containerRegistry.RegisterForNavigation<
                Plugin.Platform.Logger.Wpf.Views.LogCenterView,
                Plugin.Platform.Logger.Wpf.ViewModels.LogCenterViewModel>("Logger.LogCenter");
        }

    }

    /// <summary>
    /// Hooks log maintenance into the runtime lifecycle. StartAsync creates the timer and attaches
    /// the recorder, and StopAsync tears both down.
    /// </summary>
    internal sealed class LoggerRuntimeParticipant : ISdmRuntimeParticipant, IStorageEmergencyCleanupHandler
    {
        private readonly IOperationLogger _operationLogger;
        private readonly ProcessCurveRecorder _processCurveRecorder;
        private readonly DefaultLogSettingsService _settingsService;
        private readonly LogStoragePathResolver _logStoragePathResolver;
        private readonly ILogService _logger;
        /// <summary>
        /// Optional; when absent the recorder is attached with a provider that returns null.
        /// </summary>
        private readonly IProcessSystem? _processSystem;
        /// <summary>
        /// Set in StartAsync and cleared in StopAsync.
        /// </summary>
        private System.Threading.Timer? _maintenanceTimer;

        public LoggerRuntimeParticipant(
            IOperationLogger operationLogger,
            ProcessCurveRecorder processCurveRecorder,
            DefaultLogSettingsService settingsService,
            LogStoragePathResolver logStoragePathResolver,
            ILogService logger,
            IProcessSystem? processSystem = null)
        {
            _operationLogger = operationLogger;
            _processCurveRecorder = processCurveRecorder;
            _settingsService = settingsService;
            _logStoragePathResolver = logStoragePathResolver;
            _logger = logger;
            _processSystem = processSystem;
            // Declared non-critical and dependent on the storage participant by its id string.
            Descriptor = new RuntimeParticipantDescriptor(
                "Plugin.Platform.Logger",
                "日志与工艺曲线",
                RuntimeCriticality.NonCritical,
                Dependencies: new[] { "Plugin.Platform.Storage" });
        }

        public RuntimeParticipantDescriptor Descriptor { get; }
        public Task InitializeAsync(CancellationToken cancellationToken) => Task.CompletedTask;
        public Task StartAsync(CancellationToken cancellationToken)
        {
            // The first maintenance run comes 10 minutes after start, then once every 24 hours.
            // The callback runs on a thread-pool thread, which is why RunRetentionMaintenance
            // catches everything.
            _maintenanceTimer = new System.Threading.Timer(
                _ => RunRetentionMaintenance(),
                null,
                TimeSpan.FromMinutes(10),
                TimeSpan.FromHours(24));
            // Passes a provider lambda instead of the process system itself.
            _processCurveRecorder.Attach(() => _processSystem);
            _logger.Info("工艺曲线录制器已订阅制程事件");
            return Task.CompletedTask;
        }
        public Task OnApplicationReadyAsync(CancellationToken cancellationToken) => Task.CompletedTask;
        public Task StopAsync(CancellationToken cancellationToken)
        {
            // Disposing the timer stops further runs but does not wait for a callback already in
            // progress.
            _maintenanceTimer?.Dispose();
            _maintenanceTimer = null;
            _processCurveRecorder.Dispose();
            return Task.CompletedTask;
        }
        /// <summary>
        /// Runs the same maintenance whatever the health level is.
        /// </summary>
        public void Cleanup(StorageHealthLevel level)
        {
            RunRetentionMaintenance();
        }

        private void RunRetentionMaintenance()
        {
            // All three steps share one try block, so an exception in an earlier step skips the
            // later ones until the next run. Operation-log cleanup runs only when the injected
            // logger is the concrete OperationLogger.
            try
            {
                (_operationLogger as OperationLogger)?.CleanupExpired();
                _processCurveRecorder.CleanupExpiredFiles();
                CleanupExpiredSystemLogs(_settingsService, _logStoragePathResolver, _logger);
            }
            catch (Exception ex)
            {
                _logger.Warn($"日志保留维护失败: {ex.Message}");
            }
        }

        private static void CleanupExpiredSystemLogs(
            DefaultLogSettingsService settings,
            LogStoragePathResolver pathResolver,
            ILogService log)
        {
            var options = settings.Settings;
            // Does nothing when auto cleanup is off or the retention is zero or negative.
            if (!options.AutoCleanupEnabled || options.RetentionDays <= 0)
            {
                return;
            }

            try
            {
                var logDir = pathResolver.ResolveDirectory(LogStorageKind.System);
                if (!Directory.Exists(logDir))
                {
                    return;
                }

                // With RetentionDays = 7 the cutoff is today minus 7 days. A file dated seven days
                // ago equals the cutoff and is kept, while one dated eight days ago is deleted.
                var cutoff = DateTime.Today.AddDays(-options.RetentionDays);
                var removed = DeleteExpiredSystemLogs(logDir, cutoff);
                // Only the direct "archive" subfolder is also swept. Both calls search
                // non-recursively.
                var archiveDir = Path.Combine(logDir, "archive");
                if (Directory.Exists(archiveDir))
                {
                    removed += DeleteExpiredSystemLogs(archiveDir, cutoff);
                }

                if (removed > 0)
                {
                    log.Info($"已清理 {removed} 个过期系统日志文件（保留 {options.RetentionDays} 天）");
                }
            }
            catch (Exception ex)
            {
                log.Warn($"清理过期系统日志失败: {ex.Message}");
            }
        }

        private static int DeleteExpiredSystemLogs(string directory, DateTime cutoff)
        {
            var removed = 0;
            // Only files matching "sdm_*.log" are considered.
            foreach (var file in Directory.GetFiles(directory, "sdm_*.log"))
            {
                if (ExtractSystemLogDate(file) >= cutoff)
                {
                    continue;
                }

                try
                {
                    // The count rises only after a successful delete. A failed delete is skipped
                    // silently and retried on the next maintenance run.
                    File.Delete(file);
                    removed++;
                }
                catch
                {
                    // 文件可能被当前进程占用，下次维护继续尝试。
                }
            }

            return removed;
        }

        /// <summary>
        /// Takes the date from the file name's "sdm_yyyy-MM-dd" prefix and falls back to the local
        /// date of the last write time.
        /// </summary>
        private static DateTime ExtractSystemLogDate(string filePath)
        {
            var name = Path.GetFileName(filePath);
            // The prefix is 14 characters long. Shorter names go straight to the fallback.
            if (name.StartsWith("sdm_", StringComparison.OrdinalIgnoreCase)
                && name.Length >= "sdm_yyyy-MM-dd".Length)
            {
                // Characters 4 to 13 hold the date, so a name following the pattern
                // "sdm_yyyy-MM-dd.log" yields "yyyy-MM-dd", which is parsed in the invariant
                // culture.
                var datePart = name.Substring(4, 10);
                if (DateTime.TryParseExact(
                        datePart,
                        "yyyy-MM-dd",
                        System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.None,
                        out var date))
                {
                    return date;
                }
            }

            // Used when the name is too short or its date part does not parse exactly.
            return File.GetLastWriteTime(filePath).Date;
        }
    }
}
