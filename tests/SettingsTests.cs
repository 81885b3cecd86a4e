/*
 * Tests the log settings as the settings page, the loader and the path resolver use them. Saving
 * goes through the registered page member's Normalize and Save into the service and Logger.json.
 * Loading clears legacy folder names and falls back to defaults when the file is missing or
 * unreadable. The resolver turns folder settings into absolute directories under the host root.
 */
using Plugin.Platform.Logger.Services;
using SDM.Core.Cfg;
using SDM.Host;
using SDM.UI.Foundation.Settings;

namespace Plugin.Platform.Logger.Tests;

public class SettingsTests
{
    [Fact]
    public async Task SettingsPageSave_ReachesTheServiceAndLoggerJson()
    {
        using var host = new TestHost();
        var member = host.Get<IEnumerable<CompositeAppMember>>().Single(m => m.Member == "Log.Settings");
        // The page member sits in the general system group at order 70 and edits LogSettings.
        Assert.Equal(("Composite.System.General", 70, typeof(LogSettings)), (member.Composite, member.Order, member.SettingsType));
        var service = host.Get<DefaultLogSettingsService>();
        var changed = 0;
        service.SettingsChanged += () => changed++;
        var edited = new LogSettings { MaxLogCount = 50, RetentionDays = 30, AutoCleanupEnabled = false, SystemDirectory = @"Log\System" };

        // Normalize runs before Save here and clears the legacy folder name, as the assertion
        // below checks.
        member.Normalize(edited);
        await member.Save(host.Get<IServiceProvider>(), edited);

        Assert.Equal(string.Empty, edited.SystemDirectory);
        Assert.Equal((50, 30, false), (service.Settings.MaxLogCount, service.Settings.RetentionDays, service.Settings.AutoCleanupEnabled));
        // One save raises SettingsChanged exactly once.
        Assert.Equal(1, changed);
        // A fresh service over a new config file at the same root reads the saved values, so Save
        // persisted them.
        var reloaded = new DefaultLogSettingsService(new JsonCfgFile(host.Root)).Settings;
        Assert.Equal((50, 30, false), (reloaded.MaxLogCount, reloaded.RetentionDays, reloaded.AutoCleanupEnabled));
    }

    [Fact]
    public void Load_ClearsLegacyFolderNames_AndFallsBackToDefaultsWhenMissingOrUnreadable()
    {
        using var host = new TestHost();
        // With no Logger.json, retention starts at the default.
        Assert.Equal(LogSettings.DefaultRetentionDays, new DefaultLogSettingsService(host.Cfg).Settings.RetentionDays);

        host.Cfg.Save("Logger.json", new LogSettings
        {
            LogRootDirectory = "logs", SystemDirectory = "Logs/System", OperationDirectory = @"LOG\Operation",
            ProcessCurveDirectory = " Curves ", RetentionDays = 9,
        }, CfgScope.System);
        // Legacy folder names in any letter case and with either separator are cleared, a padded
        // custom name is trimmed and kept, and other values load unchanged.
        var legacy = new DefaultLogSettingsService(host.Cfg).Settings;
        Assert.Equal(("", "", "", "Curves", 9),
            (legacy.LogRootDirectory, legacy.SystemDirectory, legacy.OperationDirectory, legacy.ProcessCurveDirectory, legacy.RetentionDays));

        // A broken file at the System scope path makes the service fall back to defaults and log
        // an ERROR line.
        File.WriteAllText(Path.Combine(host.Root, "Config", "System", "Logger.json"), "{ not json");
        var fallback = new DefaultLogSettingsService(host.Cfg, host.Log).Settings;
        Assert.Equal((10000, LogSettings.DefaultRetentionDays, true), (fallback.MaxLogCount, fallback.RetentionDays, fallback.AutoCleanupEnabled));
        Assert.Contains("| ERROR | SDM | 加载日志设置失败", host.SystemLogText());
    }

    [Fact]
    public void PathResolver_GivesDefaultsRootedAndRelativeOverrides()
    {
        using var host = new TestHost();
        var resolver = host.Get<LogStoragePathResolver>();
        var logs = Path.Combine(host.Root, "Logs");
        // By default system and operation logs sit under Logs at the root, and curves under
        // History/curves.
        Assert.Equal(
            new[] { logs, Path.Combine(logs, "System"), Path.Combine(logs, "Operation"), Path.Combine(host.Root, "History", "curves") },
            new[] { resolver.ResolveRootDirectory(), resolver.ResolveDirectory(LogStorageKind.System), resolver.ResolveDirectory(LogStorageKind.Operation), resolver.ResolveDirectory(LogStorageKind.ProcessCurve) });

        var settings = host.Get<DefaultLogSettingsService>().Settings;
        var rooted = Path.Combine(host.Root, "elsewhere");
        // Settings are changed on the live instance, and the resolver is expected to read them on
        // each call.
        settings.SystemDirectory = rooted;
        settings.OperationDirectory = Path.Combine("ops", "2026");
        settings.ProcessCurveDirectory = "Log/ProcessCurve";
        settings.LogRootDirectory = "Log";

        // A rooted path is kept as it is, and a relative one is joined to the logs root.
        Assert.Equal(rooted, resolver.ResolveDirectory(LogStorageKind.System));
        Assert.Equal(Path.Combine(logs, "ops", "2026"), resolver.ResolveDirectory(LogStorageKind.Operation));
        // Legacy names fall back: Log/ProcessCurve gives the default curves folder, and Log as
        // root gives Logs.
        Assert.Equal(Path.Combine(host.Root, "History", "curves"), resolver.ResolveDirectory(LogStorageKind.ProcessCurve));
        Assert.Equal(logs, resolver.ResolveRootDirectory());
    }
}
