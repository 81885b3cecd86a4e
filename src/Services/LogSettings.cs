/*
 * Defines the persisted logger settings and clears any directory value that is blank or equal to a
 * known former default, so that value counts as not configured.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using SDM.Core.Cfg;

namespace Plugin.Platform.Logger.Services
{
    [CfgPath("Logger")]
    public class LogSettings
    {
        public const int DefaultRetentionDays = 365;

        public void Normalize()
        {
            LogRootDirectory = NormalizeDirectory(LogRootDirectory, "Log", "Logs");
            SystemDirectory = NormalizeDirectory(SystemDirectory, @"Log\System", "Log/System", "Logs/System");
            OperationDirectory = NormalizeDirectory(OperationDirectory, @"Log\Operation", "Log/Operation");
            ProcessCurveDirectory = NormalizeDirectory(ProcessCurveDirectory, @"Log\ProcessCurve", "Log/ProcessCurve");
        }

        /// <summary>
        /// The value is trimmed and compared ignoring case, so " logs " matches "Logs" and becomes
        /// empty, while Archive is kept. LogStoragePathResolver treats an empty value as no
        /// override and uses its built-in location.
        /// </summary>
        private static string NormalizeDirectory(string? value, params string[] legacyDefaults)
        {
            if (string.IsNullOrWhiteSpace(value))
                return string.Empty;

            var normalized = value.Trim();
            foreach (var legacyDefault in legacyDefaults)
            {
                if (string.Equals(normalized, legacyDefault, StringComparison.OrdinalIgnoreCase))
                    return string.Empty;
            }

            return normalized;
        }

        /// <summary>
        /// Range and Display only declare limits, labels, groups and order; nothing in this class
        /// enforces them.
        /// </summary>
        [Display(Name = "Log.MaxLogCount", GroupName = "Log.Group.Behavior", Order = 10)]
        [Range(1, 1000000)]
        public int MaxLogCount { get; set; } = 10000;

        [Display(Name = "Log.AutoCleanupEnabled", GroupName = "Log.Group.Behavior", Order = 20)]
        public bool AutoCleanupEnabled { get; set; } = true;

        [Display(Name = "Log.RetentionDays", GroupName = "Log.Group.Behavior", Order = 30)]
        [Range(0, 3650)]
        public int RetentionDays { get; set; } = DefaultRetentionDays;

        /// <summary>
        /// The directory settings are hidden from property grids by Browsable(false), and an empty
        /// value stands for the default location.
        /// </summary>
        [Browsable(false)]
        public string LogRootDirectory { get; set; } = string.Empty;

        [Browsable(false)]
        public string SystemDirectory { get; set; } = string.Empty;

        [Browsable(false)]
        public string OperationDirectory { get; set; } = string.Empty;

        [Browsable(false)]
        public string ProcessCurveDirectory { get; set; } = string.Empty;
    }
}
