/*
 * Holds the logger's LogSettings for the process, loaded once from Logger.json in system scope and
 * exposed both directly and through ILogDirectoryOptions. The directory properties read and write
 * the current Settings object in memory. Nothing is written until Save normalizes and stores the
 * settings and then raises SettingsChanged.
 */
using SDM.Core.Abstractions;
using SDM.Core.Cfg;
using SDM.Plugin.SDK.Logging;
using SDM.Plugin.SDK.Registration;

namespace Plugin.Platform.Logger.Services
{
    [Singleton]
    [Singleton<ILogDirectoryOptions>]
    public sealed class DefaultLogSettingsService : ILogDirectoryOptions
    {
        private readonly ICfgFile _cfgFile;
        private readonly ILogService? _logger;

        public LogSettings Settings { get; private set; }

        /// <summary>
        /// Raised only after the store call returns without throwing. An exception thrown by a
        /// handler is caught in Save and logged as a save failure.
        /// </summary>
        public event Action? SettingsChanged;

        /// <summary>
        /// These setters change Settings at once but neither normalize it nor persist it.
        /// </summary>
        public string LogRootDirectory
        {
            get => Settings.LogRootDirectory;
            set => Settings.LogRootDirectory = value;
        }

        public string SystemDirectory
        {
            get => Settings.SystemDirectory;
            set => Settings.SystemDirectory = value;
        }

        public string OperationDirectory
        {
            get => Settings.OperationDirectory;
            set => Settings.OperationDirectory = value;
        }

        public string ProcessCurveDirectory
        {
            get => Settings.ProcessCurveDirectory;
            set => Settings.ProcessCurveDirectory = value;
        }

        public DefaultLogSettingsService(ICfgFile cfgFile, ILogService? logger = null)
        {
            _cfgFile = cfgFile;
            _logger = logger;
            Settings = Load();
        }

        public void Save()
        {
            try
            {
                Settings.Normalize();
                _cfgFile.Save("Logger.json", Settings, CfgScope.System);
                SettingsChanged?.Invoke();
                _logger?.Info("日志设置已保存");
            }
            catch (Exception ex)
            {
                _logger?.Error($"保存日志设置失败: {ex.Message}", null);
            }
        }

        private LogSettings Load()
        {
            try
            {
                var settings = _cfgFile.Load<LogSettings>("Logger.json", CfgScope.System);
                settings.Normalize();
                return settings;
            }
            catch (Exception ex)
            {
                // Any failure, including a null result whose Normalize call throws, falls back to
                // a new normalized LogSettings, so Settings is never left null.
                _logger?.Error($"加载日志设置失败: {ex.Message}", null);
                var fallback = new LogSettings();
                fallback.Normalize();
                return fallback;
            }
        }
    }
}
