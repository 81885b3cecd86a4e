// Stand-in for the SDM plug-in SDK (not served here): runtime participants, workspace tasks,
// registration attributes, the operation log contract and the structured log event format
// "@@LE:code{key=value;...}".
using System.Text;
using Microsoft.Extensions.DependencyInjection;

namespace SDM.Plugin.SDK
{
    public enum RuntimeCriticality
    {
        Critical,
        NonCritical,
    }

    public sealed record RuntimeParticipantDescriptor(
        string Id,
        string Name,
        RuntimeCriticality Criticality,
        IReadOnlyList<string>? Dependencies = null);

    public interface ISdmRuntimeParticipant
    {
        RuntimeParticipantDescriptor Descriptor { get; }
        Task InitializeAsync(CancellationToken cancellationToken);
        Task StartAsync(CancellationToken cancellationToken);
        Task OnApplicationReadyAsync(CancellationToken cancellationToken);
        Task StopAsync(CancellationToken cancellationToken);
    }
}

namespace SDM.Plugin.SDK.Navigation
{
    public sealed class WorkspaceTaskDefinition
    {
        public string TaskId { get; set; } = string.Empty;
        public string WorkspaceId { get; set; } = string.Empty;
        public string ViewId { get; set; } = string.Empty;
        public string TextKey { get; set; } = string.Empty;
        public string Icon { get; set; } = string.Empty;
        public int Order { get; set; }
        public string DefaultIntent { get; set; } = string.Empty;
        public bool ShowInWorkspaceTaskBar { get; set; }
    }
}

namespace SDM.Plugin.SDK.Registration
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class AutoRegisterAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class SingletonAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class SingletonAttribute<TService> : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class TransientAttribute : Attribute
    {
    }

    public static class ServiceCollectionAliasExtensions
    {
        /// <summary>Resolves <typeparamref name="TService"/> as the registered <typeparamref name="TImplementation"/> singleton.</summary>
        public static IServiceCollection AddSingletonAlias<TService, TImplementation>(this IServiceCollection services)
            where TService : class
            where TImplementation : class, TService
            => services.AddSingleton<TService>(provider => provider.GetRequiredService<TImplementation>());
    }
}

namespace SDM.Plugin.SDK.Logging
{
    public sealed class OperationLogEntry
    {
        public DateTime Timestamp { get; set; } = DateTime.Now;
        public string Category { get; set; } = string.Empty;
        public string Action { get; set; } = string.Empty;
        public string? Detail { get; set; }
        public string? User { get; set; }
        public string? ControlName { get; set; }
        public string? ControlType { get; set; }
        public string DisplayAction { get; set; } = string.Empty;
        public string DisplayDetail { get; set; } = string.Empty;
    }

    public interface IOperationLogger
    {
        void EnsureHistoryLoaded();
        void Log(OperationLogEntry entry);
        void Log(string category, string action, string? detail = null, string? user = null);
        IReadOnlyList<OperationLogEntry> GetLogs(DateTime? from = null, DateTime? to = null, string? category = null);
        void Clear(DateTime? before = null);
        Task ExportAsync(string filePath, DateTime? from = null, DateTime? to = null);
    }

    public interface ILogDirectoryOptions
    {
        string LogRootDirectory { get; set; }
        string SystemDirectory { get; set; }
        string OperationDirectory { get; set; }
        string ProcessCurveDirectory { get; set; }
    }

    public static class LogEvent
    {
        private const string Prefix = "@@LE:";

        /// <summary>Reads "@@LE:code" or "@@LE:code{key=value;...}"; any other text is no event.</summary>
        public static bool TryParse(string? message, out string code, out IReadOnlyDictionary<string, string> args)
        {
            code = string.Empty;
            args = ParseDetail(null);
            if (message is null || !message.StartsWith(Prefix, StringComparison.Ordinal))
            {
                return false;
            }

            var body = message[Prefix.Length..].Trim();
            var open = body.IndexOf('{');
            if (open >= 0)
            {
                if (!body.EndsWith('}'))
                {
                    return false;
                }
                args = ParseDetail(body[(open + 1)..^1]);
                body = body[..open];
            }

            code = body.Trim();
            return code.Length > 0;
        }

        public static string NormalizeCode(string code) => code.Trim();

        /// <summary>Reads "key=value;key=value"; parts without a key are left out.</summary>
        public static IReadOnlyDictionary<string, string> ParseDetail(string? detail)
        {
            var result = new Dictionary<string, string>(StringComparer.Ordinal);
            if (string.IsNullOrWhiteSpace(detail))
            {
                return result;
            }

            foreach (var part in detail.Split(';', StringSplitOptions.RemoveEmptyEntries))
            {
                var separator = part.IndexOf('=');
                if (separator > 0)
                {
                    result[part[..separator].Trim()] = part[(separator + 1)..].Trim();
                }
            }
            return result;
        }

        /// <summary>Fills each "{key}" placeholder of the template with its argument.</summary>
        public static string RenderTemplate(string template, IReadOnlyDictionary<string, string>? args)
        {
            if (args is null || args.Count == 0)
            {
                return template;
            }

            var text = new StringBuilder(template);
            foreach (var (key, value) in args)
            {
                text.Replace("{" + key + "}", value);
            }
            return text.ToString();
        }
    }
}
