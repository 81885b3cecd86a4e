// Stand-in for Prism's region navigation contracts (Prism is not served here): the host builds a
// NavigationContext from its parameters and hands it to the view model.
using System.Collections;

namespace Prism.Navigation.Regions
{
    public interface IRegionAware
    {
    }

    public interface INavigationAware
    {
        void OnNavigatedTo(NavigationContext navigationContext);
        bool IsNavigationTarget(NavigationContext navigationContext);
        void OnNavigatedFrom(NavigationContext navigationContext);
    }

    public sealed class NavigationContext
    {
        /// <summary>
        /// This stub builds the context from parameters alone, with no navigation service or Uri,
        /// unlike Prism's NavigationContext, which carries both.
        /// </summary>
        public NavigationContext(NavigationParameters parameters) => Parameters = parameters;

        public NavigationParameters Parameters { get; }
    }

    public sealed class NavigationParameters : IEnumerable<KeyValuePair<string, object?>>
    {
        private readonly List<KeyValuePair<string, object?>> _entries = new();

        public void Add(string key, object? value) => _entries.Add(new(key, value));

        public bool TryGetValue<T>(string key, out T value)
        {
            foreach (var entry in _entries)
            {
                if (string.Equals(entry.Key, key, StringComparison.OrdinalIgnoreCase) && entry.Value is T typed)
                {
                    value = typed;
                    return true;
                }
            }
            value = default!;
            return false;
        }

        public IEnumerator<KeyValuePair<string, object?>> GetEnumerator() => _entries.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
