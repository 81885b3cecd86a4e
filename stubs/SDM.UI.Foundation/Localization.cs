// Stand-in for the SDM UI foundation's localization (not served here): texts come from the string
// resources (.resources) that a registered assembly embeds; Loc reads through the service the host
// sets.
using System.Collections;
using System.Reflection;
using System.Resources;

namespace SDM.UI.Foundation.Localization
{
    public sealed record Language(string CultureName);

    public interface ILocalizationService
    {
        string GetText(string key, string defaultValue);
        void RegisterResourceProviders(string name, Assembly assembly);
    }

    public sealed class LocalizationService : ILocalizationService
    {
        private readonly List<(string Name, Dictionary<string, string> Texts)> _providers = new();

        public void RegisterResourceProviders(string name, Assembly assembly)
        {
            var texts = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var resourceName in assembly.GetManifestResourceNames().Where(n => n.EndsWith(".resources", StringComparison.Ordinal)))
            {
                using var stream = assembly.GetManifestResourceStream(resourceName)!;
                using var reader = new ResourceReader(stream);
                foreach (DictionaryEntry entry in reader)
                {
                    if (entry.Value is string text)
                    {
                        texts[(string)entry.Key] = text;
                    }
                }
            }

            lock (_providers)
            {
                _providers.RemoveAll(p => p.Name == name);
                _providers.Add((name, texts));
            }
        }

        public string GetText(string key, string defaultValue)
        {
            lock (_providers)
            {
                foreach (var provider in _providers)
                {
                    if (provider.Texts.TryGetValue(key, out var text))
                    {
                        return text;
                    }
                }
            }
            return defaultValue;
        }
    }

    public static class Loc
    {
        public static ILocalizationService? Service { get; set; }

        public static string T(string key, string fallback) => Service?.GetText(key, fallback) ?? fallback;
    }
}
