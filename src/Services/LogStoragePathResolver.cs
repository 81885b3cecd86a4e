/*
 * Maps each log storage kind to an absolute directory, preferring a configured override and
 * otherwise asking IStoragePathService for its default location.
 */
using SDM.Core.Abstractions;
using SDM.Plugin.SDK.Registration;

namespace Plugin.Platform.Logger.Services
{
    [Singleton]
    public sealed class LogStoragePathResolver
    {
        private readonly DefaultLogSettingsService _settingsService;
        private readonly IStoragePathService _storagePathService;

        public LogStoragePathResolver(
            DefaultLogSettingsService settingsService,
            IStoragePathService storagePathService)
        {
            _settingsService = settingsService;
            _storagePathService = storagePathService;
        }

        public string ResolveRootDirectory()
        {
            // Normalize runs in place on the settings service's shared Settings object, so a
            // legacy default value is cleared before it is read.
            var settings = _settingsService.Settings;
            settings.Normalize();
            return ResolveOverride(settings.LogRootDirectory)
                ?? _storagePathService.GetLogsPath();
        }

        public string ResolveDirectory(LogStorageKind kind)
        {
            var settings = _settingsService.Settings;
            settings.Normalize();

            // The ProcessCurve default comes from GetHistoryPath("curves"), not from the logs
            // path.
            return kind switch
            {
                LogStorageKind.System => ResolveOverride(settings.SystemDirectory) ?? _storagePathService.GetLogsPath("System"),
                LogStorageKind.Operation => ResolveOverride(settings.OperationDirectory) ?? _storagePathService.GetLogsPath("Operation"),
                LogStorageKind.ProcessCurve => ResolveOverride(settings.ProcessCurveDirectory) ?? _storagePathService.GetHistoryPath("curves"),
                _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, "未知的日志存储区域。")
            };
        }

        /// <summary>
        /// Blank means no override. A rooted path is made full as given. A relative path is
        /// resolved under the default logs path, not under LogRootDirectory, so Archive becomes
        /// &lt;logs path&gt;\Archive.
        /// </summary>
        private string? ResolveOverride(string? configured)
        {
            if (string.IsNullOrWhiteSpace(configured))
                return null;

            if (Path.IsPathRooted(configured))
                return Path.GetFullPath(configured);

            return Path.GetFullPath(Path.Combine(_storagePathService.GetLogsPath(), configured));
        }
    }
}
